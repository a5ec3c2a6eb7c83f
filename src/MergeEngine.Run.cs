/*
 * Merges a list of records into the active CorelDRAW document. Each record picks a template by its
 * size value. The template's shapes are copied once per page, each copy moved further away for
 * every earlier record of the same size, and the copies' texts are filled from the record through
 * the token map. Records whose size has no template are counted and reported rather than merged.
 * All the work, including optional nesting of the copies afterwards, runs inside one command
 * group. Results are reported through the ProgressChanged, NestingProgressChanged and Completed
 * events instead of being returned or thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace KitFlow
{
    public partial class MergeEngine
    {
        /// <summary>
        /// Each record maps column names to values. customTemplates maps a size to that size's
        /// template parts. A direction of "right" shifts copies to the right, and any other value
        /// shifts them down. Exceptions raised inside, including cancellation, end up as a
        /// Completed(false, ...) call, and the finally block restores CorelDRAW state.
        /// </summary>
        public void Run(List<Dictionary<string, string>> records, dynamic corelApp,
                        Dictionary<string, Dictionary<string, MergeTemplatePart>> customTemplates,
                        string direction = "down", double spacing = 10, bool useVectorNumber = false, bool useVectorName = false, bool turboMode = true,
                        bool useNesting = false, double nestingWidth = 150, double nestingLength = 250, double nestingGap = 1, int nestingRotation = 0, string nestingEngine = "csharp", Dictionary<string, string> tokenMap = null,
                        double maxNameWidth = 0, double maxNumberWidth = 0,
                        bool nestingUngroup = true, bool nestingUnion = false, bool nestingDrawFrame = true, bool nestingGroupResult = true, string sizeColumn = "size",
                        string autoFitMode = "proportional", bool nestingNewPage = false, bool nestingFreeze = true,
                        bool nestingFrameInfo = false)
        {
            // A blank column name falls back to "size", so the lookup in the two size passes below
            // always uses a real key.
            if (string.IsNullOrWhiteSpace(sizeColumn)) sizeColumn = "size";
            // A null map becomes an empty case-insensitive one, so the later Count check and token
            // lookups never see null. When the map is empty, the column check below is skipped
            // entirely.
            if (tokenMap == null) tokenMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Cancellation and the per-run caches are reset at the start, so a cancel from an
            // earlier run does not stop this one. _missingGlyphs feeds the final warning, so
            // clearing it limits that warning to glyphs missed in this run.
            _cancelled = false;
            _fontGroupCache.Clear();
            _charShapeCache.Clear();
            _missingGlyphs.Clear();
            // Declared outside the try so the finally block can tell whether a document was ever
            // obtained before ending the command group.
            dynamic activeDoc = null;
            try
            {
                // With no active document, the throw lands in the generic catch and is reported as
                // "Error: ...". activeDoc stays null, so no command group is ended.
                activeDoc = corelApp.ActiveDocument ?? throw new InvalidOperationException("No active document in CorelDRAW.");

                Corel.Interop.VGCore.Document activeDocTyped = null;
                // If the COM object does not cast, the typed reference stays null and the
                // page-index read below uses the dynamic path instead.
                try { activeDocTyped = (Corel.Interop.VGCore.Document)activeDoc; } catch { }

                // Turbo mode switches off optimization-sensitive redraws and events for the whole
                // run. The finally block turns them back on whatever happens.
                if (turboMode)
                {
                    corelApp.Optimization = true;
                    corelApp.EventsEnabled = false;
                }
                // Every duplicate, edit and nesting step falls inside this group, so a single undo
                // removes the whole merge. The matching EndCommandGroup is in the finally block.
                activeDoc.BeginCommandGroup("Print Merge KitFlow");
                var validRecords = new List<Dictionary<string, string>>();
                var skippedSizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int noSizeCount = 0;
                // Validation pass. A missing or blank size counts as "M" and is tallied in
                // noSizeCount, and the trimmed value must be a template key. For example, sizes
                // "L", "L" and "XS" with no XS template give 2 valid records and skippedSizes {XS:
                // 1}.
                foreach (var rec in records)
                {
                    bool hasSize = rec.TryGetValue(sizeColumn, out var sz) && !string.IsNullOrWhiteSpace(sz);
                    if (!hasSize) { noSizeCount++; sz = "M"; }
                    sz = (sz ?? "M").Trim();
                    if (customTemplates.ContainsKey(sz)) validRecords.Add(rec);
                    else
                    {
                        // TryGetValue leaves c at 0 for a size not seen yet, so the first miss
                        // stores 1.
                        skippedSizes.TryGetValue(sz, out int c);
                        skippedSizes[sz] = c + 1;
                    }
                }
                string sizeNote = "";
                int skippedTotal = 0; foreach (var c in skippedSizes.Values) skippedTotal += c;
                if (skippedTotal > 0)
                {
                    var parts = new List<string>();
                    // Listed with the most-skipped size first, for example "XS (3), XXL (1)".
                    foreach (var kv in skippedSizes.OrderByDescending(k => k.Value)) parts.Add(string.Format("{0} ({1})", kv.Key, kv.Value));
                    sizeNote += string.Format("\n⚠️ {0} records skipped (no template for size): {1}.", skippedTotal, string.Join(", ", parts));
                }
                if (noSizeCount > 0) sizeNote += string.Format("\n⚠️ {0} records had no size (treated as M).", noSizeCount);
                string fontIssueNote = "";
                // Checks each token's target column against the union of column names across all
                // records, not each record on its own. Tokens with an empty target are ignored.
                if (tokenMap.Count > 0 && records.Count > 0)
                {
                    var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var r in records) foreach (var k in r.Keys) cols.Add(k);
                    var bad = new List<string>();
                    var reportedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in tokenMap)
                    {
                        if (string.IsNullOrEmpty(kv.Value)) continue;
                        // reportedColumns lists each missing column once, even when several tokens
                        // map to it.
                        if (!cols.Contains(kv.Value) && reportedColumns.Add(kv.Value)) bad.Add("\"" + kv.Key + "\"→" + kv.Value);
                    }
                    // This is only a warning. The merge continues, and the affected texts come out
                    // blank.
                    if (bad.Count > 0) fontIssueNote = "\n⚠️ Token target column not found in CSV: " + string.Join(", ", bad) + " — those texts will be blank.";
                }
                // With nothing to merge, the run still reports success with the size and column
                // notes. The finally block still ends the command group and restores turbo
                // settings.
                if (validRecords.Count == 0)
                {
                    string msg = "Done: no records processed — none of the sizes has a template.";
                    Completed?.Invoke(true, msg + sizeNote + fontIssueNote);
                    return;
                }

                // Counts how many copies have already been placed per size-and-page key. That
                // count sets the next copy's offset.
                var sizeCounter = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int totalRecords = validRecords.Count;
                var allDuplicatedShapes = new List<Corel.Interop.VGCore.Shape>();
                // Keyed by the size key that NestingEngine.TryNestKey reports for a piece, and
                // later handed to the nesting run.
                var preExtractedContours = new Dictionary<string, KitFlow.TrueContour.ExtractedPart>();

                // Pre-extract contours
                // We scan custom templates to find unique SizePieceKeys and pre-extract their exact mathematical contours BEFORE duplicating.
                if (useNesting && (string.Equals(nestingEngine, "truecontour", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nestingEngine, "auto", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nestingEngine, "tile", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only the first piece that yields a given key is extracted. A null result is
                    // not stored, so a later piece with the same key can try again. A failing
                    // shape is skipped without stopping the others.
                    foreach (var sizeParts in customTemplates.Values)
                    {
                        foreach (var part in sizeParts.Values)
                        {
                            foreach (var s in part.Shapes)
                            {
                                try
                                {
                                    Corel.Interop.VGCore.Shape original = (Corel.Interop.VGCore.Shape)s;
                                    foreach (var piece in NestPiecesOf(original, nestingUngroup))
                                    {
                                        if (!NestingEngine.TryNestKey(piece, out _, out _, out string sizeKey, out _, out _)) continue;
                                        if (preExtractedContours.ContainsKey(sizeKey)) continue;
                                        var polyOriginal = NestingEngine.PreExtractContour(corelApp, piece, nestingUnion);
                                        if (polyOriginal != null) preExtractedContours[sizeKey] = polyOriginal;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Per-stage timing so slow doc speed can be located precisely in the CorelDRAW client
                Stopwatch swTotal = Stopwatch.StartNew();
                // These stopwatches are started and stopped around each stage for every record, so
                // they add up over the run. swTotal stops before nesting, so nesting time is not
                // included.
                Stopwatch swDup = new Stopwatch(), swVector = new Stopwatch(), swText = new Stopwatch(), swGroup = new Stopwatch();
                // The template's bounding box is measured once per size-and-page key from the
                // original shapes, then reused for every later record of that key.
                var overrideSizeDims = new Dictionary<string, (double w, double h)>(StringComparer.OrdinalIgnoreCase);
                // Token positions collected from the originals per key. Once path application
                // fails for a key, that key is rejected and every later copy of it uses the find
                // method instead.
                var tokenPathCache = new Dictionary<string, List<TokenPathEntry>>(StringComparer.OrdinalIgnoreCase);
                var tokenPathRejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Entries are "key#index" pairs, so firstInBatch is true only the first time a
                // given template piece is filled through paths.
                var tokenPathApplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int tokenApplied = 0, tokenFindFallback = 0, mergedRecords = 0;

                for (int i = 0; i < validRecords.Count; i++)
                {
                    // Cancellation is checked once per record, between records. Copies already
                    // made stay in the document, and the catch reports "Merge cancelled.".
                    if (_cancelled) throw new OperationCanceledException();
                    var rowData = validRecords[i];
                    string recordLabel = GetRecordLabel(rowData, i + 1);
                    // The shape count before this record lets the code tell afterwards whether the
                    // record produced anything.
                    int beforeRecord = allDuplicatedShapes.Count;

                    string sizeRaw;
                    // Size is re-derived with the same rule as the validation pass, so every valid
                    // record finds its template here.
                    if (!rowData.TryGetValue(sizeColumn, out sizeRaw) || string.IsNullOrWhiteSpace(sizeRaw))
                    {
                        sizeRaw = "M";
                    }
                    sizeRaw = sizeRaw.Trim();

                    // A size whose parts map is empty is skipped without a progress event. It
                    // still counts in totalRecords, so it shows up later in the failure count.
                    if (!customTemplates.TryGetValue(sizeRaw, out var sizeTemplateParts) || sizeTemplateParts.Count == 0)
                    {
                        // Silently skip unknown sizes (no fallback to M)
                        continue;
                    }

                    // Groups the parts by page. Parts with a null Page are dropped. Keys are
                    // matched by Index rather than by object identity, so parts whose Page
                    // wrappers differ but share an index end up in one list under the first
                    // wrapper seen.
                    var activePages = new Dictionary<object, List<MergeTemplatePart>>();
                    foreach (var part in sizeTemplateParts.Values)
                    {
                        dynamic pageKey = part.Page;
                        if (pageKey != null)
                        {
                            int pageIndex = (int)pageKey.Index;

                            bool found = false;
                            foreach (dynamic k in activePages.Keys)
                            {
                                if ((int)k.Index == pageIndex)
                                {
                                    activePages[k].Add(part);
                                    found = true; break;
                                }
                            }
                            if (!found)
                            {
                                activePages[pageKey] = new List<MergeTemplatePart> { part };
                            }
                        }
                    }

                    foreach (var kvp in activePages)
                    {
                        dynamic targetPage = kvp.Key;
                        int targetPageIndex = (int)targetPage.Index;
                        List<MergeTemplatePart> partsOnThisPage = kvp.Value;
                        var duplicatedShapes = new List<object>();
                        var duplicatedGroupIds = new HashSet<int>();

                        // A template shape that sits inside a group is copied through its
                        // immediate parent group. StaticID deduplication means a group with
                        // several listed children is copied only once.
                        foreach (var part in partsOnThisPage)
                        {
                            foreach (dynamic s in part.Shapes)
                            {
                                dynamic dup = null;
                                try { dup = s.ParentGroup; } catch { }
                                if (dup != null)
                                {
                                    int pid = (int)dup.StaticID;
                                    if (!duplicatedGroupIds.Contains(pid))
                                    {
                                        duplicatedGroupIds.Add(pid);
                                        duplicatedShapes.Add(dup);
                                    }
                                }
                                else { duplicatedShapes.Add(s); }
                            }
                        }

                        double duplicateOffsetX = 0, duplicateOffsetYDown = 0;
                        // For example, size "L" on page index 1 gives the key "L_1", so the same
                        // size on different pages keeps separate counters and caches.
                        string baseSizeKey = $"{sizeRaw}_{targetPageIndex}";
                        int suffixIndex = sizeCounter.TryGetValue(baseSizeKey, out int cnt) ? cnt : 0;
                        double shapeWidth, shapeHeight;
                        // Y grows upward, so a shape's bottom is TopY minus its height. For
                        // example, shapes at LeftX 10 with width 50 and at LeftX 30 with width 60
                        // give a width of 80. If no shape can be measured, the size stays 0.
                        if (overrideSizeDims.TryGetValue(baseSizeKey, out var od)) { shapeWidth = od.w; shapeHeight = od.h; }
                        else
                        {
                            double minLeftX = double.MaxValue, maxRightX = double.MinValue, maxTopY = double.MinValue, minBottomY = double.MaxValue;
                            foreach (var o in duplicatedShapes)
                            {
                                try
                                {
                                    Corel.Interop.VGCore.Shape sh = (Corel.Interop.VGCore.Shape)o;
                                    double l = sh.LeftX, t = sh.TopY, r = l + sh.SizeWidth, b = t - sh.SizeHeight;
                                    if (l < minLeftX) minLeftX = l; if (r > maxRightX) maxRightX = r;
                                    if (t > maxTopY) maxTopY = t; if (b < minBottomY) minBottomY = b;
                                }
                                catch { }
                            }
                            shapeWidth = (maxRightX > minLeftX) ? (maxRightX - minLeftX) : 0;
                            shapeHeight = (maxTopY > minBottomY) ? (maxTopY - minBottomY) : 0;
                            overrideSizeDims[baseSizeKey] = (shapeWidth, shapeHeight);
                        }

                        // Paths are collected only when vector fonts are off. Each piece's index
                        // in duplicatedShapes is stored with its paths, and later matched against
                        // the same index in the duplicate results.
                        if (!useVectorNumber && !useVectorName && !tokenPathRejected.Contains(baseSizeKey) && !tokenPathCache.ContainsKey(baseSizeKey))
                        {
                            var collectedPaths = new List<TokenPathEntry>();
                            for (int pieceIdx = 0; pieceIdx < duplicatedShapes.Count; pieceIdx++)
                            {
                                try
                                {
                                    CollectTokenPaths((Corel.Interop.VGCore.Shape)duplicatedShapes[pieceIdx], pieceIdx, tokenMap, collectedPaths, new List<int>(), 0);
                                }
                                catch { }
                            }
                            tokenPathCache[baseSizeKey] = collectedPaths;
                        }

                        // The multiplier starts at 1, so the first record of a size lands one step
                        // away from the originals rather than on top of them. For example, with
                        // height 100 and spacing 10, the third record (suffixIndex 2) moves down
                        // 330.
                        int calculatedOffsetMultiplier = suffixIndex + 1;
                        if (direction.Equals("right", StringComparison.OrdinalIgnoreCase))
                            duplicateOffsetX = (shapeWidth + spacing) * calculatedOffsetMultiplier;
                        else
                            duplicateOffsetYDown = (shapeHeight + spacing) * calculatedOffsetMultiplier;

                        int prePageIndex = -1;
                        // Reads the current page through the typed reference when there is one,
                        // otherwise through dynamic. If the read fails, the index stays -1, which
                        // forces a page switch.
                        try
                        {
                            prePageIndex = (activeDocTyped != null)
                                ? activeDocTyped.ActivePage.Index
                                : (int)corelApp.ActiveDocument.ActivePage.Index;
                        }
                        catch { }

                        if (prePageIndex != targetPageIndex)
                        {
                            // Switches page only when needed. A failed switch is ignored and
                            // duplication goes ahead anyway.
                            try { activeDoc.ActivePage = targetPage; } catch { }
                        }

                        swDup.Start();
                        // ---------------------------------------------------------
                        // DUPLICATION: range first, then selection, then one by one
                        // ---------------------------------------------------------
                        var duplicatedResults = new List<Corel.Interop.VGCore.Shape>();
                        Corel.Interop.VGCore.ShapeRange duplicatedRange = null;
                        bool isRight = direction.Equals("right", StringComparison.OrdinalIgnoreCase);

                        // A single shape skips both batch methods and goes straight to one-by-one
                        // duplication. Downward moves pass a negative Y offset because Y grows
                        // upward.
                        if (duplicatedShapes.Count > 1)
                        {
                            try
                            {
                                Corel.Interop.VGCore.ShapeRange initialRange = corelApp.CreateShapeRange();
                                foreach (var s in duplicatedShapes)
                                {
                                    try { initialRange.Add((Corel.Interop.VGCore.Shape)s); } catch { }
                                }

                                // An empty range is never duplicated. It leaves duplicatedRange
                                // null, which sends the code to the selection method.
                                if (initialRange.Count > 0)
                                {
                                    duplicatedRange = isRight
                                        ? initialRange.Duplicate(duplicateOffsetX, 0)
                                        : initialRange.Duplicate(0, -duplicateOffsetYDown);
                                }
                            }
                            catch
                            {
                                duplicatedRange = null;
                            }

                            if (duplicatedRange == null)
                            {
                                // Batch all shapes of the page through the selection and duplicate them in one go
                                try
                                {
                                    // The selection is cleared both before and after, so shapes
                                    // selected beforehand are not duplicated and the copies do not
                                    // stay selected.
                                    activeDoc.ClearSelection();
                                    foreach (dynamic s in duplicatedShapes)
                                    {
                                        try { s.AddToSelection(); } catch { }
                                    }

                                    var batchRange = isRight
                                        ? corelApp.ActiveSelectionRange.Duplicate(duplicateOffsetX, 0)
                                        : corelApp.ActiveSelectionRange.Duplicate(0, -duplicateOffsetYDown);

                                    duplicatedRange = batchRange;
                                    activeDoc.ClearSelection();
                                }
                                catch
                                {
                                    duplicatedRange = null; // Go fallback loop
                                }
                            }
                        }

                        // The text step below relies on results coming back in the same order as
                        // duplicatedShapes, because it matches them by index.
                        if (duplicatedRange != null)
                        {
                            try
                            {
                                foreach (Corel.Interop.VGCore.Shape ds in duplicatedRange)
                                {
                                    duplicatedResults.Add(ds);
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            // FALLBACK: Sequential Duplication
                            foreach (var s in duplicatedShapes)
                            {
                                try
                                {
                                    var orig = (Corel.Interop.VGCore.Shape)s;
                                    duplicatedResults.Add(direction.Equals("right", StringComparison.OrdinalIgnoreCase)
                                        ? orig.Duplicate(duplicateOffsetX, 0)
                                        : orig.Duplicate(0, -duplicateOffsetYDown));
                                }
                                catch { }
                            }
                        }
                        swDup.Stop();

                        for (int dupIdx = 0; dupIdx < duplicatedResults.Count; dupIdx++)
                        {
                            Corel.Interop.VGCore.Shape objToProcess = duplicatedResults[dupIdx];
                            try
                            {
                                var vectorShapes = new List<object>();

                                // ProcessVectorFontsRecursive adds any shapes it creates to
                                // vectorShapes. They are grouped with the copy further down.
                                if (useVectorNumber || useVectorName)
                                {
                                    swVector.Start();
                                    ProcessVectorFontsRecursive(objToProcess, rowData, corelApp, activeDoc, useVectorNumber, useVectorName, vectorShapes, tokenMap);
                                    swVector.Stop();
                                }

                                swText.Start();
                                bool textViaPath = false;
                                if (!useVectorNumber && !useVectorName)
                                {
                                    // Path filling runs only when the key has not been rejected,
                                    // every shape was copied, and paths were cached. One failure
                                    // rejects the key for the rest of the run, and this copy then
                                    // falls back to find.
                                    if (!tokenPathRejected.Contains(baseSizeKey) && duplicatedResults.Count == duplicatedShapes.Count && tokenPathCache.TryGetValue(baseSizeKey, out var tokPaths))
                                    {
                                        string pk = baseSizeKey + "#" + dupIdx.ToString();
                                        bool firstInBatch = !tokenPathApplied.Contains(pk);
                                        textViaPath = ApplyRecordViaPaths(objToProcess, dupIdx, tokPaths, rowData, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode, firstInBatch);
                                        if (textViaPath) tokenPathApplied.Add(pk);
                                        else tokenPathRejected.Add(baseSizeKey);
                                    }
                                }
                                if (!textViaPath)
                                {
                                    // These counters count copies, not records. They appear in the
                                    // final message as "map applied/total".
                                    tokenFindFallback++;
                                    ApplyRecordViaFind(objToProcess, rowData, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode);
                                }
                                else tokenApplied++;
                                swText.Stop();
                                // If no group is built, the copy itself is what gets recorded for
                                // nesting and counting.
                                object groupTarget = objToProcess;

                                if (vectorShapes.Count > 0)
                                {
                                    swGroup.Start();
                                    bool groupCreated = false;
                                    try
                                    {
                                        dynamic allToGroupRange = corelApp.CreateShapeRange();
                                        allToGroupRange.Add(objToProcess);
                                        foreach (var vs in vectorShapes)
                                        {
                                            try { allToGroupRange.Add((Corel.Interop.VGCore.Shape)vs); } catch { }
                                        }

                                        // Grouping needs at least two shapes. If the range method
                                        // cannot build a group, the selection method below is
                                        // tried.
                                        if (allToGroupRange.Count >= 2)
                                        {
                                            groupTarget = allToGroupRange.Group();
                                            groupCreated = true;
                                        }
                                    }
                                    catch { }

                                    if (!groupCreated)
                                    {
                                        try
                                        {
                                            corelApp.ActiveDocument.ClearSelection();
                                            objToProcess.AddToSelection();
                                            foreach (dynamic vs in vectorShapes)
                                            {
                                                try { vs.AddToSelection(); } catch { }
                                            }

                                            // Group via Selection (handles groups+shapes seamlessly)
                                            groupTarget = corelApp.ActiveSelection.Group();
                                            corelApp.ActiveDocument.ClearSelection();
                                        }
                                        catch (Exception ex)
                                        {
                                            LogDebug("Final Regroup error: " + ex.Message);
                                        }
                                    }
                                    swGroup.Stop();
                                }
                                // If anything in this copy's processing throws, the catch drops
                                // it, so it is not recorded or nested.
                                allDuplicatedShapes.Add((Corel.Interop.VGCore.Shape)groupTarget);
                            }
                            catch { }
                        }
                        // The counter advances even if no copy on this page succeeded, so the next
                        // record of this key still moves one step further.
                        sizeCounter[baseSizeKey] = suffixIndex + 1;
                    }
                    // A record counts as merged if any of its pages produced at least one recorded
                    // shape.
                    if (allDuplicatedShapes.Count > beforeRecord)
                        mergedRecords++;
                    // Progress is 1-based and fires after each processed record.
                    ProgressChanged?.Invoke(i + 1, totalRecords, recordLabel);
                }
                swTotal.Stop();

                // Nesting
                // Runs inside the same BeginCommandGroup as the merge, so one Ctrl+Z undoes both.
                string nestNote = string.Empty;
                if (useNesting)
                {
                    NestingProgressChanged?.Invoke("prepare", 0, "");
                    // With freeze off, events and redraw come back on before nesting rather than
                    // only in the finally block.
                    if (turboMode && !nestingFreeze)
                    {
                        try { corelApp.EventsEnabled = true; corelApp.Optimization = false; corelApp.ActiveWindow.Refresh(); } catch { }
                    }
                    // With ungrouping on, nesting works on the members produced by UngroupOnce
                    // rather than on the recorded groups.
                    var nestItems = nestingUngroup ? UngroupOnce(allDuplicatedShapes) : allDuplicatedShapes;
                    Action<string, int, string> nestProgress = (phase, pct, detail) => NestingProgressChanged?.Invoke(phase, pct, detail);
                    // Nesting gets the contours pre-extracted from the templates, and its returned
                    // note is appended to the final message.
                    nestNote = NestingEngine.Run(nestItems, corelApp, nestingWidth, nestingLength, nestingGap, nestingRotation, nestingEngine, unionGroups: nestingUnion, drawFrame: nestingDrawFrame, groupResult: nestingGroupResult, progress: nestProgress, preExtractedContours: preExtractedContours, newPage: nestingNewPage, frameInfo: nestingFrameInfo);
                }
                string vectorNote = "";
                // The warning is raised when GetFontGroup finds no "font_nomor" group while vector
                // numbers are requested. The "font_nama" check below works the same way for names.
                if (useVectorNumber && GetFontGroup("font_nomor", activeDoc) == null)
                    vectorNote += "\n⚠️ Vector Font is ON but the \"font_nomor\" group was not found — numbers kept as text.";
                if (useVectorName && GetFontGroup("font_nama", activeDoc) == null)
                    vectorNote += "\n⚠️ Vector Font is ON but the \"font_nama\" group was not found — names kept as text.";
                if (_missingGlyphs.Count > 0)
                {
                    // Missing glyphs are sorted by ordinal order so the listed characters keep a
                    // stable order.
                    var miss = _missingGlyphs.OrderBy(c => c, StringComparer.Ordinal).ToList();
                    vectorNote = vectorNote + "\n⚠️ Missing glyphs in the vector font: " + string.Join(" ", miss) + " — those characters were skipped.";
                }

                // Failures are valid records that produced no recorded shape, including records
                // skipped because their parts map was empty.
                int fail = totalRecords - mergedRecords;
                string failNote = fail > 0
                    ? string.Format("\n⚠️ {0} records failed to duplicate (CorelDRAW error) — check the template objects.", fail)
                    : "";
                // Times are shown in seconds with one decimal. Stage times add up over all
                // records, and the map figure compares path-filled copies with all copies whose
                // text was filled.
                Completed?.Invoke(true, string.Format("✅ Merge complete!\n{0} records duplicated successfully.", mergedRecords) + failNote + sizeNote + fontIssueNote + vectorNote + (string.IsNullOrEmpty(nestNote) ? "" : "\n" + nestNote)
                    + string.Format("\n⏱ Duplication {0:F1}s", swTotal.ElapsedMilliseconds / 1000.0)
                    + string.Format(" (dup {0:F1} · vector {1:F1} · text {2:F1} [map {3}/{4}] · group {5:F1})",
                        swDup.ElapsedMilliseconds / 1000.0, swVector.ElapsedMilliseconds / 1000.0,
                        swText.ElapsedMilliseconds / 1000.0, tokenApplied, tokenApplied + tokenFindFallback,
                        swGroup.ElapsedMilliseconds / 1000.0));
            }
            catch (OperationCanceledException) { Completed?.Invoke(false, "Merge cancelled."); }
            catch (Exception ex) { Completed?.Invoke(false, "Error: " + ex.Message); }
            finally
            {
                // The command group is ended only if a document was obtained, matching the
                // BeginCommandGroup inside the try.
                if (activeDoc != null)
                {
                    try { activeDoc.EndCommandGroup(); } catch { }
                }
                // Events and optimization are restored after success, failure or cancellation
                // alike, and the window is refreshed to show the result.
                if (turboMode)
                {
                    try { corelApp.EventsEnabled = true; corelApp.Optimization = false; corelApp.ActiveWindow.Refresh(); } catch { }
                }
            }
        }
    }
}

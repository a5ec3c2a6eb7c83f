using System;
using System.Collections.Generic;
using System.Diagnostics;
using Corel.Interop.VGCore;
using KitFlow.TrueContour;

namespace KitFlow
{
    public partial class NestingEngine
    {
        /// <summary>
        /// Runs one nesting pass: extract outlines, place them on sheets, move the originals, then
        /// return a text report.
        /// </summary>
        private static string RunTrueContour(List<ShapeData> items, dynamic corelApp,
            double widthDocUnits, double lengthDocUnits, double gapDocUnits,
            double baseLeft, double baseTop, double frameGap, int rotation,
            bool groupResult = true, bool unionGroups = false, bool drawFrame = true, string mode = "truecontour",
            Action<string, int, string> progress = null,
            Dictionary<string, TrueContour.ExtractedPart> preExtractedContours = null,
            // when true, each sheet is written onto its own freshly added page instead of the original page
            bool newPage = false,
            // when true, a small badge on each frame shows the sheet's info
            bool frameInfo = false)
        {
            // Scale used for contour extraction, taken from the document unit; falls back to 0.5 if it cannot be read
            double u = widthDocUnits / 1000.0;
            // ConvertUnits turns 0.3 mm into document units; any COM
            // failure keeps the width/1000 value set just above.
            try { u = (double)corelApp.ConvertUnits(0.3, (int)cdrUnit.cdrMillimeter, (int)corelApp.ActiveDocument.Unit); }
            catch { }
            // Extraction needs a positive scale, so zero or a negative conversion result falls
            // back to 0.5.
            if (u <= 0) u = 0.5;
            var sw = Stopwatch.StartNew();

            // 1) Extract contours + find the group
            var inputs = new List<NestInput>(items.Count);
            // Indexed by item position n, so a placement's Id can look up its extracted part and
            // its original shape.
            var parts  = new ExtractedPart[items.Count];
            // Counts parts wider than the sheet (with a 1e-6 tolerance); only reported as a
            // warning, they are still sent to placement.
            int oversize = 0;
            // extraction cache: a shape with the same nest key reuses the contour instead of re-extracting
            var cacheLocal = preExtractedContours != null
                ? new Dictionary<string, ExtractedPart>(preExtractedContours)
                : new Dictionary<string, ExtractedPart>();
            for (int n = 0; n < items.Count; n++)
            {
                Shape rep; string group; string key; double nkL, nkT;
                // Only a successful nest key allows cache use; without one, the part is always
                // extracted fresh and never stored.
                bool nkOk = TryNestKey(items[n].Shape, out rep, out group, out key, out nkL, out nkT);
                ExtractedPart pe;
                // A cache hit reuses the stored loops and shifts them by the offset between this
                // shape's key position and the cached one. Example: cached OffsetX 10 and nkL 25
                // shift by 15.
                if (nkOk && cacheLocal.TryGetValue(key, out var cached))
                    pe = TranslatePart(cached, nkL - cached.OffsetX, nkT - cached.OffsetY);
                else
                {
                    // Uses the representative shape when TryNestKey gave one, else the item
                    // itself.
                    pe = ContourExtractor.Extract(rep ?? items[n].Shape, u, 1200, unionGroups, true);
                    if (nkOk) cacheLocal[key] = pe;
                }
                parts[n] = pe;
                // Id is the list index n; placements map back through it to parts[] and items[].
                inputs.Add(new NestInput { Id = n, Loops = pe.Loops, Group = group });
                if (pe.Width > widthDocUnits + 1e-6) oversize++;
                // Extraction fills progress 0 to 55 percent. Example: item 3 of 6 reports 27.
                progress?.Invoke("extract", (int)(55.0 * (n + 1) / items.Count), (n + 1) + "/" + items.Count);
            }
            sw.Stop();

            // 2) Place ALL patterns onto material sheets + auto rotate
            var swPlace = Stopwatch.StartNew();
            bool rot180 = (rotation == 180);
            // Both "auto" and "tile" allow plain tiling, but only when every part is uniform.
            bool useTile = string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "tile", StringComparison.OrdinalIgnoreCase);

            // Tile evaluation:
            //   Tile = all pattern shapes uniform
            //   Tile mode with groups and non-uniform shapes → grouped tiling
            //   otherwise → True Contour
            bool hasGroup = false; foreach (var it in inputs) if (!string.IsNullOrEmpty(it.Group)) { hasGroup = true; break; }
            // Grouped tiling and the "shapes differ" warning are only reachable in "tile" mode
            // when the parts are not all uniform.
            bool allUniform = AllUniform(parts);
            bool tileEligible = useTile && allUniform;
            bool wantGrouped   = string.Equals(mode, "tile", StringComparison.OrdinalIgnoreCase) && hasGroup && !allUniform;
            bool useTileNearly = string.Equals(mode, "tile", StringComparison.OrdinalIgnoreCase) && !hasGroup && !allUniform; // Tile requested but shapes differ
            bool useFast       = string.Equals(mode, "fast", StringComparison.OrdinalIgnoreCase);   // Fast mode
            bool useKf         = string.Equals(mode, "kitflow", StringComparison.OrdinalIgnoreCase); // Kitflow mode
            // Kitflow mode overrides both tile choices, so selMode and the fallback always take
            // the kitflow branch.
            if (useKf) { wantGrouped = false; tileEligible = false; }
            // Maps a placer fraction in 0..1 onto 55..92 percent, clamping values outside the
            // range.
            var onTile = progress == null ? null : (Action<double>)(frac => progress("layout", (int)(55 + 37 * Math.Max(0, Math.Min(1, frac))), ""));
            progress?.Invoke("layout", 55, "");

            // ── Nesting backend: all modes run in the .NET 8 sidecar first ──
            // Keeps the .NET 4.8 implementation as a fallback (sidecar missing/crashed → local run)
            string selMode = useKf ? "kitflow" : useFast ? "fast"
                           : wantGrouped   ? "tilegrouped"
                           : tileEligible  ? "tile"
                           : "truecontour";
            string placedEngine = "net8";
            NestResult res;
            string ncError;
            // The sidecar is tried first with the same mode and inputs; on failure the local
            // placer below runs the same mode, so results differ only by engine.
            if (!NestEngineClient.TryPlace(selMode, inputs, widthDocUnits, lengthDocUnits, gapDocUnits, rot180, onTile, out res, out ncError))
            {
                string fbReason = (ncError ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();   // why it fell back to .NET 4.8 (for the report)
                // Caps the reason at 90 characters so the engine note at the end of the report
                // stays short.
                if (fbReason.Length > 90) fbReason = fbReason.Substring(0, 90) + "…";
                placedEngine = (fbReason.Length > 0) ? ("net48 (fallback: " + fbReason + ")") : "net48";
                res = useKf ? KitflowPlacer.Place(inputs, widthDocUnits, lengthDocUnits, gapDocUnits, rot180, onTile)
                    : useFast ? TrueContourPlacer.PlaceFast(inputs, widthDocUnits, lengthDocUnits, gapDocUnits, rot180, true, onTile)
                    : wantGrouped   ? TilePlacer.PlaceGrouped(inputs, widthDocUnits, lengthDocUnits, gapDocUnits, rot180, onTile)   // Same group → groups tile together each sheet
                    : tileEligible  ? TilePlacer.Place(inputs, widthDocUnits, lengthDocUnits, gapDocUnits, rot180)            // uniform → Tile
                    : TrueContourPlacer.Place(inputs, widthDocUnits, lengthDocUnits, gapDocUnits, rot180, true, onTile);   // else → True Contour
            }
            swPlace.Stop();
            progress?.Invoke("place", 92, "");

            // 3) Move the original objects into place and draw one frame per sheet
            var swApply = Stopwatch.StartNew();
            // Group final arrangement by sheet (column) — used to create one group per sheet when grouping result
            var sheetGroups = new List<List<Shape>>();
            var placeErr = "";
            // At least one sheet, so even an empty result gets one frame and one group.
            int colCount = Math.Max(1, res.Sheets);
            for (int c = 0; c < colCount; c++) sheetGroups.Add(new List<Shape>());

            if (newPage)
            {
                // place each sheet's patterns onto their own freshly added page
                PlaceOnNewPages(corelApp, res, items, widthDocUnits, lengthDocUnits, colCount, sheetGroups, groupResult, progress);
            }
            else
            {
                // Create one frame (material) for every column currently in use
                Shape frameShape = null;
                for (int c = 0; c < colCount; c++)
                {
                    // Sheets sit side by side in columns, each widthDocUnits wide plus frameGap.
                    // Example: width 1500, gap 100, column 2 starts at baseLeft + 3200.
                    double frameLeft = baseLeft + c * (widthDocUnits + frameGap);
                    if (drawFrame)
                    {
                        if (frameShape == null)
                        {
                            // The first frame is drawn once and later columns duplicate it. If
                            // drawing fails, frameShape stays null, so the next column tries
                            // again.
                            frameShape = DrawFrameShape(corelApp, frameLeft, baseTop, widthDocUnits, lengthDocUnits);
                            if (frameShape == null && string.IsNullOrEmpty(placeErr)) placeErr = "failed to draw the material frame.";
                        }
                        else
                        {
                            try
                            {
                                var dup = frameShape.Duplicate(0, 0);
                                dup.LeftX = frameLeft;
                                // Frames are sent to the back so they do not cover the parts.
                                dup.OrderToBack();
                            }
                            catch { /* skip one frame on duplicate failure */ }
                        }
                    }
                }

                // Move each pattern to the location the algorithm decided
                int totalPlaced = res.Placements.Count; int doneMove = 0;
                foreach (var pk in res.Placements)
                {
                    doneMove++;
                    if (pk.Placed)
                    {
                        // Id indexes both parts and items, which is why inputs were numbered
                        // 0..Count-1.
                        var part = parts[pk.Id];
                        if (pk.Rotated180)
                        {
                            // 180° placement: rotate the original shape in place first (same rotation as the contour)
                            try { items[pk.Id].Shape.Rotate(180); } catch { /* skip on rotation failure */ }
                        }
                        double targetLeft   = baseLeft + pk.Sheet * (widthDocUnits + frameGap) + pk.TargetMinX;
                        // Placer Y is measured up from the sheet bottom, which is baseTop minus
                        // lengthDocUnits.
                        double targetBottom = baseTop - lengthDocUnits + pk.TargetMinYFromBottom;
                        // Moves are relative: the contour's min corner is shifted onto the target,
                        // which assumes the contour bounds match the shape's position.
                        double dX = targetLeft   - part.MinX;      // the part's lower-left corner goes onto the target
                        double dY = targetBottom - part.MinY;
                        try
                        {
                            // Shape.Move moves the object BY (x,y) — pure translation
                            items[pk.Id].Shape.Move(dX, dY);
                        }
                        catch
                        {
                            // Skip on placement failure → the run continues
                        }
                        // Sheet indexes outside the range are not grouped, but the shape has
                        // already been moved.
                        if (pk.Sheet >= 0 && pk.Sheet < sheetGroups.Count)
                            try { sheetGroups[pk.Sheet].Add(items[pk.Id].Shape); } catch { /* skip add to the group */ }
                    }
                    // Progress goes out every fourth move and on the last one, covering 92 to 100
                    // percent.
                    if (progress != null && (doneMove % 4 == 0 || doneMove == totalPlaced))
                        progress("place", (int)(92 + 8 * (double)doneMove / Math.Max(1, totalPlaced)), doneMove + "/" + totalPlaced);
                }

                // Final organization: after all the parts are placed, write the result as ONE group per sheet (per column)
                if (groupResult) GroupFrames(corelApp, sheetGroups);

                // optional per-sheet info badge; non-essential, so failures do not break an otherwise-complete nest.
                if (frameInfo && drawFrame)
                {
                    int unitMode = (int)cdrUnit.cdrMillimeter; // fallback when the document unit cannot be read
                    try { unitMode = (int)corelApp.ActiveDocument.Unit; } catch { }
                    for (int c = 0; c < colCount; c++)
                    {
                        double frameLeft = baseLeft + c * (widthDocUnits + frameGap);
                        // Sheets with no area entry get a label showing area 0.
                        double sheetArea = (c < res.PartAreaPerSheet.Count) ? res.PartAreaPerSheet[c] : 0;
                        DrawFrameInfoLabel(corelApp, frameLeft, baseTop - lengthDocUnits, widthDocUnits, lengthDocUnits,
                            sheetArea, unitMode, c);
                    }
                }
            }
            swApply.Stop();
            progress?.Invoke("place", 100, res.Placements.Count + "/" + res.Placements.Count);

            // 4) Used length and area for the report
            double maxUsedLen = 0, usedArea = 0;
            // Used area counts the full sheet width times the used length of each sheet. Example:
            // width 1500 and lengths 800 and 400 give 1,800,000.
            foreach (double L in res.UsedLengthPerSheet) { if (L > maxUsedLen) maxUsedLen = L; usedArea += widthDocUnits * L; }
            string warn = BuildWarn(oversize, placeErr);
            if (useTileNearly)
                warn = (string.IsNullOrEmpty(warn) ? "" : warn + " | ") + "Patterns are not the same SHAPE — Tile skipped, using True Contour. (Tile needs identical-shape pieces, e.g. sleeves only — same size is not enough.)";
            if (res.Unplaced > 0)
                warn = (string.IsNullOrEmpty(warn) ? "" : warn + " | ") + (res.Unplaced + " patterns not placed (larger than the material).");

            string report = BuildReport(corelApp, items.Count, colCount, widthDocUnits, lengthDocUnits,
                                          maxUsedLen, res.TotalPartArea, usedArea, warn);
            // Times are in seconds with one decimal; the engine note says whether net8 or the
            // net48 fallback did the placement.
            report += "\n⚡ Nesting: extract " + (sw.ElapsedMilliseconds / 1000.0).ToString("F1") + "s | arrange " + (swPlace.ElapsedMilliseconds / 1000.0).ToString("F1") + "s | move " + (swApply.ElapsedMilliseconds / 1000.0).ToString("F1") + "s · " + placedEngine;
            return report;
        }
    }
}

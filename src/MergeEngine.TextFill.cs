/*
 * Fills template text shapes with values from one data record and measures a template's height. A
 * text shape whose whole trimmed text is a key of tokenMap is a token, and the mapped column
 * selects the value in the record. Records can be written in two ways. In the first,
 * CollectTokenPaths scans a shape once for child-index paths, and ApplyRecordViaPaths replays
 * those paths on each duplicate. In the second, ApplyRecordViaFind or ApplyRecordRecursive
 * searches the shape tree for every record. Both ways end in ApplyTextValueTyped, which writes the
 * text, keeps the horizontal center, and shrinks nama and nomor values that are too wide for their
 * slot.
 */
using System;
using System.Collections.Generic;

namespace KitFlow
{
    public partial class MergeEngine
    {
        /// <summary>
        /// Returns the vertical span from the lowest bottom edge to the highest top edge. For
        /// example, shapes with bottom 10 and height 20, and bottom 50 and height 30, give 80 − 10
        /// = 70.
        /// </summary>
        public static double CalculateTemplateHeight(List<object> shapes)
        {
            double minBottom = double.MaxValue;
            double maxTop = double.MinValue;
            int count = 0;

            // Properties are bound at run time, so any object with BottomY and SizeHeight counts.
            // An object that lacks them or throws is skipped by the empty catch and is not
            // counted.
            foreach (dynamic s in shapes) {
                try {
                    double bottom = (double)s.BottomY;
                    double height = (double)s.SizeHeight;
                    if (bottom < minBottom) minBottom = bottom;
                    if (bottom + height > maxTop) maxTop = bottom + height;
                    count++;
                } catch { }
            }

            // When no shape was readable, or the span is zero or negative (for example, one shape
            // of height 0), 150 is returned instead of a measured value.
            if (count == 0 || maxTop <= minBottom) return 150; // Default height
            return maxTop - minBottom;
        }

        /// <summary>
        /// Collects the (1-based) index path of every token text shape under <paramref name="node"/>.
        /// Shapes of type 1–5 are skipped; <paramref name="tokenMap"/> = token text→column.
        /// </summary>
        private static void CollectTokenPaths(Corel.Interop.VGCore.Shape node, int rootIdx, Dictionary<string, string> tokenMap, List<TokenPathEntry> outp, List<int> cur, int depth = 0)
        {
            // Recursion stops below depth 12 with no error, so tokens nested deeper are not
            // collected.
            if (depth > 12) return; // recursion guard
            int type;
            try { type = (int)node.Type; } catch { return; }
            if (type >= 1 && type <= 5) return; // types without text are skipped
            if (type == (int)Corel.Interop.VGCore.cdrShapeType.cdrTextShape)
            {
                string raw;
                try { raw = node.Text.Story.Text ?? ""; }
                catch { return; }
                // Surrounding whitespace is trimmed so that a padded token still matches its key.
                string tok = raw.Trim();
                string col;
                // A token mapped to an empty column is ignored. ToArray snapshots the shared cur
                // list, so later pops do not change the stored path.
                if (tokenMap.TryGetValue(tok, out col) && !string.IsNullOrEmpty(col))
                    outp.Add(new TokenPathEntry { Root = rootIdx, Path = cur.ToArray(), Column = col });
                // Text shapes are treated as leaves, so the search does not descend below them.
                return;
            }
            try
            {
                Corel.Interop.VGCore.Shapes shapes = node.Shapes;
                int n = shapes.Count;
                // Indices are 1-based. ApplyRecordViaPaths replays them through cur.Shapes[i].
                for (int i = 1; i <= n; i++)
                {
                    Corel.Interop.VGCore.Shape child;
                    try { child = shapes[i]; }
                    catch { continue; }
                    // cur is a stack shared across the recursion. The finally pops the index even
                    // if the child throws, so sibling paths never inherit it.
                    cur.Add(i);
                    try { CollectTokenPaths(child, rootIdx, tokenMap, outp, cur, depth + 1); }
                    finally { cur.RemoveAt(cur.Count - 1); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies a record through the index paths. Returns false when a path cannot be followed
        /// or (with <paramref name="validate"/>) the token on the path does not match its column.
        /// </summary>
        private bool ApplyRecordViaPaths(Corel.Interop.VGCore.Shape dupRoot, int rootIdx, List<TokenPathEntry> entries, Dictionary<string, string> record, Dictionary<string, string> tokenMap, double maxNameWidth, double maxNumberWidth, string autoFitMode, bool validate)
        {
            // Entries are applied in order, and the method returns at the first failure. Any
            // entries already written for this record stay written.
            foreach (var e in entries)
            {
                if (e.Root != rootIdx) continue;
                try
                {
                    Corel.Interop.VGCore.Shape cur = dupRoot;
                    // The path resolves only if dupRoot has the same child order as the shape that
                    // was scanned. A missing index throws and makes the method return false.
                    foreach (int i in e.Path)
                        cur = cur.Shapes[i];
                    // Validation re-reads the text on the path before overwriting it. The column
                    // is compared case-insensitively.
                    if (validate)
                    {
                        string raw;
                        try { raw = (cur.Text.Story.Text ?? "").Trim(); }
                        catch { return false; }
                        string mappedNow;
                        if (!tokenMap.TryGetValue(raw, out mappedNow) || !string.Equals(mappedNow, e.Column, StringComparison.OrdinalIgnoreCase))
                            return false; // token does not match → abort
                    }
                    string newText;
                    // If the record has no value for the column, newText stays null and an empty
                    // string is written.
                    record.TryGetValue(e.Column, out newText);
                    ApplyTextValueTyped(cur, e.Column, newText ?? string.Empty, maxNameWidth, maxNumberWidth, autoFitMode);
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// Writes a text shape directly. Otherwise it asks FindShapes for nested text shapes and
        /// falls back to ApplyRecordRecursive when that call fails.
        /// </summary>
        private void ApplyRecordViaFind(Corel.Interop.VGCore.Shape shape, Dictionary<string, string> record, Dictionary<string, string> tokenMap, double maxNameWidth, double maxNumberWidth, string autoFitMode)
        {
            int shapeType = 0;
            try { shapeType = (int)shape.Type; } catch { }
            if (shapeType == (int)Corel.Interop.VGCore.cdrShapeType.cdrTextShape) { ReplaceTextTokenTyped(shape, record, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode); return; }
            if (shapeType >= 1 && shapeType <= 5) return; // types without text

            Corel.Interop.VGCore.ShapeRange textShapes = null;
            try { textShapes = shape.Shapes.FindShapes(null, Corel.Interop.VGCore.cdrShapeType.cdrTextShape, true, null); }
            catch { textShapes = null; }

            // textShapes is null here only after FindShapes threw.
            if (textShapes == null) { ApplyRecordRecursive(shape, record, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode); return; }

            try
            {
                int textCount = textShapes.Count;
                // Each shape is wrapped in its own try, so one failure does not stop the remaining
                // shapes.
                for (int i = 1; i <= textCount; i++)
                    try { ReplaceTextTokenTyped(textShapes[i], record, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode); }
                    catch { }
            }
            catch { ApplyRecordRecursive(shape, record, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode); }
        }

        /// <summary>
        /// The default depth limit is 6, lower than the 12 used by CollectTokenPaths, so a deeply
        /// nested token can be reached by paths but not by this walk.
        /// </summary>
        private void ApplyRecordRecursive(Corel.Interop.VGCore.Shape shape, Dictionary<string, string> record, Dictionary<string, string> tokenMap, double maxNameWidth = 0, double maxNumberWidth = 0, string autoFitMode = "proportional", int depth = 0, int maxDepth = 6)
        {
            if (depth > maxDepth) return;
            int type = 0;
            try { type = (int)shape.Type; } catch { return; }

            if (type >= 1 && type <= 5) return;

            if (type == (int)Corel.Interop.VGCore.cdrShapeType.cdrTextShape)
            {
                ReplaceTextTokenTyped(shape, record, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode);
            }
            else // children are walked from the highest index to the lowest
            {
                try
                {
                    var children = shape.Shapes;
                    int count = children.Count;
                    for (int i = count; i >= 1; i--)
                    {
                        try
                        {
                            ApplyRecordRecursive(children[i], record, tokenMap, maxNameWidth, maxNumberWidth, autoFitMode, depth + 1, maxDepth);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        private void ReplaceTextTokenTyped(Corel.Interop.VGCore.Shape shape, Dictionary<string, string> record, Dictionary<string, string> tokenMap, double maxNameWidth, double maxNumberWidth, string autoFitMode)
        {
            string text = string.Empty;
            try { text = shape.Text.Story.Text; }
            catch { return; }

            if (string.IsNullOrEmpty(text)) return;

            // The token must be the entire text of the shape. Text that merely contains a token is
            // left unchanged.
            string rawToken = text.Trim();
            string column;
            if (!tokenMap.TryGetValue(rawToken, out column) || string.IsNullOrEmpty(column)) return;

            string newTextVal;
            record.TryGetValue(column, out newTextVal);
            string newText = newTextVal ?? string.Empty;
            // The comparison uses the untrimmed text, so a padded token whose value equals the
            // trimmed text is still rewritten.
            if (newText == text) return;

            ApplyTextValueTyped(shape, column, newText, maxNameWidth, maxNumberWidth, autoFitMode);
        }

        /// <summary>
        /// Assigns new text to a text-shape, center-preserved, and fits nama/nomor columns to their
        /// slot width.
        /// </summary>
        private void ApplyTextValueTyped(Corel.Interop.VGCore.Shape shape, string column, string newText, double maxNameWidth, double maxNumberWidth, string autoFitMode)
        {
            // The center is captured before the text changes and restored afterwards. This keeps
            // the shape centered on its original X, whatever width the new text produces.
            double centerX = 0;
            try { centerX = shape.CenterX; } catch { }

            try { shape.Text.Story.Text = newText; }
            catch
            {
                // This fallback writes the text through set_Contents when the Story assignment
                // throws. If both fail, fitting is skipped.
                try { shape.Text.set_Contents(Corel.Interop.VGCore.cdrTextFrames.cdrAnsiTextFrames, newText); }
                catch { return; }
            }
            try { shape.CenterX = centerX; } catch { }

            bool isNama = string.Equals(column, "nama", StringComparison.OrdinalIgnoreCase);
            bool isNomor = string.Equals(column, "nomor", StringComparison.OrdinalIgnoreCase);
            // A nomor value uses the number slot, and every other column uses the name slot. Only
            // nama and nomor are fitted, and a slot width of 0 or less turns fitting off.
            double slotWidth = isNomor ? maxNumberWidth : maxNameWidth;
            if ((isNama || isNomor) && slotWidth > 0)
            {
                try
                {
                    double winW = shape.SizeWidth;
                    // Worked example: a width of 120 with a slot of 100 gives a ratio of 0.8333
                    // and a new width of 100. Unless the mode is nonuniform, the height is scaled
                    // by the same ratio.
                    if (winW > slotWidth + 1e-6)
                    {
                        double ratio = slotWidth / winW;
                        // Resizing can move the center, so both coordinates are restored after the
                        // size changes.
                        double originalCenterY = shape.CenterY;
                        shape.SizeWidth = winW * ratio;
                        if (!string.Equals(autoFitMode, "nonuniform", StringComparison.OrdinalIgnoreCase))
                            shape.SizeHeight = shape.SizeHeight * ratio;
                        shape.CenterX = centerX;
                        shape.CenterY = originalCenterY;
                    }
                }
                catch { }
            }
        }
    }
}

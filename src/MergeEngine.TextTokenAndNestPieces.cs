/*
 * Replaces a shape's placeholder text with a value from a data record, and splits shapes into
 * pieces for nesting. ReplaceTextToken looks up the trimmed text in tokenMap to find a column name
 * and reads that column from the record. It writes the value back while keeping the horizontal
 * center, then scales "nama" or "nomor" text down to a width limit. NestPiecesOf yields a shape's
 * readable sub-shapes when ungrouping is requested, otherwise the shape itself.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace KitFlow
{
    public partial class MergeEngine
    {
        private void ReplaceTextToken(dynamic shape, Dictionary<string, string> record, Dictionary<string, string> tokenMap, double maxNameWidth, double maxNumberWidth, string autoFitMode)
        {
            string txt = string.Empty;
            try { txt = (string)shape.Text.Story.Text; } catch { return; }
            if (string.IsNullOrEmpty(txt)) return;

            string token = txt.Trim();
            // Text that does not match a mapped token after trimming is left unchanged.
            if (!tokenMap.TryGetValue(token, out string colName) || string.IsNullOrEmpty(colName)) return;

            record.TryGetValue(colName, out string val);
            string newVal = val ?? string.Empty;
            if (newVal == txt) return;

            // Anchor shape at horizontal center
            double centerX = 0;
            // Captured before the text changes, because new text changes the width and would shift
            // the center.
            try { centerX = (double)shape.CenterX; } catch { }

            // Replace text
            try { shape.Text.Story.Text = newVal; }
            catch
            {
                // Fallback when Story cannot be assigned; if both writes fail, no recentering or
                // fitting happens.
                try { shape.Text.Contents = newVal; }
                catch { return; }
            }

            // Restore center
            try { shape.CenterX = centerX; } catch { }

            bool isName = string.Equals(colName, "nama", StringComparison.OrdinalIgnoreCase);
            bool isNomor = string.Equals(colName, "nomor", StringComparison.OrdinalIgnoreCase);
            // "nomor" uses the number limit; every other column uses the name limit.
            double limit = isNomor ? maxNumberWidth : maxNameWidth;

            if ((isName || isNomor) && limit > 0)
            {
                try
                {
                    double w = (double)shape.SizeWidth;
                    // The small tolerance skips rescaling when the width exceeds the limit only by
                    // rounding.
                    if (w > limit + 0.000001)
                    {
                        // Example: width 120, limit 100 gives a ratio of 0.8333 and a new width of
                        // 100; the height is scaled by the same ratio unless the mode is
                        // "nonuniform".
                        double ratio = limit / w;
                        double centerY = (double)shape.CenterY;
                        shape.SizeWidth = w * ratio;
                        if (!string.Equals(autoFitMode, "nonuniform", StringComparison.OrdinalIgnoreCase))
                            shape.SizeHeight = (double)shape.SizeHeight * ratio;
                        shape.CenterX = centerX;
                        shape.CenterY = centerY;
                    }
                }
                catch { }
            }
        }

        private static IEnumerable<Shape> NestPiecesOf(Shape shape, bool ungroup)
        {
            if (ungroup)
            {
                var children = new List<Shape>();
                try
                {
                    dynamic subs = shape.Shapes;
                    int cnt = (int)subs.Count;
                    // The sub-shape collection is indexed from 1.
                    for (int i = 1; i <= cnt; i++)
                    {
                        try { children.Add(subs.Item(i)); } catch { }
                    }
                }
                catch { }
                // When no children were read, the shape is yielded whole.
                if (children.Count > 0)
                {
                    foreach (var c in children) yield return c;
                    yield break;
                }
            }
            yield return shape;
        }
    }
}

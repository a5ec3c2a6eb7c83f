/*
 * Helpers for a merge pass over shapes: splitting groups one level, finding placeholder text in a
 * depth-limited walk, and labelling records. UngroupOnce turns a shape list into a flatter list.
 * ProcessVectorFontsRecursive looks up each text shape's trimmed text in tokenMap; when it maps to
 * the number or name field, it passes that record value to ReplaceTextWithVectorFont. Most shape
 * access sits in empty catches, so a shape that fails is skipped or kept rather than stopping the
 * pass.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace KitFlow
{
    public partial class MergeEngine
    {
        /// <summary>Ungroups each group shape by one level and returns its direct children; shapes that are not groups
        /// or cannot be ungrouped are returned unchanged. Every access and Ungroup call is guarded by try-catch.</summary>
        private static List<Corel.Interop.VGCore.Shape> UngroupOnce(List<Corel.Interop.VGCore.Shape> shapes)
        {
            var results = new List<Corel.Interop.VGCore.Shape>();
            foreach (var shape in shapes)
            {
                // Children are read before ungrouping so they can stand in for the group once it
                // is dissolved.
                var children = new List<Corel.Interop.VGCore.Shape>();
                try
                {
                    var subShapes = shape.Shapes;
                    // The loop runs from 1 to Count because the collection is 1-based, and a child
                    // that cannot be read is left out.
                    for (int si = 1; si <= subShapes.Count; si++)
                    {
                        try { children.Add(subShapes[si]); } catch { }
                    }
                }
                catch { }

                // With no readable children, as for a plain shape or a failed Shapes access, the
                // shape passes through unchanged.
                if (children.Count > 0)
                {
                    bool ungrouped = false;
                    // Ungroup is tried first and UngroupEx only if it throws. If both fail, the
                    // group is kept, so a three-child group yields either three results or itself.
                    try { shape.Ungroup(); ungrouped = true; } catch { }
                    if (!ungrouped)
                    {
                        try { shape.UngroupEx(); ungrouped = true; } catch { }
                    }
                    if (ungrouped)
                        results.AddRange(children);
                    else
                        results.Add(shape);
                }
                else
                {
                    results.Add(shape);
                }
            }
            return results;
        }

        /// <summary>Recursively traverses shape objects to find text matching a vector font placeholder token.</summary>
        private void ProcessVectorFontsRecursive(
            Corel.Interop.VGCore.Shape shape,
            Dictionary<string, string> record,
            dynamic corelApp,
            dynamic doc,
            bool useVectorNumber,
            bool useVectorName,
            List<object> generatedVectors,
            Dictionary<string, string> tokenMap,
            int depth = 0,
            int maxDepth = 6)
        {
            // Depth starts at 0, so with the default maxDepth of 6 at most seven nesting levels
            // are visited.
            if (depth > maxDepth) return;

            int sType = 0;
            try { sType = (int)shape.Type; } catch { }

            // Simple non-text shapes carry no placeholder text.
            if (sType >= 1 && sType <= 5) return;

            if (sType == (int)Corel.Interop.VGCore.cdrShapeType.cdrTextShape)
            {
                string text = string.Empty;
                bool gotText = false;
                // Story text is read first, and the frame contents are read only as a fallback.
                try { text = shape.Text.Story.Text; gotText = true; } catch { }
                if (!gotText)
                {
                    try { text = shape.Text.get_Contents((Corel.Interop.VGCore.cdrTextFrames)2); gotText = true; } catch { }
                }

                if (gotText && !string.IsNullOrEmpty(text))
                {
                    string token = text.Trim();
                    string? field;
                    // An unmapped token leaves field null, so both comparisons below are false and
                    // the shape is ignored.
                    tokenMap.TryGetValue(token, out field);
                    bool isNumber = useVectorNumber && string.Equals(field, "nomor", StringComparison.OrdinalIgnoreCase);
                    bool isName = useVectorName && string.Equals(field, "nama", StringComparison.OrdinalIgnoreCase);
                    if (isNumber | isName)
                    {
                        // If both flags match, the number field wins, since isNumber picks both
                        // keys.
                        string fontKey = isNumber ? "font_nomor" : "font_nama";
                        string valueKey = isNumber ? "nomor" : "nama";
                        string value;
                        // A missing or empty record value leaves the placeholder text as it is.
                        if (record.TryGetValue(valueKey, out value) && !string.IsNullOrEmpty(value))
                        {
                            ReplaceTextWithVectorFont(shape, value.Trim(), fontKey, doc, corelApp, generatedVectors);
                        }
                    }
                }
            }
            else
            {
                try
                {
                    var subShapes = shape.Shapes;
                    for (int i = subShapes.Count; i >= 1; i--)
                    {
                        // A child whose walk throws is skipped, and the earlier siblings are still
                        // visited.
                        try
                        {
                            ProcessVectorFontsRecursive(subShapes[i], record, corelApp, doc, useVectorNumber, useVectorName, generatedVectors, tokenMap, depth + 1, maxDepth);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        private static void LogDebug(string msg)
        {
        }

        private static string GetRecordLabel(Dictionary<string, string> record, int index)
        {
            string v;
            // The label comes from ID-pcs first, then nama, then the zero-padded index, so index 7
            // gives Record_0007.
            if (record.TryGetValue("ID-pcs", out v) && !string.IsNullOrWhiteSpace(v)) return v;
            if (record.TryGetValue("nama", out v) && !string.IsNullOrWhiteSpace(v)) return v;
            return $"Record_{index:D4}";
        }
    }
}

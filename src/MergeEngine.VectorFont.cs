using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace KitFlow
{
    public partial class MergeEngine
    {
        #region Font Variable System

        /// <summary>
        /// Keyed by group name with the default case-sensitive comparer, while the name search
        /// itself ignores case. A null result is cached as well, so a group added later is not
        /// found.
        /// </summary>
        private readonly Dictionary<string, Shape> _fontGroupCache = new Dictionary<string, Shape>();
        /// <summary>
        /// Glyph maps per group, built once from the group's direct children.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Shape>> _charShapeCache = new Dictionary<string, Dictionary<string, Shape>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records every character that had no glyph in its group.
        /// </summary>
        private readonly HashSet<string> _missingGlyphs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Convert text shape to vector and replace with individual character vectors.
        /// Each character is taken from a font group matching the groupName.
        /// </summary>
        private void ReplaceTextWithVectorFont(
            Shape textShape, string textVal, string groupName,
            dynamic doc, dynamic corelApp,
            List<object> generatedVectors)
        {
            // 1) Find font group
            Shape fontGroup = GetFontGroup(groupName, doc);
            if (fontGroup == null) { LogDebug("fontGroup " + groupName + " NOT FOUND"); return; }

            // 2) Activate doc
            Document docVg = null;
            try { docVg = (Document)doc; } catch { }

            // 3) Text shape info
            double textLeft = 0, textTop = 0, textH = 0, textW = 0, textCenterX = 0, textCenterY = 0;
            int hAlign = (int)cdrAlignment.cdrLeftAlignment;
            try {
                textLeft = textShape.LeftX;
                textTop = textShape.TopY;
                textH = textShape.SizeHeight;
                textW = textShape.SizeWidth;
                textCenterX = textShape.CenterX;
                textCenterY = textShape.CenterY;
                hAlign = (int)textShape.Text.Story.Alignment;
            } catch { return; }

            // 4) Foreach character: find matching char shape files
            var charShapes = new List<Shape>();

            foreach (char ch in textVal)
            {
                string charStr = ch.ToString();

                // Whitespace characters yield a null placeholder, which the layout loop turns into
                // a gap.
                if (string.IsNullOrWhiteSpace(charStr))
                {
                    // Non-printing char: skip, keep stream mapping intact via null sentinel
                    charShapes.Add(null);
                    continue;
                }

                Shape charShape = GetCharShape(fontGroup, groupName, charStr);

                if (charShape == null)
                {
                    LogDebug("Char shape not found for: " + charStr);
                    // A missing glyph adds no sentinel, so the next letter closes up with no gap
                    // where it would have been.
                    continue;
                }

                // Duplicate the character shape (we can't modify the original in the font group)
                bool copied = false;

                // Try AddCurve first
                try
                {
                    var curve = charShape.Curve;
                    if (curve != null && docVg != null)
                    {
                        // AddCurve builds a new top-level curve on the active page, so the glyph
                        // inside the font group stays untouched.
                        Shape added = (Shape)((dynamic)docVg.ActivePage.Shapes).AddCurve(curve);
                        if (added != null)
                        {
                            charShapes.Add(added);
                            copied = true;
                            LogDebug("AddCurve success for " + charStr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogDebug("AddCurve error for " + charStr + ": " + ex.Message);
                }

                // Once AddCurve has produced a copy, the Duplicate fallback is skipped, so each
                // glyph is added only once.
                if (copied) continue;

                // Fallback: Duplicate
                try
                {
                    Shape dup = charShape.Duplicate(0, 0);
                    // A duplicate stays inside the font group, so it is taken out of it before
                    // being grouped. Failures are ignored.
                    try { ((dynamic)dup).RemoveFromGroup(); LogDebug("RemoveFromGroup success for " + charStr); }
                    catch { }
                    try { if (docVg != null) dup.MoveToLayer(docVg.ActiveLayer); else dup.MoveToLayer(doc.ActiveLayer); } catch { }
                    charShapes.Add(dup);
                    LogDebug("Duplicate fallback success for " + charStr);
                }
                catch (Exception ex2)
                {
                    LogDebug("Duplicate fallback error for " + charStr + ": " + ex2.Message);
                }
            }

            // This check passes even when every entry is a null sentinel. That case is stopped by
            // the validShapes check below.
            if (charShapes.Count == 0) return;

            // 5) Scale all to match text height, then arrange left-to-right
            double charGap = textH * 0.1;
            double xPos = 0;
            var validShapes = new List<Shape>();

            for (int ci = 0; ci < charShapes.Count; ci++)
            {
                Shape cs = charShapes[ci];
                // A null sentinel advances the pen by half the text height. Example: a text 20
                // high leaves a 10-wide space.
                if (cs == null) { xPos += textH * 0.5; continue; } // non-printing char = space gap
                try
                {
                    double origH = cs.SizeHeight;
                    // A zero-height glyph would make the scale divide by zero, so its height
                    // counts as the text height and its scale becomes 1.
                    if (origH <= 0) origH = textH;
                    double scale = textH / origH;

                    cs.SizeHeight = textH;
                    // The width is scaled by the same factor as the height, so the glyph keeps its
                    // aspect ratio.
                    cs.SizeWidth = cs.SizeWidth * scale;
                    // The row is built from x = 0. Only the group is moved onto the text
                    // afterwards, in step 7.
                    cs.LeftX = xPos;
                    cs.CenterY = textCenterY;

                    xPos += cs.SizeWidth + charGap;
                    validShapes.Add(cs);
                }
                catch
                {
                    // A glyph that cannot be sized is deleted, so no stray copy stays on the page.
                    try { cs.Delete(); } catch { }
                }
            }

            if (validShapes.Count == 0) return;

            // 6) Group everything
            Shape finalShape = null;
            try
            {
                ShapeRange shapeRange = corelApp.CreateShapeRange();
                foreach (var vs in validShapes)
                    shapeRange.Add(vs);
                // The letters go into one group so that alignment and the width clamp act on the
                // word as a whole.
                finalShape = shapeRange.Group();
            }
            catch
            {
                // If grouping fails, the loose copies are deleted and the original text is left in
                // place.
                foreach (var vs in validShapes)
                    try { vs.Delete(); } catch { }
                return;
            }

            if (finalShape == null) return;

            // 7) Align based on original text alignment
            double totalWidth = xPos - charGap;
            try
            {
                if (hAlign == (int)cdrAlignment.cdrCenterAlignment)
                {
                    // Center
                    finalShape.CenterX = textCenterX;
                }
                else if (hAlign == (int)cdrAlignment.cdrRightAlignment)
                {
                    // Right
                    finalShape.LeftX = textLeft + textW - totalWidth;
                }
                else // Left or Full
                {
                    // Left and justified text are pinned to the original text's left edge.
                    finalShape.LeftX = textLeft;
                }
                finalShape.CenterY = textCenterY;

                // Final width clamp: a row shrunk to the text's width fills the text's box.
                if (totalWidth > textW && textW > 0)
                {
                    finalShape.SizeWidth = textW;
                    finalShape.CenterX = textCenterX;
                }
            }
            catch { }

            // 8) Delete original text shape
            try { textShape.Delete(); } catch { try { textShape.Visible = false; } catch { } }

            if (finalShape != null)
            {
                generatedVectors.Add(finalShape);
            }
        }

        /// <summary>
        /// Check if a font group with a matching name exists.
        /// </summary>
        public static bool HasFontGroup(object doc, string groupName)
        {
            try
            {
                Document docVg = (Document)doc;
                // Search top-level shapes
                Shape found = FindShapeByNameRecursive(docVg.ActivePage.Shapes, groupName);
                if (found != null) return true;

                // Also search all pages
                foreach (Page p in docVg.Pages)
                {
                    found = FindShapeByNameRecursive(p.Shapes, groupName);
                    if (found != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Get a font group by name, with caching.
        /// </summary>
        private Shape GetFontGroup(string groupName, dynamic doc)
        {
            Shape cached;
            // A cached null counts as a hit, so a missing group is not searched for again.
            if (_fontGroupCache.TryGetValue(groupName, out cached)) return cached;

            Shape result = null;
            try
            {
                Document docVg = (Document)doc;
                // The active page is searched first, then every page. The first match wins.
                result = FindShapeByNameRecursive(docVg.ActivePage.Shapes, groupName);
                if (result == null)
                {
                    foreach (Page p in docVg.Pages)
                    {
                        result = FindShapeByNameRecursive(p.Shapes, groupName);
                        if (result != null) break;
                    }
                }
            }
            catch { }

            _fontGroupCache[groupName] = result;
            return result;
        }

        /// <summary>
        /// Get a character shape from the font group by name.
        /// </summary>
        private Shape GetCharShape(Shape fontGroup, string groupName, string charStr)
        {
            Dictionary<string, Shape> map;
            if (!_charShapeCache.TryGetValue(groupName, out map))
            {
                map = new Dictionary<string, Shape>(StringComparer.Ordinal);
                try
                {
                    Shapes shapes = fontGroup.Shapes;
                    // COM collections are 1-based, so the index runs from 1 up to Count inclusive.
                    for (int i = shapes.Count, j = 1; j <= i; j++)
                    {
                        Shape shape = shapes[j];
                        string name = "";
                        try { name = (shape.Name ?? "").Trim(); } catch { }
                        // Names are trimmed and matched by case first, so "a" and "A" keep their
                        // own glyphs. The first child with a name wins, and later duplicates are
                        // ignored.
                        if (!string.IsNullOrEmpty(name) && !map.ContainsKey(name))
                            map[name] = shape;
                    }
                }
                catch { }
                _charShapeCache[groupName] = map;
            }

            Shape found;
            // A letter with no glyph of its own case takes the other case's glyph.
            if (map.TryGetValue(charStr, out found) || map.TryGetValue(charStr.ToUpperInvariant(), out found) || map.TryGetValue(charStr.ToLowerInvariant(), out found)) return found;

            // This records the miss. A null return makes the caller skip the character.
            _missingGlyphs.Add(charStr);
            return null;
        }

        /// <summary>
        /// Recursively find a shape by name (case-insensitive).
        /// </summary>
        private static Shape FindShapeByNameRecursive(Shapes container, string name)
        {
            try
            {
                int count = container.Count;
                for (int i = 1; i <= count; i++)
                {
                    Shape shape;
                    try { shape = container[i]; }
                    catch { continue; }

                    string shapeName = "";
                    try { shapeName = (shape.Name ?? "").Trim(); } catch { }

                    // Every shape is checked before any search goes into its children, so a group
                    // with a matching name is returned itself.
                    if (shapeName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return shape;
                    }

                    // Check if it's a group and recurse
                    int shapeType = 0;
                    try { shapeType = (int)shape.Type; } catch { }
                    // Only groups are searched further. Shapes nested inside other kinds of
                    // container are not reached.
                    if (shapeType == (int)cdrShapeType.cdrGroupShape)
                    {
                        Shapes children = null;
                        try { children = shape.Shapes; } catch { }
                        if (children != null)
                        {
                            // Depth-first: the first match inside a group is returned before later
                            // siblings are looked at.
                            Shape found = FindShapeByNameRecursive(children, name);
                            if (found != null) return found;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        #endregion

        private sealed class TokenPathEntry
        {
            public int Root;
            public int[] Path = Array.Empty<int>();
            public string Column = "";
        }
    }
}

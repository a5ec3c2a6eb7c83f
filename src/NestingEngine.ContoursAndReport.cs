/*
 * Helpers for a nesting engine that works on CorelDRAW shapes through the VGCore interop. They
 * pick a representative silhouette curve inside a shape, extract its contour at a tolerance
 * expressed in the document's unit, derive display names and grouping keys, shift extracted parts,
 * and format the warning and summary text. Almost every read from the host object model sits in
 * its own try/catch, so a failing property falls back to a default (0.5 tolerance, empty name,
 * zero area, false or null) instead of throwing. PreExtractContour and TryNestKey both go through
 * SilhouetteCurveOf, so they choose the same child for a given shape.
 */
using System;
using System.Globalization;
using Clipper2Lib;
using Corel.Interop.VGCore;
using KitFlow.TrueContour;

namespace KitFlow
{
    public partial class NestingEngine
    {
        /// <summary>Extracts the contour of a shape (its silhouette curve when one is found),
        /// using a 0.3 mm tolerance converted to the active document's unit.</summary>
        public static ExtractedPart PreExtractContour(object corelApp, Shape shape, bool unionGroups)
        {
            try
            {
                // Fallback used if the host conversion fails. It is in document units, not
                // millimetres, so its physical size depends on the document's unit.
                double tolerance = 0.5;
                try
                {
                    dynamic app = corelApp;
                    dynamic doc = app.ActiveDocument;
                    // Turns 0.3 mm into the document's unit. For a document in inches this is 0.3
                    // / 25.4 ≈ 0.0118.
                    tolerance = (double)app.ConvertUnits(0.3, (int)cdrUnit.cdrMillimeter, (int)doc.Unit);
                }
                catch
                {
                }
                // Rejects a zero or negative conversion result, which would not be usable as a
                // tolerance.
                if (tolerance <= 0.0) tolerance = 0.5;
                Shape silhouette = SilhouetteCurveOf(shape);
                // When no silhouette is found (text, or a group whose children are all text or
                // unreadable), the whole shape is extracted instead. Any exception here or above
                // makes the method return null.
                return ContourExtractor.Extract(silhouette ?? shape, tolerance, 1200, unionGroups, true);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for two or more parts that are all non-null and share one non-empty Signature,
        /// compared ordinally. A single part, a null entry or an empty signature gives false.
        /// </summary>
        private static bool AllUniform(ExtractedPart[] parts)
        {
            if (parts == null || parts.Length < 2) return false;
            string signature = null;
            foreach (ExtractedPart part in parts)
            {
                if (part == null || string.IsNullOrEmpty(part.Signature)) return false;
                if (signature == null) signature = part.Signature;
                else if (!string.Equals(signature, part.Signature, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>Name of the shape, or for a group the name of its largest named child.</summary>
        public static string GroupNameOf(Shape shape)
        {
            try
            {
                string name = shape.Name;
                // A non-blank own name wins at once, trimmed. A failed read falls through to the
                // child search.
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch
            {
            }
            string best = "";
            double bestArea = -1.0;
            try
            {
                // Only groups are searched, so an unnamed non-group shape yields "".
                if (shape.Type == cdrShapeType.cdrGroupShape)
                {
                    Shapes children = shape.Shapes;
                    int count = children.Count;
                    // VGCore collections are 1-based, so indices run from 1 to Count.
                    for (int j = 1; j <= count; j++)
                    {
                        Shape child;
                        try
                        {
                            child = children[j];
                        }
                        catch
                        {
                            continue;
                        }
                        int type = -1;
                        try
                        {
                            type = (int)child.Type;
                        }
                        catch
                        {
                        }
                        if (type == (int)cdrShapeType.cdrTextShape) continue;
                        // The recursion finds names inside nested groups, with each child's own
                        // name taking precedence.
                        string childName = GroupNameOf(child);
                        if (string.IsNullOrWhiteSpace(childName)) continue;
                        double area = 0.0;
                        try
                        {
                            area = child.SizeWidth * child.SizeHeight;
                        }
                        catch
                        {
                        }
                        // Strict > keeps the first child among equal areas. Because bestArea
                        // starts at -1, a named child whose area is zero or unreadable can still
                        // be chosen.
                        if (area > bestArea)
                        {
                            bestArea = area;
                            best = childName;
                        }
                    }
                }
            }
            catch
            {
            }
            return best;
        }

        /// <summary>
        /// Builds a new part with every loop point, the bounding box and the offset shifted by (dx,
        /// dy). Area, point count, signature, method and the fallback flag are copied unchanged.
        /// For example, MinX 10 with dx 5 becomes 15. The source loops are not modified.
        /// </summary>
        private static ExtractedPart TranslatePart(ExtractedPart s, double dx, double dy)
        {
            var loops = new PathsD();
            foreach (PathD loop in s.Loops)
            {
                var moved = new PathD(loop.Count);
                foreach (PointD pt in loop) moved.Add(new PointD(pt.x + dx, pt.y + dy));
                loops.Add(moved);
            }
            return new ExtractedPart
            {
                Loops = loops,
                MinX = s.MinX + dx,
                MinY = s.MinY + dy,
                MaxX = s.MaxX + dx,
                MaxY = s.MaxY + dy,
                OffsetX = s.OffsetX + dx,
                OffsetY = s.OffsetY + dy,
                Area = s.Area,
                PointCount = s.PointCount,
                IsFallbackBox = s.IsFallbackBox,
                Signature = s.Signature,
                Method = s.Method
            };
        }

        /// <summary>Finds the silhouette curve of a shape: the first named non-group child,
        /// otherwise the largest child (searching nested groups). Text yields null.</summary>
        private static Shape SilhouetteCurveOf(Shape shape)
        {
            int shapeType = -1;
            try
            {
                shapeType = (int)shape.Type;
            }
            catch
            {
            }
            // Text has no silhouette, so callers receive null.
            if (shapeType == (int)cdrShapeType.cdrTextShape) return null;

            Shapes children = null;
            int count = 0;
            try
            {
                children = shape.Shapes;
                count = children.Count;
            }
            catch
            {
                count = 0;
            }
            // A shape without children, or whose children cannot be read, is its own silhouette.
            if (children == null || count <= 0) return shape;

            Shape best = null;
            double bestArea = -1.0;
            for (int j = 1; j <= count; j++)
            {
                Shape child;
                try
                {
                    child = children[j];
                }
                catch
                {
                    continue;
                }
                int type = -1;
                try
                {
                    type = (int)child.Type;
                }
                catch
                {
                }
                if (type == (int)cdrShapeType.cdrTextShape) continue;
                if (type != (int)cdrShapeType.cdrGroupShape)
                {
                    string name = "";
                    try
                    {
                        name = child.Name ?? "";
                    }
                    catch
                    {
                    }
                    // The first named non-group child returns immediately, even when a larger
                    // unnamed child comes before or after it.
                    if (!string.IsNullOrWhiteSpace(name)) return child;
                    double area = 0.0;
                    try
                    {
                        area = child.SizeWidth * child.SizeHeight;
                    }
                    catch
                    {
                    }
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = child;
                    }
                }
                else
                {
                    // A nested group's pick competes only by area here. A named curve found inside
                    // it does not end this outer loop.
                    Shape inner = SilhouetteCurveOf(child);
                    if (inner != null)
                    {
                        double area = 0.0;
                        try
                        {
                            area = inner.SizeWidth * inner.SizeHeight;
                        }
                        catch
                        {
                        }
                        if (area > bestArea)
                        {
                            bestArea = area;
                            best = inner;
                        }
                    }
                }
            }
            // Null when every child is text or unreadable.
            return best;
        }

        /// <summary>Builds the nesting key GROUP_NAME|WxH for a shape from its silhouette.</summary>
        public static bool TryNestKey(Shape shape, out Shape silShape, out string gname, out string key, out double lx, out double ty)
        {
            // The silhouette's name is preferred. If it is blank, the name comes from GroupNameOf
            // on the original shape.
            silShape = SilhouetteCurveOf(shape);
            gname = "";
            try
            {
                gname = (silShape?.Name ?? "").Trim();
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(gname))
            {
                try
                {
                    gname = GroupNameOf(shape);
                }
                catch
                {
                }
            }
            key = "";
            lx = 0.0;
            ty = 0.0;
            // Without a silhouette or a name, this returns false with an empty key and zero
            // coordinates.
            if (silShape == null || string.IsNullOrEmpty(gname)) return false;
            try
            {
                // Position and size come from the silhouette, not from the whole shape, in
                // document units.
                lx = silShape.LeftX;
                ty = silShape.TopY;
                double width = silShape.SizeWidth;
                double height = silShape.SizeHeight;
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Invariant culture with F2 keeps the key independent of locale. For example, name
                // "Front", width 12.5 and height 7 give "Front|12.50x7.00". Shapes whose names and
                // sizes match to two decimals share a key.
                key = gname + "|" + width.ToString("F2", inv) + "x" + height.ToString("F2", inv);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns "" when there is nothing to report. When both conditions hold, the too-wide
        /// message comes first, then the frame error, joined by " | ".
        /// </summary>
        private static string BuildWarn(int tooWideCount, string frameError)
        {
            string warn = string.Empty;
            if (tooWideCount > 0)
                warn = string.Format("{0} items wider than the material frame — increase the material width.", tooWideCount);
            if (!string.IsNullOrEmpty(frameError))
                warn = string.IsNullOrEmpty(warn) ? frameError : warn + " | " + frameError;
            return warn;
        }

        private static string BuildReport(object corelApp, int pieceCount, int numFrames, double widthDoc, double lengthDoc, double maxUsedLenDoc, double totalPieceArea, double totalUsedArea, string warn)
        {
            // Piece area as a percentage of used area. For example, 600 over 800 gives 75. A used
            // area of 1e-9 or less gives 0, which avoids division by zero.
            double efficiency = totalUsedArea > 1e-9 ? totalPieceArea / totalUsedArea * 100.0 : 0.0;
            double widthCm = widthDoc;
            double lengthCm = lengthDoc;
            double usedCm = maxUsedLenDoc;
            // If conversion fails, the values stay in document units but are still labelled cm in
            // the text.
            try
            {
                dynamic app = corelApp;
                dynamic doc = app.ActiveDocument;
                int unit = (int)doc.Unit;
                widthCm = (double)app.ConvertUnits(widthDoc, unit, (int)cdrUnit.cdrCentimeter);
                lengthCm = (double)app.ConvertUnits(lengthDoc, unit, (int)cdrUnit.cdrCentimeter);
                usedCm = (double)app.ConvertUnits(maxUsedLenDoc, unit, (int)cdrUnit.cdrCentimeter);
            }
            catch
            {
            }
            // F0 rounds every size and the efficiency to whole numbers.
            string report = string.Format("📐 {0} patterns • {1} frames {2:F0}×{3:F0} cm • ", pieceCount, numFrames, widthCm, lengthCm)
                + string.Format("Media used ~{0:F0} cm/frame • efficiency ~{1:F0}%", usedCm, efficiency);
            // Any warning goes on a second line after a warning sign.
            return string.IsNullOrEmpty(warn) ? report : report + "\n⚠\uFE0F " + warn;
        }
    }
}

/*
 * Reads the size and position of each shape and tracks the leftmost left edge and highest top edge
 * as a shared origin. It then converts the frame gap to document units and passes everything to
 * one of three placement routines, chosen by the engine string. Any exception is rethrown as an
 * InvalidOperationException carrying only the original message.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace KitFlow
{
    public partial class NestingEngine
    {
        /// <summary>
        /// Kept in millimetres; Run converts it to document units before handing it to any
        /// placement routine.
        /// </summary>
        private const double FrameGapMm = 50.0;

        public const string FrameName = "KitFlowNestFrame";
        public const string FrameInfoName = "KitFlowFrameInfo";

        public static string Run(List<Shape> shapes, object corelApp, double widthDocUnits, double lengthDocUnits, double gapDocUnits, int rotation, string engine = "csharp", bool groupResult = true, bool unionGroups = false, bool drawFrame = true, Action<string, int, string> progress = null, Dictionary<string, TrueContour.ExtractedPart> preExtractedContours = null, bool newPage = false, bool frameInfo = false)
        {
            // A null or empty list returns an empty string before the document is touched; a
            // negative gap is clamped to zero.
            if (shapes == null || shapes.Count == 0) return string.Empty;
            if (gapDocUnits < 0) gapDocUnits = 0;

            try
            {
                var shapesData = new List<ShapeData>();
                // Shapes with (left, top) of (10, 200) and (5, 150) give minX 5 and maxY 200, and
                // every placement routine receives this pair as its origin.
                double minX = double.MaxValue, maxY = double.MinValue;

                foreach (Shape shape in shapes)
                {
                    // A shape whose properties throw is skipped silently, so it is neither placed
                    // nor counted toward minX or maxY.
                    try
                    {
                        double w = shape.SizeWidth, h = shape.SizeHeight;
                        double lx = shape.LeftX, ty = shape.TopY;

                        shapesData.Add(new ShapeData
                        {
                            Shape = shape,
                            Width = w,
                            Height = h,
                            CurrentLeftX = lx,
                            CurrentTopY = ty
                        });

                        if (lx < minX) minX = lx;
                        if (ty > maxY) maxY = ty;
                    }
                    catch { }
                }

                // Reached when every shape failed to read.
                if (shapesData.Count == 0) return string.Empty;

                double frameGapDoc = FrameGapMm;
                try
                {
                    dynamic doc = ((dynamic)corelApp).ActiveDocument;
                    // The 50 mm frame gap becomes document units. If the conversion throws, the raw
                    // value 50 is kept and read as document units.
                    frameGapDoc = (double)((dynamic)corelApp).ConvertUnits(FrameGapMm, (int)cdrUnit.cdrMillimeter, (int)doc.Unit);
                }
                catch { }

                if (string.Equals(engine, "truecontour", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(engine, "tile", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(engine, "auto", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(engine, "fast", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(engine, "kitflow", StringComparison.OrdinalIgnoreCase))
                {
                    // "auto"/"fast"/"kitflow" all run through true-contour.
                    return RunTrueContour(shapesData, (dynamic)corelApp,
                        widthDocUnits, lengthDocUnits, gapDocUnits,
                        minX, maxY, frameGapDoc, rotation, groupResult, unionGroups, drawFrame,
                        engine.ToLowerInvariant(), progress, preExtractedContours, newPage, frameInfo);
                }

                if (string.Equals(engine, "trueshape", StringComparison.OrdinalIgnoreCase))
                {
                    return RunBottomLeft(shapesData, (dynamic)corelApp,
                        widthDocUnits, lengthDocUnits, gapDocUnits,
                        minX, maxY, frameGapDoc, drawFrame, groupResult);
                }

                // Any other engine name, null included, falls through to the shelf routine, since
                // string.Equals with a null argument returns false.
                return RunShelf(shapesData, (dynamic)corelApp,
                    widthDocUnits, lengthDocUnits, gapDocUnits,
                    minX, maxY, frameGapDoc, drawFrame, groupResult);
            }
            catch (Exception ex)
            {
                // The original exception is not attached as an inner exception, so its type and
                // stack trace are lost.
                throw new InvalidOperationException("Nesting Error: " + ex.Message);
            }
        }
    }
}

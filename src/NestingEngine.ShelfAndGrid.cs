/*
 * Lays out shapes in the drawing application into one or more material frames of fixed width and
 * length, placed left to right, then optionally groups each frame's shapes and returns a report
 * string. RunShelf sorts items tallest first and fills horizontal shelves top down. RunBottomLeft
 * sorts them largest area first and places them on a coarse grid, keeping how deep each column is
 * filled. Both draw one master frame and duplicate it for later frames. Both track each frame's
 * shapes and its deepest extent, then turn those depths into used length and area cost for
 * BuildWarn and BuildReport.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;

namespace KitFlow
{
    public partial class NestingEngine
    {
        private static string RunShelf(List<ShapeData> items, dynamic corelApp, double widthDocUnits, double lengthDocUnits, double gapDocUnits, double baseLeft, double baseTop, double frameGap, bool drawFrame = true, bool groupResult = true)
        {
            // Tallest first means a shelf's first item sets its height and every later item on
            // that shelf is no taller, so it fits between the shelf top and its bottom.
            items.Sort((a, b) => b.Height.CompareTo(a.Height));
            int currentFrame = 0;
            double cursorXFrame = baseLeft;
            double frameTopY = baseTop;
            // Y grows upward, so the frame bottom is top minus length: top 200 and length 100 give
            // bottom 100.
            double frameRightX = cursorXFrame + widthDocUnits;
            double frameBottomY = frameTopY - lengthDocUnits;
            Shape masterFrame = null;
            string frameError = "";

            if (drawFrame)
            {
                masterFrame = DrawFrameShape(corelApp, cursorXFrame, frameTopY, widthDocUnits, lengthDocUnits);
                // A failed frame is only recorded for the warning; layout goes on without an
                // outline.
                if (masterFrame == null) frameError = "failed to draw the material frame.";
            }

            // Both lists are indexed by frame number; frameMaxDepth starts at the frame top (no
            // depth used) and later holds the lowest shelf bottom Y in that frame.
            List<List<Shape>> framesShapes = new List<List<Shape>> { new List<Shape>() };
            List<double> frameMaxDepth = new List<double> { frameTopY };
            double totalObjectAreaUsed = 0;

            int oversizedCount = 0;
            List<Shelf> shelves = new List<Shelf>();
            double actualTop = frameTopY;

            foreach (var item in items)
            {
                Shelf selectedShelf = null;
                // First fit: the earliest shelf with enough width left takes the item; the 1e-6
                // tolerance absorbs rounding at the right edge.
                foreach (var shelf in shelves)
                {
                    if (shelf.CursorX + item.Width <= frameRightX + 1e-6)
                    {
                        selectedShelf = shelf;
                        break;
                    }
                }

                if (selectedShelf == null)
                {
                    double shelfTop = actualTop;
                    // A new frame opens only when the new shelf would pass the bottom and the
                    // frame already has shelves, so an item taller than the frame still lands on
                    // an empty frame's first shelf and overflows it.
                    bool needsNewFrame = (shelfTop - item.Height < frameBottomY - 1e-6 && shelves.Count > 0);

                    if (needsNewFrame)
                    {
                        currentFrame++;
                        // With width 100 and frameGap 10, frame 2 starts at baseLeft + 220.
                        cursorXFrame = baseLeft + currentFrame * (widthDocUnits + frameGap);
                        frameTopY = baseTop;
                        frameRightX = cursorXFrame + widthDocUnits;
                        frameBottomY = frameTopY - lengthDocUnits;

                        if (drawFrame)
                        {
                            // If earlier drawing failed it is retried here; otherwise the master
                            // is duplicated in place, moved to this frame's left edge and sent
                            // behind the placed items.
                            if (masterFrame == null)
                            {
                                masterFrame = DrawFrameShape(corelApp, cursorXFrame, frameTopY, widthDocUnits, lengthDocUnits);
                                if (masterFrame == null && string.IsNullOrEmpty(frameError)) frameError = "failed to create the material frame.";
                            }
                            else
                            {
                                try
                                {
                                    Shape clone = masterFrame.Duplicate(0, 0);
                                    clone.LeftX = cursorXFrame;
                                    clone.OrderToBack();
                                }
                                catch { }
                            }
                        }

                        framesShapes.Add(new List<Shape>());
                        frameMaxDepth.Add(frameTopY);

                        // Shelves of the previous frame are dropped so first fit only searches the
                        // current frame.
                        shelves = new List<Shelf>();
                        actualTop = frameTopY;
                        shelfTop = actualTop;
                    }

                    selectedShelf = new Shelf { Top = shelfTop, CursorX = cursorXFrame, Height = item.Height };
                    shelves.Add(selectedShelf);

                    // The next shelf starts one gap below this shelf's bottom.
                    actualTop = shelfTop - item.Height - gapDocUnits;

                    double shelfBottom = shelfTop - item.Height;
                    if (shelfBottom < frameMaxDepth[currentFrame]) frameMaxDepth[currentFrame] = shelfBottom;
                }

                // An oversized item is counted but still placed; no shelf can fit it, so it opens
                // a new shelf at the left edge and sticks out past the right edge.
                if (item.Width > widthDocUnits + 1e-6) oversizedCount++;

                // Move is relative, so the offset runs from the item's recorded left and top to
                // the shelf cursor and shelf top.
                double moveX = selectedShelf.CursorX - item.CurrentLeftX;
                double moveY = selectedShelf.Top - item.CurrentTopY;

                try { item.Shape.Move(moveX, moveY); } catch { }

                try { framesShapes[currentFrame].Add(item.Shape); } catch { }

                totalObjectAreaUsed += item.Width * item.Height;
                // The cursor advance includes the gap, so the next item on this shelf is spaced
                // from this one.
                selectedShelf.CursorX += item.Width + gapDocUnits;
            }

            if (groupResult)
            {
                GroupFrames(corelApp, framesShapes);
            }

            double actualMaxLengthUsed = 0;
            double docAreaCost = 0;
            for (int f = 0; f < frameMaxDepth.Count; f++)
            {
                // Length is measured from baseTop to the lowest shelf bottom, and cost charges the
                // full frame width: width 100 and depth 40 cost 4000.
                double dLen = baseTop - frameMaxDepth[f];
                if (dLen < 0) dLen = 0;
                docAreaCost += widthDocUnits * dLen;
                if (dLen > actualMaxLengthUsed) actualMaxLengthUsed = dLen;
            }

            string warn = BuildWarn(oversizedCount, frameError);

            return BuildReport(corelApp, items.Count, framesShapes.Count, widthDocUnits, lengthDocUnits, actualMaxLengthUsed, totalObjectAreaUsed, docAreaCost, warn);
        }

        private static string RunBottomLeft(List<ShapeData> items, dynamic corelApp, double widthDocUnits, double lengthDocUnits, double gapDocUnits, double baseLeft, double baseTop, double frameGap, bool drawFrame = true, bool groupResult = true)
        {
            // The grid cell is 5 mm converted to document units, falling back to width/200 and
            // then 1.0, so the divisions below always get a positive cell size.
            const double cellMm = 5.0;

            double cellDocUnits;
            try
            {
                dynamic activeDoc = corelApp.ActiveDocument;
                cellDocUnits = (double)corelApp.ConvertUnits(cellMm, (int)cdrUnit.cdrMillimeter, (int)activeDoc.Unit);
            }
            catch
            {
                cellDocUnits = widthDocUnits / 200.0;
            }
            if (cellDocUnits <= 0) cellDocUnits = widthDocUnits / 200.0;
            if (cellDocUnits <= 0) cellDocUnits = 1.0;

            // Counts round up: width 102 with cell 5 gives 21 columns.
            int cols = Math.Max(1, (int)Math.Ceiling(widthDocUnits / cellDocUnits));
            int maxRows = Math.Max(1, (int)Math.Ceiling(lengthDocUnits / cellDocUnits));

            items.Sort((a, b) => (b.Width * b.Height).CompareTo(a.Width * a.Height));

            // For each frame, colDepths holds each column's first free row counted down from
            // baseTop, and frameMaxDepth holds the deepest row used; all three lists share frame
            // indexes.
            List<int[]> colDepths = new List<int[]>();
            List<int> frameMaxDepth = new List<int>();
            List<List<Shape>> framesShapes = new List<List<Shape>>();
            Shape masterFrame = null;
            string frameError = "";
            int oversizedCount = 0;
            double totalObjectAreaUsed = 0;

            // Appends one entry per list so indexes stay aligned, draws or clones the outline at
            // the new frame's slot, and returns its index.
            int AddFrame()
            {
                int newIndex = colDepths.Count;
                colDepths.Add(new int[cols]);
                frameMaxDepth.Add(0);
                framesShapes.Add(new List<Shape>());
                if (drawFrame)
                {
                    double left = baseLeft + newIndex * (widthDocUnits + frameGap);
                    if (masterFrame == null)
                    {
                        masterFrame = DrawFrameShape(corelApp, left, baseTop, widthDocUnits, lengthDocUnits);
                        if (masterFrame == null && string.IsNullOrEmpty(frameError)) frameError = "failed to create the material frame.";
                    }
                    else
                    {
                        try
                        {
                            Shape clone = masterFrame.Duplicate(0, 0);
                            clone.LeftX = left;
                            clone.OrderToBack();
                        }
                        catch { }
                    }
                }
                return newIndex;
            }

            // Frame 0 exists before any item is placed.
            AddFrame();

            foreach (var item in items)
            {
                // The footprint includes the gap and rounds up: width 12, gap 2 and cell 5 give 3
                // cells.
                int rw = Math.Max(1, (int)Math.Ceiling((item.Width + gapDocUnits) / cellDocUnits));
                int rh = Math.Max(1, (int)Math.Ceiling((item.Height + gapDocUnits) / cellDocUnits));

                if (item.Width > widthDocUnits + 1e-6) oversizedCount++;
                // Clamping to cols leaves an oversized item one window at column 0, from which it
                // overflows to the right.
                int spanW = Math.Min(rw, cols);

                int placedFrame = -1, placedCol = 0, placedRow = 0;

                for (int f = 0; f < colDepths.Count; f++)
                {
                    int[] heights = colDepths[f];

                    // Each window's highest column depth is the row where the item can sit without
                    // overlap, and the lowest such row wins, the leftmost on ties. Depths
                    // [0,4,2,0] with span 2 give maxima 4, 4, 2, so the item goes at column 2, row
                    // 2.
                    int bestCol = -1, bestMax = int.MaxValue;
                    int lastStart = cols - spanW;
                    for (int startCol = 0; startCol <= lastStart; startCol++)
                    {
                        int windowMax = 0;
                        for (int k = 0; k < spanW; k++)
                            if (heights[startCol + k] > windowMax) windowMax = heights[startCol + k];
                        if (windowMax < bestMax)
                        {
                            bestMax = windowMax;
                            bestCol = startCol;
                        }
                    }
                    if (bestCol < 0) continue;
                    // Items that would pass the frame bottom try the next frame; an empty or new
                    // frame takes any item at row 0, even one taller than maxRows.
                    if (bestMax + rh > maxRows && frameMaxDepth[f] > 0) continue;

                    placedFrame = f;
                    placedCol = bestCol;
                    placedRow = bestMax;
                    break;
                }

                // No existing frame took the item, so it starts a new frame at its top-left cell.
                if (placedFrame < 0)
                {
                    placedFrame = AddFrame();
                    placedCol = 0;
                    placedRow = 0;
                }

                int[] target = colDepths[placedFrame];
                int newStart = placedRow + rh;
                // Every spanned column is raised to the item's bottom row, even columns that were
                // shallower, so gaps under the item are not filled later.
                for (int k = 0; k < spanW; k++) target[placedCol + k] = newStart;
                if (newStart > frameMaxDepth[placedFrame]) frameMaxDepth[placedFrame] = newStart;

                // The target is absolute: frame offset plus column offset across, and rows
                // downward from baseTop.
                double moveX = baseLeft + placedFrame * (widthDocUnits + frameGap) + placedCol * cellDocUnits;
                double moveY = baseTop - placedRow * cellDocUnits;

                try
                {
                    item.Shape.Move(moveX - item.CurrentLeftX, moveY - item.CurrentTopY);
                }
                catch
                {
                }

                try { framesShapes[placedFrame].Add(item.Shape); } catch { }
                totalObjectAreaUsed += item.Width * item.Height;
            }

            if (groupResult)
            {
                GroupFrames(corelApp, framesShapes);
            }

            double actualMaxLengthUsed = 0;
            double docAreaCost = 0;
            for (int f = 0; f < frameMaxDepth.Count; f++)
            {
                // The deepest row is converted back to document units; cost is frame width times
                // that depth.
                double dLen = frameMaxDepth[f] * cellDocUnits;
                if (dLen > actualMaxLengthUsed) actualMaxLengthUsed = dLen;
                docAreaCost += widthDocUnits * dLen;
            }

            string warn = BuildWarn(oversizedCount, frameError);
            // colDepths.Count is the number of frames opened.
            return BuildReport(corelApp, items.Count, colDepths.Count, widthDocUnits, lengthDocUnits, actualMaxLengthUsed, totalObjectAreaUsed, docAreaCost, warn);
        }
    }
}

/*
 * Holds the records the nesting code uses for placement and material frames, and adds frames one
 * at a time. AddFrame works on a FrameLayout passed by ref, so the frame error, the master frame
 * and the three per-frame lists it changes reach the caller. Each call appends one entry to
 * colDepths, frameMaxDepth and framesShapes, which keeps the three lists the same length, and it
 * returns the index the new frame has in all of them.
 */
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace KitFlow
{
    public partial class NestingEngine
    {
        private class Shelf
        {
            public double Top;
            public double CursorX;
            public double Height;
        }

        private class ShapeData
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public double CurrentLeftX { get; set; }
            public double CurrentTopY { get; set; }
            public Shape Shape { get; set; } = null;
        }

        private struct FrameLayout
        {
            public List<int[]> colDepths;
            public double baseLeft, widthDocUnits, frameGap;
            public bool drawFrame;
            public Shape masterFrame;
            public dynamic corelApp;
            public double baseTop, lengthDocUnits;
            public string frameError;
            public int cols;
            public List<int> frameMaxDepth;
            public List<List<Shape>> framesShapes;
        }

        private static int AddFrame(ref FrameLayout layout)
        {
            int index = layout.colDepths.Count;
            // Frames sit side by side, each one frame width plus one gap to the right of the last;
            // with baseLeft 10, width 100 and gap 5, frame 2 starts at 10 + 2 * 105 = 220.
            double left = layout.baseLeft + index * (layout.widthDocUnits + layout.frameGap);
            if (layout.drawFrame)
            {
                if (layout.masterFrame == null)
                {
                    // When drawing fails, masterFrame stays null, so the next call tries drawing
                    // again, and a message that is already set is kept.
                    layout.masterFrame = DrawFrameShape(layout.corelApp, left, layout.baseTop, layout.widthDocUnits, layout.lengthDocUnits);
                    if (layout.masterFrame == null && string.IsNullOrEmpty(layout.frameError)) layout.frameError = "failed to draw the material frame.";
                }
                else
                {
                    // Later frames are copies of the first, moved to their own left edge and sent
                    // behind other shapes; an exception here is swallowed, and the frame is still
                    // recorded below.
                    try { var copy = layout.masterFrame.Duplicate(0, 0); copy.LeftX = left; copy.OrderToBack(); } catch {}
                }
            }
            // Each new frame starts with a depth of zero in every column.
            layout.colDepths.Add(new int[layout.cols]);
            layout.frameMaxDepth.Add(0);
            layout.framesShapes.Add(new List<Shape>());
            return index;
        }
    }
}

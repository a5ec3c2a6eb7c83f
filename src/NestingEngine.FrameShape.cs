using Corel.Interop.VGCore;

namespace KitFlow
{
    public partial class NestingEngine
    {
        /// <summary>
        /// Draws a red UNFILLED (transparent fill, visible red outline) rectangle
        /// representing the kit frame borders.
        /// </summary>
        private static Shape DrawFrameShape(object corelApp,
            double frameLeft, double frameTop,
            double widthDocUnits, double lengthDocUnits)
        {
            try
            {
                // Get the active document and its active layer
                dynamic app          = corelApp;
                dynamic activeDoc    = app.ActiveDocument;
                dynamic activeLayer  = activeDoc.ActiveLayer;

                // Try CreateRectangle2 first, fall back to CreateRectangle
                double rectBottomUser = frameTop - lengthDocUnits;
                // Y grows upward here, so the bottom edge is top minus length; for example top 300
                // and length 200 give bottom 100.
                double rectTopUser    = frameTop;
                double rectLeftUser   = frameLeft;
                double rectRightUser  = frameLeft + widthDocUnits;

                dynamic frameShape = null;
                try
                {
                    // CreateRectangle2 takes (X, Y, W, H) where Y is BOTTOM edge
                    frameShape = activeLayer.CreateRectangle2(
                        rectLeftUser,
                        rectBottomUser,
                        widthDocUnits,
                        lengthDocUnits);
                }
                catch
                {
                    // fall back to CreateRectangle(left, top, right, bottom)
                    try
                    {
                        frameShape = activeLayer.CreateRectangle(
                            rectLeftUser,
                            rectTopUser,
                            rectRightUser,
                            rectBottomUser);
                    }
                    catch { }
                }

                // Both create calls failed; returning null lets the caller skip drawing a frame
                // rather than work on a missing shape.
                if (frameShape == null)
                    return null;

                // Name it so it can be recognised as the frame
                try { frameShape.Name = FrameName; } catch { }

                // Put dimensions and position on it
                try { frameShape.SizeWidth  = widthDocUnits; } catch { }
                // Size and position are set again after creation so whichever create call
                // succeeded, the frame ends up exactly width by length with its top-left at
                // (frameLeft, frameTop).
                try { frameShape.SizeHeight = lengthDocUnits; } catch { }
                try { frameShape.LeftX      = frameLeft; } catch { }
                try { frameShape.TopY       = frameTop; } catch { }

                // UNFILLED with red outline
                try { frameShape.Fill.ApplyNoFill(); } catch { }

                double outlineWidth = 0;
                // ConvertUnits turns a fixed 0.25 mm hairline into the document's own unit; if the
                // call fails the width stays 0.
                try { outlineWidth = (double)app.ConvertUnits(0.25, (int)cdrUnit.cdrMillimeter, (int)activeDoc.Unit); } catch { }
                try { frameShape.Outline.Width = outlineWidth; } catch { }
                try { frameShape.Outline.Color.RGBAssign(255, 0, 0); } catch { }

                // Push to back so kit pieces sit visually ON TOP.
                try { frameShape.OrderToBack(); } catch { }

                // Any failure outside the guarded steps also ends in null, so callers must check
                // for null before using the frame.
                return (Shape)frameShape;
            }
            catch
            {
                return null;
            }
        }
    }
}

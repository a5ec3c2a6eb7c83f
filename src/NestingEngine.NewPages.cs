/*
 * Lays out nested pieces on newly appended CorelDRAW pages, one page per sheet of the nest result.
 * Placements are bucketed by sheet. For each sheet a page is added and sized, and every placed
 * shape is moved to that page's layer, optionally turned 180 degrees and shifted to its target
 * corner. Each sheet's shapes are then centred as a block and optionally grouped. Most host calls
 * have their own try block, so a failure skips only that step.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using KitFlow.TrueContour;

namespace KitFlow
{
    public partial class NestingEngine
    {
        private static void PlaceOnNewPages(
            dynamic corelApp,
            NestResult res,
            List<ShapeData> items,
            double widthDocUnits,
            double lengthDocUnits,
            int sheets,
            List<List<Shape>> framesShapes,
            bool groupResult,
            Action<string, int, string> progress)
        {
            try
            {
                // IMPORTANT: pages are created in real document units (not in "% width").
                dynamic doc = corelApp.ActiveDocument;
                List<List<NestPlacement>> placByPage = new List<List<NestPlacement>>();
                // Placements that are unplaced or whose sheet falls outside 0..sheets-1 are
                // dropped and never move.
                for (int i = 0; i < sheets; i++) placByPage.Add(new List<NestPlacement>());
                foreach (var pl in res.Placements)
                {
                    if (pl.Placed && pl.Sheet >= 0 && pl.Sheet < sheets) placByPage[pl.Sheet].Add(pl);
                }

                for (int pi = 0; pi < sheets; pi++)
                {
                    dynamic pg = null;
                    // The new page is the last in the collection; if adding fails the sheet is
                    // skipped, including its progress report.
                    try { doc.AddPages(1); pg = doc.Pages[doc.Pages.Count]; } catch { }
                    if (pg == null) continue;
                    // Activation matters because sizing and the layer lookup below go through the
                    // document's active page.
                    try { pg.Activate(); } catch { }
                    try { doc.ActivePage.SetSize(widthDocUnits, lengthDocUnits); }
                    catch { try { pg.SizeWidth = widthDocUnits; pg.SizeHeight = lengthDocUnits; } catch { } }

                    dynamic layer = null;
                    try { layer = doc.ActivePage.ActiveLayer; } catch { }

                    foreach (var pl in placByPage[pi])
                    {
                        var body = items[pl.Id].Shape;

                        // move onto the page's layer.
                        try { if (layer != null) body.MoveToLayer(layer); } catch { }

                        if (pl.Rotated180)
                        {
                            try
                            {
                                // Bounding-box 180: rotate without stretching.
                                body.Rotate(180);
                            }
                            catch { }
                        }

                        // position the piece on the page.
                        try
                        {
                            // Move is relative, so the offset comes from the current bounds after
                            // rotation: LeftX 3 and target 10 give a shift of 7.
                            var lx = (double)body.LeftX; var by = (double)body.BottomY;
                            body.Move(pl.TargetMinX - lx, pl.TargetMinYFromBottom - by);
                        }
                        catch { }

                        if (pl.Sheet < framesShapes.Count) framesShapes[pl.Sheet].Add(body);
                    }

                    // group the result, one per page, when asked.
                    if (framesShapes[pi].Count > 0)
                    {
                        try
                        {
                            dynamic sr = corelApp.CreateShapeRange();
                            foreach (var s in framesShapes[pi]) { try { sr.Add(s); } catch { } }
                            // Centre the grouped result on the page
                            try
                            {
                                double w = (double)sr.SizeWidth;
                                double h = (double)sr.SizeHeight;
                                double left = (double)sr.LeftX;
                                double bottom = (double)sr.BottomY;
                                // Keeps the pieces' relative layout but centres the block: page
                                // width 100, block width 60, left 5 gives a shift of 15, putting
                                // the left edge at 20.
                                sr.Move((widthDocUnits - w) / 2.0 - left, (lengthDocUnits - h) / 2.0 - bottom);
                            }
                            catch { }
                            if (groupResult && framesShapes[pi].Count >= 2) { try { sr.Group(); } catch { } }
                        }
                        catch { }
                    }
                    // Maps completion onto 92–100; with 4 sheets, finishing page 2 reports 96.
                    if (progress != null) progress("place", (int)(92 + 8.0 * (pi + 1) / Math.Max(1, sheets)), pi + 1 + "/" + sheets);
                }
            }
            catch { }
        }
    }
}

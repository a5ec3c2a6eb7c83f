/*
 * Tests the placers and the contour extraction that NestingEngine uses. The tests check what
 * happens to parts larger than the sheet, packing with 180° rotation, side-by-side grouped tiling
 * at the gap, and how outlines are read from single shapes and from groups. Outline turns a
 * shape's curve nodes into a Clipper2 path, so that overlap can be measured as the area of an
 * intersection.
 */
using System;
using System.Linq;
using Clipper2Lib;
using Corel.Interop.VGCore;
using KitFlow.TrueContour;
using Xunit;

namespace KitFlow.Tests
{
    public class PlacerTests
    {
        private static PathsD Outline(Shape s) =>
            new PathsD { new PathD(s.Curve.GetCurveInfo().Select(e => new PointD(e.PositionX, e.PositionY))) };

        [Fact]
        public void PartsWiderThanTheSheetAreReported()
        {
            var app = new Application();
            var layer = app.ActiveDocument.ActiveLayer;
            // A 400-wide rectangle cannot fit the 300-wide frame, while the 100-wide one can.
            Shape Rect(double w) { var r = layer.CreateRectangle2(0, 0, w, 50); r.Name = "R" + w; return r; }

            string shelf = NestingEngine.Run(new[] { Rect(400), Rect(100) }.ToList(), app, 300, 150, 2, 0, "csharp");
            string contour = NestingEngine.Run(new[] { Rect(400), Rect(100) }.ToList(), app, 300, 150, 2, 0, "truecontour");
            // TilePlacer is given a raw 400×50 loop with no Corel shape behind it.
            var tile = TilePlacer.Place(new[] { new NestInput { Id = 0, Loops = new PathsD { Clipper.MakePath(new double[] { 0, 0, 400, 0, 400, 50, 0, 50 }) } } }, 300, 150, 2);

            Assert.Contains("1 items wider than the material frame", shelf);
            Assert.Contains("1 items wider than the material frame", contour);
            Assert.Contains("1 patterns not placed (larger than the material)", contour);
            Assert.Equal(1, tile.Unplaced);
            // The oversized part stays in the placement list, marked as not placed.
            Assert.False(tile.Placements.Single().Placed);
        }

        [Fact]
        public void RotationBy180LetsTwoTrianglesShareOneSheet()
        {
            var app = new Application();
            var shapes = app.ActiveDocument.ActivePage.Shapes;
            // A right triangle with 100-long legs has its right angle at the origin.
            Shape Triangle() { var t = shapes.AddCurve(new Curve(0, 0, 100, 0, 0, 100)); t.Name = "T"; return t; }

            var still = new[] { Triangle(), Triangle() };
            // On a 101×101 sheet with gap 0, two triangles without rotation need two frames.
            string fixedReport = NestingEngine.Run(still.ToList(), app, 101, 101, 0, 0, "truecontour", drawFrame: false);
            var turned = new[] { Triangle(), Triangle() };
            // With 180° allowed, one triangle turns and the pair fills the square on one sheet.
            string turnedReport = NestingEngine.Run(turned.ToList(), app, 101, 101, 0, 180, "truecontour", drawFrame: false);

            Assert.Contains("• 2 frames", fixedReport);
            Assert.Contains("• 1 frames", turnedReport);
            var overlap = Clipper.Intersect(Outline(turned[0]), Outline(turned[1]), FillRule.NonZero);
            // Overlap below 1 mm² counts as none, because touching along the diagonal gives almost
            // zero area.
            Assert.True(overlap.Sum(p => Math.Abs(Clipper.Area(p))) < 1, "the triangles overlap");
            // The turned triangle has a node 100 right of its left edge at its top, the right
            // angle now at the top right.
            Assert.Contains(turned, t => t.Curve.GetCurveInfo().Any(e => Math.Abs(e.PositionX - t.LeftX - 100) < 0.01 && Math.Abs(e.PositionY - t.TopY) < 0.01));

            // Two halves of a square match in size, vertex count and area, but are not copies of each other.
            // Named apart, they are tiled as two groups.
            var halves = new[] { Triangle(), shapes.AddCurve(new Curve(100, 0, 100, 100, 0, 100)) };
            halves[1].Name = "U";
            // Halves are tiled on a 101×160 sheet with rotation 180 allowed.
            NestingEngine.Run(halves.ToList(), app, 101, 160, 0, 180, "tile", drawFrame: false);
            var halvesOverlap = Clipper.Intersect(Outline(halves[0]), Outline(halves[1]), FillRule.NonZero);
            Assert.True(halvesOverlap.Sum(p => Math.Abs(Clipper.Area(p))) < 1, "the halves overlap");
        }

        [Fact]
        public void GroupedTilingMovesAPartBesideAnotherAtTheGap()
        {
            // Each part is w wide and 95 high.
            NestInput Input(int id, double w) => new NestInput { Id = id, Loops = new PathsD { Clipper.MakePath(new[] { 0, 0, w, 0, w, 95, 0, 95 }) } };

            // The narrow part fits beside the wide one only at the gap's distance from it.
            var beside = TilePlacer.PlaceGrouped(new[] { Input(0, 60), Input(1, 35) }, 100, 100, 2);

            Assert.Equal(1, beside.Sheets);
            // The narrow part starts at 60 + 2 = 62.
            Assert.InRange(beside.Placements.Single(p => p.Id == 1).TargetMinX, 61.98, 62.02);
        }

        [Fact]
        public void ExtractionReadsCurvesDirectlyAndGroupsThroughSvg()
        {
            var app = new Application();
            var layer = app.ActiveDocument.ActiveLayer;
            // The rectangle is at (10, 20), 50 wide and 40 high, so its area is 2000 and its
            // bounds reach (60, 60).
            var a = layer.CreateRectangle2(10, 20, 50, 40);
            var b = layer.CreateRectangle2(60, 20, 30, 10);
            var range = app.CreateShapeRange();
            range.Add(a);
            range.Add(b);
            var group = range.Group();

            // A single rectangle is read from its curve with method "bulk", not a fallback box.
            var curve = ContourExtractor.Extract(a);
            var svg = ContourExtractor.Extract(group);

            Assert.Equal("bulk", curve.Method);
            Assert.False(curve.IsFallbackBox);
            Assert.Equal(2000, curve.Area, 6);
            Assert.Equal(new[] { 10.0, 20, 60, 60 }, new[] { curve.MinX, curve.MinY, curve.MaxX, curve.MaxY });
            Assert.Equal("svg_export", svg.Method);
            Assert.Equal(2, svg.Loops.Count);
            // The group has two loops, and its area is 2000 + 30·10 = 2300.
            Assert.Equal(2300, svg.Area, 3);
            Assert.Equal(new[] { 10.0, 20, 90, 60 }, new[] { svg.MinX, svg.MinY, svg.MaxX, svg.MaxY }.Select(v => Math.Round(v, 6)));
            // (90, 30) is the second rectangle's far top corner, which shows its loop was kept.
            Assert.Contains(svg.Loops, l => l.Any(p => Math.Abs(p.x - 90) < 1e-6 && Math.Abs(p.y - 30) < 1e-6));
        }
    }
}

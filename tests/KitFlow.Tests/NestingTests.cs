/*
 * Tests that merged or generated pieces are packed into material frames by NestingEngine. Pieces
 * and frames are compared as axis-aligned boxes within a 0.01 tolerance. AssertNested is the
 * common check: every piece must lie in exactly one frame, and no two pieces may overlap. Other
 * tests also check the report text, the per-frame area labels and the optional layout with one
 * page per sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using KitFlow.TrueContour;
using Xunit;
using static KitFlow.Tests.Jerseys;

namespace KitFlow.Tests
{
    public class NestingTests
    {
        private const double Tol = 0.01;

        /// <summary>
        /// The box is [left, bottom, right, top], built from LeftX, BottomY, the width and TopY.
        /// </summary>
        private static double[] Box(Shape s) => new[] { s.LeftX, s.BottomY, s.LeftX + s.SizeWidth, s.TopY };

        private static bool Inside(double[] a, double[] frame) =>
            a[0] >= frame[0] - Tol && a[1] >= frame[1] - Tol && a[2] <= frame[2] + Tol && a[3] <= frame[3] + Tol;

        private static bool Overlap(double[] a, double[] b) =>
            Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]) > Tol && Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]) > Tol;

        /// <summary>Every piece lies inside one frame and no two pieces overlap; returns the frames.</summary>
        private static List<Shape> AssertNested(Page page, IList<Shape> pieces)
        {
            // Frames are found recursively by NestingEngine.FrameName among rectangle shapes.
            var frames = page.Shapes.FindShapes(NestingEngine.FrameName, cdrShapeType.cdrRectangleShape, true, null).Cast<Shape>().ToList();
            var boxes = pieces.Select(Box).ToList();
            foreach (var b in boxes) Assert.Single(frames, f => Inside(b, Box(f)));
            // Every pair is checked once, which is quadratic in the number of pieces.
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                    Assert.False(Overlap(boxes[i], boxes[j]), $"pieces {i} and {j} overlap");
            return frames;
        }

        /// <summary>Three records merged into a two-part jersey group, then nested; six pieces in all.</summary>
        private static (Application app, Shape jersey, bool ok, string message) MergeAndNest(string engine, bool newPage = false, bool frameInfo = false)
        {
            var app = new Application();
            var range = app.CreateShapeRange();
            range.Add(Part(app, 0, 0, "Depan"));
            range.Add(Part(app, 120, 0, "Belakang"));
            // The two parts are grouped into one jersey, so each of the three records adds two
            // pieces.
            var jersey = range.Group();
            jersey.Name = "Jersey";
            var (ok, message) = Merge(new MergeEngine(), Rows("nama,nomor,size\nA,1,M\nB,2,M\nC,3,M\n"), app, Sizes("M", Template("M", "Group", jersey)),
                useNesting: true, nestingEngine: engine, nestingNewPage: newPage, nestingFrameInfo: frameInfo);
            return (app, jersey, ok, message);
        }

        [Fact]
        public void MergeThenNestFillsFramesWithLabelsAndReports()
        {
            var (app, jersey, ok, message) = MergeAndNest("truecontour", frameInfo: true);

            Assert.True(ok, message);
            // The frame is 300 by 400 mm, reported as 30×40 cm.
            Assert.Contains("📐 6 patterns • 2 frames 30×40 cm", message);
            Assert.Contains("net48 (fallback: engine exe not found)", message);
            var page = app.ActiveDocument.ActivePage;
            var pieces = page.Shapes.FindShapes(null, cdrShapeType.cdrGroupShape, true, null).Cast<Shape>()
                .Where(s => s.Name.EndsWith(" group") && s.ParentGroup != jersey).ToList();
            Assert.Equal(6, pieces.Count);
            var frames = AssertNested(page, pieces);
            Assert.Equal(2, frames.Count);
            var labels = page.Shapes.FindShapes(NestingEngine.FrameInfoName, cdrShapeType.cdrTextShape, true, null).Cast<Shape>().ToList();
            Assert.Equal(2, labels.Count);
            // The label of the leftmost frame is frame 1. Its area is 0.3 m × 0.4 m = 0.12 m².
            Assert.StartsWith("Frame 1  ·  Area 0.12 m²  ·  Used 0.06 m²", Story(labels.Single(l => Math.Abs(l.LeftX - frames.Min(f => f.LeftX)) < Tol)));
        }

        [Fact]
        public void NestingOnNewPagesPutsEachSheetOnItsOwnPage()
        {
            var (app, _, ok, message) = MergeAndNest("kitflow", newPage: true);

            Assert.True(ok, message);
            var pages = app.ActiveDocument.Pages;
            Assert.Equal(3, pages.Count);
            // Page 1 keeps the template jersey, and the two sheets take pages 2 and 3.
            Assert.Single(TopLevel(pages[1]), s => s.Name == "Jersey");
            int onPages = 0;
            for (int p = 2; p <= 3; p++)
            {
                Assert.Equal(300, pages[p].SizeWidth);
                // Each sheet page holds one top-level shape whose children are the pieces.
                var sheet = Assert.Single(TopLevel(pages[p]));
                onPages += sheet.Shapes.Count;
                Assert.True(Inside(Box(sheet), new double[] { 0, 0, 300, 400 }));
            }
            Assert.Equal(6, onPages);
        }

        /// <summary>
        /// Each case is an engine name plus a flag that picks eight equal pieces instead of mixed
        /// sizes.
        /// </summary>
        public static IEnumerable<object[]> Engines() => new[]
        {
            new object[] { "csharp", false }, new object[] { "trueshape", false }, new object[] { "truecontour", false }, new object[] { "fast", false },
            new object[] { "kitflow", false }, new object[] { "tile", false }, new object[] { "tile", true }, new object[] { "auto", true },
        };

        [Theory]
        [MemberData(nameof(Engines))]
        public void EveryEngineKeepsPiecesInsideFramesWithoutOverlap(string engine, bool uniform)
        {
            var app = new Application();
            var layer = app.ActiveDocument.ActiveLayer;
            // Eight 90×60 pieces need two frames. At most 3 fit across 300 (360 is too wide) and 2
            // down 150 (180 is too tall), which gives 6 per frame. The mixed set covers 3·12600 +
            // 3·3500 + 1800 = 50100 mm², more than one 45000 mm² frame.
            var sizes = uniform ? Enumerable.Repeat(new[] { 90.0, 60.0 }, 8)
                : new[] { new[] { 140.0, 90 }, new[] { 140.0, 90 }, new[] { 140.0, 90 }, new[] { 70.0, 50 }, new[] { 70.0, 50 }, new[] { 70.0, 50 }, new[] { 60.0, 30 } };
            // The pieces start 200 apart at y 1000, well away from where the frames are drawn.
            var pieces = sizes.Select((s, i) => { var r = layer.CreateRectangle2(i * 200, 1000, s[0], s[1]); r.Name = "P" + s[0] + "x" + s[1]; return r; }).ToList();

            // The frame is 300 by 150, which the report shows as 30×15 cm.
            string report = NestingEngine.Run(pieces.ToList(), app, 300, 150, 2, 0, engine, frameInfo: true);

            var page = app.ActiveDocument.ActivePage;
            var frames = AssertNested(page, pieces);
            Assert.Equal(2, frames.Count);
            Assert.StartsWith($"📐 {pieces.Count} patterns • 2 frames 30×15 cm", report);
            // The label check below is skipped for the csharp and trueshape engines.
            if (engine == "csharp" || engine == "trueshape") return;
            // The frame info label reports the area of the pieces on its frame.
            var labels = page.Shapes.FindShapes(NestingEngine.FrameInfoName, cdrShapeType.cdrTextShape, true, null).Cast<Shape>();
            foreach (var frame in frames)
            {
                // Piece areas are in mm², and dividing by 1e6 gives the m² printed on the label.
                double used = pieces.Where(p => Inside(Box(p), Box(frame))).Sum(p => p.SizeWidth * p.SizeHeight) / 1e6;
                Assert.Contains($"Used {used:F2} m²", Story(labels.Single(l => Math.Abs(l.LeftX - frame.LeftX) < Tol)));
            }
        }
    }
}

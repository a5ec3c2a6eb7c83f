/*
 * Tests that rows of a name, number and size table are copied from per-size templates into the
 * page. Each test builds its jersey parts and rows with the shared Jerseys helpers, runs
 * MergeEngine through Merge, and reads the result back as top-level shapes in creation order. The
 * first N shapes are the templates, so the tests skip them to reach the copies. The assertions fix
 * the layout, the text replacement, the report wording and the cancel behaviour.
 */
using System.Linq;
using Corel.Interop.VGCore;
using Xunit;
using static KitFlow.Tests.Jerseys;

namespace KitFlow.Tests
{
    public class MergeTests
    {
        [Fact]
        public void PerPartMergePutsEachRecordBelowTheTemplateAndSkipsUnknownSizes()
        {
            var app = new Application();
            var front = Part(app, 0, 0, "Depan");
            var back = Part(app, 120, 0, "Belakang");
            // Both parts belong to size M. Each record should produce one copy of each part.
            var templates = Sizes("M", Template("M", "Depan", front), Template("M", "Belakang", back));
            Assert.Equal(150, templates["M"]["Depan"].Height);
            // "m" is matched to the M template, so size lookup ignores case. XXL has no template
            // and is only counted in the report.
            var rows = Rows("nama,nomor,size\nBUDIMAN,10,M\nANDI,7,m\nSITI,5,XXL\n");

            var (ok, message) = Merge(new MergeEngine(), rows, app, templates);

            Assert.True(ok, message);
            Assert.Contains("2 records duplicated successfully", message);
            Assert.Contains("1 records skipped (no template for size): XXL (1)", message);
            // The two template parts come first, so skipping them leaves the front and back copy
            // of each placed record.
            var copies = TopLevel(app.ActiveDocument.ActivePage).Skip(2).ToList();
            Assert.Equal(4, copies.Count);
            for (int k = 0; k < 2; k++)
            {
                Assert.Equal(0, copies[2 * k].LeftX, 6);
                // Records stack downwards in steps of 160 from a 150-tall template. Record 0 tops
                // at 150 - 160 = -10 and record 1 at -170, while each part keeps its template x.
                Assert.Equal(150 - 160 * (k + 1), copies[2 * k].TopY, 6);
                Assert.Equal(120, copies[2 * k + 1].LeftX, 6);
            }
            var name = Texts(copies[0]).Single(t => Story(t) == "BUDIMAN");
            Assert.Equal(50, name.CenterX, 6);
            Assert.Equal(new[] { "ANDI", "7" }, Texts(copies[3]).Select(Story));
            // The template's own placeholder texts stay unchanged, so only the copies are filled.
            Assert.Equal(new[] { "NAMA", "00" }, Texts(front).Select(Story));
        }

        [Fact]
        public void GroupMergeToTheRightShrinksLongNames()
        {
            var app = new Application();
            var jersey = Part(app, 0, 0, "Jersey");
            // Builds the group template directly with a single jersey shape and the value 150.
            var templates = Sizes("L", new MergeTemplatePart("L", "Group", app.ActiveDocument.ActivePage, new[] { (object)jersey }.ToList(), 150));
            var rows = Rows("nama,nomor,size\nBARTHOLOMEW,9,L\nBARTHOLOMEW,9,L\n");

            var (ok, message) = Merge(new MergeEngine(), rows, app, templates, direction: "right", maxNameWidth: 33);
            // A second run starts the rightward placement again from 110, which gives the third
            // copy at 110 and not 330.
            var (ok2, _) = Merge(new MergeEngine(), rows.Take(1).ToList(), app, templates, direction: "right", maxNameWidth: 33, autoFitMode: "nonuniform");

            Assert.True(ok && ok2, message);
            var copies = TopLevel(app.ActiveDocument.ActivePage).Skip(1).ToList();
            // The first run places copies at 110 and 220, stepping right by 110.
            Assert.Equal(new[] { 110.0, 220.0, 110.0 }, copies.Select(c => c.LeftX));
            var proportional = Texts(copies[0]).Single(t => Story(t) == "BARTHOLOMEW");
            var widthOnly = Texts(copies[2]).Single(t => Story(t) == "BARTHOLOMEW");
            Assert.Equal(33, proportional.SizeWidth, 6);
            // Proportional fit scales both sides. A name 66 wide and 10 high, squeezed to 33,
            // becomes 10 * 33 / 66 = 5 high.
            Assert.Equal(10 * 33 / 66.0, proportional.SizeHeight, 6);
            Assert.Equal(33, widthOnly.SizeWidth, 6);
            Assert.Equal(10, widthOnly.SizeHeight, 6);
            // Width-only fit keeps the height of 10 and the centre, 110 + 50 = 160.
            Assert.Equal(160, widthOnly.CenterX, 6);
        }

        [Fact]
        public void VectorNamesAreBuiltFromTheFontGroupLetters()
        {
            var app = new Application();
            var jersey = Part(app, 0, 0, "Jersey");
            var font = app.CreateShapeRange();
            // Glyphs are 4 wide, except 'i' at 1 wide, and all are 5 high. They are named by their
            // letter and moved aside to x 500 so they do not sit on the jersey.
            foreach (var letter in "BUDIi")
            {
                double w = letter == 'i' ? 1 : 4;
                var glyph = app.ActiveDocument.ActivePage.Shapes.AddCurve(new Curve(0, 0, w, 0, w, 5, 0, 5));
                glyph.Name = letter.ToString();
                glyph.Move(500, 0);
                font.Add(glyph);
            }
            // The group name is what HasFontGroup looks for. The next two asserts show that a
            // missing name returns false.
            font.Group().Name = "font_nama";
            var doc = app.ActiveDocument;
            Assert.True(MergeEngine.HasFontGroup(doc, "font_nama"));
            Assert.False(MergeEngine.HasFontGroup(doc, "font_nomor"));

            var (ok, message) = Merge(new MergeEngine(), Rows("nama,nomor,size\nBUDI,10,M\nDIBX,7,M\nii,8,M\n"), app,
                Sizes("M", Template("M", "Group", jersey)), useVectorName: true);

            Assert.True(ok, message);
            Assert.Contains("Missing glyphs in the vector font: X", message);
            // Skips the jersey and the font group.
            var results = TopLevel(doc.ActivePage).Skip(2).ToList();
            Assert.Equal(3, results.Count);
            var lettering = Children(results[0].Shapes).Last();
            Assert.Equal(cdrShapeType.cdrGroupShape, lettering.Type);
            Assert.Equal(4, lettering.Shapes.Count);
            // Glyphs 5 high are scaled to 10, a factor of 2. BUDI gives four glyph shapes centred
            // on 50.
            Assert.Equal(10, lettering.SizeHeight, 6);
            Assert.Equal(50, lettering.CenterX, 6);
            Assert.Equal(3, Children(results[1].Shapes).Last().Shapes.Count);
            // Lower-case letters have their own glyphs, and a row narrower than its text keeps the text's left edge.
            var narrow = Children(results[2].Shapes).Last();
            // "ii" is two 1-wide glyphs scaled to 2 each, with 1 between them.
            Assert.Equal(2 + 1 + 2, narrow.SizeWidth, 6);
            Assert.Equal(38, narrow.LeftX, 6);
            // Only the number stays as text when the name is drawn as vectors.
            Assert.Equal(new[] { "10" }, Texts(results[0]).Select(Story));
        }

        [Fact]
        public void CancelEndsTheRun()
        {
            var app = new Application();
            var jersey = Part(app, 0, 0, "Jersey");

            var (ok, message) = Merge(new MergeEngine(), Rows("nama,nomor,size\nA,1,M\nB,2,M\nC,3,M\n"), app,
                Sizes("M", Template("M", "Group", jersey)), e => e.ProgressChanged += (done, total, label) => e.Cancel());

            Assert.False(ok);
            Assert.Equal("Merge cancelled.", message);
            // Only the jersey and one copy remain, so no later record is placed after the cancel.
            Assert.Equal(2, TopLevel(app.ActiveDocument.ActivePage).Count);
        }
    }
}

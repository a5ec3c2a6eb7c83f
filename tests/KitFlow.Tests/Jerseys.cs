/*
 * Builds fixtures for the merge engine on the in-memory host. Part draws one grouped jersey piece,
 * and Template and Sizes wrap selected shapes into the size-to-part lookup the engine takes.
 * Tokens and Rows supply the placeholder map and the parsed CSV rows, and the remaining helpers
 * read back what a merge left on a page. Merge subscribes to Completed before it runs the engine,
 * so the pair it returns stays (false, null) if Completed has not fired by the time Run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Corel.Interop.VGCore;

namespace KitFlow.Tests
{
    /// <summary>Documents as a user has them on the host stand-in, and the inputs the docker hands the merge engine.</summary>
    internal static class Jerseys
    {
        /// <summary>A group: a named 100 x 150 body outline with the NAMA and 00 placeholders on it.</summary>
        public static Shape Part(Application app, double left, double bottom, string name)
        {
            var layer = app.ActiveDocument.ActiveLayer;
            // The body spans (left, bottom) to (left+100, bottom+150). With the stub's text width
            // of 6 per character, NAMA is 24 wide at x 38 to 62 and "00" is 12 wide at x 44 to 56,
            // so both are centred on the body's middle at x 50.
            var body = layer.CreateRectangle2(left, bottom, 100, 150);
            body.Name = name;
            var range = app.CreateShapeRange();
            range.Add(body);
            range.Add(layer.CreateArtisticText(left + 38, bottom + 100, "NAMA"));
            range.Add(layer.CreateArtisticText(left + 44, bottom + 60, "00"));
            // Group puts the group where the rectangle stood and moves all three shapes into it,
            // so the page holds one top-level shape per part.
            var part = range.Group();
            part.Name = name + " group";
            return part;
        }

        public static MergeTemplatePart Template(string size, string part, params Shape[] selection)
        {
            var shapes = selection.Cast<object>().ToList();
            // The page comes from the first shape, so an empty selection throws here, and the
            // height is measured by MergeEngine.CalculateTemplateHeight over the same shapes.
            return new MergeTemplatePart(size, part, selection[0].Application.ActiveDocument.ActivePage, shapes, MergeEngine.CalculateTemplateHeight(shapes));
        }

        public static Dictionary<string, Dictionary<string, MergeTemplatePart>> Sizes(string size, params MergeTemplatePart[] parts)
        {
            var bySize = new Dictionary<string, Dictionary<string, MergeTemplatePart>>(StringComparer.OrdinalIgnoreCase);
            // Both levels ignore case, so "m" finds size "M", and a repeated part name makes
            // ToDictionary throw.
            bySize[size] = parts.ToDictionary(p => p.PartName, StringComparer.OrdinalIgnoreCase);
            return bySize;
        }

        public static Dictionary<string, string> Tokens() =>
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["NAMA"] = "nama", ["00"] = "nomor" };

        public static List<Dictionary<string, string>> Rows(string csv)
        {
            string path = Path.Combine(Path.GetTempPath(), "kitflow-rows-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(path, csv, new UTF8Encoding(false));
            // The rows are already in memory when the finally block deletes the temporary file,
            // and the file is deleted even if parsing throws.
            try { return CsvParser.Parse(path); }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// The Shapes indexer is 1-based, so the indices run from 1 to Count.
        /// </summary>
        public static List<Shape> Children(Shapes shapes) => Enumerable.Range(1, shapes.Count).Select(i => shapes[i]).ToList();

        public static List<Shape> TopLevel(Page page) => Children(page.Shapes);

        public static List<Shape> Texts(Shape shape) => shape.Shapes.FindShapes(null, cdrShapeType.cdrTextShape, true, null).Cast<Shape>().ToList();

        public static string Story(Shape text) => text.Text.Story.Text;

        /// <summary>Runs the merge and returns its Completed outcome.</summary>
        public static (bool ok, string message) Merge(MergeEngine engine, List<Dictionary<string, string>> rows, Application app,
            Dictionary<string, Dictionary<string, MergeTemplatePart>> templates, Action<MergeEngine> setup = null,
            string direction = "down", bool useVectorName = false, bool useNesting = false, string nestingEngine = "csharp",
            double maxNameWidth = 0, string autoFitMode = "proportional", bool nestingUngroup = true, bool nestingNewPage = false, bool nestingFrameInfo = false)
        {
            (bool ok, string message) outcome = (false, null);
            engine.Completed += (ok, message) => outcome = (ok, message);
            setup?.Invoke(engine);
            // Only the values that Merge exposes as parameters vary between tests, and every other
            // positional argument is the same for every call.
            engine.Run(rows, app, templates, direction, 10, false, useVectorName, true, useNesting, 300, 400, 2, 0, nestingEngine, Tokens(),
                maxNameWidth, 0, nestingUngroup, false, true, true, "size", autoFitMode, nestingNewPage, true, nestingFrameInfo);
            return outcome;
        }
    }
}

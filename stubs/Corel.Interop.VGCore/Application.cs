// Stand-in for the CorelDRAW host's interop assembly (Corel.Interop.VGCore): the application, its one
// in-memory document, pages, layers and export. The host itself is not rebuilt; only the members the
// add-in calls are here, doing their work in memory (document units, Y up).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;

namespace Corel.Interop.VGCore
{
    public enum cdrUnit { cdrMillimeter = 3, cdrCentimeter = 4 }
    public enum cdrFilter { cdrSVG = 1 }
    public enum cdrExportRange { cdrSelection = 1 }
    public enum cdrTextFrames { cdrAnsiTextFrames = 0 }
    public enum cdrAlignment { cdrLeftAlignment = 1, cdrRightAlignment = 2, cdrCenterAlignment = 3 }
    public enum cdrShapeType { cdrRectangleShape = 1, cdrCurveShape = 3, cdrTextShape = 6, cdrGroupShape = 7 }
    public enum cdrCurveElementType { cdrElementStart = 0, cdrElementLine = 1, cdrElementCurve = 2, cdrElementControl = 3 }

    public class Application
    {
        internal int NextId;

        public Application() { ActiveDocument = new Document(this); }

        public Document ActiveDocument { get; }
        public ShapeRange ActiveSelectionRange => new ShapeRange(ActiveDocument.Selection, ActiveDocument);
        public AppWindow ActiveWindow { get; } = new AppWindow();
        /// <summary>
        /// Optimization and EventsEnabled are only stored here and nothing reads them, while the
        /// host uses them to hold back screen updates and event firing.
        /// </summary>
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;
        /// <summary>
        /// A fixed string in this stub; the host reports its own version.
        /// </summary>
        public string Version => "25.0";

        public ShapeRange CreateShapeRange() => new ShapeRange();

        /// <summary>
        /// Only millimetres and centimetres convert in this stub, and any other unit throws
        /// ArgumentOutOfRangeException, where the host converts between all of its units.
        /// </summary>
        public double ConvertUnits(double value, int fromUnit, int toUnit) => value * MmPer(fromUnit) / MmPer(toUnit);

        private static double MmPer(int unit)
        {
            if (unit == (int)cdrUnit.cdrMillimeter) return 1.0;
            if (unit == (int)cdrUnit.cdrCentimeter) return 10.0;
            throw new ArgumentOutOfRangeException(nameof(unit));
        }
    }

    public class AppWindow
    {
        /// <summary>Nothing is drawn here, so there is nothing to redraw.</summary>
        public void Refresh() { }
    }

    public class Document
    {
        internal readonly List<Shape> Selection = new List<Shape>();
        private readonly List<Page> _pages = new List<Page>();

        internal Document(Application app)
        {
            Application = app;
            AddPages(1);
            ActivePage = _pages[0];
        }

        internal Application Application { get; }
        /// <summary>
        /// Name and Unit are fixed in this stub whatever the document holds, where the host reports
        /// the document's own name and unit.
        /// </summary>
        public string Name => "Untitled-1";
        public cdrUnit Unit => cdrUnit.cdrMillimeter;
        public Page ActivePage { get; set; }
        public Layer ActiveLayer => ActivePage.ActiveLayer;
        public Pages Pages => new Pages(_pages);

        public void AddPages(int count)
        {
            for (int i = 0; i < count; i++) _pages.Add(new Page(this, _pages.Count + 1));
        }

        /// <summary>The stand-in keeps no undo history, so there is no undo step to open or close.</summary>
        public void BeginCommandGroup(string name) { }
        public void EndCommandGroup() { }
        public void ClearSelection() { Selection.Clear(); }

        /// <summary>
        /// The filter, range, options and palette options are all ignored here: the stub always
        /// writes SVG of the current selection, where the host exports in the chosen filter's
        /// format and range.
        /// </summary>
        public ExportFilter ExportEx(string fileName, cdrFilter filter, cdrExportRange range, StructExportOptions options, object paletteOptions = null)
            => new ExportFilter(fileName, new List<Shape>(Selection));
    }

    public class Pages : IEnumerable
    {
        private readonly List<Page> _pages;
        internal Pages(List<Page> pages) { _pages = pages; }
        public int Count => _pages.Count;
        [IndexerName("PageAt")]
        public Page this[int index] => _pages[index - 1];
        public Page Item(int index) => _pages[index - 1];
        public IEnumerator GetEnumerator() => _pages.GetEnumerator();
    }

    public class Page
    {
        internal readonly List<Shape> Items = new List<Shape>();

        internal Page(Document doc, int index)
        {
            Document = doc;
            Index = index;
            ActiveLayer = new Layer(this);
        }

        internal Document Document { get; }
        public int Index { get; }
        public Layer ActiveLayer { get; }
        public Shapes Shapes => new Shapes(Items, this);
        public double SizeWidth { get; set; } = 210;
        public double SizeHeight { get; set; } = 297;

        internal Shape Add(Shape shape)
        {
            shape.Page = this;
            Items.Add(shape);
            return shape;
        }

        public void Activate() { Document.ActivePage = this; }
        public void SetSize(double width, double height) { SizeWidth = width; SizeHeight = height; }
    }

    public class Layer
    {
        internal Layer(Page page) { Page = page; }
        internal Page Page { get; }

        /// <summary>A rectangle whose bottom-left corner is (x, y).</summary>
        public Shape CreateRectangle2(double x, double y, double width, double height)
            => Page.Add(new Shape(Page.Document, cdrShapeType.cdrRectangleShape) { Geometry = new Curve(x, y, x + width, y, x + width, y + height, x, y + height) });

        /// <summary>Artistic text whose left edge is at x and whose baseline (bottom) is at y.</summary>
        public Shape CreateArtisticText(double left, double y, string text)
            => Page.Add(new Shape(Page.Document, cdrShapeType.cdrTextShape) { TextLeft = left, TextBottom = y, Text = new Text(text) });
    }

    public interface StructExportOptions
    {
        bool UseColorProfile { get; set; }
    }

    public class StructExportOptionsClass : StructExportOptions
    {
        public bool UseColorProfile { get; set; }
    }

    /// <summary>What ExportEx returns: the file is written by Finish(), as SVG of the selected shapes' outlines.</summary>
    public class ExportFilter
    {
        private readonly string _fileName;
        private readonly List<Shape> _shapes;

        internal ExportFilter(string fileName, List<Shape> shapes) { _fileName = fileName; _shapes = shapes; }

        public int Version { get; set; }
        public int Encoding { get; set; }
        public int Styling { get; set; }
        public bool TextAsCurves { get; set; }
        public bool EmbedImages { get; set; }
        public bool UseDecimalPrecision { get; set; }
        public int DrawingPrecision { get; set; }
        public int Units { get; set; }

        public void Finish()
        {
            var sb = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\">");
            foreach (var s in _shapes) WriteSvg(s, sb);
            File.WriteAllText(_fileName, sb.Append("</svg>").ToString());
        }

        private static void WriteSvg(Shape s, StringBuilder sb)
        {
            string id = SecurityElement.Escape(s.Name ?? "");
            if (s.Type == cdrShapeType.cdrGroupShape)
            {
                sb.Append("<g id=\"").Append(id).Append("\">");
                foreach (var c in s.Children) WriteSvg(c, sb);
                sb.Append("</g>");
                return;
            }
            // SVG's y axis points down, so every y is negated.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            sb.Append("<path id=\"").Append(id).Append("\" d=\"");
            foreach (var sp in s.OutlineOf().Paths)
            {
                for (int i = 0; i < sp.Points.Count; i++)
                    sb.Append(i == 0 ? "M" : " L").Append(sp.Points[i].X.ToString("R", inv)).Append(' ').Append((-sp.Points[i].Y).ToString("R", inv));
                sb.Append(sp.Closed ? " Z " : " ");
            }
            sb.Append("\"/>");
        }
    }
}

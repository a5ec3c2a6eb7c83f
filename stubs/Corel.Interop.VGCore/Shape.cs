// Stand-in for the CorelDRAW host's interop assembly (Corel.Interop.VGCore): shapes, shape
// collections and ranges, text, fill and outline. Shapes keep their real geometry in memory, so
// moving, sizing, rotating, duplicating, grouping and ungrouping change what the add-in reads back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Corel.Interop.VGCore
{
    public class Shape
    {
        /// <summary>Text width per character, as a share of the text height.</summary>
        private const double CharWidth = 0.6;
        private const double FontHeight = 10.0;

        internal readonly List<Shape> Children = new List<Shape>();
        internal Curve Geometry;
        internal double TextLeft, TextBottom, TextScaleX = 1, TextScaleY = 1;
        internal Page Page;

        internal Shape(Document doc, cdrShapeType type)
        {
            Document = doc;
            Type = type;
            StaticID = ++doc.Application.NextId;
        }

        internal Document Document { get; }
        public cdrShapeType Type { get; }
        public string Name { get; set; } = "";
        public int StaticID { get; }
        public bool Visible { get; set; } = true;
        public Shape ParentGroup { get; internal set; }
        public Application Application => Document.Application;
        public Text Text { get; internal set; }
        public Fill Fill { get; } = new Fill();
        public Outline Outline { get; } = new Outline();
        public Curve Curve => Geometry;
        public Shapes Shapes => new Shapes(Children, Page);

        internal List<Shape> Container => ParentGroup != null ? ParentGroup.Children : Page.Items;

        public double LeftX { get => Box()[0]; set => Move(value - LeftX, 0); }
        public double BottomY => Box()[1];
        public double TopY { get => Box()[3]; set => Move(0, value - TopY); }
        public double SizeWidth { get { var b = Box(); return b[2] - b[0]; } set => Resize(value / SizeWidth, 1); }
        public double SizeHeight { get { var b = Box(); return b[3] - b[1]; } set => Resize(1, value / SizeHeight); }
        public double CenterX { get { var b = Box(); return (b[0] + b[2]) / 2; } set => Move(value - CenterX, 0); }
        public double CenterY { get { var b = Box(); return (b[1] + b[3]) / 2; } set => Move(0, value - CenterY); }

        public void Move(double dx, double dy) => Apply((x, y) => new[] { x + dx, y + dy }, 1, 1);

        /// <summary>Rotates counter-clockwise about the shape's own centre.</summary>
        public void Rotate(double angle)
        {
            double cx = CenterX, cy = CenterY, a = angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            // A text shape only has its centre mapped, so rotating it about its own centre leaves
            // its box unchanged, where the host turns the text itself.
            Apply((x, y) => new[] { cx + (x - cx) * cos - (y - cy) * sin, cy + (x - cx) * sin + (y - cy) * cos }, 1, 1);
        }

        private void Resize(double fx, double fy)
        {
            if (double.IsNaN(fx) || double.IsInfinity(fx) || double.IsNaN(fy) || double.IsInfinity(fy)) return;
            var b = Box();
            Apply((x, y) => new[] { b[0] + (x - b[0]) * fx, b[1] + (y - b[1]) * fy }, fx, fy);
        }

        /// <summary>Maps every point through f; text keeps its box, with its centre mapped and its scale multiplied.</summary>
        internal void Apply(Func<double, double, double[]> f, double fx, double fy)
        {
            if (Type == cdrShapeType.cdrGroupShape) { foreach (var c in Children) c.Apply(f, fx, fy); return; }
            if (Geometry != null) { Geometry.Apply(f); return; }
            var b = Box();
            var centre = f((b[0] + b[2]) / 2, (b[1] + b[3]) / 2);
            TextScaleX *= fx;
            TextScaleY *= fy;
            b = Box();
            TextLeft = centre[0] - (b[2] - b[0]) / 2;
            TextBottom = centre[1] - (b[3] - b[1]) / 2;
        }

        internal double[] Box() => BoxOf(new[] { this });

        /// <summary>Bounding box of the shapes as {left, bottom, right, top}; nothing to measure gives zeros.</summary>
        internal static double[] BoxOf(IEnumerable<Shape> shapes)
        {
            var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (var s in shapes) s.Extend(b);
            return b[0] > b[2] ? new double[4] : b;
        }

        internal void Extend(double[] b)
        {
            if (Type == cdrShapeType.cdrGroupShape) { foreach (var c in Children) c.Extend(b); return; }
            foreach (var sp in OutlineOf().Paths)
                foreach (var n in sp.Points)
                {
                    b[0] = Math.Min(b[0], n.X); b[1] = Math.Min(b[1], n.Y);
                    b[2] = Math.Max(b[2], n.X); b[3] = Math.Max(b[3], n.Y);
                }
        }

        /// <summary>The outline of a curve or rectangle; for text, its box.</summary>
        internal Curve OutlineOf()
        {
            if (Geometry != null) return Geometry;
            // Text size is estimated from the character count, a fixed height of 10 and the stored
            // scale, not from font metrics as in the host, so any font or size the host would
            // apply plays no part here.
            double w = (Text.Story.Text ?? "").Length * CharWidth * FontHeight * TextScaleX, h = FontHeight * TextScaleY;
            return new Curve(TextLeft, TextBottom, TextLeft + w, TextBottom, TextLeft + w, TextBottom + h, TextLeft, TextBottom + h);
        }

        internal void SetPage(Page page)
        {
            Page = page;
            foreach (var c in Children) c.SetPage(page);
        }

        private Shape Clone(Shape parent)
        {
            var c = new Shape(Document, Type)
            {
                Name = Name, Visible = Visible, Page = Page, ParentGroup = parent, Geometry = Geometry?.Clone(),
                Text = Text?.Clone(), TextLeft = TextLeft, TextBottom = TextBottom, TextScaleX = TextScaleX, TextScaleY = TextScaleY
            };
            c.Fill.CopyFrom(Fill);
            c.Outline.Width = Outline.Width;
            c.Outline.Color.CopyFrom(Outline.Color);
            foreach (var child in Children) c.Children.Add(child.Clone(c));
            return c;
        }

        /// <summary>A copy offset by (dx, dy), in the same container as this shape.</summary>
        public Shape Duplicate(double dx, double dy)
        {
            var c = Clone(ParentGroup);
            Container.Add(c);
            c.Move(dx, dy);
            return c;
        }

        public void Delete()
        {
            Container.Remove(this);
            Document.Selection.Remove(this);
        }

        public void OrderToBack()
        {
            Container.Remove(this);
            Container.Insert(0, this);
        }

        public void MoveToLayer(Layer layer)
        {
            Container.Remove(this);
            ParentGroup = null;
            SetPage(layer.Page);
            layer.Page.Items.Add(this);
        }

        /// <summary>Dissolves the group; its children take its place and stay valid.</summary>
        public ShapeRange Ungroup()
        {
            var list = Container;
            int at = list.IndexOf(this);
            list.Remove(this);
            foreach (var c in Children) c.ParentGroup = ParentGroup;
            list.InsertRange(at, Children);
            var children = new ShapeRange(Children);
            Children.Clear();
            return children;
        }

        public ShapeRange UngroupEx() => Ungroup();

        public void AddToSelection()
        {
            if (!Document.Selection.Contains(this)) Document.Selection.Add(this);
        }

        public void CreateSelection()
        {
            Document.Selection.Clear();
            Document.Selection.Add(this);
        }
    }

    public class Shapes
    {
        private readonly List<Shape> _items;
        private readonly Page _page;

        internal Shapes(List<Shape> items, Page page) { _items = items; _page = page; }

        public int Count => _items.Count;
        [IndexerName("ShapeAt")]
        public Shape this[int index] => _items[index - 1];
        public Shape Item(int index) => _items[index - 1];

        /// <summary>
        /// Here the query string is ignored and the type must always match, with the name compared
        /// case-insensitively when given, while the host also evaluates the query expression.
        /// </summary>
        public ShapeRange FindShapes(string name, cdrShapeType type, bool recursive, string query)
        {
            var found = new ShapeRange();
            Find(_items, name, type, recursive, found);
            return found;
        }

        private static void Find(List<Shape> items, string name, cdrShapeType type, bool recursive, ShapeRange found)
        {
            foreach (var s in items)
            {
                if (s.Type == type && (name == null || string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))) found.Add(s);
                if (recursive) Find(s.Children, name, type, recursive, found);
            }
        }

        /// <summary>A new top-level curve on this collection's page, with a copy of the given outline.</summary>
        public Shape AddCurve(Curve curve) => _page.Add(new Shape(_page.Document, cdrShapeType.cdrCurveShape) { Geometry = curve.Clone() });
    }

    public class ShapeRange : IEnumerable
    {
        private readonly List<Shape> _shapes;
        private readonly Document _doc;

        public ShapeRange() : this(new Shape[0]) { }
        internal ShapeRange(IEnumerable<Shape> shapes, Document doc = null) { _shapes = new List<Shape>(shapes); _doc = doc; }

        public int Count => _shapes.Count;
        [IndexerName("ShapeAt")]
        public Shape this[int index] => _shapes[index - 1];
        public Shape Item(int index) => _shapes[index - 1];
        public IEnumerator GetEnumerator() => _shapes.GetEnumerator();

        public void Add(Shape shape) => _shapes.Add(shape);
        public ShapeRange Duplicate(double dx, double dy) => new ShapeRange(_shapes.ConvertAll(s => s.Duplicate(dx, dy)));
        public void Move(double dx, double dy) { foreach (var s in _shapes) s.Move(dx, dy); }

        /// <summary>Selects exactly this range; an empty range from ActiveSelectionRange selects nothing.</summary>
        public void CreateSelection()
        {
            var doc = _doc ?? (_shapes.Count > 0 ? _shapes[0].Document : null);
            if (doc == null) return;
            doc.Selection.Clear();
            doc.Selection.AddRange(_shapes);
        }

        /// <summary>A new group, where the first shape stood, holding the range's shapes in order.</summary>
        public Shape Group()
        {
            var first = _shapes[0];
            var g = new Shape(first.Document, cdrShapeType.cdrGroupShape) { Page = first.Page, ParentGroup = first.ParentGroup };
            first.Container.Insert(first.Container.IndexOf(first), g);
            foreach (var s in _shapes)
            {
                s.Container.Remove(s);
                s.ParentGroup = g;
                s.SetPage(g.Page);
                g.Children.Add(s);
            }
            return g;
        }

        private double[] Box() => Shape.BoxOf(_shapes);

        public double LeftX => Box()[0];
        public double BottomY => Box()[1];
        public double SizeWidth { get { var b = Box(); return b[2] - b[0]; } }
        public double SizeHeight { get { var b = Box(); return b[3] - b[1]; } }
    }

    public class Text
    {
        internal Text(string story) { Story = new TextRange { Text = story }; }

        public TextRange Story { get; private set; }
        public string get_Contents(cdrTextFrames frames) => Story.Text;
        public void set_Contents(cdrTextFrames frames, string value) { Story.Text = value; }

        internal Text Clone() => new Text(Story.Text) { Story = { Alignment = Story.Alignment } };
    }

    public class TextRange
    {
        public string Text { get; set; }
        public cdrAlignment Alignment { get; internal set; } = cdrAlignment.cdrLeftAlignment;
    }

    public class Fill
    {
        internal bool NoFill;
        public Color Color { get; } = new Color();
        public void ApplyNoFill() { NoFill = true; }
        internal void CopyFrom(Fill other) { NoFill = other.NoFill; Color.CopyFrom(other.Color); }
    }

    public class Outline
    {
        public double Width { get; set; }
        public Color Color { get; } = new Color();
    }

    public class Color
    {
        internal int R, G, B;
        public void RGBAssign(int r, int g, int b) { R = r; G = g; B = b; }
        internal void CopyFrom(Color other) => RGBAssign(other.R, other.G, other.B);
    }
}

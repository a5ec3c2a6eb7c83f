// Stand-in for the CorelDRAW host's interop assembly (Corel.Interop.VGCore): curves, read either as
// a whole (GetCurveInfo) or node by node (Subpaths / Nodes / Segment). Segments are straight lines.
using System;
using System.Collections.Generic;

namespace Corel.Interop.VGCore
{
    public class Curve
    {
        internal readonly List<SubPath> Paths = new List<SubPath>();

        /// <summary>A closed outline through the points given as x1, y1, x2, y2, ...</summary>
        public Curve(params double[] xy)
        {
            if (xy.Length == 0) return;
            var sp = new SubPath();
            for (int i = 0; i + 1 < xy.Length; i += 2) sp.Points.Add(new Node { X = xy[i], Y = xy[i + 1] });
            Paths.Add(sp);
        }

        public Items<SubPath> Subpaths => new Items<SubPath>(Paths);

        /// <summary>Each subpath as a start element followed by one line element per further node.</summary>
        public CurveElement[] GetCurveInfo()
        {
            var info = new List<CurveElement>();
            foreach (var sp in Paths)
                for (int i = 0; i < sp.Points.Count; i++)
                    info.Add(new CurveElement(i == 0 ? cdrCurveElementType.cdrElementStart : cdrCurveElementType.cdrElementLine, sp.Points[i].X, sp.Points[i].Y));
            return info.ToArray();
        }

        internal void Apply(Func<double, double, double[]> f)
        {
            foreach (var sp in Paths)
                foreach (var n in sp.Points)
                {
                    var p = f(n.X, n.Y);
                    n.X = p[0];
                    n.Y = p[1];
                }
        }

        internal Curve Clone()
        {
            var c = new Curve();
            foreach (var sp in Paths)
            {
                var copy = new SubPath { Closed = sp.Closed };
                foreach (var n in sp.Points) copy.Points.Add(new Node { X = n.X, Y = n.Y });
                c.Paths.Add(copy);
            }
            return c;
        }
    }

    public class CurveElement
    {
        internal CurveElement(cdrCurveElementType type, double x, double y) { ElementType = type; PositionX = x; PositionY = y; }
        public cdrCurveElementType ElementType { get; }
        public double PositionX { get; }
        public double PositionY { get; }
    }

    /// <summary>A 1-based read-only collection (subpaths, nodes).</summary>
    public class Items<T>
    {
        private readonly List<T> _items;
        internal Items(List<T> items) { _items = items; }
        public int Count => _items.Count;
        public T Item(int index) => _items[index - 1];
    }

    public class SubPath
    {
        internal readonly List<Node> Points = new List<Node>();
        public bool Closed { get; internal set; } = true;
        public Items<Node> Nodes => new Items<Node>(Points);
    }

    public class Node
    {
        internal double X, Y;
        public double PositionX => X;
        public double PositionY => Y;
        /// <summary>The segment that ends at this node.</summary>
        public Segment Segment => new Segment();
    }

    public class Segment
    {
        /// <summary>0 is a straight line; 1 would be a Bezier curve.</summary>
        public int Type => 0;
    }
}

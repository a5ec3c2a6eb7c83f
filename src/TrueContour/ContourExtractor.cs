/*
 * Turns a CorelDRAW shape into flattened double-precision polygon loops and fills in their area,
 * bounding box and a text signature for nesting. Extract tries several sources in turn: a bulk
 * read of the shape's curve, an SVG export of the shape alone (root call only), a walk of the
 * curve's subpaths and nodes, and, when asked, a Clipper union of the children's own extractions.
 * If none of these yields a loop of at least 3 points, it uses a rectangle from the shape's
 * position and size. Failed attempts are cleared with ResetGeom, and Finalize computes the metrics
 * once a source has succeeded. ExtractBulkViaSvg exports many shapes in one SVG file, renaming
 * each one for the export so its element can be found by id, then gives each part the geometry
 * found under that element. The geometry from both SVG routes is parsed and then stretched onto
 * the shape's LeftX/TopY/size box, with Y flipped.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using Clipper2Lib;

namespace KitFlow.TrueContour
{
    /// <summary>
    /// Extracts TRUE contours for nesting.
    /// This module produces double-precision polylines, flattened, measured and signed,
    /// with successive fallbacks: curve, SVG export, nodes, union of children, bounding rectangle.
    /// </summary>
    public static class ContourExtractor
    {
        /// <summary>
        /// Extracts the true contours of a CorelDRAW shape.
        /// </summary>
        /// <param name="flattenTol">Bezier flattening tolerance in document units.</param>
        /// <param name="maxPoints">Cap on the total number of points per object (against blow-up).</param>
        /// <param name="unionGroups">When the shape exposes no usable curve, rebuilds the
        /// geometry from its child shapes by uniting their true contours with Clipper.Union.</param>
        /// <param name="allowSvgFallback">Allows the SVG export fallback at the root level.</param>
        public static ExtractedPart Extract(Shape shape, double flattenTol = 0.5, int maxPoints = 1200, bool unionGroups = false, bool allowSvgFallback = true)
        {
            // Calls the private overload with depth 0, so every public call resets the shared
            // union budget before any work is done.
            return Extract(shape, flattenTol, maxPoints, unionGroups, 0, allowSvgFallback);
        }

        // Overall budget of group rebuilds for one complete extraction (recursion included).
        // Reset to the maximum on entry to the root call.
        private const int UnionBudgetMax = 60;
        /// <summary>
        /// ThreadStatic gives each thread its own counter, so extractions on different threads draw
        /// on separate budgets. The value only has meaning after a root call has set it to
        /// UnionBudgetMax.
        /// </summary>
        [ThreadStatic] private static int _unionBudget;

        // Depth 0 (the root call) resets the counter, which is then shared
        // by the whole tree. depth is an internal parameter only.
        private static ExtractedPart Extract(Shape shape, double flattenTol, int maxPoints, bool unionGroups, int depth, bool allowSvgFallback = true)
        {
            // The counter is reset only at depth 0, so all nested calls spend one shared budget.
            // Recursive calls must pass depth + 1 for this to hold.
            if (depth == 0) _unionBudget = UnionBudgetMax;
            var part = new ExtractedPart { Shape = shape };

            // The offsets are read first so BuildFallbackBox can fall back on them if its own
            // reads of LeftX/TopY throw. If these reads fail too, the offsets keep whatever values
            // ExtractedPart starts with.
            try
            {
                part.OffsetX = shape.LeftX;
                part.OffsetY = shape.TopY;
            }
            catch { }

            // Bulk extraction via Curve.GetCurveInfo. Covers rect, ellipse, polyline,
            // curves and compound shapes in a single pass.
            object curve = null;
            // A shape whose Curve getter throws or returns null leaves curve null, which skips
            // both the bulk read and the node walk.
            try { curve = shape.Curve; } catch { }

            if (curve != null)
            {
                try
                {
                    // Success here does not end the chain. BuildFromCurveBulk only commits loops
                    // of 3 or more points, so a curve made only of short pieces leaves no valid
                    // loop and the next fallback still runs.
                    BuildFromCurveBulk(curve, part, flattenTol, maxPoints);
                    part.Method = "bulk";
                }
                catch
                {
                    // Drops any loops committed before the exception, so a half-read curve is not
                    // mixed into the next attempt.
                    ResetGeom(part);
                }
            }

            // SVG export (at the root level only) if the bulk extraction gave nothing.
            if (CountValidLoops(part) == 0 && depth == 0 && allowSvgFallback)
            {
                // The SVG fallback is reserved for the root call, because the condition above
                // requires depth 0. Child extractions made during a union never change the
                // selection or write temp files.
                try
                {
                    // ExtractViaSvg returns true only when it added at least one loop. In that
                    // case the part is finalized and returned at once, so the node walk, union and
                    // box are skipped and Method stays "svg_export".
                    if (ExtractViaSvg(shape, flattenTol, maxPoints, part))
                    {
                        Finalize(part);
                        return part;
                    }
                }
                catch
                {
                    // Clears loops that ExtractViaSvg may have added before it threw.
                    ResetGeom(part);
                }
            }

            // Fallback: walk Curve.Subpaths / Nodes.
            if (curve != null && CountValidLoops(part) == 0)
            {
                // Clears the counters the bulk read may have raised even though it ended with no
                // valid loop, so the node walk starts from zero.
                ResetGeom(part);
                try
                {
                    BuildFromCurveNodes(curve, part, flattenTol, maxPoints);
                    // Method is set whenever the walk does not throw, even if it produced no loop.
                    // A later fallback then overwrites it.
                    part.Method = "node";
                }
                catch
                {
                    ResetGeom(part);
                }
            }

            // Fallback: if no walk gave a closed curve, collects the
            // true contours of the child shapes and unites them (depth limited to 6).
            if (unionGroups && CountValidLoops(part) == 0 && depth < 6)
            {
                // Every child's loops go into one list, so a single Union call merges them all.
                var acc = new PathsD();
                // Each child is extracted recursively at depth + 1. Each child visited uses up one
                // unit of the shared budget.
                CollectChildContours(shape, flattenTol, maxPoints, unionGroups, depth, acc);

                int accPoints = 0;
                // accPoints is the total point count of all child loops. For example, ten children
                // of 500 points give 5000, which is above the 4000 guard below, so no union is
                // made and the bbox fallback takes over.
                foreach (var p in acc) accPoints += p.Count;

                // Overall budget + point guard BEFORE the Union (against blow-up on multi-child canvases)
                if (_unionBudget > 0 && acc.Count > 0 && accPoints <= 4000)
                {
                    try
                    {
                        // With the NonZero fill rule, overlapping children merge into their
                        // combined outline instead of cancelling where they overlap.
                        var unioned = Clipper2Lib.Clipper.Union(acc, Clipper2Lib.FillRule.NonZero);
                        if (unioned != null && unioned.Count > 0)
                        {
                            int bigLoops = 0;
                            // Clipper.Area returns a signed area, so only loops whose signed area
                            // is above 1.0 are counted. Specks, and any loop with a negative area,
                            // do not count.
                            foreach (var l in unioned) if (Clipper2Lib.Clipper.Area(l) > 1.0) bigLoops++;

                            // Ensures a single outer envelope
                            if (bigLoops == 1)
                            {
                                // toUse starts as the raw union, so a failed or empty
                                // simplification still leaves usable geometry.
                                PathsD toUse = unioned;
                                try
                                {
                                    // The simplification tolerance is half of flattenTol, but
                                    // never less than 0.01. For example, flattenTol 0.5 gives 0.25
                                    // and flattenTol 0.01 gives 0.01.
                                    var simplifiedLoops = Clipper2Lib.Clipper.SimplifyPaths(unioned, Math.Max(flattenTol * 0.5, 0.01), false);
                                    if (simplifiedLoops != null && simplifiedLoops.Count > 0)
                                    {
                                        toUse = simplifiedLoops;
                                    }
                                }
                                catch { }

                                // The part's geometry is replaced only once the union passed the
                                // single-envelope check. Otherwise the earlier state is kept and
                                // the bbox fallback runs.
                                ResetGeom(part);
                                foreach (var loop in toUse)
                                {
                                    // Only loops with fewer than 3 points are dropped. Small loops
                                    // and negative-area loops that bigLoops ignored are still
                                    // added here.
                                    if (loop.Count < 3) continue;
                                    part.Loops.Add(loop);
                                }
                                if (CountValidLoops(part) > 0)
                                {
                                    // If every loop was dropped, Method keeps its earlier value
                                    // and the bbox fallback below still runs.
                                    part.Method = "union";
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Fallback: bbox
            if (CountValidLoops(part) == 0)
            {
                // This branch is reached when every earlier source failed, including a union that
                // was refused by the budget, the point guard or the single-envelope check.
                part.IsFallbackBox = true;
                part.Method = "bbox";
                // BuildFallbackBox also clears Loops and PointCount itself, but it does not reset
                // the segment counters.
                BuildFallbackBox(shape, part);
            }

            // Every path except the SVG success path ends here, so each returned part has its
            // bbox, area and signature filled in.
            Finalize(part);
            return part;
        }

        /// <summary>
        /// Collects the true contours of the child shapes (recursive extraction at depth+1),
        /// so that the caller then unites them into a single loop.
        /// </summary>
        private static void CollectChildContours(object shape, double flattenTol, int maxPoints, bool unionGroups, int depth, PathsD into)
        {
            // The typed cast is tried first. If it fails, sh stays null and the Shapes collection
            // is reached through dynamic dispatch instead.
            Shape sh = null;
            try { sh = (Shape)(dynamic)shape; } catch { }

            int count = 0;
            // An unreadable child count leaves 0, which ends the collection with nothing added.
            try { count = (sh != null) ? sh.Shapes.Count : (int)((dynamic)shape).Shapes.Count; } catch { }
            if (count <= 0) return;

            // The Shapes collection is indexed from 1, so the loop runs from 1 to count inclusive.
            for (int i = 1; i <= count; i++)
            {
                // Overall budget: not one more Shapes.Item or Extract once the budget is spent.
                if (_unionBudget <= 0) return;
                // The budget is spent before the child is fetched, so failed fetches and skipped
                // text children cost one unit as well. A root with 60 or more children can use up
                // the whole budget at the first level, leaving nothing for nested groups.
                _unionBudget--;

                dynamic child;
                try { child = (sh != null) ? (object)sh.Shapes[i] : ((dynamic)shape).Shapes.Item(i); }
                catch { continue; }

                int ct = -1;
                // If the type cannot be read, ct stays -1, so the child is not taken for text and
                // is extracted.
                try { ct = (int)child.Type; } catch { }
                // Text children are skipped.
                if (ct == (int)cdrShapeType.cdrTextShape) continue;

                // Because depth is increased, the child neither resets the budget nor tries the
                // SVG export. With unionGroups set, it may itself recurse and spend more of the
                // same budget.
                var childPart = Extract((Shape)child, flattenTol, maxPoints, unionGroups, depth + 1);
                // Children that fell back to a box are left out, so a rectangle guess does not
                // swell the union.
                if (!childPart.IsFallbackBox && childPart.Loops.Count > 0)
                {
                    foreach (var loop in childPart.Loops)
                    {
                        if (loop.Count >= 3) into.Add(loop);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the loops holding at least 3 points.
        /// </summary>
        private static int CountValidLoops(ExtractedPart part)
        {
            // Loops are counted one by one. The fallback chain in Extract uses this count to
            // decide whether an attempt produced usable geometry.
            int c = 0;
            foreach (var l in part.Loops)
                if (l.Count >= 3) c++;
            return c;
        }

        /// <summary>
        /// Resets the part's geometry before a new attempt.
        /// </summary>
        private static void ResetGeom(ExtractedPart part)
        {
            // Only geometry and counters are cleared. Method, IsFallbackBox and the offsets are
            // left as they are.
            part.Loops.Clear();
            part.PointCount = part.SegStraight = part.SegCurved = part.SegTotal = 0;
        }

        // =====================================================================
        // Bulk extraction via Curve.GetCurveInfo
        // =====================================================================

        /// <summary>
        /// Bulk extraction: reads all the curve's elements at once via
        /// Curve.GetCurveInfo, then builds the loops by flattening the cubics.
        /// </summary>
        private static void BuildFromCurveBulk(dynamic curve, ExtractedPart part, double flattenTol, int maxPoints)
        {
            // GetCurveInfo returns the curve's elements in path order, so a single pass over the
            // array rebuilds every subpath.
            var infos = ((Curve)curve).GetCurveInfo();
            int n = infos.Length;
            // An empty curve adds no loop, so the caller moves on to the next fallback.
            if (n <= 0) return;

            PathD loop = null;
            double lastX = 0, lastY = 0;       // last point placed
            double c1X = 0, c1Y = 0;            // first control point (pending)
            double c2X = 0, c2Y = 0;            // second control point
            int pendingCtrl = 0;                // 0=no ctrl, 1=ctrl1 received, 2=ctrl1+ctrl2 received

            // The point cap is checked only between elements. One cubic can still add points until
            // FlattenCubic's own check stops it.
            for (int i = 0; i < n && part.PointCount < maxPoints; i++)
            {
                CurveElement e = infos[i];
                int type = (int)e.ElementType;
                double x = e.PositionX;
                double y = e.PositionY;

                switch (type)
                {
                    // A start element begins a subpath. Any loop in progress is committed first,
                    // and control points pending from the previous subpath are dropped.
                    case (int)cdrCurveElementType.cdrElementStart:  // Start of a new subpath
                        // Close commits the previous loop only if it holds 3 or more points.
                        // Shorter subpaths are discarded.
                        Close(ref loop, part);
                        loop = new PathD();
                        AddPoint(loop, x, y, part);
                        lastX = x; lastY = y;
                        pendingCtrl = 0;
                        break;

                    case (int)cdrCurveElementType.cdrElementLine:  // Line
                        // A line that arrives before any start element opens a loop. Only the
                        // line's end point is added to it.
                        if (loop == null) { loop = new PathD(); }
                        // Every line counts as one straight segment in the segment statistics.
                        part.SegTotal++; part.SegStraight++;
                        AddPoint(loop, x, y, part);
                        lastX = x; lastY = y;
                        pendingCtrl = 0;
                        break;

                    case (int)cdrCurveElementType.cdrElementControl:  // Control point
                        // The first control point fills c1 and any later one overwrites c2, so a
                        // third control point before a curve replaces the second.
                        if (pendingCtrl == 0) { c1X = x; c1Y = y; pendingCtrl = 1; }
                        else                  { c2X = x; c2Y = y; pendingCtrl = 2; }
                        break;

                    case (int)cdrCurveElementType.cdrElementCurve:  // Curve (cubic if two control points were received)
                        // A curve element with no open loop is treated as a starting point. It is
                        // added without being counted as a segment.
                        if (loop == null) { loop = new PathD(); AddPoint(loop, x, y, part); lastX = x; lastY = y; pendingCtrl = 0; break; }
                        part.SegTotal++;
                        // Only a curve with two pending control points is flattened. With fewer,
                        // it is counted as straight and joined by a straight edge to its end
                        // point.
                        if (pendingCtrl == 2)
                        {
                            part.SegCurved++;
                            // FlattenCubic adds only the interior points of the curve. The end
                            // point is added by the AddPoint call that follows.
                            FlattenCubic(loop, lastX, lastY, c1X, c1Y, c2X, c2Y, x, y, flattenTol, 0, part, maxPoints);
                        }
                        else part.SegStraight++;
                        AddPoint(loop, x, y, part);
                        lastX = x; lastY = y;
                        pendingCtrl = 0;
                        break;
                }
            }

            // Commits the last subpath, which has no start element after it to trigger its commit.
            Close(ref loop, part);
        }

        // =====================================================================
        // Fallback walk by nodes
        // =====================================================================

        /// <summary>
        /// Curve.Nodes fallback: iterates each subpath then each node via
        /// Subpaths.Item(sp).Nodes.Item(k) and its Segment (Type 1 = curve).
        /// </summary>
        private static void BuildFromCurveNodes(dynamic curve, ExtractedPart part, double flattenTol, int maxPoints)
        {
            int subpathCount = 0;
            // An unreadable subpath count is treated as 0, which leaves the part without loops.
            try { subpathCount = (int)curve.Subpaths.Count; } catch { }
            if (subpathCount <= 0) return;

            for (int sp = 1; sp <= subpathCount && part.PointCount < maxPoints; sp++)
            {
                dynamic subpath;
                // Subpaths are indexed from 1. One that cannot be fetched is skipped while the
                // others are still read.
                try { subpath = curve.Subpaths.Item(sp); }
                catch { continue; }

                int nN = 0;
                try { nN = (int)subpath.Nodes.Count; } catch { }
                // A subpath needs at least two nodes to hold a segment.
                if (nN < 2) continue;

                bool isClosed = true;
                // If Closed cannot be read, the subpath is treated as closed and gets its closing
                // segment.
                try { isClosed = (bool)subpath.Closed; } catch { }

                // Per-node accumulators: position, curved segment or not, control points
                var nx = new double[nN];
                var ny = new double[nN];
                var hs = new bool[nN];
                var c1x = new double[nN];
                var c1y = new double[nN];
                var c2x = new double[nN];
                var c2y = new double[nN];

                for (int k = 0; k < nN; k++)
                {
                    dynamic nd;
                    // Item(k + 1) maps the 0-based arrays onto the 1-based node collection. A node
                    // that cannot be fetched is marked NaN, so every segment touching it is
                    // skipped below.
                    try { nd = subpath.Nodes.Item(k + 1); }
                    catch { nx[k] = double.NaN; continue; }

                    try { nx[k] = (double)nd.PositionX; } catch { nx[k] = double.NaN; }
                    try { ny[k] = (double)nd.PositionY; } catch { ny[k] = double.NaN; }

                    // The segment is read from the second node onward, and on a closed subpath from
                    // the first node too, whose segment is the closing one. Its control points are
                    // stored at the index of the node that ends that segment.
                    if (k > 0 || isClosed)
                    {
                        try
                        {
                            dynamic seg = nd.Segment;
                            // Only a segment of Type 1 stores control points and is flattened. Any
                            // other type, or a read that throws, leaves hs[k] false and the
                            // segment is drawn straight.
                            if ((int)seg.Type == 1)
                            {
                                c1x[k] = (double)seg.StartingControlPointX;
                                c1y[k] = (double)seg.StartingControlPointY;
                                c2x[k] = (double)seg.EndingControlPointX;
                                c2y[k] = (double)seg.EndingControlPointY;
                                hs[k] = true;
                            }
                        }
                        catch { }
                    }
                }

                // Builds the subpath's points respecting Closed:
                // an open path does not loop back from the last node to the first.
                var loop = new PathD();
                // If node 0 is NaN, AddPoint ignores it, and the loop starts at the first valid
                // segment end.
                AddPoint(loop, nx[0], ny[0], part);
                // A closed subpath has nN segments and the last one returns to node 0. For
                // example, with nN = 4 a closed path runs k = 1 to 4 with cur = 1, 2, 3, 0, while
                // an open path stops at k = 3.
                int segments = isClosed ? nN : nN - 1;
                for (int k = 1; k <= segments && part.PointCount < maxPoints; k++)
                {
                    int prev = k - 1;
                    int cur = k % nN;
                    // A skipped segment adds nothing. The next valid point then joins the loop
                    // with a straight edge.
                    if (double.IsNaN(nx[prev]) || double.IsNaN(nx[cur])) continue;

                    part.SegTotal++;
                    // The closing segment, where cur is 0, uses the curve data stored for index 0.
                    if (hs[cur])
                    {
                        part.SegCurved++;
                        // The control points come from index cur, where the read loop stored the
                        // data of the segment that ends at that node.
                        FlattenCubic(loop, nx[prev], ny[prev], c1x[cur], c1y[cur], c2x[cur], c2y[cur], nx[cur], ny[cur], flattenTol, 0, part, maxPoints);
                        // On a closed subpath the closing segment adds node 0 again. The loop
                        // therefore ends with a copy of its first point, because AddPoint only
                        // drops consecutive duplicates.
                        AddPoint(loop, nx[cur], ny[cur], part);
                    }
                    else
                    {
                        part.SegStraight++;
                        AddPoint(loop, nx[cur], ny[cur], part);
                    }
                }
                // Loops of fewer than 3 points are dropped, so open two-node paths give no
                // geometry.
                if (loop.Count >= 3) part.Loops.Add(loop);
            }
        }

        /// <summary>
        /// Flattens a cubic Bezier curve recursively until the tolerance is reached.
        /// </summary>
        private static void FlattenCubic(
            PathD loop,
            double x0, double y0, double x1, double y1,
            double x2, double y2, double x3, double y3,
            double tol, int depth, ExtractedPart part, int maxPoints)
        {
            // Depth 18 limits the split to at most 2^18 pieces, and the point cap stops it early
            // on large curves.
            if (depth >= 18 || part.PointCount >= maxPoints) return;

            // Flatness test: sum of the control points' distances to the chord P0-P3.
            double d1 = PointLineDistance(x1, y1, x0, y0, x3, y3);
            double d2 = PointLineDistance(x2, y2, x0, y0, x3, y3);
            // For example, with control points 0.2 and 0.2 from the chord and tol 0.5, the sum 0.4
            // passes the test. The segment then adds no interior point and becomes a straight
            // chord.
            if (d1 + d2 <= tol) return;

            // De Casteljau split at t = 0.5: the midpoints of the control polygon and of their
            // midpoints give two half-curves that share the point mx123m.
            double mx01 = (x0 + x1) / 2, my01 = (y0 + y1) / 2;
            double mx12 = (x1 + x2) / 2, my12 = (y1 + y2) / 2;
            double mx23 = (x2 + x3) / 2, my23 = (y2 + y3) / 2;
            double mx012 = (mx01 + mx12) / 2, my012 = (my01 + my12) / 2;
            double mx123 = (mx12 + mx23) / 2, my123 = (my12 + my23) / 2;
            double mx123m = (mx012 + mx123) / 2, my123m = (my012 + my123) / 2;

            // The left half is flattened first, then the shared midpoint is added, then the right
            // half, so the points come out in the curve's direction.
            FlattenCubic(loop, x0, y0, mx01, my01, mx012, my012, mx123m, my123m, tol, depth + 1, part, maxPoints);
            AddPoint(loop, mx123m, my123m, part);
            FlattenCubic(loop, mx123m, my123m, mx123, my123, mx23, my23, x3, y3, tol, depth + 1, part, maxPoints);
        }

        /// <summary>
        /// Computes the distance from a point P to a line defined by two points A and B.
        /// </summary>
        private static double PointLineDistance(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double lineLenSq = dx * dx + dy * dy;
            // When A and B coincide, the chord has no direction, and the distance to A is returned
            // instead.
            if (lineLenSq < 1e-12)
            {
                double ex = px - ax, ey = py - ay;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            // The magnitude of the cross product divided by the chord length gives the
            // perpendicular distance. For example, A = (0,0), B = (4,0) and P = (2,3) give |2·0 −
            // 3·4| / 4 = 3.
            double dist = Math.Abs((px - ax) * dy - (py - ay) * dx);
            return dist / Math.Sqrt(lineLenSq);
        }

        /// <summary>
        /// Adds a point to the loop, dropping an identical consecutive point.
        /// </summary>
        private static void AddPoint(PathD loop, double x, double y, ExtractedPart part)
        {
            // NaN coordinates from failed node reads are silently dropped here.
            if (double.IsNaN(x) || double.IsNaN(y)) return;
            if (loop.Count > 0)
            {
                var last = loop[loop.Count - 1];
                // A point within 1e-9 of the previous one on both axes is taken as a repeat, so
                // joined segments do not double their shared end point.
                if (Math.Abs(last.x - x) < 1e-9 && Math.Abs(last.y - y) < 1e-9) return;
            }
            loop.Add(new PointD(x, y));
            // PointCount counts only the points actually added, and the maxPoints checks elsewhere
            // compare against it.
            part.PointCount++;
        }

        /// <summary>
        /// Adds the current loop to the part if it holds at least 3 points.
        /// </summary>
        private static void Close(ref PathD loop, ExtractedPart part)
        {
            // Shorter loops are discarded without error. The loop reference itself is not reset
            // here.
            if (loop != null && loop.Count >= 3)
                part.Loops.Add(loop);
        }

        // =====================================================================
        // BBox fallback (never a missing part)
        // =====================================================================

        /// <summary>
        /// Fallback rectangle: LeftX/TopY + Width/Height, marked fallback.
        /// </summary>
        private static void BuildFallbackBox(dynamic shape, ExtractedPart part)
        {
            // The flag is set here as well as in Extract, so the part is marked as a box whichever
            // caller builds it.
            part.IsFallbackBox = true;
            part.Loops.Clear();
            part.PointCount = 0;

            double left, top, w, h;
            // If the live read fails, the position falls back to the offsets captured at the start
            // of Extract.
            try { left = (double)shape.LeftX; } catch { left = part.OffsetX; }
            try { top  = (double)shape.TopY; }  catch { top  = part.OffsetY; }
            try { w    = (double)shape.SizeWidth; } catch { w = 0; }
            try { h    = (double)shape.SizeHeight; } catch { h = 0; }

            // Zero or unreadable dimensions: minimal 1x1 rectangle anchored at LeftX/TopY.
            if (w <= 0) w = 1d;
            if (h <= 0) h = 1d;

            // The corners run top-left, top-right, bottom-right, bottom-left, with Y increasing
            // upward, so the bottom edge is at top − h. For example, left 10, top 50, w 20 and h 5
            // give (10,50), (30,50), (30,45), (10,45).
            var loop = new PathD();
            AddPoint(loop, left,     top,     part);
            AddPoint(loop, left + w, top,     part);
            AddPoint(loop, left + w, top - h, part);
            AddPoint(loop, left,     top - h, part);
            // The loop is added directly, since four distinct corners always meet the 3-point
            // minimum.
            part.Loops.Add(loop);
        }

        // =====================================================================
        // FINALISATION: metrics + bbox + signature
        // =====================================================================

        /// <summary>
        /// Computes the overall bbox, the net area and the part's signature.
        /// </summary>
        private static void Finalize(ExtractedPart part)
        {
            // The seeds are chosen so the first point replaces them. When there are no loops they
            // are overwritten with zeros below.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            double unsignedArea = 0;

            foreach (var l in part.Loops)
            {
                for (int i = 0; i < l.Count; i++)
                {
                    double px = l[i].x, py = l[i].y;
                    if (px < minX) minX = px;
                    if (px > maxX) maxX = px;
                    if (py < minY) minY = py;
                    if (py > maxY) maxY = py;
                }
                // The unsigned areas of all loops are summed, so nested or disjoint loops all add
                // their own area here.
                unsignedArea += Math.Abs(ShoelaceArea(l));
            }

            // Area of the largest loop (typically the outer loop).
            double maxLoopArea = 0;
            // maxLoopArea is the largest single loop area, used when there is at most one loop and
            // as the subtrahend of overlap.
            foreach (var l in part.Loops)
            {
                double a = Math.Abs(ShoelaceArea(l));
                if (a > maxLoopArea) maxLoopArea = a;
            }
            // Several loops: outer area minus that of the other loops (holes).
            double overlap = unsignedArea - maxLoopArea;
            // The net area is the area the loops fill under the even-odd rule: a loop inside
            // another is a hole, a loop beside it adds its own area. Example: an outer loop of 100
            // and a hole of 20 inside it give 80; two disjoint loops of 100 and 20 give 120.
            part.Area = overlap > 0 ? Math.Abs(Clipper2Lib.Clipper.Area(Clipper2Lib.Clipper.Union(part.Loops, Clipper2Lib.FillRule.EvenOdd))) : maxLoopArea;
            // With zero or one loop, the area is that of the largest loop. This gives 0 for an
            // empty part.
            if (part.Loops.Count <= 1) part.Area = maxLoopArea;

            // Default bbox if there is no point
            if (part.Loops.Count == 0)
            {
                // An empty part gets a zero bounding box instead of the MaxValue/MinValue seeds.
                minX = minY = maxX = maxY = 0;
            }

            part.MinX = minX; part.MinY = minY;
            part.MaxX = maxX; part.MaxY = maxY;

            // Signature: WxH (1 decimal), PointCount, net Area, fallback flag and points.
            double widthMM = part.Width;
            double heightMM = part.Height;
            // The invariant culture fixes the decimal point in the signature. Example:
            // 12.0x5.0|48|60.0|C|0.0,0.0;12.0,0.0;... for a true contour, and the fifth field is B
            // for a fallback box. The points, taken from the box corner, tell mirror images and
            // other shapes of the same size, point count and area apart.
            part.Signature = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:F1}x{1:F1}|{2}|{3:F1}|{4}|{5}",
                widthMM, heightMM,
                part.PointCount,
                part.Area,
                part.IsFallbackBox ? "B" : "C",
                string.Join("/", part.Loops.ConvertAll(l => string.Join(";", l.ConvertAll(p => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1},{1:F1}", p.x - minX, p.y - minY)))))
            );
        }

        /// <summary>
        /// Signed Shoelace area of a closed loop.
        /// </summary>
        private static double ShoelaceArea(PathD loop)
        {
            // With Y pointing up, the result is positive for counter-clockwise loops and negative
            // for clockwise ones. For example, (0,0), (1,0), (1,1), (0,1) sums to 2 and gives 1.
            double a = 0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var p1 = loop[i];
                // The modulo wraps the last point back to the first, so loops need no explicit
                // closing point. A repeated first point adds a zero term.
                var p2 = loop[(i + 1) % n];
                a += (p1.x * p2.y) - (p2.x * p1.y);
            }
            return a * 0.5;
        }

        // =====================================================================
        // SVG export via ExportEx
        // =====================================================================
        private static void LogDebug(string msg)
        {
            // Any failure while writing the log is swallowed, so logging never interrupts an
            // extraction.
            try {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow");
                System.IO.Directory.CreateDirectory(dir);
                string logFile = System.IO.Path.Combine(dir, "extract_error.txt");
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Each message is appended as one timestamped entry to a text file under the local
                // application data folder.
                System.IO.File.AppendAllText(logFile, "[" + ts + "] " + msg + "\n");
            } catch { }
        }

        /// <summary>
        /// Exports the single shape to a temporary SVG through the selection, parses it and
        /// stretches the result onto the shape's box. It returns true only when at least one loop
        /// was added to part.
        /// </summary>
        private static bool ExtractViaSvg(dynamic shapeDynamic, double flattenTol, int maxPoints, ExtractedPart part)
        {
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "KitFlow");
            if (!System.IO.Directory.Exists(tempPath)) System.IO.Directory.CreateDirectory(tempPath);
            // A fresh GUID in the file name keeps repeated or parallel exports from reading each
            // other's files.
            string tempFile = System.IO.Path.Combine(tempPath, string.Format("extract_{0:N}.svg", Guid.NewGuid()));
            ShapeRange oldSelection = null;

            try
            {
                Shape shape = (Shape)shapeDynamic;
                var app = shape.Application;
                var doc = app.ActiveDocument;
                // Without an active document nothing is selected or exported, and the caller moves
                // on to the node walk.
                if (doc == null) { LogDebug("doc == null"); return false; }

                // Saves the current selection then selects the shape to export
                oldSelection = app.ActiveSelectionRange;
                // The export below uses the selection range, so the shape must be the only
                // selection. The previous selection is restored afterwards, also when the export
                // throws.
                shape.CreateSelection();

                // The options object is passed to ExportEx. Its color profile is switched off
                // before the export.
                StructExportOptions exportOpts = new StructExportOptionsClass();
                exportOpts.UseColorProfile = false;

                // ExportEx returns an export filter, and its settings are applied below before
                // Finish.
                dynamic expflt = doc.ExportEx(
                    tempFile,
                    cdrFilter.cdrSVG,
                    cdrExportRange.cdrSelection,
                    exportOpts,
                    null
                );

                // When no filter is returned, nothing is configured, and the file-existence check
                // below decides the outcome.
                if (expflt != null)
                {
                    expflt.Version = 1;
                    expflt.Encoding = 0;
                    expflt.Styling = 0;
                    // Texts are converted to curves to get usable paths.
                    expflt.TextAsCurves = true;
                    expflt.EmbedImages = false;
                    expflt.UseDecimalPrecision = true;
                    expflt.DrawingPrecision = 3;
                    expflt.Units = 2;
                    expflt.Finish();
                }
                else
                {
                    LogDebug("expflt == null (ExportEx returned null)");
                }

                // Restore the selection from before the extraction
                if (oldSelection != null) {
                    // The selection is restored before parsing, so it comes back even if parsing
                    // later fails. The catch block restores it again on exceptions.
                    try { oldSelection.CreateSelection(); } catch { }
                }

                // A missing file means the export produced nothing usable, so the method returns
                // false.
                if (!System.IO.File.Exists(tempFile)) { LogDebug("tempFile does not exist: " + tempFile); return false; }

                string svgContent = System.IO.File.ReadAllText(tempFile);

                // Temp file cleanup
                try { System.IO.File.Delete(tempFile); } catch { }

                // 1. Load the SVG XML document directly from the text in memory
                var xdoc = new System.Xml.XmlDocument();
                // With DTDs ignored and no resolver, loading the exported text does not fetch any
                // external resource.
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using (var sr = new System.IO.StringReader(svgContent))
                using (var reader = System.Xml.XmlReader.Create(sr, settings))
                {
                    xdoc.Load(reader);
                }
                
                var parsedPaths = new List<PathD>();

                // 1. Path Elements (ignore ns prefix)
                var pathNodes = xdoc.SelectNodes("//*[local-name()='path']");
                // Every path element in the file is read, whatever group or namespace prefix it
                // has, and each d attribute may produce several subpaths.
                if (pathNodes != null) {
                    foreach (System.Xml.XmlNode node in pathNodes) {
                        var dAttr = node.Attributes?["d"];
                        if (dAttr != null && !string.IsNullOrEmpty(dAttr.Value)) {
                            parsedPaths.AddRange(ParseSvgPath(dAttr.Value, flattenTol));
                        }
                    }
                }

                // 2. Polygon / Polyline
                var polyNodes = xdoc.SelectNodes("//*[local-name()='polygon'] | //*[local-name()='polyline']");
                if (polyNodes != null) {
                    foreach (System.Xml.XmlNode node in polyNodes) {
                        string pointsStr = node.Attributes?["points"]?.Value;
                        if (!string.IsNullOrEmpty(pointsStr)) {
                            // Coordinates are split on spaces, commas and line breaks, then taken
                            // in pairs. A trailing odd value is ignored, and a pair that fails to
                            // parse is skipped.
                            string[] coords = pointsStr.Split(new[]{' ', ',', '\r', '\n', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                            var path = new PathD();
                            for (int i = 0; i < coords.Length - 1; i += 2) {
                                double px, py;
                                if (double.TryParse(coords[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out px) &&
                                    double.TryParse(coords[i+1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out py)) {
                                    path.Add(new PointD(px, py));
                                }
                            }
                            // Fewer than 3 parsed points cannot form a loop, so such polylines are
                            // dropped.
                            if (path.Count >= 3) parsedPaths.Add(path);
                        }
                    }
                }

                // 3. Rect Elements
                var rectNodes = xdoc.SelectNodes("//*[local-name()='rect']");
                if (rectNodes != null) {
                    foreach (System.Xml.XmlNode node in rectNodes) {
                        // Missing attributes default to 0. Only the four corners are used, and
                        // rounded-corner attributes are not read.
                        double x = 0, y = 0, w = 0, h = 0;
                        double.TryParse(node.Attributes?["x"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x);
                        double.TryParse(node.Attributes?["y"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y);
                        double.TryParse(node.Attributes?["width"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out w);
                        double.TryParse(node.Attributes?["height"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out h);
                        if (w > 0 && h > 0) {
                            var path = new PathD();
                            path.Add(new PointD(x, y));
                            path.Add(new PointD(x + w, y));
                            path.Add(new PointD(x + w, y + h));
                            path.Add(new PointD(x, y + h));
                            parsedPaths.Add(path);
                        }
                    }
                }

                // 4. Circle Elements
                var circleNodes = xdoc.SelectNodes("//*[local-name()='circle']");
                if (circleNodes != null) {
                    foreach (System.Xml.XmlNode node in circleNodes) {
                        double cx = 0, cy = 0, r = 0;
                        double.TryParse(node.Attributes?["cx"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cx);
                        double.TryParse(node.Attributes?["cy"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cy);
                        double.TryParse(node.Attributes?["r"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r);
                        // A circle becomes 36 points, one every 10 degrees, whatever flattenTol
                        // is.
                        if (r > 0) {
                            var path = new PathD();
                            for (int i = 0; i < 36; i++) {
                                double theta = i * Math.PI / 18.0; // 10-degree step
                                path.Add(new PointD(cx + r * Math.Cos(theta), cy + r * Math.Sin(theta)));
                            }
                            parsedPaths.Add(path);
                        }
                    }
                }

                // 5. Ellipse Elements
                var ellipseNodes = xdoc.SelectNodes("//*[local-name()='ellipse']");
                if (ellipseNodes != null) {
                    foreach (System.Xml.XmlNode node in ellipseNodes) {
                        double cx = 0, cy = 0, rx = 0, ry = 0;
                        double.TryParse(node.Attributes?["cx"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cx);
                        double.TryParse(node.Attributes?["cy"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cy);
                        double.TryParse(node.Attributes?["rx"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rx);
                        double.TryParse(node.Attributes?["ry"]?.Value ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ry);
                        // An ellipse uses the same 36 angles, scaled by rx and ry separately.
                        // Rotation or transform attributes are not read.
                        if (rx > 0 && ry > 0) {
                            var path = new PathD();
                            for (int i = 0; i < 36; i++) {
                                double theta = i * Math.PI / 18.0; // 10-degree step
                                path.Add(new PointD(cx + rx * Math.Cos(theta), cy + ry * Math.Sin(theta)));
                            }
                            parsedPaths.Add(path);
                        }
                    }
                }


                // No recognised element means no geometry. The whole SVG text is logged and the
                // method returns false.
                if (parsedPaths.Count == 0)
                {
                    LogDebug("parsedPaths.Count == 0. SVG Content:\n" + svgContent);
                    return false;
                }

                // 2. Measure the bounding box of the SVG paths
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                // One bounding box covers all parsed paths together, so the subpaths keep their
                // positions relative to each other after scaling.
                foreach (var path in parsedPaths)
                {
                    foreach (var pt in path)
                    {
                        if (pt.x < minX) minX = pt.x;
                        if (pt.x > maxX) maxX = pt.x;
                        if (pt.y < minY) minY = pt.y;
                        if (pt.y > maxY) maxY = pt.y;
                    }
                }

                double svgW = maxX - minX;
                double svgH = maxY - minY;
                // A zero-width or zero-height box is replaced with 1 to avoid dividing by zero.
                // The normalised coordinate then becomes 0 on that axis.
                if (svgW <= 1e-6) svgW = 1.0;
                if (svgH <= 1e-6) svgH = 1.0;

                // 3. Read the CorelDRAW dimensions and the top-left corner
                double corW = shape.SizeWidth;
                double corH = shape.SizeHeight;
                // The shape's live size and position define the target box that the SVG geometry
                // is stretched onto.
                double leftX = shape.LeftX;
                double topY = shape.TopY;

                // 4. Transform and normalise the SVG coordinates into global CorelDRAW coordinates
                foreach (var path in parsedPaths)
                {
                    PathD loop = new PathD();
                    foreach (var pt in path)
                    {
                        // For example, with an SVG box of minX 0 and width 200, a point at x = 50
                        // normalises to 0.25, and with leftX 10 and corW 40 it lands at x = 20. On
                        // the Y axis, y = 25 in a box of height 100 gives 0.25, and with topY 60
                        // and corH 20 it lands at y = 55.
                        double normX = (pt.x - minX) / svgW;
                        double normY = (pt.y - minY) / svgH;

                        double finalX = leftX + normX * corW;
                        // SVG: origin at the top left, Y downward
                        // CDR: Y upward
                        double finalY = topY - normY * corH;

                        loop.Add(new PointD(finalX, finalY));
                    }
                    if (loop.Count >= 3)
                    {
                        part.Loops.Add(loop);
                        // The points are added without AddPoint, so consecutive duplicates are
                        // kept and NaN is not filtered.
                        part.PointCount += loop.Count;
                    }
                }

                // Method is set even when no loop was added. The false return value tells Extract
                // to ignore this attempt.
                part.Method = "svg_export";
                if (part.Loops.Count == 0)
                    LogDebug("part.Loops.Count == 0 after scaling");
                return part.Loops.Count > 0;
            }
            catch (Exception ex)
            {
                // On any exception the error is logged, the old selection is restored and the temp
                // file is removed.
                LogDebug("Exception: " + ex.Message + "\nStackTrace: " + ex.StackTrace);
                if (oldSelection != null) {
                    try { oldSelection.CreateSelection(); } catch { }
                }
                try { if (System.IO.File.Exists(tempFile)) System.IO.File.Delete(tempFile); } catch { }
                return false;
            }
        }

        // Minimal parser for the d attribute of SVG paths (M, L, H, V, C, Z)
        private static List<PathD> ParseSvgPath(string d, double flattenTol)
        {
            var paths = new List<PathD>();
            var currentPath = new PathD();
            int idx = 0;
            int len = d.Length;
            char lastCmd = ' ';
            double startX = 0, startY = 0;
            double curX = 0, curY = 0;

            // idx only moves forward, through the number readers or the forced step at the end of
            // each pass, so the loop always ends.
            for (; idx < len; )
            {
                int before = idx;
                // GetNextSvgCommand returns '\0' when the next token is not a letter, which marks
                // an implicit repeat of the previous command.
                char cmd = GetNextSvgCommand(d, ref idx, len);
                if (cmd == '\0')
                {
                    // Extra coordinate pairs after M or m are read as L or l. For example, "M 0 0
                    // 10 0 10 10" gives one move and two lines.
                    cmd = (lastCmd == 'M') ? 'L' : (lastCmd == 'm') ? 'l' : lastCmd;
                    if (cmd == '\0')
                    {
                        break; 
                    }
                }

                lastCmd = cmd;

                // A letter with no case below, such as an arc, becomes lastCmd. Its numbers are
                // then stepped over one character at a time until the next letter.
                switch (cmd)
                {
                    case 'M':
                        {
                            double m_x = GetSvgNextNumber(d, ref idx, len);
                            double m_y = GetSvgNextNumber(d, ref idx, len);
                            // A new move commits the previous subpath if it holds 3 or more
                            // points, even without a Z, so open subpaths are kept as loops.
                            if (currentPath.Count >= 3) paths.Add(currentPath);
                            currentPath = new PathD();
                            currentPath.Add(new PointD(m_x, m_y));
                            startX = curX = m_x;
                            startY = curY = m_y;
                        }
                        break;
                    case 'm':
                        {
                            // A relative move is an offset from the current point, which is 0,0 at
                            // the start of the string.
                            double m_x = curX + GetSvgNextNumber(d, ref idx, len);
                            double m_y = curY + GetSvgNextNumber(d, ref idx, len);
                            if (currentPath.Count >= 3) paths.Add(currentPath);
                            currentPath = new PathD();
                            currentPath.Add(new PointD(m_x, m_y));
                            startX = curX = m_x;
                            startY = curY = m_y;
                        }
                        break;
                    case 'L':
                        {
                            double l_x = GetSvgNextNumber(d, ref idx, len);
                            double l_y = GetSvgNextNumber(d, ref idx, len);
                            // The point is added directly, with no duplicate check, and becomes
                            // the current point for the next relative command.
                            currentPath.Add(new PointD(l_x, l_y));
                            curX = l_x;
                            curY = l_y;
                        }
                        break;
                    case 'l':
                        {
                            double l_x = curX + GetSvgNextNumber(d, ref idx, len);
                            double l_y = curY + GetSvgNextNumber(d, ref idx, len);
                            currentPath.Add(new PointD(l_x, l_y));
                            curX = l_x;
                            curY = l_y;
                        }
                        break;
                    case 'H':
                        {
                            double h_x = GetSvgNextNumber(d, ref idx, len);
                            // H moves on X only and keeps the current Y. V below does the
                            // opposite.
                            currentPath.Add(new PointD(h_x, curY));
                            curX = h_x;
                        }
                        break;
                    case 'h':
                        {
                            double h_x = curX + GetSvgNextNumber(d, ref idx, len);
                            currentPath.Add(new PointD(h_x, curY));
                            curX = h_x;
                        }
                        break;
                    case 'V':
                        {
                            double v_y = GetSvgNextNumber(d, ref idx, len);
                            currentPath.Add(new PointD(curX, v_y));
                            curY = v_y;
                        }
                        break;
                    case 'v':
                        {
                            double v_y = curY + GetSvgNextNumber(d, ref idx, len);
                            currentPath.Add(new PointD(curX, v_y));
                            curY = v_y;
                        }
                        break;
                    case 'C':
                        {
                            double c1x = GetSvgNextNumber(d, ref idx, len);
                            double c1y = GetSvgNextNumber(d, ref idx, len);
                            double c2x = GetSvgNextNumber(d, ref idx, len);
                            double c2y = GetSvgNextNumber(d, ref idx, len);
                            double c3x = GetSvgNextNumber(d, ref idx, len);
                            double c3y = GetSvgNextNumber(d, ref idx, len);
                            // FlattenCubicSimple adds the interior points, and the end point is
                            // added next, as in the curve path of BuildFromCurveBulk.
                            FlattenCubicSimple(currentPath, curX, curY, c1x, c1y, c2x, c2y, c3x, c3y, flattenTol, 0);
                            currentPath.Add(new PointD(c3x, c3y));
                            curX = c3x;
                            curY = c3y;
                        }
                        break;
                    case 'c':
                        {
                            // All three relative pairs are offsets from the point where the
                            // command starts, not from each other.
                            double c1x = curX + GetSvgNextNumber(d, ref idx, len);
                            double c1y = curY + GetSvgNextNumber(d, ref idx, len);
                            double c2x = curX + GetSvgNextNumber(d, ref idx, len);
                            double c2y = curY + GetSvgNextNumber(d, ref idx, len);
                            double c3x = curX + GetSvgNextNumber(d, ref idx, len);
                            double c3y = curY + GetSvgNextNumber(d, ref idx, len);
                            FlattenCubicSimple(currentPath, curX, curY, c1x, c1y, c2x, c2y, c3x, c3y, flattenTol, 0);
                            currentPath.Add(new PointD(c3x, c3y));
                            curX = c3x;
                            curY = c3y;
                        }
                        break;
                    case 'Z':
                    case 'z':
                        // A subpath of 3 or more points gets its start point appended if needed
                        // and is committed. A shorter one stays current and keeps collecting
                        // points.
                        if (currentPath.Count >= 3)
                        {
                            var last = currentPath[currentPath.Count - 1];
                            if (Math.Abs(last.x - startX) > 1e-9 || Math.Abs(last.y - startY) > 1e-9)
                            {
                                currentPath.Add(new PointD(startX, startY));
                            }
                            paths.Add(currentPath);
                            currentPath = new PathD();
                        }
                        // After a close, the current point returns to the subpath start, so a
                        // following relative command is measured from there.
                        curX = startX;
                        curY = startY;
                        break;
                }

                // Ensures progress on an unhandled command or character
                if (idx == before) idx++;
            }

            // The last subpath is committed even without a Z, if it holds 3 or more points.
            if (currentPath.Count >= 3) paths.Add(currentPath);
            return paths;
        }

        private static void FlattenCubicSimple(PathD loop, double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double tol, int depth)
        {
            // The same depth limit as FlattenCubic. There is no point cap here, so SVG curves are
            // limited only by depth and tolerance.
            if (depth >= 18) return;
            // Same flattening test as FlattenCubic, with no point cap.
            double d1 = PointLineDistanceSimple(x1, y1, x0, y0, x3, y3);
            double d2 = PointLineDistanceSimple(x2, y2, x0, y0, x3, y3);
            if (d1 + d2 <= tol) return;

            double mx01 = (x0 + x1) / 2, my01 = (y0 + y1) / 2;
            double mx12 = (x1 + x2) / 2, my12 = (y1 + y2) / 2;
            double mx23 = (x2 + x3) / 2, my23 = (y2 + y3) / 2;
            double mx012 = (mx01 + mx12) / 2, my012 = (my01 + my12) / 2;
            double mx123 = (mx12 + mx23) / 2, my123 = (my12 + my23) / 2;
            double mx123m = (mx012 + mx123) / 2, my123m = (my012 + my123) / 2;

            FlattenCubicSimple(loop, x0, y0, mx01, my01, mx012, my012, mx123m, my123m, tol, depth + 1);
            // Points go straight into the list, with no duplicate or NaN check, and PointCount is
            // not changed here.
            loop.Add(new PointD(mx123m, my123m));
            FlattenCubicSimple(loop, mx123m, my123m, mx123, my123, mx23, my23, x3, y3, tol, depth + 1);
        }

        private static double PointLineDistanceSimple(double px, double py, double ax, double ay, double bx, double by)
        {
            // The same perpendicular-distance formula as PointLineDistance, including the fallback
            // to distance from A when the chord has zero length.
            double dx = bx - ax, dy = by - ay;
            double lineLenSq = dx * dx + dy * dy;
            if (lineLenSq < 1e-12)
            {
                double ex = px - ax, ey = py - ay;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            double dist = Math.Abs((px - ax) * dy - (py - ay) * dx);
            return dist / Math.Sqrt(lineLenSq);
        }

        private static double GetSvgNextNumber(string d, ref int idx, int len)
        {
            // Whitespace and commas separate numbers, so "10,20" and "10 20" read the same way.
            while (idx < len && (char.IsWhiteSpace(d[idx]) || d[idx] == ',')) { idx++; }
            // Running out of text yields 0.0, so a truncated command still completes with zeros.
            if (idx >= len) return 0.0;
            int start = idx;
            if (d[idx] == '-' || d[idx] == '+') idx++;
            while (idx < len && (char.IsDigit(d[idx]) || d[idx] == '.' || d[idx] == 'e' || d[idx] == 'E' || d[idx] == '-' || d[idx] == '+'))
            {
                // A sign is part of the number only after an exponent
                if ((d[idx] == '-' || d[idx] == '+') && d[idx - 1] != 'e' && d[idx - 1] != 'E') break;
                idx++;
            }
            string numStr = d.Substring(start, idx - start);
            double val;
            // If parsing fails, for example on an empty token when a letter comes next, TryParse
            // leaves val at 0 and idx does not move.
            double.TryParse(numStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
            return val;
        }

        private static char GetNextSvgCommand(string d, ref int idx, int len)
        {
            while (idx < len && (char.IsWhiteSpace(d[idx]) || d[idx] == ',')) { idx++; }
            if (idx >= len) return '\0';
            char c = d[idx];
            // Any letter is taken as a command and consumed. A digit, sign or dot is left in place
            // for the number reader.
            if (char.IsLetter(c) || c == 'Z' || c == 'z') { idx++; return c; }
            return '\0';
        }

        // ============================================================
        // GROUPED SVG EXTRACTION FOR NESTING
        // ============================================================

        /// <summary>
        /// Exports all the objects at once via SVG and walks the SVG document
        /// to isolate the path of each object through unique identifiers (id).
        /// </summary>
        public static void ExtractBulkViaSvg(List<KeyValuePair<int, object>> shapesToExtract, double flattenTol, ExtractedPart[] parts)
        {
            // Nothing is exported for an empty list, and parts stays untouched.
            if (shapesToExtract.Count == 0) return;

            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "KitFlow");
            if (!System.IO.Directory.Exists(tempPath)) System.IO.Directory.CreateDirectory(tempPath);
            string tempFile = System.IO.Path.Combine(tempPath, string.Format("bulk_extract_{0:N}.svg", Guid.NewGuid()));

            try
            {
                // The application and active document are read from the first shape only.
                dynamic first = shapesToExtract[0].Value;
                dynamic app = first.Application;
                dynamic doc = app.ActiveDocument;
                if (doc == null) return;

                // Assigns unique names and gathers the objects
                var originalNames = new Dictionary<int, string>();
                dynamic shapeRange = null;
                try { shapeRange = app.CreateShapeRange(); }
                catch { return; }
                
                foreach (var pair in shapesToExtract)
                {
                    try {
                        dynamic shp = pair.Value;
                        // The original name is saved before renaming, so it can be put back after
                        // the export. A shape whose name cannot be read is left out of the range.
                        originalNames[pair.Key] = (string)shp.Name;
                        // The lookup below finds each object by an id equal to this name, built
                        // from the shape's key.
                        shp.Name = "KitFlowNest_" + pair.Key.ToString();
                        shapeRange.Add(shp);
                    } catch { }
                }

                try
                {
                    // The export covers the selection, so the gathered range is selected first.
                    shapeRange.CreateSelection();
                    
                    StructExportOptions exportOpts = new StructExportOptionsClass();
                    exportOpts.UseColorProfile = false;

                    dynamic expflt = doc.ExportEx(
                        tempFile,
                        cdrFilter.cdrSVG,
                        cdrExportRange.cdrSelection,
                        exportOpts
                    );

                    if (expflt != null)
                    {
                        expflt.Version = 1;
                        expflt.Encoding = 0;
                        expflt.Styling = 0;
                        expflt.TextAsCurves = true;
                        expflt.EmbedImages = false;
                        expflt.Finish();
                    }
                }
                catch (Exception exSvg)
                {
                    // An export failure is only logged. The names are still restored below, and
                    // the file check then ends the method.
                    LogDebug("Bulk SVG Export Error: " + exSvg.Message);
                }

                // Clear the selection
                doc.ClearSelection();

                // Restore the original names
                foreach (var pair in shapesToExtract)
                {
                    // Each saved name is written back. A shape with no saved name throws here, and
                    // the exception is swallowed.
                    try {
                        ((dynamic)pair.Value).Name = originalNames[pair.Key];
                    } catch { }
                }

                // Without a file, none of the parts is changed or finalized.
                if (!System.IO.File.Exists(tempFile)) return;

                // Load the SVG and parse by id
                string svgContent = System.IO.File.ReadAllText(tempFile);
                // The temp file is deleted right after being read, as in ExtractViaSvg.
                try { System.IO.File.Delete(tempFile); } catch { }

                var xdoc = new System.Xml.XmlDocument();
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using (var sr = new System.IO.StringReader(svgContent))
                using (var reader = System.Xml.XmlReader.Create(sr, settings))
                {
                    xdoc.Load(reader);
                }

                foreach (var pair in shapesToExtract)
                {
                    int parentIndex = pair.Key;
                    // parts is indexed by the key. Each part must already hold its Shape, because
                    // its size and position are read below.
                    ExtractedPart part = parts[parentIndex];
                    string targetId = "KitFlowNest_" + parentIndex.ToString();

                    // Only the first element carrying that id is used.
                    var node = xdoc.SelectSingleNode("//*[@id='" + targetId + "']");
                    if (node != null)
                    {
                        var parsedPaths = new List<PathD>();
                        // Every matching element below the object's node is collected, so grouped
                        // content is flattened into one set of loops.
                        ExtractPathsFromNode(node, parsedPaths, flattenTol);

                        if (parsedPaths.Count > 0)
                        {
                            // Measure the bounding box
                            double minX = double.MaxValue, minY = double.MaxValue;
                            double maxX = double.MinValue, maxY = double.MinValue;
                            foreach (var path in parsedPaths)
                            {
                                foreach (var pt in path)
                                {
                                    if (pt.x < minX) minX = pt.x;
                                    if (pt.x > maxX) maxX = pt.x;
                                    if (pt.y < minY) minY = pt.y;
                                    if (pt.y > maxY) maxY = pt.y;
                                }
                            }

                            // Zero extents are replaced with 1 here too, so degenerate geometry
                            // collapses onto the shape's left or top edge instead of dividing by
                            // zero.
                            double svgW = maxX - minX;
                            double svgH = maxY - minY;
                            if (svgW <= 1e-6) svgW = 1.0;
                            if (svgH <= 1e-6) svgH = 1.0;

                            dynamic partShape = part.Shape;
                            // Each part is stretched onto its own shape's box, using the same
                            // normalisation as ExtractViaSvg.
                            double corW = (double)partShape.SizeWidth;
                            double corH = (double)partShape.SizeHeight;
                            double leftX = (double)partShape.LeftX;
                            double topY = (double)partShape.TopY;

                            // Add the transformed points
                            foreach (var path in parsedPaths)
                            {
                                var loop = new PathD();
                                foreach (var pt in path)
                                {
                                    double normX = (pt.x - minX) / svgW;
                                    double normY = (pt.y - minY) / svgH;
                                    double finalX = leftX + normX * corW;
                                    double finalY = topY - normY * corH;
                                    loop.Add(new PointD(finalX, finalY));
                                }
                                if (loop.Count >= 3)
                                {
                                    part.Loops.Add(loop);
                                    // Loops are appended to whatever the part already held, and
                                    // PointCount grows by the raw loop size.
                                    part.PointCount += loop.Count;
                                }
                            }
                            // Method is changed only when at least one path was parsed for this
                            // object.
                            part.Method = "bulksvg";
                        }
                        // Finalize runs whenever the node was found, even with no parsed path, so
                        // the part's metrics reflect whatever loops it already holds.
                        Finalize(part);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere else is logged and ends the method. Parts handled before
                // the error keep their results.
                LogDebug("ExtractBulkViaSvg Error: " + ex.Message);
            }
        }

        private static void ExtractPathsFromNode(System.Xml.XmlNode rootNode, List<PathD> parsedPaths, double flattenTol)
        {
            // The same element handlers as in ExtractViaSvg, but the XPath starts with ".//", so
            // only elements inside rootNode are read.
            var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            var pathNodes = rootNode.SelectNodes(".//*[local-name()='path']");
            if (pathNodes != null)
            {
                foreach (System.Xml.XmlNode node in pathNodes)
                {
                    var dAttr = node.Attributes?["d"];
                    if (dAttr != null && !string.IsNullOrEmpty(dAttr.Value))
                    {
                        // Each d attribute is parsed with the same minimal path parser and the
                        // caller's flattening tolerance.
                        parsedPaths.AddRange(ParseSvgPath(dAttr.Value, flattenTol));
                    }
                }
            }

            var polyNodes = rootNode.SelectNodes(".//*[local-name()='polygon'] | .//*[local-name()='polyline']");
            if (polyNodes != null)
            {
                foreach (System.Xml.XmlNode node in polyNodes)
                {
                    string pointsStr = node.Attributes?["points"]?.Value;
                    if (!string.IsNullOrEmpty(pointsStr))
                    {
                        string[] coords = pointsStr.Split(new[] { ' ', ',', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        var path = new PathD();
                        for (int i = 0; i < coords.Length - 1; i += 2)
                        {
                            double px, py;
                            if (double.TryParse(coords[i], System.Globalization.NumberStyles.Float, cultureInfo, out px) &&
                                double.TryParse(coords[i + 1], System.Globalization.NumberStyles.Float, cultureInfo, out py))
                            {
                                path.Add(new PointD(px, py));
                            }
                        }
                        // Fewer than 3 points cannot form a loop, so such polylines are dropped
                        // here as well.
                        if (path.Count >= 3) parsedPaths.Add(path);
                    }
                }
            }

            var rectNodes = rootNode.SelectNodes(".//*[local-name()='rect']");
            if (rectNodes != null)
            {
                foreach (System.Xml.XmlNode node in rectNodes)
                {
                    double x = 0, y = 0, w = 0, h = 0;
                    double.TryParse(node.Attributes?["x"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out x);
                    double.TryParse(node.Attributes?["y"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out y);
                    double.TryParse(node.Attributes?["width"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out w);
                    double.TryParse(node.Attributes?["height"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out h);
                    // Only rectangles with positive width and height become four-corner loops.
                    if (w > 0 && h > 0)
                    {
                        var path = new PathD();
                        path.Add(new PointD(x, y));
                        path.Add(new PointD(x + w, y));
                        path.Add(new PointD(x + w, y + h));
                        path.Add(new PointD(x, y + h));
                        parsedPaths.Add(path);
                    }
                }
            }

            var circleNodes = rootNode.SelectNodes(".//*[local-name()='circle']");
            if (circleNodes != null)
            {
                foreach (System.Xml.XmlNode node in circleNodes)
                {
                    double cx = 0, cy = 0, r = 0;
                    double.TryParse(node.Attributes?["cx"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out cx);
                    double.TryParse(node.Attributes?["cy"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out cy);
                    double.TryParse(node.Attributes?["r"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out r);
                    if (r > 0)
                    {
                        var path = new PathD();
                        // Circles are sampled with 36 points at 10-degree steps, whatever the
                        // flattening tolerance is.
                        for (int i = 0; i < 36; i++)
                        {
                            double theta = i * Math.PI / 18.0;
                            path.Add(new PointD(cx + r * Math.Cos(theta), cy + r * Math.Sin(theta)));
                        }
                        parsedPaths.Add(path);
                    }
                }
            }

            var ellipseNodes = rootNode.SelectNodes(".//*[local-name()='ellipse']");
            if (ellipseNodes != null)
            {
                foreach (System.Xml.XmlNode node in ellipseNodes)
                {
                    double cx = 0, cy = 0, rx = 0, ry = 0;
                    double.TryParse(node.Attributes?["cx"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out cx);
                    double.TryParse(node.Attributes?["cy"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out cy);
                    double.TryParse(node.Attributes?["rx"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out rx);
                    double.TryParse(node.Attributes?["ry"]?.Value ?? "0", System.Globalization.NumberStyles.Float, cultureInfo, out ry);
                    if (rx > 0 && ry > 0)
                    {
                        var path = new PathD();
                        // Ellipses use the same 36 angles, with the X and Y radii applied
                        // separately.
                        for (int i = 0; i < 36; i++)
                        {
                            double theta = i * Math.PI / 18.0;
                            path.Add(new PointD(cx + rx * Math.Cos(theta), cy + ry * Math.Sin(theta)));
                        }
                        parsedPaths.Add(path);
                    }
                }
            }
        }
    }
}

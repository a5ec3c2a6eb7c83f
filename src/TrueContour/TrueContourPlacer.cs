using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace KitFlow.TrueContour
{
    /// <summary>
    /// "True shape" nesting: parts are packed by their REAL outline (+ gap/2 Clipper2 inflation, halves
    /// meet with ~gap between), with candidate positions derived from placed parts and NEW sheets when a
    /// part does not fit. All collision math in Clipper2. Positions are pure translations (rotation is
    /// fixed 0/180°), so inflated outlines are computed once per distinct orientation, not per candidate
    /// position. Internal math runs in document mm scaled ×1000 (µm, Clipper2 with int64).
    /// </summary>
    public static class TrueContourPlacer
    {
        const double K = 1000.0; // doc mm -> integer micrometres
        const int ShakePasses = 4;

        // ── cached orientation ────────────────────────────────────────────
        // `Inflated` keeps all rings of the part (outer rings and holes together).
        sealed class Orient
        {
            public Paths64 Inflated = new Paths64(); // ONE orientation: outer ring + its holes, kept together
            public long Jx0, Jy0, Jx1, Jy1;         // bbox of the inflated paths (µm, origin at part bbox min)
            public bool Rot180;
        }

        sealed class Prepared
        {
            public int Id;
            public double AreaDoc;          // |shoelace| over all input loops (document units²)
            public List<Orient> Orients = new List<Orient>();
        }

        sealed class Placed
        {
            public Prepared P = null;
            public int OrientIdx;
            public long Ax, Ay;             // global placement translation (µm)
            public Paths64 Path = new Paths64(); // inflated orientation translated by (Ax,Ay)
            public long Bx0, By0, Bx1, By1; // translated absolute bbox — grid AABB
            public int Stamp;
            public double Score { get { return By0 * 1e9 + Bx0; } } // bottom-left order
        }

        // Uniform grid keyed on the actual bbox extent (a part wider than a cell inserts into ALL cells it
        // spans). Stamp dedups results per Query.
        sealed class Grid
        {
            readonly long _cell;
            readonly Dictionary<long, List<Placed>> _cells = new Dictionary<long, List<Placed>>();
            int _stamp;
            public Grid(long cell) { _cell = Math.Max(1, cell); }
            /// <summary>
            /// Floor division keeps negative coordinates in their own cell; a plain integer divide
            /// would fold -1 and +1 µm into cell 0.
            /// </summary>
            int CellOf(long v) { return (int)Math.Floor(v / (double)_cell); } // long arg: no int32 overflow for distant parts
            /// <summary>
            /// Packs two signed cell indices into one key; casting cy through uint stops a negative
            /// y from sign-extending over the x half.
            /// </summary>
            static long Key(int cx, int cy) { return ((long)cx << 32) | (uint)cy; }
            public void Insert(Placed p)
            {
                int x0 = CellOf(p.Bx0), x1 = CellOf(p.Bx1), y0 = CellOf(p.By0), y1 = CellOf(p.By1);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        long k = Key(cx, cy); List<Placed> b;
                        if (!_cells.TryGetValue(k, out b)) { b = new List<Placed>(); _cells[k] = b; }
                        b.Add(p);
                    }
            }
            public void Remove(Placed p)
            {
                int x0 = CellOf(p.Bx0), x1 = CellOf(p.Bx1), y0 = CellOf(p.By0), y1 = CellOf(p.By1);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        List<Placed> b;
                        if (_cells.TryGetValue(Key(cx, cy), out b)) b.Remove(p);
                    }
            }
            public void Query(long qx0, long qy0, long qx1, long qy1, List<Placed> buf)
            {
                buf.Clear(); _stamp++;
                int x0 = CellOf(qx0), x1 = CellOf(qx1), y0 = CellOf(qy0), y1 = CellOf(qy1);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        List<Placed> b;
                        if (!_cells.TryGetValue(Key(cx, cy), out b)) continue;
                        // The stamp is bumped once per query, so a part stored in several spanned
                        // cells is added to the buffer only once.
                        foreach (var o in b) if (o.Stamp != _stamp) { o.Stamp = _stamp; buf.Add(o); }
                    }
            }
        }

        // ── preparation ───────────────────────────────────────────────────

        static Prepared Prepare(NestInput inp, double inflate, bool allowRot180)
        {
            if (inp.Loops == null || inp.Loops.Count == 0) return null;
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            foreach (var loop in inp.Loops)
                foreach (var pt in loop)
                {
                    if (pt.x < mnx) mnx = pt.x; if (pt.x > mxx) mxx = pt.x;
                    if (pt.y < mny) mny = pt.y; if (pt.y > mxy) mxy = pt.y;
                }
            // Still MaxValue means no point was seen at all.
            if (mnx == double.MaxValue) return null;   // all loops degenerate
            double w = mxx - mnx, h = mxy - mny;

            // Vertex decimation: collision cost grows with the orient's vertex count. Each loop is simplified
            // with a tolerance of at most 0.4% of the bbox max side and never more than the inflation (in doc
            // units); a loop whose simplification fails or degenerates is kept as it is.
            PathsD loops = inp.Loops;
            // The tolerance is capped by the inflation (converted back to doc units), so
            // decimation never removes more than the gap margin hides.
            double simpTol = Math.Min(Math.Max(w, h) * 0.004, inflate / K);
            if (simpTol > 0)
            {
                var simp = new PathsD(inp.Loops.Count);
                foreach (var loop in inp.Loops)
                {
                    // Loops under 3 points are dropped here and also skipped in the area and
                    // orientation steps.
                    if (loop.Count < 3) continue;
                    PathD s = loop;
                    try { var ss = Clipper.SimplifyPath(loop, simpTol, true); if (ss != null && ss.Count >= 3) s = ss; }
                    catch { /* keep original loop */ }
                    simp.Add(s);
                }
                // If every loop was dropped, the undecimated input is used instead.
                if (simp.Count > 0) loops = simp;
            }

            double areaDoc = 0;
            // Signed areas are summed before Abs, so holes wound opposite to the outer ring
            // subtract from the area.
            foreach (var loop in loops) if (loop.Count >= 3) areaDoc += ShoelaceDoc(loop);

            var prep = new Prepared { Id = inp.Id, AreaDoc = Math.Abs(areaDoc) };
            // post-inflate simplification budget: what is left of the inflation after input decimation (µm)
            double epsPost = Math.Max(0, inflate - simpTol * K);
            var o0 = BuildOrient(loops, mnx, mny, w, h, false, inflate, epsPost);
            if (o0 == null) return null;
            prep.Orients.Add(o0);
            if (allowRot180)
            {
                var o1 = BuildOrient(loops, mnx, mny, w, h, true, inflate, epsPost);
                if (o1 != null) prep.Orients.Add(o1);
            }
            return prep;
        }

        /// <summary>
        /// All doc loops → origin at bbox min, optional 180° rotation via (x,y)→(w−x,h−y), scaled to µm,
        /// inflated by +inflate (gap/2) with miter joints as closed polygons (the raw paths are kept if the
        /// inflation yields nothing), optionally simplified, then the bbox of the result is recorded.
        /// </summary>
        static Orient BuildOrient(PathsD loops, double mnx, double mny, double w, double h, bool rot180, double inflate, double epsPostClip)
        {
            var paths = new Paths64();
            foreach (var loop in loops)
            {
                if (loop.Count < 3) continue;
                var p = new Path64(loop.Count);
                foreach (var pt in loop)
                {
                    double x = pt.x - mnx, y = pt.y - mny;
                    // Rotation stays inside the same bbox, so both orientations share the origin
                    // at the bbox minimum.
                    if (rot180) { x = w - x; y = h - y; }
                    p.Add(new Point64((long)Math.Round(x * K), (long)Math.Round(y * K)));
                }
                paths.Add(p);
            }
            if (paths.Count == 0) return null;

            Paths64 inflated = inflate > 0
                ? Clipper.InflatePaths(paths, inflate, JoinType.Miter, EndType.Polygon, 2.0)
                : paths;
            // Falls back to the raw paths when inflation returns nothing, so the part keeps a
            // shape even though it loses its gap margin.
            if (inflated.Count == 0) inflated = paths;

            // Post-inflate simplification on the finished inflated paths; on failure the unsimplified
            // result is kept.
            if (epsPostClip >= 1.0 && inflated.Count > 0)
            {
                try
                {
                    var sp = Clipper.SimplifyPaths(inflated, epsPostClip, true);
                    if (sp != null && sp.Count > 0) inflated = sp;
                }
                catch { /* keep unsimplified inflated */ }
            }

            // Both orientations store their bbox relative to the part's bbox origin, so Jx0 and
            // Jy0 are about -inflate. Ax = -Jx0 puts the part flush.
            long jx0 = long.MaxValue, jy0 = long.MaxValue, jx1 = long.MinValue, jy1 = long.MinValue;
            foreach (var p in inflated)
                foreach (var pt in p)
                {
                    if (pt.X < jx0) jx0 = pt.X; if (pt.X > jx1) jx1 = pt.X;
                    if (pt.Y < jy0) jy0 = pt.Y; if (pt.Y > jy1) jy1 = pt.Y;
                }
            return new Orient { Inflated = inflated, Jx0 = jx0, Jy0 = jy0, Jx1 = jx1, Jy1 = jy1, Rot180 = rot180 };
        }

        static Paths64 Translate(Paths64 src, long dx, long dy)
        {
            var r = new Paths64(src.Count);
            foreach (var p in src)
            {
                var np = new Path64(p.Count);
                foreach (var pt in p) np.Add(new Point64(pt.X + dx, pt.Y + dy));
                r.Add(np);
            }
            return r;
        }

        static double ShoelaceDoc(PathD loop)
        {
            double a = 0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                PointD p = loop[i], q = loop[(i + 1) % n];
                a += p.x * q.y - q.x * p.y;
            }
            return a / 2.0;
        }

        [ThreadStatic] static List<Placed> _collideBuf;

        static bool Collides(Orient o, long ax, long ay, Grid grid)
        {
            long qx0 = ax + o.Jx0, qy0 = ay + o.Jy0, qx1 = ax + o.Jx1, qy1 = ay + o.Jy1;
            var near = _collideBuf ?? (_collideBuf = new List<Placed>(32));
            grid.Query(qx0, qy0, qx1, qy1, near);
            Paths64 d = null;
            foreach (var pl in near)
            {
                // Touching bboxes (equal edges) are skipped, so parts that only meet along the gap
                // line never reach the polygon intersection.
                if (qx1 <= pl.Bx0 || qx0 >= pl.Bx1 || qy1 <= pl.By0 || qy0 >= pl.By1) continue;
                // Translation is built lazily, only once some neighbour's bbox really overlaps.
                if (d == null) d = Translate(o.Inflated, ax, ay);
                var inter = Clipper.Intersect(pl.Path, d, FillRule.NonZero); // filled regions
                if (inter == null) continue;
                // Intersections of 1 µm² or less count as touching, not overlapping, so rounding
                // slivers along shared edges do not block a position.
                foreach (var q in inter) if (Math.Abs(Clipper.Area(q)) > 1.0) return true;
            }
            return false;
        }

        // ── search ────────────────────────────────────────────────────────

        const long ShakeEps = 1000; // 1 mm (settle bisection resolution)
        const int VertexParts = 12; // vertex candidates only against the last N placed (+ borders)
        const int VertexCap = 8;    // stride-sampled vertices per path per part

        static Placed FindBest(Prepared p, List<Placed> others, Grid grid, long W, long L, decimal? mustBeatScore)
        {
            // With a bound passed in, only candidates scoring strictly lower can win; null means
            // any fitting candidate is taken.
            decimal best = mustBeatScore ?? decimal.MaxValue; // sheet height REACHED (doc-bbox max semantics)
            Placed res = null;
            int recentFrom = Math.Max(0, others.Count - VertexParts);
            long topD = 0;
            // The reached height is never below the current top, so a part tucked under the top
            // scores by its left position rather than its own height.
            foreach (var o in others) if (o.By1 > topD) topD = o.By1; // current top of the placed parts

            for (int oi = 0; oi < p.Orients.Count; oi++)
            {
                var o = p.Orients[oi];
                // The inflated extent must fit inside the sheet, so a part whose bbox plus gap/2
                // on each side exceeds the sheet is never placed in this orientation.
                if (o.Jx1 - o.Jx0 > W || o.Jy1 - o.Jy0 > L) continue; // cannot fit this sheet at all
                var col = new SortedSet<long>();
                // Ax of -Jx0 puts the inflated bbox's left edge on x = 0.
                col.Add(-o.Jx0); // (i) left border

                foreach (var q in others)
                {
                    col.Add(q.Bx1 - o.Jx0); // (ii) flush against each placed bbox right
                    col.Add(q.Bx0 - o.Jx0); // (ii) left-aligned to each placed bbox left
                }
                for (int i = recentFrom; i < others.Count; i++)
                {
                    var q = others[i];
                    foreach (var path in q.Path) // (iii) exact vertex×vertex
                    {
                        // Stride sampling keeps about VertexCap vertices per path. Example: 50
                        // vertices give a step of 6, so indices 0, 6, ..., 48 are used, which is 9
                        // vertices.
                        int step = Math.Max(1, path.Count / VertexCap);
                        for (int k = 0; k < path.Count; k += step)
                        {
                            long vx = path[k].X;
                            // Two candidates per vertex: the part's left edge on the vertex, and
                            // its right edge on the vertex.
                            col.Add(vx - o.Jx0);
                            col.Add(vx - o.Jx1);
                        }
                    }
                }

                foreach (long ax in col)
                {
                    // Candidates outside the sheet width are dropped before any collision test.
                    if (ax + o.Jx0 < 0 || ax + o.Jx1 > W) continue;
                    long? ay = LowestFreeInColumn(o, ax, others, grid, L);
                    if (ay == null) continue;
                    // The same reached height as in FastPlaceInto, which is the max of the current
                    // top and this part's top.
                    long yRes = Math.Max(topD, ay.Value + o.Jy1);
                    // Integer division buckets the reached height, so heights under 5 mm apart tie
                    // and the x term decides. Example: 12,400 µm and 14,900 µm both give bucket 2.
                    // Decimal keeps every term exact.
                    decimal score = yRes / SkylineBucket * 1e18m + (ax + o.Jx0) * 1e9m + (ay.Value + o.Jy0);
                    if (score >= best) continue;
                    best = score;
                    res = new Placed
                    {
                        P = p, OrientIdx = oi, Ax = ax, Ay = ay.Value,
                        Path = Translate(o.Inflated, ax, ay.Value),
                        Bx0 = ax + o.Jx0, By0 = ay.Value + o.Jy0, Bx1 = ax + o.Jx1, By1 = ay.Value + o.Jy1,
                    };
                }
            }
            return res;
        }

        // Skyline bucket for the height term: reached heights that differ by less than one bucket count
        // as the same row.
        const long SkylineBucket = 5000; // µm
        const int FastRecent = 16;
        const int FastVertexCap = 10;
        const long FastDedup = 100; // 0.1mm candidate dedup

        /// <summary>
        /// Nests the parts (largest first) by their true outline: each part is placed into the first sheet
        /// where it fits, starting a new sheet otherwise. Candidates come from the left border, from the
        /// bbox edges of every placed part and from decimated vertices of the most recent parts; each
        /// candidate column is searched for its lowest free height. Optional shake compacts each sheet.
        /// </summary>
        public static NestResult Place(IList<NestInput> parts, double sheetWidth, double sheetLength,
                                       double gap, bool allowRotate180 = false, bool shake = true,
                                       Action<double> progress = null)
        {
            var result = new NestResult();
            if (parts == null || parts.Count == 0) return result;
            if (gap < 0) gap = 0;

            long W = (long)Math.Round(sheetWidth * K);
            long L = (long)Math.Round(sheetLength * K);
            // Each part is inflated by half the gap, so two neighbours end up about one full gap
            // apart.
            double inflate = gap * 0.5 * K;

            var prepared = new List<Prepared>(parts.Count);
            foreach (var inp in parts)
            {
                var pr = Prepare(inp, inflate, allowRotate180);
                if (pr == null) { result.Placements.Add(new NestPlacement { Id = inp.Id, Placed = false }); continue; }
                prepared.Add(pr);
                result.TotalPartArea += pr.AreaDoc;
            }
            // Largest area is placed first, and the sort is stable neither for ties nor across
            // runs.
            prepared.Sort((a, b) => b.AreaDoc.CompareTo(a.AreaDoc));

            long typInflMax = 0; int typN = 0;
            foreach (var pr in prepared)
            {
                var o0 = pr.Orients[0];
                typInflMax += Math.Max(o0.Jx1 - o0.Jx0, o0.Jy1 - o0.Jy0);
                typN++;
            }
            // cell size = average inflated part extent
            long cell = typN > 0 ? Math.Max(1, typInflMax / typN) : Math.Max(1, W / 8);

            var sheets = new List<List<Placed>> { new List<Placed>() };
            var grids = new List<Grid> { new Grid(cell) };

            int doneParts = 0, totParts = prepared.Count;
            foreach (var pr in prepared)
            {
                bool placed = false;
                // The first sheet that fits takes the part. Earlier sheets are tried again for
                // every part, so small parts can fill gaps left on them.
                for (int s = 0; s < sheets.Count && !placed; s++)
                    placed = PlaceInto(pr, sheets[s], grids[s], W, L);
                if (!placed)
                {
                    var ns = new List<Placed>(); var ng = new Grid(cell);
                    sheets.Add(ns); grids.Add(ng);
                    // A part that does not fit an empty sheet is reported unplaced, and its empty
                    // sheet is dropped again.
                    if (!PlaceInto(pr, ns, ng, W, L))
                    {
                        result.Placements.Add(new NestPlacement { Id = pr.Id, Placed = false });
                        sheets.RemoveAt(sheets.Count - 1); grids.RemoveAt(grids.Count - 1);
                    }
                }
                doneParts++;
                if (progress != null && totParts > 0)
                {
                    double f = (double)doneParts / totParts;
                    // Squared fraction, since later parts cost more as sheets fill. Placement
                    // reports up to 0.6, and shake covers the rest.
                    progress(0.6 * f * f); // placement = first 60%
                }
            }

            if (shake)
            {
                // The total assumes 4 passes per sheet, matching ShakePasses. Shake can stop
                // early, so progress may jump to 1.0 at the end.
                int shTotal = Math.Max(1, sheets.Count * 4), shDone = 0;
                Action onPass = () => { shDone++; if (progress != null) progress(0.6 + 0.4 * Math.Min(1.0, (double)shDone / shTotal)); };
                for (int s = 0; s < sheets.Count; s++) Shake(sheets[s], grids[s], W, L, onPass);
            }
            if (progress != null) progress(1.0);

            result.Sheets = sheets.Count;
            for (int si = 0; si < sheets.Count; si++)
            {
                long usedTop = 0; double usedArea = 0;
                foreach (var pl in sheets[si])
                {
                    if (pl.By1 > usedTop) usedTop = pl.By1;
                    usedArea += pl.P.AreaDoc;
                    var o = pl.P.Orients[pl.OrientIdx];
                    result.Placements.Add(new NestPlacement
                    {
                        Id = pl.P.Id, Placed = true, Sheet = si,
                        TargetMinX = pl.Ax / K,
                        TargetMinYFromBottom = pl.Ay / K,
                        Rotated180 = o.Rot180,
                    });
                }
                // The used length is the top of the inflated bboxes, so it includes the top gap
                // margin.
                result.UsedLengthPerSheet.Add(usedTop / K);
                result.PartAreaPerSheet.Add(usedArea);
            }

            // Unplaced counts both parts that failed to prepare and parts that fit no sheet.
            foreach (var pl in result.Placements) if (!pl.Placed) result.Unplaced++;
            return result;
        }

        /// <summary>
        /// PlaceFast: the same sheet-by-sheet flow as <see cref="Place"/>, but with a cheaper candidate set:
        /// flush left/bottom, flush against the bbox corners of the RECENT (last 16) parts, and their
        /// stride-10 decimated vertices against the part's bbox corners. Candidates are deduplicated on a
        /// 0.1mm grid and scored before the exact collision test runs. Supports optional shake.
        /// </summary>
        public static NestResult PlaceFast(IList<NestInput> parts, double sheetWidth, double sheetLength,
                                           double gap, bool allowRotate180 = false, bool shake = true,
                                           Action<double> progress = null)
        {
            var result = new NestResult();
            if (parts == null || parts.Count == 0) return result;
            if (gap < 0) gap = 0;

            long W = (long)Math.Round(sheetWidth * K);
            long L = (long)Math.Round(sheetLength * K);
            double inflate = gap * 0.5 * K;

            var prepared = new List<Prepared>(parts.Count);
            foreach (var inp in parts)
            {
                var pr = Prepare(inp, inflate, allowRotate180);
                if (pr == null) { result.Placements.Add(new NestPlacement { Id = inp.Id, Placed = false }); continue; }
                prepared.Add(pr);
                result.TotalPartArea += pr.AreaDoc;
            }
            prepared.Sort((a, b) => b.AreaDoc.CompareTo(a.AreaDoc));

            long typInflMax = 0; int typN = 0;
            foreach (var pr in prepared)
            {
                var o0 = pr.Orients[0];
                typInflMax += Math.Max(o0.Jx1 - o0.Jx0, o0.Jy1 - o0.Jy0);
                typN++;
            }
            // cell size = average inflated part extent
            long cell = typN > 0 ? Math.Max(1, typInflMax / typN) : Math.Max(1, W / 8);

            var sheets = new List<List<Placed>> { new List<Placed>() };
            var grids = new List<Grid> { new Grid(cell) };

            int doneParts = 0, totParts = prepared.Count;
            foreach (var pr in prepared)
            {
                bool placed = false;
                for (int s = 0; s < sheets.Count && !placed; s++)
                    placed = FastPlaceInto(pr, sheets[s], grids[s], W, L);
                if (!placed)
                {
                    var ns = new List<Placed>(); var ng = new Grid(cell);
                    sheets.Add(ns); grids.Add(ng);
                    if (!FastPlaceInto(pr, ns, ng, W, L))
                    {
                        result.Placements.Add(new NestPlacement { Id = pr.Id, Placed = false });
                        sheets.RemoveAt(sheets.Count - 1); grids.RemoveAt(grids.Count - 1);
                    }
                }
                doneParts++;
                // Linear progress here, unlike the squared curve in Place.
                if (progress != null && totParts > 0) progress(0.6 * doneParts / totParts); // placement = first 60%
            }

            if (shake)
            {
                int shTotal = Math.Max(1, sheets.Count * 4), shDone = 0;
                Action onPass = () => { shDone++; if (progress != null) progress(0.6 + 0.4 * Math.Min(1.0, (double)shDone / shTotal)); };
                for (int s = 0; s < sheets.Count; s++) Shake(sheets[s], grids[s], W, L, onPass);
            }
            if (progress != null) progress(1.0);

            result.Sheets = sheets.Count;
            for (int si = 0; si < sheets.Count; si++)
            {
                long usedTop = 0; double usedArea = 0;
                foreach (var pl in sheets[si])
                {
                    if (pl.By1 > usedTop) usedTop = pl.By1;
                    usedArea += pl.P.AreaDoc;
                    var o = pl.P.Orients[pl.OrientIdx];
                    result.Placements.Add(new NestPlacement
                    {
                        Id = pl.P.Id, Placed = true, Sheet = si,
                        TargetMinX = pl.Ax / K,
                        TargetMinYFromBottom = pl.Ay / K,
                        Rotated180 = o.Rot180,
                    });
                }
                result.UsedLengthPerSheet.Add(usedTop / K);
                result.PartAreaPerSheet.Add(usedArea);
            }

            foreach (var pl in result.Placements) if (!pl.Placed) result.Unplaced++;
            return result;
        }

        static bool FastPlaceInto(Prepared p, List<Placed> sheet, Grid grid, long W, long L)
        {
            long topD = 0;
            foreach (var o in sheet) if (o.By1 > topD) topD = o.By1;

            decimal best = decimal.MaxValue; int bestOi = -1; long bestAx = 0, bestAy = 0;
            var seen = new HashSet<long>(); // part-level dedup across orients, 0.1mm grid

            for (int oi = 0; oi < p.Orients.Count; oi++)
            {
                var o = p.Orients[oi];
                if (o.Jx1 - o.Jx0 > W || o.Jy1 - o.Jy0 > L) continue;
                foreach (var cand in FastCandidates(o, sheet))
                {
                    long ax = cand.Item1, ay = cand.Item2;
                    // Fast candidates are fixed points with no settling, so both axes are
                    // bounds-checked here.
                    if (ax + o.Jx0 < 0 || ax + o.Jx1 > W || ay + o.Jy0 < 0 || ay + o.Jy1 > L) continue;
                    // Positions are hashed on a 0.1 mm grid per orientation. Candidates within the
                    // same cell collapse to the first one seen, and hash collisions may also drop
                    // some distinct candidates.
                    long key = unchecked(oi * 73856093L ^ (ax / FastDedup) * 19349663L ^ (ay / FastDedup) * 83492791L);
                    if (!seen.Add(key)) continue;
                    long yRes = ay + o.Jy1 < topD ? topD : ay + o.Jy1;
                    // Bottom before left here, while FindBest ranks left before bottom inside a
                    // height bucket.
                    decimal score = yRes / SkylineBucket * 1e18m + (ay + o.Jy0) * 1e9m + (ax + o.Jx0);
                    // The score is checked before Collides, so the costly polygon test only runs
                    // on candidates that could win.
                    if (score >= best) continue;
                    if (Collides(o, ax, ay, grid)) continue;
                    best = score; bestOi = oi; bestAx = ax; bestAy = ay;
                }
            }
            if (bestOi < 0) return false;

            var op = p.Orients[bestOi];
            var np = new Placed
            {
                P = p, OrientIdx = bestOi, Ax = bestAx, Ay = bestAy,
                Path = Translate(op.Inflated, bestAx, bestAy),
                Bx0 = bestAx + op.Jx0, By0 = bestAy + op.Jy0, Bx1 = bestAx + op.Jx1, By1 = bestAy + op.Jy1,
            };
            sheet.Add(np); grid.Insert(np);
            return true;
        }

        static IEnumerable<Tuple<long, long>> FastCandidates(Orient o, List<Placed> sheet)
        {
            yield return Tuple.Create(-o.Jx0, -o.Jy0); // primary: flush left/bottom
            int from = Math.Max(0, sheet.Count - FastRecent);
            for (int i = from; i < sheet.Count; i++)
            {
                var q = sheet[i];
                long xr = q.Bx1 - o.Jx0;
                // Candidates at the right of a recent part: level with its bottom, resting on its
                // top, and on the floor.
                yield return Tuple.Create(xr, q.By0 - o.Jy0); // flush right/corner...
                yield return Tuple.Create(xr, q.By1 - o.Jy0);
                yield return Tuple.Create(xr, -o.Jy0);        // wall ride
                long yt = q.By1 - o.Jy0;
                // Candidates resting on a recent part's top, aligned with its left edge, its right
                // edge, and the left wall.
                yield return Tuple.Create(q.Bx0 - o.Jx0, yt); // flush top/corner...
                yield return Tuple.Create(q.Bx1 - o.Jx1, yt);
                yield return Tuple.Create(-o.Jx0, yt);        // floor ride
                for (int pi = 0; pi < q.Path.Count; pi++) // ...plus decimated vertex touch points (interlocking)
                {
                    var path = q.Path[pi];
                    int step = Math.Max(1, path.Count / FastVertexCap);
                    for (int k = 0; k < path.Count; k += step)
                    {
                        long vx = path[k].X, vy = path[k].Y;
                        yield return Tuple.Create(vx - o.Jx0, vy - o.Jy0);
                        yield return Tuple.Create(vx - o.Jx1, vy - o.Jy0);
                        yield return Tuple.Create(vx - o.Jx0, vy - o.Jy1);
                    }
                }
            }
        }

        static bool PlaceInto(Prepared p, List<Placed> sheet, Grid grid, long W, long L)
        {
            Placed best = FindBest(p, sheet, grid, W, L, null);
            if (best == null) return false;
            sheet.Add(best);
            grid.Insert(best);
            return true;
        }

        // Compaction: each part is taken out, settled toward the floor (Y), then the left wall (X), then Y
        // again; a part that does not move is put back as it was.
        static void Shake(List<Placed> sheet, Grid grid, long W, long L, Action onPass = null) // mutates sheet
        {
            for (int pass = 0; pass < ShakePasses; pass++)
            {
                bool moved = false;
                // Bottom-left order, so lower parts settle first and make room for the ones above.
                sheet.Sort((a, b) => a.Score.CompareTo(b.Score)); // re-sort per pass

                for (int i = 0; i < sheet.Count; i++)
                {
                    var cur = sheet[i]; var o = cur.P.Orients[cur.OrientIdx];
                    // The part is removed before settling, so it never collides with its own old
                    // footprint.
                    grid.Remove(cur);
                    long ny = SettleY(o, cur.Ax, cur.Ay, grid, L);
                    long nx = SettleX(o, ny, cur.Ax, grid, W);
                    ny = SettleY(o, nx, ny, grid, L);
                    // The grid is reinserted with the same object, since its bbox is unchanged.
                    if (nx == cur.Ax && ny == cur.Ay) { grid.Insert(cur); continue; }

                    // A new Placed is built rather than mutating cur, because Remove needs the old
                    // bbox and cur's cells were already cleared.
                    var np = Reposition(cur, nx, ny);
                    sheet[i] = np;
                    grid.Insert(np);
                    moved = true;
                }
                if (onPass != null) onPass();
                // Stops early once a full pass moves nothing.
                if (!moved) return;
            }
        }

        // Lowest free Ay between the floor and ayStart at fixed Ax: the floor if free, otherwise bisection
        // down from ayStart. If ayStart itself is not free, the part stays where it is.
        static long SettleY(Orient o, long ax, long ayStart, Grid grid, long L)
        {
            const long eps = ShakeEps;
            long lo = -o.Jy0, hi = ayStart;
            // ayStart at or below the floor level is returned as it is.
            if (hi <= lo) return ayStart; // already on the floor
            if (Free(o, ax, lo, grid, L, true)) return lo;
            // If the start position is itself blocked, no move is made. This keeps the bisection
            // invariant: lo is blocked and hi is free.
            if (!Free(o, ax, hi, grid, L, true)) return ayStart;
            while (hi - lo > eps)
            {
                long mid = (lo + hi) / 2;
                if (Free(o, ax, mid, grid, L, true)) hi = mid; else lo = mid;
            }
            // The result is within ShakeEps (1 mm) above the true lowest free height, because
            // bisection assumes the free set along the axis is one interval.
            return hi;
        }

        /// <summary>Inside the bound along the checked axis and not colliding with any placed part.</summary>
        static bool Free(Orient o, long ax, long ay, Grid grid, long bound, bool checkY)
        {
            // Only the moving axis is bounds-checked. The other axis is kept from the part's
            // current, already valid position.
            if (checkY) { if (ay + o.Jy0 < 0 || ay + o.Jy1 > bound) return false; }
            else { if (ax + o.Jx0 < 0 || ax + o.Jx1 > bound) return false; }
            return !Collides(o, ax, ay, grid);
        }

        // Same as SettleY along X, toward the left wall.
        static long SettleX(Orient o, long ay, long axStart, Grid grid, long W)
        {
            const long eps = ShakeEps;
            long lo = -o.Jx0, hi = axStart;
            if (hi <= lo) return axStart;
            if (Free(o, lo, ay, grid, W, false)) return lo;
            if (!Free(o, hi, ay, grid, W, false)) return axStart;
            while (hi - lo > eps)
            {
                long mid = (lo + hi) / 2;
                if (Free(o, mid, ay, grid, W, false)) hi = mid; else lo = mid;
            }
            return hi;
        }

        /// <summary>New placement of the same part and orientation at (nx, ny).</summary>
        static Placed Reposition(Placed cur, long nx, long ny)
        {
            var o = cur.P.Orients[cur.OrientIdx];
            return new Placed
            {
                P = cur.P, OrientIdx = cur.OrientIdx, Ax = nx, Ay = ny,
                Path = Translate(o.Inflated, nx, ny),
                Bx0 = nx + o.Jx0, By0 = ny + o.Jy0, Bx1 = nx + o.Jx1, By1 = ny + o.Jy1,
            };
        }

        // Lowest FREE Ay at fixed Ax: the floor if free; otherwise bisect between the floor and a known free
        // height (the sheet top, or else the lowest free spot resting on a placed part in this column).
        static long? LowestFreeInColumn(Orient o, long ax, List<Placed> others, Grid grid, long L)
        {
            const long eps = ShakeEps;
            long lo = -o.Jy0, hi = L - o.Jy1;
            // A part taller than the sheet yields null and is never placed in this column.
            if (hi < lo) return null; // cannot fit this sheet height at all
            if (Free(o, ax, lo, grid, L, true)) return lo; // flush with the floor
            // A free sheet top gives a free upper bound for the bisection.
            long? topFree = Free(o, ax, hi, grid, L, true) ? (long?)hi : null;
            if (topFree == null)
            {
                foreach (var p in others)
                {
                    // Only parts overlapping this column in x can give a resting height.
                    if (ax + o.Jx1 <= p.Bx0 || ax + o.Jx0 >= p.Bx1) continue;
                    // Rest on top of p. Example: p.By1 = 40,000 and Jy0 = -500 put the part's
                    // inflated bottom at 40,000.
                    long y = p.By1 - o.Jy0;
                    if (y >= lo && y <= hi && Free(o, ax, y, grid, L, true))
                        if (topFree == null || y < topFree.Value) topFree = y;
                }
                // Column fully blocked: no free height on the sheet top or on any part below.
                if (topFree == null) return null;
            }
            long bLo = lo, bHi = topFree.Value;
            while (bHi - bLo > eps)
            {
                long mid = (bLo + bHi) / 2;
                if (Free(o, ax, mid, grid, L, true)) bHi = mid; else bLo = mid;
            }
            // The result lies within ShakeEps of the lowest free height below topFree. Gaps under
            // the bisection's sampling may be missed.
            return bHi;
        }
    }
}

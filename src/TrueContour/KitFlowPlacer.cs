/*
 * Packs polygon parts onto rectangular sheets using a bottom-left greedy search over integer
 * outlines, then refines the packing. Each part is scaled to integer units, simplified, inflated
 * by half the gap, and can be given a 180° copy. Several part orderings are placed in parallel,
 * and each part goes to the sheet and spot that raise that sheet's top the least. The best layout,
 * judged by unplaced count, then sheet count, then summed sheet tops, goes through a few rounds of
 * random swaps, and each of its sheets is then shaken down and left. Candidate spots are checked
 * against a per-sheet spatial grid and then by Clipper polygon intersection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Clipper2Lib;

namespace KitFlow.TrueContour
{
    /// <summary>
    /// Everything runs in integer units of 1/K of a document unit, so Clipper's 64-bit operations
    /// are exact.
    /// </summary>
    public static class KitflowPlacer
    {
        /// <summary>
        /// Scale from document units to integer units; 1.0 becomes 1000.
        /// </summary>
        private const double K = 1000.0;
        /// <summary>
        /// Upper limit on shake passes; a pass in which nothing moves ends shaking early.
        /// </summary>
        private const int ShakePasses = 4;
        /// <summary>
        /// Stopping width for every binary search in integer units, which is one document unit.
        /// </summary>
        private const long ShakeEps = 1000;
        /// <summary>
        /// Only the most recently placed 12 parts on a sheet contribute outline vertices as
        /// candidate x positions.
        /// </summary>
        private const int VertexParts = 12;
        /// <summary>
        /// Upper limit on perturbed orderings tried per refinement round; the lower limit is 2.
        /// </summary>
        private const int VertexCap = 8;
        /// <summary>
        /// Width in integer units (5 document units) of the buckets that coarsen the sheet-top term
        /// in the placement score.
        /// </summary>
        private const long SkylineBucket = 5000;

        /// <summary>
        /// Each thread gets its own scratch list, so the parallel placement loops can call Collides
        /// without sharing it.
        /// </summary>
        [ThreadStatic]
        private static List<Placed> _collideBuf;

        /// <summary>
        /// Returns an empty result for null or empty input and clamps a negative gap to zero. Parts
        /// that cannot be prepared are reported as unplaced after the placed ones.
        /// </summary>
        public static NestResult Place(IList<NestInput> parts, double sheetWidth, double sheetLength,
            double gap, bool allowRotate180 = false, Action<double> progress = null)
        {
            var result = new NestResult();
            if (parts == null || parts.Count == 0) return result;
            if (gap < 0) gap = 0;

            long W = (long)Math.Round(sheetWidth * K);
            long L = (long)Math.Round(sheetLength * K);

            // Each part grows by half the gap, so two inflated outlines that only touch leave a
            // full gap between the real parts. For example, a gap of 2 gives 1000 integer units
            // per part.
            double inflate = gap * 0.5 * K;

            var prepared = new List<Prepared>(parts.Count);
            var preFailed = new List<int>();
            foreach (var inp in parts)
            {
                var prep = Prepare(inp, inflate, allowRotate180);
                if (prep != null)
                {
                    prepared.Add(prep);
                    result.TotalPartArea += prep.AreaDoc;
                }
                else
                {
                    preFailed.Add(inp.Id);
                }
            }

            // If no part could be prepared, the result lists every input as unplaced, with one
            // used length of zero.
            if (prepared.Count == 0)
            {
                foreach (var id in preFailed)
                    result.Placements.Add(new NestPlacement { Id = id, Placed = false });
                result.Unplaced = preFailed.Count;
                result.UsedLengthPerSheet.Add(0);
                return result;
            }

            // Grid cell size is the mean of the larger inflated side over all prepared parts.
            // Parts of 4000 and 6000 give 5000.
            long cell = 0;
            int cnt = 0;
            foreach (var p in prepared) { cell += Math.Max(p.W, p.H); cnt++; }
            cell = cnt > 0 ? Math.Max(1, cell / cnt) : Math.Max(1, W / 8);

            var orderings = BuildOrderings(prepared);
            var layouts = new Layout[orderings.Count];

            progress?.Invoke(0.05);

            // Each ordering writes only its own slot and builds its own sheets and grids, while
            // Prepared data is only read here.
            Parallel.For(0, orderings.Count, oi =>
            {
                layouts[oi] = PlaceSequence(orderings[oi], prepared, W, L, cell, shake: false);
            });

            // ties counts layouts that neither beat nor lose to the best one at the time they are
            // compared.
            int best = 0;
            int ties = 0;
            for (int i = 1; i < layouts.Length; i++)
            {
                if (Better(layouts[i], layouts[best], W, L)) best = i;
                else if (!Better(layouts[best], layouts[i], W, L)) ties++;
            }

            var curOrder = orderings[best];
            var curLayout = layouts[best];

            progress?.Invoke(0.55);

            int k = Math.Max(2, Math.Min(VertexCap, Environment.ProcessorCount - 1));

            // The seed comes from the parts themselves, so the same input gives the same
            // perturbations and the same layout.
            var rng = new Lcg(SeedOf(prepared) ^ 0x9E3779B97F4A7C15UL);
            // When nearly every ordering tied (for 8 orderings, at least 6 ties), refinement is
            // skipped.
            int rounds = ties >= orderings.Count - 2 ? 0 : 3;

            // Each round tries k perturbations of the current order. The first round without an
            // improvement stops the refinement.
            for (int round = 0; round < rounds; round++)
            {
                var cand = new int[k][];
                for (int c = 0; c < k; c++) cand[c] = PerturbOrder(curOrder, rng);
                var candLayout = new Layout[k];

                Parallel.For(0, k, j => { candLayout[j] = PlaceSequence(cand[j], prepared, W, L, cell, shake: false); });

                int bestIdx = 0;
                for (int j = 1; j < k; j++)
                    if (Better(candLayout[j], candLayout[bestIdx], W, L)) bestIdx = j;

                if (Better(candLayout[bestIdx], curLayout, W, L))
                {
                    curLayout = candLayout[bestIdx];
                    curOrder = cand[bestIdx];
                }
                else break;

                progress?.Invoke(0.55 + 0.3 * (round + 1) / 3.0);
            }

            // Shaking is applied only to the chosen layout, after all comparisons. The used
            // lengths reported afterwards reflect the shaken positions.
            foreach (var sh in curLayout.Sheets) Shake(sh.Items, sh.Grid, W, L);

            progress?.Invoke(1.0);

            // BuildResult adds placed parts sheet by sheet and then the layout's unplaced ids. The
            // parts that failed preparation follow after those.
            BuildResult(curLayout, result, W, L);
            foreach (var id in preFailed)
                result.Placements.Add(new NestPlacement { Id = id, Placed = false });
            result.Unplaced += preFailed.Count;
            return result;
        }

        /// <summary>
        /// Builds 8 orderings of indices into prep: area descending, height descending, width
        /// descending, area ascending, then 4 seeded shuffles of the area-descending order.
        /// </summary>
        private static List<int[]> BuildOrderings(List<Prepared> prep)
        {
            int n = prep.Count;
            var seed = new int[n];
            for (int i = 0; i < n; i++) seed[i] = i;

            var list = new List<int[]>
            {
                OrderBy(seed, i => -prep[i].AreaDoc),
                OrderBy(seed, i => -prep[i].H),
                OrderBy(seed, i => -prep[i].W),
                OrderBy(seed, i => prep[i].AreaDoc),
            };
            var rng = new Lcg(SeedOf(prep));
            for (int i = 0; i < 4; i++)
            {
                var s = (int[])list[0].Clone();
                Shuffle(s, rng);
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Array.Sort is not stable, so parts with equal keys may come out in any relative order.
        /// </summary>
        private static int[] OrderBy(int[] idx, Func<int, double> key)
        {
            var arr = (int[])idx.Clone();
            Array.Sort(arr, (x, y) => key(x).CompareTo(key(y)));
            return arr;
        }

        /// <summary>
        /// Applies 1 to 3 random swaps to a copy. A swap whose two indices coincide changes
        /// nothing.
        /// </summary>
        private static int[] PerturbOrder(int[] order, Lcg rng)
        {
            var a = (int[])order.Clone();
            int n = a.Length;
            if (n < 2) return a;
            int swaps = 1 + (int)(rng.Next() % 3);
            for (int s = 0; s < swaps; s++)
            {
                int i = (int)(rng.Next() % (ulong)n);
                int j = (int)(rng.Next() % (ulong)n);
                int tmp = a[i]; a[i] = a[j]; a[j] = tmp;
            }
            return a;
        }

        /// <summary>
        /// Sheet top is the highest inflated top edge on a sheet. Summing the tops over sheets
        /// gives the third tiebreaker.
        /// </summary>
        private static (int, int, long) Metrics(Layout lay)
        {
            long top = 0;
            foreach (var sh in lay.Sheets)
            {
                long mx = 0;
                foreach (var p in sh.Items) if (p.By1 > mx) mx = p.By1;
                top += mx;
            }
            return (lay.UnplacedIds.Count, lay.Sheets.Count, top);
        }

        /// <summary>
        /// Lexicographic comparison: fewer unplaced parts first, then fewer sheets, then a lower
        /// summed sheet top. Equal layouts return false both ways.
        /// </summary>
        private static bool Better(Layout a, Layout b, long W, long L)
        {
            var (ua, sa, ta) = Metrics(a);
            var (ub, sb, tb) = Metrics(b);
            if (ua != ub) return ua < ub;
            if (sa != sb) return sa < sb;
            return ta < tb;
        }

        /// <summary>
        /// Greedy placement: each part in order tries every open sheet. The sheet chosen is the one
        /// whose top rises least, with a lower resulting top edge breaking ties. A part opens a new
        /// sheet only when no open sheet fits it. If even an empty sheet cannot take it, it is
        /// recorded as unplaced.
        /// </summary>
        private static Layout PlaceSequence(int[] order, List<Prepared> prepared,
            long W, long L, long cell, bool shake)
        {
            var lay = new Layout();
            foreach (int pi in order)
            {
                var prep = prepared[pi];

                Placed bestOverall = null;
                int bestSheet = -1;

                long bestRise = long.MaxValue;
                long bestBy1 = long.MaxValue;

                for (int s = 0; s < lay.Sheets.Count; s++)
                {
                    var fit = FindBest(prep, lay.Sheets[s].Items, lay.Sheets[s].Grid,
                        W, L);
                    if (fit == null) continue;
                    long top = SheetTop(lay.Sheets[s].Items);
                    // Rise is zero when the part fits fully under the current sheet top. Sheets
                    // with spare room below their top are therefore preferred.
                    long rise = Math.Max(0, fit.By1 - top);
                    if (rise < bestRise || (rise == bestRise && fit.By1 < bestBy1))
                    {
                        bestRise = rise;
                        bestBy1 = fit.By1;
                        bestOverall = fit;
                        bestSheet = s;
                    }
                }

                if (bestOverall != null)
                {
                    // The item list and the grid must be updated together, because the grid
                    // answers collision queries and the list supplies candidate edges.
                    lay.Sheets[bestSheet].Items.Add(bestOverall);
                    lay.Sheets[bestSheet].Grid.Insert(bestOverall);
                }
                else
                {
                    var fresh = new Sheet(cell);
                    var fit = FindBest(prep, fresh.Items, fresh.Grid, W, L);
                    if (fit == null)
                        lay.UnplacedIds.Add(prep.Id);
                    else
                    {
                        fresh.Items.Add(fit);
                        fresh.Grid.Insert(fit);
                        lay.Sheets.Add(fresh);
                    }
                }
            }
            if (shake)
                foreach (var sh in lay.Sheets) Shake(sh.Items, sh.Grid, W, L);
            return lay;
        }

        private static long SheetTop(List<Placed> items)
        {
            long t = 0;
            foreach (var p in items) if (p.By1 > t) t = p.By1;
            return t;
        }

        /// <summary>
        /// Converts integer positions back to document units. Ax and Ay are the offsets applied to
        /// part coordinates whose unrotated minimum corner sits at the origin, so they give the
        /// target minimum corner. Sheets is reported as at least 1.
        /// </summary>
        private static void BuildResult(Layout lay, NestResult result, long W, long L)
        {
            result.Sheets = Math.Max(1, lay.Sheets.Count);
            for (int s = 0; s < lay.Sheets.Count; s++)
            {
                long usedTop = 0;
                double usedArea = 0;
                foreach (var p in lay.Sheets[s].Items)
                {
                    if (p.By1 > usedTop) usedTop = p.By1;
                    usedArea += p.P.AreaDoc;

                    var o = p.P.Orients[p.OrientIdx];
                    result.Placements.Add(new NestPlacement
                    {
                        Id = p.P.Id,
                        Placed = true,
                        Sheet = s,
                        TargetMinX = p.Ax / K,
                        TargetMinYFromBottom = p.Ay / K,
                        Rotated180 = o.Rot180,
                    });
                }
                // Used length is measured to the inflated top edge, so it includes the half-gap
                // margin above the highest part.
                result.UsedLengthPerSheet.Add(usedTop / K);
                result.PartAreaPerSheet.Add(usedArea);
            }
            if (result.UsedLengthPerSheet.Count == 0) result.UsedLengthPerSheet.Add(0);

            foreach (int id in lay.UnplacedIds)
                result.Placements.Add(new NestPlacement { Id = id, Placed = false });
            result.Unplaced += lay.UnplacedIds.Count;
        }

        /// <summary>
        /// Returns the lowest-scoring position over all orientations and candidate x values, or
        /// null if none fits. A mustBeatScore, when given, sets the score a position must beat.
        /// </summary>
        private static Placed FindBest(Prepared p, List<Placed> others, Grid grid,
            long W, long L, decimal? mustBeatScore = null)
        {
            decimal bestScore = mustBeatScore ?? decimal.MaxValue;
            Placed bestPlaced = null;

            // Index of the first of the last VertexParts items; earlier items contribute only
            // their box edges.
            int vn = Math.Max(0, others.Count - VertexParts);
            long sheetTop = 0;
            foreach (var o in others) if (o.By1 > sheetTop) sheetTop = o.By1;

            for (int oi = 0; oi < p.Orients.Count; oi++)
            {
                var o = p.Orients[oi];
                // The inflated box, half-gap margin included, must fit within the sheet, otherwise
                // the orientation is skipped.
                if ((o.Jx1 - o.Jx0) > W || (o.Jy1 - o.Jy0) > L) continue;

                // Candidate x offsets: the part's left edge at the sheet edge, at each placed
                // box's right edge or left edge, and, for recent parts, left or right edge aligned
                // with sampled outline vertices. The sorted set removes duplicates.
                var xs = new SortedSet<long> { -o.Jx0 };
                foreach (var q in others)
                {
                    xs.Add(q.Bx1 - o.Jx0);
                    xs.Add(q.Bx0 - o.Jx0);
                }
                for (int idx = vn; idx < others.Count; idx++)
                {
                    var q = others[idx];
                    foreach (var path in q.Path)
                    {
                        // Samples about 8 vertices per path; a path of 40 points uses every fifth.
                        int step = Math.Max(1, path.Count / 8);
                        for (int k = 0; k < path.Count; k += step)
                        {
                            long vx = path[k].X;
                            xs.Add(vx - o.Jx0);
                            xs.Add(vx - o.Jx1);
                        }
                    }
                }

                foreach (long ax in xs)
                {
                    if (ax + o.Jx0 < 0 || ax + o.Jx1 > W) continue;
                    long? ayHit = LowestFreeInColumn(o, ax, others, grid, L);
                    if (ayHit == null) continue;
                    long ay = ayHit.Value;

                    long rise = Math.Max(sheetTop, ay + o.Jy1);
                    // Score is lexicographic. The sheet top after placement, in whole 5000-unit
                    // buckets (integer division), dominates; then the left edge, then the bottom
                    // edge. For example, tops 12345 and 14999 both fall in bucket 2, so the
                    // more-left spot wins between them. The sum is exact in decimal, where a double
                    // would round the bottom edge away.
                    decimal score = rise / SkylineBucket * 1e18m + (ax + o.Jx0) * 1e9m + (ay + o.Jy0);
                    // Strict comparison keeps the earlier candidate on an exact tie, so the first
                    // orientation wins among equals.
                    if (score >= bestScore) continue;

                    bestScore = score;
                    bestPlaced = new Placed
                    {
                        P = p,
                        OrientIdx = oi,
                        Ax = ax,
                        Ay = ay,
                        Path = Translate(o.Inflated, ax, ay),
                        Bx0 = ax + o.Jx0,
                        By0 = ay + o.Jy0,
                        Bx1 = ax + o.Jx1,
                        By1 = ay + o.Jy1,
                    };
                }
            }
            return bestPlaced;
        }

        /// <summary>
        /// Finds a free y offset for a fixed x. It returns the bottom if that is free. Otherwise it
        /// finds a known free height and binary-searches down toward the blocked bottom. Returns
        /// null when nothing in the column is free.
        /// </summary>
        private static long? LowestFreeInColumn(Orient o, long ax, List<Placed> others, Grid grid, long L)
        {
            long lo = -o.Jy0;
            long hi = L - o.Jy1;
            if (hi < lo) return null;

            if (Free(o, ax, lo, grid, L, true)) return lo;

            long candHigh;
            if (Free(o, ax, hi, grid, L, true)) candHigh = hi;
            else
            {
                // When the top of the sheet is blocked too, the lowest free spot resting on a
                // placed part that overlaps in x becomes the upper bound.
                long? c = null;
                foreach (var q in others)
                {
                    if (ax + o.Jx1 <= q.Bx0 || ax + o.Jx0 >= q.Bx1) continue;
                    long cand = q.By1 - o.Jy0;
                    if (cand >= lo && cand <= hi && Free(o, ax, cand, grid, L, true))
                        if (c == null || cand < c.Value) c = cand;
                }
                if (c == null) return null;
                candHigh = c.Value;
            }

            // Keeps good blocked and bad free, so the result is always a free offset within
            // ShakeEps above a blocked one. With lo 0 and candHigh 8000, the probes 4000 free,
            // 2000 blocked and 3000 free end at 3000.
            long good = lo, bad = candHigh;
            while (bad - good > ShakeEps)
            {
                long mid = (good + bad) / 2;
                if (Free(o, ax, mid, grid, L, true)) bad = mid;
                else good = mid;
            }
            return bad;
        }

        /// <summary>
        /// checkY chooses which axis is held to bound. The other axis is not checked here and is
        /// left to the caller.
        /// </summary>
        private static bool Free(Orient o, long ax, long ay, Grid grid, long bound, bool checkY)
        {
            if (checkY)
            {
                if (ay + o.Jy0 < 0 || ay + o.Jy1 > bound) return false;
            }
            else
            {
                if (ax + o.Jx0 < 0 || ax + o.Jx1 > bound) return false;
            }
            return !Collides(o, ax, ay, grid);
        }

        /// <summary>
        /// Broad phase uses the grid and the box test; the exact test intersects inflated outlines.
        /// Overlap of area at most 1 square unit counts as touching, not colliding.
        /// </summary>
        private static bool Collides(Orient o, long ax, long ay, Grid grid)
        {
            long qx0 = ax + o.Jx0, qy0 = ay + o.Jy0;
            long qx1 = ax + o.Jx1, qy1 = ay + o.Jy1;

            var buf = _collideBuf ?? (_collideBuf = new List<Placed>(32));
            grid.Query(qx0, qy0, qx1, qy1, buf);

            Paths64 mine = null;
            foreach (var q in buf)
            {
                if (qx1 <= q.Bx0 || qx0 >= q.Bx1 || qy1 <= q.By0 || qy0 >= q.By1) continue;
                // The translated outline is built only once some box really overlaps.
                if (mine == null) mine = Translate(o.Inflated, ax, ay);
                var inter = Clipper.Intersect(q.Path, mine, FillRule.NonZero);
                if (inter != null)
                    foreach (var r in inter)
                        if (Math.Abs(Clipper.Area(r)) > 1.0) return true;
            }
            return false;
        }

        /// <summary>
        /// Moves each part down, then left, then down again, in bottom-to-top and left-to-right
        /// order. A pass repeats while anything moved.
        /// </summary>
        private static void Shake(List<Placed> sheet, Grid grid, long W, long L)
        {
            for (int pass = 0; pass < ShakePasses; pass++)
            {
                bool moved = false;
                // Sorts by bottom edge, then by left edge, so lower parts settle first and make
                // room for the parts above them.
                sheet.Sort((a, b) => (a.By0 * 1e9 + a.Bx0).CompareTo(b.By0 * 1e9 + b.Bx0));
                for (int i = 0; i < sheet.Count; i++)
                {
                    var cur = sheet[i];
                    var o = cur.P.Orients[cur.OrientIdx];
                    // The part is taken out of the grid so it cannot collide with itself while
                    // settling.
                    grid.Remove(cur);

                    long ny = SettleY(o, cur.Ax, cur.Ay, grid, L);
                    long nx = SettleX(o, ny, cur.Ax, grid, W);
                    ny = SettleY(o, nx, ny, grid, L);

                    if (nx != cur.Ax || ny != cur.Ay)
                    {
                        // A new Placed is built because the grid files items by their box; the old
                        // one stays removed.
                        var np = Reposition(cur, nx, ny);
                        sheet[i] = np;
                        grid.Insert(np);
                        moved = true;
                    }
                    else grid.Insert(cur);
                }
                if (!moved) break;
            }
        }

        /// <summary>
        /// Moves only downward. It jumps to the sheet bottom if that is free, otherwise it
        /// binary-searches between the blocked bottom and the free current offset. If the current
        /// offset is somehow blocked, the part stays put.
        /// </summary>
        private static long SettleY(Orient o, long ax, long ayStart, Grid grid, long L)
        {
            long lo = -o.Jy0;
            if (lo >= ayStart) return ayStart;
            if (Free(o, ax, lo, grid, L, true)) return lo;
            long good = ayStart;
            if (!Free(o, ax, good, grid, L, true)) return ayStart;
            long bad = lo;
            while (good - bad > ShakeEps)
            {
                long mid = (bad + good) / 2;
                if (Free(o, ax, mid, grid, L, true)) good = mid; else bad = mid;
            }
            return good;
        }

        /// <summary>
        /// Same search as SettleY along x, moving only leftward.
        /// </summary>
        private static long SettleX(Orient o, long ay, long axStart, Grid grid, long W)
        {
            long lo = -o.Jx0;
            if (lo >= axStart) return axStart;
            if (Free(o, lo, ay, grid, W, false)) return lo;
            long good = axStart;
            if (!Free(o, good, ay, grid, W, false)) return axStart;
            long bad = lo;
            while (good - bad > ShakeEps)
            {
                long mid = (bad + good) / 2;
                if (Free(o, mid, ay, grid, W, false)) good = mid; else bad = mid;
            }
            return good;
        }

        /// <summary>
        /// Returns a copy at the new offset with its path and box recomputed.
        /// </summary>
        private static Placed Reposition(Placed cur, long nx, long ny)
        {
            var o = cur.P.Orients[cur.OrientIdx];
            return new Placed
            {
                P = cur.P,
                OrientIdx = cur.OrientIdx,
                Ax = nx,
                Ay = ny,
                Path = Translate(o.Inflated, nx, ny),
                Bx0 = nx + o.Jx0,
                By0 = ny + o.Jy0,
                Bx1 = nx + o.Jx1,
                By1 = ny + o.Jy1,
            };
        }

        // =====================================================================
        // Models
        // =====================================================================

        private sealed class Orient
        {
            /// <summary>
            /// Inflated outline in part-local integer coordinates; the J box bounds it, so Jx0 and
            /// Jy0 are usually negative by the inflation.
            /// </summary>
            public Paths64 Inflated = new Paths64();
            public long Jx0, Jy0, Jx1, Jy1;
            public bool Rot180;
        }

        /// <summary>
        /// W and H are the inflated extent of the first orientation and feed the ordering keys and
        /// the grid cell size.
        /// </summary>
        private sealed class Prepared
        {
            public int Id;
            public List<Orient> Orients = new List<Orient>();
            public double AreaDoc;

            public long W => Orients[0].Jx1 - Orients[0].Jx0;
            public long H => Orients[0].Jy1 - Orients[0].Jy0;
        }

        private sealed class Placed
        {
            public Prepared P;
            public int OrientIdx;
            /// <summary>
            /// Ax and Ay are the translation applied to the orientation. The B box is the inflated
            /// box in sheet coordinates.
            /// </summary>
            public long Ax, Ay;
            public Paths64 Path = new Paths64();
            public long Bx0, By0, Bx1, By1;
            /// <summary>
            /// Last grid query that reported this item; lets Query return each item once.
            /// </summary>
            public int Stamp;
        }

        /// <summary>
        /// Uniform spatial hash. Each item is listed in every cell its box touches, so Remove must
        /// see the same box that Insert saw.
        /// </summary>
        private sealed class Grid
        {
            private readonly long _cell;
            private readonly Dictionary<long, List<Placed>> _cells = new Dictionary<long, List<Placed>>();
            private int _stamp;

            public Grid(long cell) { _cell = Math.Max(1, cell); }

            /// <summary>
            /// Floor keeps negative coordinates in negative cells; -1 with cell 5000 maps to cell
            /// -1, not 0.
            /// </summary>
            private int CellOf(long v) => (int)Math.Floor(v / (double)_cell);
            /// <summary>
            /// Packs the column in the high 32 bits and the row, as unsigned, in the low 32 bits.
            /// </summary>
            private static long Key(int cx, int cy) => ((long)cx << 32) | (uint)cy;

            public void Insert(Placed p)
            {
                int x0 = CellOf(p.Bx0), x1 = CellOf(p.Bx1);
                int y0 = CellOf(p.By0), y1 = CellOf(p.By1);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        long k = Key(x, y);
                        List<Placed> l;
                        if (!_cells.TryGetValue(k, out l)) { l = new List<Placed>(); _cells[k] = l; }
                        l.Add(p);
                    }
            }

            public void Remove(Placed p)
            {
                int x0 = CellOf(p.Bx0), x1 = CellOf(p.Bx1);
                int y0 = CellOf(p.By0), y1 = CellOf(p.By1);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        List<Placed> l;
                        if (_cells.TryGetValue(Key(x, y), out l)) l.Remove(p);
                    }
            }

            public void Query(long qx0, long qy0, long qx1, long qy1, List<Placed> buf)
            {
                buf.Clear();
                // A fresh stamp per query lets an item spread over several cells be added only
                // once.
                _stamp++;
                int x0 = CellOf(qx0), x1 = CellOf(qx1);
                int y0 = CellOf(qy0), y1 = CellOf(qy1);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        List<Placed> l;
                        if (!_cells.TryGetValue(Key(x, y), out l)) continue;
                        foreach (var p in l)
                        {
                            if (p.Stamp == _stamp) continue;
                            p.Stamp = _stamp;
                            buf.Add(p);
                        }
                    }
            }
        }

        private sealed class Sheet
        {
            public List<Placed> Items = new List<Placed>();
            public Grid Grid;
            public Sheet(long cell) { Grid = new Grid(cell); }
        }

        private sealed class Layout
        {
            public List<Sheet> Sheets = new List<Sheet>();
            public List<int> UnplacedIds = new List<int>();
        }

        /// <summary>
        /// Returns null for a part with no loops or no points, or when no loop has at least 3
        /// points. Otherwise it returns an unrotated orientation and, if allowed, a 180° one.
        /// </summary>
        private static Prepared Prepare(NestInput inp, double inflate, bool allowRot180)
        {
            if (inp.Loops == null || inp.Loops.Count == 0) return null;

            double mnx = double.MaxValue, mny = double.MaxValue;
            double mxx = double.MinValue, mxy = double.MinValue;
            foreach (var loop in inp.Loops)
                foreach (var pt in loop)
                {
                    if (pt.x < mnx) mnx = pt.x;
                    if (pt.x > mxx) mxx = pt.x;
                    if (pt.y < mny) mny = pt.y;
                    if (pt.y > mxy) mxy = pt.y;
                }
            if (mnx == double.MaxValue) return null;

            double w = mxx - mnx, h = mxy - mny;

            var loops = inp.Loops;

            // Simplification tolerance is 0.4% of the larger side, capped at half the gap. With a
            // 500 by 200 part and gap 2 it is min(2, 1) = 1.
            double epsD = Math.Min(Math.Max(w, h) * 0.004, inflate / K);
            if (epsD > 0)
            {
                var simplified = new PathsD(inp.Loops.Count);
                foreach (var src in inp.Loops)
                {
                    // Loops under 3 points are dropped. A loop whose simplification fails or
                    // degenerates is kept as given.
                    if (src.Count < 3) continue;
                    PathD take = src;
                    try
                    {
                        var s = Clipper.SimplifyPath(src, epsD, true);
                        if (s != null && s.Count >= 3) take = s;
                    }
                    catch
                    {
                        take = src;
                    }
                    simplified.Add(take);
                }
                if (simplified.Count > 0) loops = simplified;
            }

            // Signed areas are summed, so hole loops reduce the total only when they wind opposite
            // to the outer loop.
            double areaSignedDoc = 0;
            foreach (var lp in loops)
                if (lp.Count >= 3) areaSignedDoc += ShoelaceDoc(lp);
            double areaDoc = Math.Abs(areaSignedDoc);

            var prep = new Prepared { Id = inp.Id, AreaDoc = areaDoc };

            // Remaining half-gap budget for a second simplification. A 100 by 100 part with gap 2
            // uses 0.4 first, leaving 1000 - 400 = 600 units.
            double epsPostClip = Math.Max(0.0, inflate - epsD * K);

            var o0 = BuildOrient(loops, mnx, mny, w, h, false, inflate, epsPostClip);
            if (o0 == null) return null;
            prep.Orients.Add(o0);

            if (allowRot180)
            {
                var o1 = BuildOrient(loops, mnx, mny, w, h, true, inflate, epsPostClip);
                if (o1 != null) prep.Orients.Add(o1);
            }
            return prep;
        }

        /// <summary>
        /// Shifts loops so the original minimum corner is at the origin, rotates within the w by h
        /// box if asked, scales to integers and inflates with mitered corners. It then simplifies
        /// and records the outline's bounds.
        /// </summary>
        private static Orient BuildOrient(PathsD loops, double mnx, double mny, double w, double h,
            bool rot180, double inflate, double epsPostClip)
        {
            var paths = new Paths64();
            foreach (var l in loops)
            {
                if (l.Count < 3) continue;
                var p = new Path64(l.Count);
                foreach (var q in l)
                {
                    double x = q.x - mnx, y = q.y - mny;
                    // Mapping x to w - x and y to h - y turns the part half a turn while keeping
                    // it inside the same box.
                    if (rot180) { x = w - x; y = h - y; }
                    p.Add(new Point64((long)Math.Round(x * K), (long)Math.Round(y * K)));
                }
                paths.Add(p);
            }
            if (paths.Count == 0) return null;

            Paths64 inflated = inflate > 0
                ? Clipper.InflatePaths(paths, inflate, JoinType.Miter, EndType.Polygon)
                : paths;
            // If inflation yields nothing, the uninflated outline is used.
            if (inflated.Count == 0) inflated = paths;

            // Tolerances below one integer unit skip this step; simplification errors leave the
            // inflated outline unchanged.
            if (epsPostClip >= 1.0 && inflated.Count > 0)
            {
                try
                {
                    var s = Clipper.SimplifyPaths(inflated, epsPostClip, true);
                    if (s != null && s.Count > 0) inflated = s;
                }
                catch { }
            }

            long jx0 = long.MaxValue, jy0 = long.MaxValue, jx1 = long.MinValue, jy1 = long.MinValue;
            foreach (var path in inflated)
                foreach (var q in path)
                {
                    if (q.X < jx0) jx0 = q.X;
                    if (q.X > jx1) jx1 = q.X;
                    if (q.Y < jy0) jy0 = q.Y;
                    if (q.Y > jy1) jy1 = q.Y;
                }

            return new Orient { Inflated = inflated, Jx0 = jx0, Jy0 = jy0, Jx1 = jx1, Jy1 = jy1, Rot180 = rot180 };
        }

        /// <summary>
        /// Builds new paths rather than shifting src, so the orientation's stored outline stays
        /// untouched.
        /// </summary>
        private static Paths64 Translate(Paths64 src, long dx, long dy)
        {
            var r = new Paths64(src.Count);
            foreach (var path in src)
            {
                var p = new Path64(path.Count);
                foreach (var q in path) p.Add(new Point64(q.X + dx, q.Y + dy));
                r.Add(p);
            }
            return r;
        }

        /// <summary>
        /// Shoelace formula. The square (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, so the area
        /// is 1; the sign follows the winding.
        /// </summary>
        private static double ShoelaceDoc(PathD loop)
        {
            double s = 0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n];
                s += a.x * b.y - b.x * a.y;
            }
            return s / 2.0;
        }

        /// <summary>
        /// Xorshift generator with shifts 13, 7 and 17. A zero state would stay zero forever, so a
        /// zero seed is replaced.
        /// </summary>
        private sealed class Lcg
        {
            private ulong _s;
            public Lcg(ulong seed) { _s = seed == 0 ? 0x853c49e6748fea9bUL : seed; }
            public ulong Next()
            {
                _s ^= _s << 13;
                _s ^= _s >> 7;
                _s ^= _s << 17;
                return _s;
            }
        }

        /// <summary>
        /// Folds each part's truncated area and its id into a 64-bit hash by xor and multiply, in
        /// list order. Zero is replaced for the same reason as in the generator.
        /// </summary>
        private static ulong SeedOf(List<Prepared> prep)
        {
            ulong h = 0xcbf29ce484222325UL;
            foreach (var pp in prep)
            {
                unchecked
                {
                    h ^= (ulong)pp.AreaDoc; h *= 0x100000001b3UL;
                    h ^= (ulong)pp.Id; h *= 0x100000001b3UL;
                }
            }
            return h == 0 ? 12345UL : h;
        }

        /// <summary>
        /// Fisher–Yates shuffle driven by the seeded generator, so the same seed always gives the
        /// same order.
        /// </summary>
        private static void Shuffle(int[] a, Lcg rng)
        {
            for (int i = a.Length - 1; i > 0; i--)
            {
                int j = (int)(rng.Next() % (ulong)(i + 1));
                int t = a[i]; a[i] = a[j]; a[j] = t;
            }
        }
    }
}

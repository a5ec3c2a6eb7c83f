/*
 * Lays out part outlines on sheets of width W and length L, working in millimetres while testing
 * overlaps on Clipper2's integer grid. Place lays copies of one outline on a lattice: Optimize
 * builds test columns with BuildColumn, sets column spacing with MinPitch and scores each trial
 * with Tile, and one sheet's slots are repeated on every sheet. PlaceGrouped fills frames slot by
 * slot from GenSlots, packing each group and then each single part. It keeps one Rec per placed
 * part, drops parts down with Compact, and moves parts from later frames into earlier ones with
 * ConsolidateFrames. Each Rec shares its NestPlacement object with the result, so those later
 * steps change the returned placements in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace KitFlow.TrueContour
{
    /// <summary>Lattice layout of identical parts: a template (base + turned 180°), dropped to the bottom.</summary>
    public static class TilePlacer
    {
        /// <summary>
        /// Every Paths64 here is in grid units, so BB values divided by K are millimetres, and
        /// Hit's area threshold of 1 unit² is 1e-6 mm².
        /// </summary>
        private const double K = 1000.0; // 1000 units/mm — integer grid

        /// <summary>
        /// Every part is laid out as a copy of parts[0]'s outline, and the other parts supply only
        /// their Id. Each sheet's capacity is the slot count of the best lattice over a full sheet,
        /// and parts fill those slots in order, sheet after sheet. Example: 10 parts with 4 slots
        /// per sheet give (10+3)/4 = 3 sheets holding 4, 4 and 2 parts.
        /// </summary>
        public static NestResult Place(IList<NestInput> parts, double sheetWidth,
                                       double sheetLength, double gap,
                                       bool allowRotate180 = true)
        {
            var result = new NestResult();
            if (parts == null || parts.Count == 0) return result;
            // A negative gap becomes 0, which also makes OuterOf skip simplifying, because its
            // tolerance is capped at half the gap.
            if (gap < 0) gap = 0;

            // Only the first part's outline is read, and if it is unusable every part is reported
            // as unplaced.
            var outer = OuterOf(parts[0], gap);
            if (outer == null || outer.Count < 3)
            {
                foreach (var p in parts) result.Placements.Add(new NestPlacement { Id = p.Id, Placed = false });
                result.Unplaced = parts.Count;
                return result;
            }

            double area = Math.Abs(Area(outer));
            result.TotalPartArea = area * parts.Count;
            double mnx, mny, mxx, mxy;
            BBox(outer, out mnx, out mny, out mxx, out mxy);
            // After the shift the outline's bounding box starts at the origin, so a slot's x and y
            // give the lower-left corner of that box.
            var norm = Shift(outer, -mnx, -mny);
            double pw = mxx - mnx, ph = mxy - mny;
            if (pw > sheetWidth + 1e-6 || ph > sheetLength + 1e-6)
            {
                foreach (var p in parts) result.Placements.Add(new NestPlacement { Id = p.Id, Placed = false });
                result.Unplaced = parts.Count;
                return result;
            }

            int N = parts.Count;
            // Optimize receives N, so it picks the lattice that packs these N parts into the
            // shortest strip.
            var lat = Optimize(norm, gap, sheetWidth, sheetLength, N, allowRotate180);
            double ul;
            // With int.MaxValue as the cap, every slot that fits the full sheet without overlap
            // counts toward capacity.
            var slots = Tile(norm, lat, sheetWidth, sheetLength, gap, int.MaxValue, out ul);
            if (slots.Count == 0)
            {
                foreach (var p in parts) result.Placements.Add(new NestPlacement { Id = p.Id, Placed = false });
                result.Unplaced = parts.Count;
                return result;
            }

            int capacity = slots.Count;
            // This is ceiling division, so a partly filled last sheet still counts as a sheet.
            int sheets = (N + capacity - 1) / capacity;
            result.Sheets = sheets;
            for (int s = 0; s < sheets; s++)
            {
                // Only the last sheet can take fewer than capacity parts, and it uses the lowest
                // slots because slots come sorted by y.
                int cnt = Math.Min(capacity, N - s * capacity);
                double used = 0;
                for (int i = 0; i < cnt; i++)
                {
                    var sl = slots[i];
                    int idx = s * capacity + i;
                    result.Placements.Add(new NestPlacement
                    {
                        Id = parts[idx].Id, Placed = true, Sheet = s,
                        TargetMinX = sl[0], TargetMinYFromBottom = sl[1], Rotated180 = ((int)sl[2]) == 1,
                    });
                    // Used length is the top of the highest bounding box on the sheet.
                    if (sl[1] + ph > used) used = sl[1] + ph;
                }
                result.UsedLengthPerSheet.Add(used);
                result.PartAreaPerSheet.Add(area * cnt);
            }
            return result;
        }

        /// <summary>
        /// Grouped layout: parts of one group with the same size are laid in a shared lattice,
        /// parts without a group one by one, largest area first. Then each frame is compacted to the bottom,
        /// and parts of the last frames move into free spots of earlier ones.
        /// progress: 0..0.85 = groups; 0.85..0.95 = compaction; 1 = done. </summary>
        public static NestResult PlaceGrouped(IList<NestInput> parts, double W, double L, double gap,
                                              bool allowRot = true, Action<double> progress = null)
        {
            var result = new NestResult();
            if (parts == null || parts.Count == 0) return result;
            if (gap < 0) gap = 0;
            // The outer outline and its area are computed once per part.
            var outers = new List<(NestInput inp, PathD outer, double ar)>();
            foreach (var p in parts)
            {
                var o = OuterOf(p, gap);
                // A part without a usable outline is reported as unplaced and adds nothing to the
                // total area.
                if (o == null || o.Count < 3) { result.Placements.Add(new NestPlacement { Id = p.Id, Placed = false }); result.Unplaced++; continue; }
                outers.Add((p, o, Math.Abs(Area(o))));
            }
            // With no usable outline the result still carries one used length of 0.
            if (outers.Count == 0) { result.UsedLengthPerSheet.Add(0); return result; }
            var frames = new List<List<Paths64>>(); var usedLen = new List<double>(); double totalArea = 0;
            var recs = new List<Rec>();
            // Templates are inflated by half the gap with a 0.5% margin.
            double kerf = gap * 0.5 * 0.995;
            // Template cache by geometry (bbox+vertices+area): identical shapes build their templates once.
            var tcache = new Dictionary<string, (Paths64 bl, Paths64 rt, double w, double h)>();
            // The key lists every vertex, so it is built once per outline, not on every slot tried.
            var byOuter = new Dictionary<PathD, (Paths64 bl, Paths64 rt, double w, double h)>();
            (Paths64 bl, Paths64 rt, double w, double h) TemplatesOf(PathD outer)
            {
                // The outline list object itself is the key, compared by reference, so repeat
                // lookups for the same part skip building the string key.
                if (byOuter.TryGetValue(outer, out var known)) return known;
                double mnx, mny, mxx, mxy; BBox(outer, out mnx, out mny, out mxx, out mxy);
                double pw = mxx - mnx, ph = mxy - mny;
                // Shapes that match on size to 0.01 mm, vertex count, area rounded to 1 mm² and
                // every vertex to 0.01 mm share one cached template pair.
                string key = pw.ToString("F2") + "x" + ph.ToString("F2") + "|" + outer.Count + "|" + Math.Abs(Area(outer)).ToString("F0")
                    + "|" + string.Join(";", outer.Select(q => (q.x - mnx).ToString("F2") + "," + (q.y - mny).ToString("F2")));
                (Paths64 bl, Paths64 rt, double w, double h) t;
                if (!tcache.TryGetValue(key, out t))
                {
                    var n = Shift(outer, -mnx, -mny);
                    // The rotated copy is moved back so its own bounding box starts at the origin,
                    // like the upright one.
                    var rn = Rot180(n);
                    double rx, ry, rx2, ry2; BBox(rn, out rx, out ry, out rx2, out ry2);
                    // Both templates are grown by kerf, so the grown shapes reach below and left
                    // of the origin while the slot still marks the ungrown box corner, and w and h
                    // stay the ungrown size.
                    t = (ToI(n, kerf), ToI(Shift(rn, -rx, -ry), kerf), pw, ph);
                    tcache[key] = t;
                }
                byOuter[outer] = t;
                return t;
            }
            // Progress by the number of groups and single parts done.
            int unitDone = 0, unitTotal = 0;
            // The first 85% of progress is split evenly over groups and single parts, whatever
            // their sizes.
            Action tick = () => { unitDone++; if (unitTotal > 0) progress?.Invoke(0.85 * unitDone / unitTotal); };
            // Groups: one group and the same size, largest area first.
            var cots = outers.Where(x => !string.IsNullOrEmpty(x.inp.Group)).GroupBy(x =>
                {
                    double bx0, by0, bx1, by1; BBox(x.outer, out bx0, out by0, out bx1, out by1);
                    return string.Format("{0}|{1:F1}x{2:F1}", x.inp.Group, bx1 - bx0, by1 - by0);
                })
                .OrderByDescending(g => g.Max(x => x.ar)).ToList();
            // Parts without a group — one by one, largest area first.
            var wrk = outers.Where(x => string.IsNullOrEmpty(x.inp.Group)).OrderByDescending(x => x.ar).ToList();
            unitTotal = cots.Count + wrk.Count;
            unitDone = 0;
            // Groups are packed before single parts, and each HPack call tries existing frames
            // first, so single parts fill spaces left in frames that groups opened.
            foreach (var g in cots) { HPack(g.ToList(), true); tick(); }
            foreach (var w in wrk) { HPack(new List<(NestInput, PathD, double)> { w }, false); tick(); }
            // Each frame is compacted to the bottom.
            for (int s = 0; s < frames.Count; s++)
            {
                var fr = new List<Rec>(); foreach (var r in recs) if (r.Pl.Sheet == s) fr.Add(r);
                // Compact changes the shared placements and each Rec's Cur, but not the frame
                // lists, which ConsolidateFrames rebuilds.
                Compact(fr, gap);
                double uh = 0; foreach (var r in fr) { double b = r.Pl.TargetMinYFromBottom + r.H; if (b > uh) uh = b; }
                usedLen[s] = uh;
                // Compaction takes progress from 0.85 to 0.95, one equal share per frame.
                progress?.Invoke(0.85 + 0.1 * (s + 1) / Math.Max(1, frames.Count));
            }
            // ConsolidateFrames can drop emptied frames and renumber sheets, and it rewrites
            // usedLen.
            ConsolidateFrames(frames, recs, usedLen, W, L, gap);
            progress?.Invoke(1.0);
            result.Sheets = Math.Max(1, frames.Count);
            foreach (var u in usedLen) result.UsedLengthPerSheet.Add(u);
            for (int s = 0; s < frames.Count; s++) result.PartAreaPerSheet.Add(recs.Where(r => r.Pl.Sheet == s).Sum(r => r.Ar));
            // When every part was too large no frame exists, yet the result still carries one used
            // length of 0 and reports one sheet.
            if (result.UsedLengthPerSheet.Count == 0) result.UsedLengthPerSheet.Add(0);
            result.TotalPartArea = totalArea;
            return result;

            // Places a group (tile true) or a single part (tile false). The lattice and the size
            // check use the group's largest-area member, but each part is tested with its own
            // templates, so members that differ slightly are still checked against their real
            // shape.
            void HPack(List<(NestInput inp, PathD outer, double ar)> grp, bool tile)
            {
                var best = grp[0]; foreach (var g2 in grp) if (g2.ar > best.ar) best = g2;
                double xx, yy, ex, ey; BBox(best.outer, out xx, out yy, out ex, out ey);
                var norm = Shift(best.outer, -xx, -yy);
                double nwid = ex - xx, nlen = ey - yy;
                // If the largest member does not fit the sheet, the whole group is reported as
                // unplaced.
                if (nwid > W + 1e-6 || nlen > L + 1e-6)
                { foreach (var g2 in grp) { result.Placements.Add(new NestPlacement { Id = g2.inp.Id, Placed = false }); result.Unplaced++; } return; }
                int count = grp.Count;
                // A single part gets a plain grid; for example, a 100 x 50 part with a gap of 2
                // gives px = 102 and pv = 52.
                Lat lat = tile ? Optimize(norm, gap, W, L, count, allowRot) : new Lat { alt = false, colFlip = false, pv = nlen + gap, px = nwid + gap, bs = 0 };
                var slots = GenSlots(nwid, nlen, lat, W, L);
                int qi = 0;
                // Existing frames are tried in order first, each taking parts until its slots run
                // out.
                for (int s0 = 0; s0 < frames.Count && qi < count; s0++) FillFrame(s0);
                while (qi < count)
                {
                    frames.Add(new List<Paths64>()); usedLen.Add(0);
                    // A new frame is empty, so if even it takes nothing, no slot fits, and the
                    // rest of the group is reported as unplaced.
                    if (!FillFrame(frames.Count - 1))
                    { while (qi < count) { result.Placements.Add(new NestPlacement { Id = grp[qi++].inp.Id, Placed = false }); result.Unplaced++; } return; }
                }

                // Walks the slots from the bottom up, then left to right. On a clash it keeps the
                // same part and tries the next slot, so parts already in the frame push a group's
                // lattice aside instead of being skipped. It returns whether at least one part was
                // placed.
                bool FillFrame(int s)
                {
                    bool any = false;
                    foreach (var sl in slots)
                    {
                        if (qi >= count) break;
                        var g = grp[qi];
                        var (tA, tB, _, gH) = TemplatesOf(g.outer);
                        bool f = ((int)sl[2]) == 1;
                        var tm = f ? tB : tA;
                        var c = Tr(tm, sl[0], sl[1]);
                        // Overlap is tested between grown templates, so neighbours end up at least
                        // about twice the kerf apart.
                        bool clash = false; foreach (var o in frames[s]) if (Hit(o, c)) { clash = true; break; }
                        if (clash) continue;
                        frames[s].Add(c);
                        qi++;
                        var pl = new NestPlacement { Id = g.inp.Id, Placed = true, Sheet = s, TargetMinX = sl[0], TargetMinYFromBottom = sl[1], Rotated180 = f };
                        result.Placements.Add(pl);
                        // The Rec holds the same placement object that went into the result, so
                        // later moves edit the result directly.
                        recs.Add(new Rec { Pl = pl, Tmpl = tm, H = gH, Cur = c, Ar = g.ar });
                        totalArea += g.ar;
                        if (sl[1] + gH > usedLen[s]) usedLen[s] = sl[1] + gH;
                        any = true;
                    }
                    return any;
                }
            }
        }

        /// <summary>Drops a frame's parts to the bottom: up to 4 passes while at least one part moved. </summary>
        static void Compact(List<Rec> rs, double gap)
        {
            // With fewer than two parts there is nothing to collide with, so nothing moves.
            if (rs.Count < 2) return;
            // Each part is dropped to the bottom by a binary search for a free position, from the bottom up.
            for (int pass = 0; pass < 4; pass++)
            {
                // Sorting by current height each pass lets lower parts settle first and clear room
                // for the parts above them.
                rs.Sort((a, b) => a.Pl.TargetMinYFromBottom.CompareTo(b.Pl.TargetMinYFromBottom));
                bool m = false;
                foreach (var r in rs)
                {
                    double b = SettleDown(r, rs, gap);
                    // Cur is refreshed right away so that later parts in the same pass collide
                    // with the new position.
                    if (b < r.Pl.TargetMinYFromBottom - 1e-6) { r.Pl.TargetMinYFromBottom = b; r.Cur = Tr(r.Tmpl, r.Pl.TargetMinX, b); m = true; }
                }
                if (!m) break;
            }
        }
        /// <summary>
        /// Lowers a part along a fixed x. It bisects between 0, which is blocked, and the current
        /// y, which is free, and returns the free end. If the free space is not one unbroken range,
        /// that may not be the lowest free height. Example: H = 300 gives eps = 1 mm, with at most
        /// 40 halvings.
        /// </summary>
        static double SettleDown(Rec r, List<Rec> rs, double gap)
        {
            double x0 = r.Pl.TargetMinX, y0 = r.Pl.TargetMinYFromBottom;
            if (y0 <= 0) return y0;
            // A clear bottom position skips the search.
            if (FreeAt(r, x0, 0, rs)) return 0;
            double eps = Math.Max(r.H / 300.0, 1e-6), lo = 0, hi = y0;
            // If the part's own spot already clashes, the bisection has no free end to work from,
            // so the part stays where it is.
            if (!FreeAt(r, x0, hi, rs)) return y0;
            int g = 0;
            while (hi - lo > eps && g++ < 40) { double mid = (lo + hi) / 2; if (FreeAt(r, x0, mid, rs)) hi = mid; else lo = mid; }
            return Math.Min(y0, hi);
        }
        /// <summary>
        /// The part itself is skipped by reference, because its old Cur is still in the list.
        /// </summary>
        static bool FreeAt(Rec self, double x, double y, List<Rec> rs)
        {
            var p = Tr(self.Tmpl, x, y);
            foreach (var o in rs) if (!ReferenceEquals(o, self) && Hit(o.Cur, p)) return false;
            return true;
        }

        /// <summary>Merges frames: the frame count can go down but never up.
        /// Parts of the last frames (smallest first) move into the first free spot of any earlier frame.
        /// Empty frames are removed; the rest are compacted to the bottom and get a new used length. </summary>
        static void ConsolidateFrames(List<List<Paths64>> frames, List<Rec> recs, List<double> usedLen, double W, double L, double gap)
        {
            if (frames.Count < 2) return;
            // Frames are rebuilt from each Rec's current Cur because Compact replaced those
            // objects; the Remove below then finds the exact object, since list removal compares
            // these paths by reference.
            for (int s = 0; s < frames.Count; s++) frames[s] = new List<Paths64>(recs.Where(r => r.Pl.Sheet == s).Select(r => r.Cur));
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                // Frames are visited from the last one down to frame 1, and frame 0 is never a
                // source.
                for (int src = frames.Count - 1; src >= 1; src--)
                {
                    // Smaller grown bounding boxes go first, as they are the easiest to fit into
                    // gaps.
                    var block = new List<Rec>(recs.Where(r => r.Pl.Sheet == src).OrderBy(r => { var q = BB(r.Tmpl); return (q[2] - q[0]) * (q[3] - q[1]); }));
                    foreach (var r in block)
                    {
                        // bw is the grown template's right edge measured from its origin, in mm,
                        // and bh is the ungrown height, matching FindSpot's fit checks.
                        double bw = BB(r.Tmpl)[2] / K, bh = r.H;
                        // The earliest frame with a free spot takes the part.
                        for (int a = 0; a < src; a++)
                        {
                            if (FindSpot(r.Tmpl, bw, bh, frames[a], W, L, out double nx, out double ny))
                            {
                                frames[src].Remove(r.Cur);
                                var nc = Tr(r.Tmpl, nx, ny);
                                // The shared placement gets the new sheet and position in the same
                                // step.
                                frames[a].Add(nc); r.Cur = nc; r.Pl.Sheet = a; r.Pl.TargetMinX = nx; r.Pl.TargetMinYFromBottom = ny; moved = true;
                                break;
                            }
                        }
                    }
                }
                // Up to 4 passes run, and the loop stops early once a pass moves nothing.
                if (!moved) break;
            }
            var keep = new List<int>();
            for (int s = 0; s < frames.Count; s++) if (frames[s].Count > 0) keep.Add(s);
            if (keep.Count < frames.Count)
            {
                var map = new Dictionary<int, int>();
                // Kept frames are renumbered in order; for example, frames 0, 1 and 2 with frame 1
                // emptied keep [0, 2] and map 2 to 1.
                for (int i = 0; i < keep.Count; i++) map[keep[i]] = i;
                foreach (var r in recs) { int ns; if (map.TryGetValue(r.Pl.Sheet, out ns)) r.Pl.Sheet = ns; }
                var nf = new List<List<Paths64>>(keep.Select(s => frames[s]));
                frames.Clear(); frames.AddRange(nf);
            }
            if (frames.Count == 0) { usedLen.Clear(); }
            else {
                usedLen.Clear();
                for (int s = 0; s < frames.Count; s++)
                {
                    var f = new List<Rec>(recs.Where(r => r.Pl.Sheet == s));
                    // Frames are compacted again after the moves, and the new used lengths replace
                    // the old ones.
                    Compact(f, gap);
                    double h = 0;
                    foreach (var r in f) { double b = r.Pl.TargetMinYFromBottom + r.H; if (b > h) h = b; }
                    usedLen.Add(h);
                }
            }
        }
        /// <summary>
        /// Candidate x values are 0 and the left and right edges of placed parts, and candidate y
        /// values are 0 and part tops, all within the sheet. Edges are those of the grown outlines,
        /// and a candidate puts the grown template's edge on them. The first spot without overlap,
        /// lowest y then lowest x, wins.
        /// </summary>
        static bool FindSpot(Paths64 tmpl, double w, double h, List<Paths64> fg, double W, double L, out double nx, out double ny)
        {
            // If the part alone cannot fit the sheet, no candidate is tried.
            nx = 0; ny = 0;
            if (w > W + 1e-6 || h > L + 1e-6) return false;
            var xs = new List<double> { 0 };
            var ys = new List<double> { 0 };
            // The template's own growth below and left of its origin.
            var t = BB(tmpl); double gx = -t[0] / K, gy = -t[1] / K;
            foreach (var p in fg) { var q = BB(p); xs.Add(q[0] / K + gx); xs.Add(q[2] / K + gx); ys.Add(q[3] / K + gy); }
            // Candidates must keep the part inside the sheet within 0.01 mm, and duplicate values
            // are dropped.
            xs = xs.Where(x => x >= -0.01 && x + w <= W + 0.01).Distinct().OrderBy(x => x).ToList();
            ys = ys.Where(y => y >= -0.01 && y + h <= L + 0.01).Distinct().OrderBy(y => y).ToList();
            foreach (double ty in ys)
            {
                foreach (double tx in xs)
                {
                    var c = Tr(tmpl, tx, ty);
                    bool ok = false;
                    // ok turns true on the first overlap, so a spot is taken only when it stays
                    // false.
                    foreach (var p in fg) if (Hit(p, c)) { ok = true; break; }
                    if (!ok) { nx = tx; ny = ty; return true; }
                }
            }
            return false;
        }


        /// <summary>
        /// alt flips every other row within a column, colFlip rotates odd columns, pv is the row
        /// pitch, px is the column pitch, and bs shifts odd columns up.
        /// </summary>
        private struct Lat { public bool alt, colFlip; public double pv, px, bs; }

        /// <summary>
        /// Tries 2 alt settings, up to 2 column flips and 25 column shifts, so at most 100
        /// lattices. A lattice counts only if it holds N parts in a strip of width W. It is scored
        /// by the share of W × used length that parts fill, and near ties within 1e-6 go to the
        /// denser lattice, area/(px·pv).
        /// </summary>
        static Lat Optimize(PathD norm, double gap, double W, double L, int N, bool allowRot)
        {
            var best = new Lat();
            double bestAreaPerM2 = -1, bestCt = -1; bool found = false;
            double area = Math.Abs(Area(norm));
            int n = 8;
            foreach (bool alt in new[] { false, true })
            {
                double pv, ct, ctw; var colA = BuildColumn(norm, gap, alt, n, out pv, out ct, out ctw);
                // ct holds the ungrown width and ctw the ungrown height. The trial strip is long
                // enough for N parts even in a single column; for example, N = 10, pv = 52 and
                // height 50 give 624.
                double pitchGuess = (N + 2) * Math.Max(pv, ctw);
                foreach (bool colFlip in allowRot ? new[] { false, true } : new[] { false })
                {
                    double pv2, ct2, ctw2; var colB = BuildColumn(colFlip ? Rot180(norm) : norm, gap, alt, n, out pv2, out ct2, out ctw2);
                    for (int k = 0; k <= 24; k++)
                    {
                        // Column shifts run from 0 to 2·pv in steps of pv/12.
                        double bs = pv * 2.0 * k / 24.0;
                        double pitch = MinPitch(colA, colB, bs, ct, gap);
                        // A pitch of at most 1% of the width means the columns never met, so this
                        // shift is skipped.
                        if (pitch <= ct * 0.01) continue;
                        var cand = new Lat { alt = alt, colFlip = colFlip, pv = pv, px = pitch, bs = bs };
                        double usedV;
                        var slots = Tile(norm, cand, W, pitchGuess, gap, N, out usedV);
                        if (slots.Count < N) continue;
                        // usedV is the used length of the trial tiling, so this is the fraction of
                        // the occupied strip that parts fill.
                        double areaPerM2 = N * area / (W * usedV);
                        double cpm = area / (pitch * pv);
                        if (areaPerM2 > bestAreaPerM2 + 1e-6 || (areaPerM2 > bestAreaPerM2 - 1e-6 && cpm > bestCt)) { bestAreaPerM2 = areaPerM2; bestCt = cpm; best = cand; found = true; }
                    }
                }
            }
            if (found) return best;
            // If no lattice held N parts, the result is a plain column whose columns are one width
            // plus the gap apart.
            double pv3, ct3; BuildColumn(norm, gap, false, n, out pv3, out ct3, out _);
            return new Lat { alt = false, colFlip = false, pv = pv3, px = ct3 + gap, bs = 0 };
        }
        /// <summary>
        /// Stacks n grown copies upward. Each starts at the previous one's y and rises by h/200
        /// until it clears every copy below. The w and h outputs are the ungrown size.
        /// </summary>
        static List<Paths64> BuildColumn(PathD norm, double gap, bool alt, int n, out double pv, out double w, out double h)
        {
            double mnx, mny, mxx, mxy; BBox(norm, out mnx, out mny, out mxx, out mxy);
            w = mxx - mnx; h = mxy - mny;
            // Copies grow by the full half gap, so stacked neighbours end up a whole gap apart.
            var P = ToI(Shift(norm, -mnx, -mny), gap * 0.5);
            var A = Rot180(Shift(norm, -mnx, -mny));
            double ax, ay, ax2, ay2;
            BBox(A, out ax, out ay, out ax2, out ay2);
            var B = ToI(Shift(A, -ax, -ay), gap * 0.5);
            var col = new List<Paths64>();
            var ys = new List<double>();
            double step = Math.Max(h / 200.0, 1e-6);
            for (int i = 0; i < n; i++)
            {
                var tm = (alt && (i % 2) == 1) ? B : P;
                // Starting at the previous copy's height keeps the column in order.
                double cy = (i == 0) ? 0 : ys[i - 1] + 0;
                while (true)
                {
                    var c = Tr(tm, 0, cy);
                    bool clash = false;
                    foreach (var o in col) if (Hit(o, c)) { clash = true; break; }
                    if (!clash) break;
                    cy += step;
                }
                col.Add(Tr(tm, 0, cy)); ys.Add(cy);
            }
            // With n = 8, pv = (ys[7] - ys[1]) / 6, an average over six steps. When spacings
            // alternate a, b, this gives (a + b)/2 per part.
            if (n > 3) pv = (ys[n - 1] - ys[1]) / (n - 2);
            else pv = (ys[n - 1] - ys[0]) / (n - 1);
            return col;
        }
        /// <summary>
        /// Bisects the column pitch between 0 and w + gap. At w + gap the grown columns' boxes only
        /// touch, and Hit counts that as free. If the columns do not collide even at 0, the result
        /// is eps. Example: w = 300 gives eps = 0.5 mm.
        /// </summary>
        static double MinPitch(List<Paths64> colA, List<Paths64> colB, double bs, double w, double gap)
        {
            double eps = Math.Max(w / 600.0, 1e-6);
            double lo = 0, hi = w + gap;
            if (!Collide(colA, colB, lo, bs)) return eps;
            int g = 0;
            while (hi - lo > eps && g++ < 40) { double mid = (lo + hi) / 2; if (Collide(colA, colB, mid, bs)) lo = mid; else hi = mid; }
            return hi;
        }
        static bool Collide(List<Paths64> colA, List<Paths64> colB, double px, double bs)
        {
            // Only middle entries of colB are tested, so for shifts up to 2·pv each tested copy
            // still has colA copies beside it rather than open column ends.
            for (int i = 2; i <= colB.Count - 3; i++)
            {
                var c = Tr(colB[i], px, bs);
                foreach (var o in colA) if (Hit(o, c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Example: W = 1000, w = 200 and px = 210 give (800/210) + 1 = 4 columns at x = 0, 210,
        /// 420 and 630. Columns are capped at 400 and rows at 1200, and rows start at j = -4 so
        /// that shifted odd columns still reach the bottom.
        /// </summary>
        static List<double[]> GenSlots(double w, double h, Lat lat, double W, double L)
        {
            double px = Math.Max(lat.px, 1e-9), pv = Math.Max(lat.pv, 1e-9);
            int colsN = Math.Min(400, Math.Max(1, (int)((W - w) / px) + 1));
            int rowsN = Math.Min(1200, (int)(L / pv) + 5);
            var all = new List<double[]>();
            for (int k = 0; k < colsN; k++)
            {
                double bs = (k % 2 == 1) ? lat.bs : 0;
                int colFlip = (lat.colFlip && k % 2 == 1) ? 1 : 0;
                for (int j = -4; j < rowsN; j++)
                {
                    double x = k * px;
                    double y = j * pv + bs;
                    // The double modulo keeps negative rows right: j = -3 gives -1 in C#, and
                    // adding 2 then taking mod 2 gives 1, an odd row.
                    int flip = lat.alt ? (((j % 2) + 2) % 2 == 0 ? colFlip : 1 - colFlip) : colFlip;
                    all.Add(new[] { x, y, flip });
                }
            }
            double minY = double.MaxValue;
            foreach (var s in all) minY = Math.Min(minY, s[1]);
            var r = new List<double[]>();
            foreach (var s in all)
            {
                // All slots are shifted so the lowest one sits at y = 1, or lower when the part
                // would otherwise pass the sheet's length.
                double x = s[0], y = s[1] - minY + Math.Min(1, L - h);
                // Slots that leave the sheet are dropped, with 0.01 mm slack on x only.
                if (x >= -0.01 && y >= 0 && x + w <= W + 0.01 && y + h <= L) r.Add(new[] { x, y, s[2] });
            }
            // Slots are sorted by y, then by x, which is the bottom-up order that every caller
            // fills in.
            r.Sort((a, b) => { int c = a[1].CompareTo(b[1]); return c != 0 ? c : a[0].CompareTo(b[0]); });
            return r;
        }
        /// <summary>
        /// Places exact, ungrown outlines on the lattice and skips any slot whose copy overlaps one
        /// already placed; spacing between parts comes from the lattice pitches. It stops after
        /// maxN parts and reports the top of the highest one.
        /// </summary>
        static List<double[]> Tile(PathD norm, Lat lat, double W, double L, double gap, int maxN, out double usedLen)
        {
            double bx, by, ex, ey; BBox(norm, out bx, out by, out ex, out ey);
            double w = ex - bx, h = ey - by;
            var tA = ToI(Shift(norm, -bx, -by), 0);
            var A = Rot180(Shift(norm, -bx, -by));
            double ax0, ay0, ax2, ay2;
            BBox(A, out ax0, out ay0, out ax2, out ay2);
            var tB = ToI(Shift(A, -ax0, -ay0), 0);
            var slots = GenSlots(w, h, lat, W, L);
            var placed = new List<double[]>();
            var tpls = new List<Paths64>();
            double usedHeight = 0;
            foreach (var m in slots)
            {
                if (placed.Count >= maxN) break;
                var tm = ((int)m[2]) == 1 ? tB : tA;
                var c = Tr(tm, m[0], m[1]);
                bool clash = false;
                foreach (var o in tpls) if (Hit(o, c)) { clash = true; break; }
                if (clash) continue;
                tpls.Add(c); placed.Add(m);
                if (m[1] + h > usedHeight) usedHeight = m[1] + h;
            }
            usedLen = usedHeight;
            return placed;
        }
        /// <summary>
        /// The loop with the largest absolute area is taken as the outline, and loops with fewer
        /// than 3 points are ignored. Example of the simplifying tolerance: a 500 mm part with a
        /// gap of 2 gives min(2, 1) = 1 mm.
        /// </summary>
        static PathD OuterOf(NestInput part, double gap)
        {
            if (part.Loops == null || part.Loops.Count == 0) return null;
            PathD outer = null; double best = -1;
            foreach (var lp in part.Loops)
            {
                if (lp.Count < 3) continue;
                double a = Math.Abs(Area(lp));
                if (a > best) { best = a; outer = lp; }
            }
            if (best <= 0) return null;
            // The outer outline is simplified (tolerance at most half the gap) to speed up Clipper;
            // if simplifying fails, the original outline stays.
            double mnx, mny, mxx, mxy; BBox(outer, out mnx, out mny, out mxx, out mxy);
            double fitLen = Math.Min(Math.Max(mxx - mnx, mxy - mny) * 0.004, gap * 0.5);
            if (fitLen > 0)
            {
                try {
                    var simp = Clipper.SimplifyPath(outer, fitLen, true);
                    if (simp != null && simp.Count >= 3 && Math.Abs(Area(simp)) > 0) outer = simp;
                } catch { }
            }
            return outer;
        }
        /// <summary>
        /// Shoelace sum; the sign follows winding direction, so callers take the absolute value.
        /// </summary>
        static double Area(PathD p)
        {
            double s = 0; int n = p.Count;
            for (int i = 0; i < n; i++) { var a = p[i]; var b = p[(i + 1) % n]; s += a.x * b.y - b.x * a.y; }
            return s / 2.0;
        }
        /// <summary>
        /// An empty path leaves the bounds at MaxValue and MinValue.
        /// </summary>
        static void BBox(PathD p, out double mnx, out double mny, out double mxx, out double mxy)
        {
            mnx = mny = double.MaxValue; mxx = mxy = double.MinValue;
            foreach (var q in p) { if (q.x < mnx) mnx = q.x; if (q.x > mxx) mxx = q.x; if (q.y < mny) mny = q.y; if (q.y > mxy) mxy = q.y; }
        }
        static PathD Shift(PathD p, double dx, double dy) { var r = new PathD(p.Count); foreach (var q in p) r.Add(new PointD(q.x + dx, q.y + dy)); return r; }
        static PathD Rot180(PathD p) { var r = new PathD(p.Count); foreach (var q in p) r.Add(new PointD(-q.x, -q.y)); return r; }
        /// <summary>
        /// Points are rounded to the grid. Growth is given in mm, scaled by K, and uses round
        /// joins; if inflating returns nothing, the ungrown path is used.
        /// </summary>
        static Paths64 ToI(PathD p, double infl) { var ps = new Paths64 { new Path64(p.Count) }; foreach (var q in p) ps[0].Add(new Point64((long)Math.Round(q.x * K), (long)Math.Round(q.y * K))); if (infl > 0) { var inf = Clipper.InflatePaths(ps, infl * K, JoinType.Round, EndType.Polygon); if (inf.Count > 0) return inf; } return ps; }
        /// <summary>
        /// The offset is rounded to the grid once, and new paths are built, so the template passed
        /// in is never changed.
        /// </summary>
        static Paths64 Tr(Paths64 s, double dx, double dy) { long ix = (long)Math.Round(dx * K), iy = (long)Math.Round(dy * K); var r = new Paths64(s.Count); foreach (var pa in s) { var np = new Path64(pa.Count); foreach (var q in pa) np.Add(new Point64(q.X + ix, q.Y + iy)); r.Add(np); } return r; }
        static long[] BB(Paths64 ps) { long mnx = long.MaxValue, mny = long.MaxValue, mxx = long.MinValue, mxy = long.MinValue; foreach (var pa in ps) foreach (var q in pa) { if (q.X < mnx) mnx = q.X; if (q.X > mxx) mxx = q.X; if (q.Y < mny) mny = q.Y; if (q.Y > mxy) mxy = q.Y; } return new[] { mnx, mny, mxx, mxy }; }
        /// <summary>
        /// Boxes that only touch are rejected before Clipper runs, and an overlap counts only when
        /// an intersection piece exceeds 1 grid unit², so shapes that merely touch are not a clash.
        /// </summary>
        static bool Hit(Paths64 a, Paths64 b)
        {
            var ba = BB(a); var bb = BB(b);
            if (ba[2] <= bb[0] || ba[0] >= bb[2] || ba[3] <= bb[1] || ba[1] >= bb[3]) return false;
            var ix = Clipper.Intersect(a, b, FillRule.NonZero);
            if (ix != null) foreach (var p in ix) if (Math.Abs(Clipper.Area(p)) > 1) return true;
            return false;
        }
        /// <summary>
        /// Pl is shared with the result, Tmpl is the grown template at the origin, H is the ungrown
        /// height, Cur is the template at the current spot, and Ar is the outline area.
        /// </summary>
        private sealed class Rec { public NestPlacement Pl=null; public Paths64 Tmpl=null; public double H; public Paths64 Cur=null; public double Ar; }
    }
}

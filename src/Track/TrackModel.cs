/*
 * Builds a planning model of a circuit from its design spline. A centripetal Catmull-Rom pass
 * first densifies the design points to about 0.5 m. An arc-length pass then resamples them to one
 * sample per Spacing, carrying left and right widths, and a loop check trims the run-in so that a
 * closed circuit covers s = 0..Length exactly once. Tangents and windowed curvature come from the
 * samples, and runs of high curvature become the sorted corner table. After construction, the
 * model converts between world positions and (s, d); Index, WrapS and DeltaS wrap on loops and
 * clamp on open tracks, and Scan, once assigned, replaces the design widths and surface checks.
 */
using System.Collections.Generic;
using CircuitSuperstars;
using UnityEngine;

namespace BetterAI.Track
{
    /// <summary>
    /// A track reduced to what the planner needs: one resampled polyline (1 m spacing),
    /// perpendicular widths from the design paths, and a corner table. World positions are
    /// computed from these on demand.
    /// </summary>
    internal sealed class TrackModel
    {
        public const float Spacing = 1.0f;
        /// <summary>
        /// A sample counts as corner-tight when |Curvature| ≥ 1/120 ≈ 0.0083 per metre.
        /// </summary>
        public const float CornerRadius = 120f;

        /// <summary>
        /// 8 samples, so headings are compared across a 16 m baseline at 1 m spacing.
        /// </summary>
        private const int CurvatureWindow = 8;   // samples either side when finding corners

        public readonly string Name;
        public readonly bool Closed;
        /// <summary>
        /// Assigned only when a loop is detected, so it stays 0 for open tracks.
        /// </summary>
        public readonly float RunInLength;          // prologue length removed from the front
        public readonly float Length;               // metres of planning distance
        public readonly Vector2[] Points;           // Points[i] is s = i · Spacing
        /// <summary>
        /// Unit tangents by central difference; on open tracks Index clamps at the ends, so the
        /// first and last samples use a one-sided difference.
        /// </summary>
        public readonly Vector2[] Forward;
        /// <summary>
        /// Both width arrays are at least 0.5 m per sample and line up index for index with Points.
        /// </summary>
        public readonly float[] LeftWidth;          // design centreline → design left edge
        public readonly float[] RightWidth;         // same for the right
        /// <summary>Signed, 1/m. Sampled at ±<see cref="CurvatureWindow"/> samples so small
        /// wiggles in the centreline don't read as a corner.</summary>
        public readonly float[] Curvature;
        /// <summary>
        /// Filled by FindCorners with positions already wrapped into 0..Length, then sorted by
        /// Start.
        /// </summary>
        public readonly List<Corner> Corners = new();

        // surface geometry and the speed profile
        public SurfaceScan Scan;
        /// <summary>
        /// Neither Scan nor Profile is set by the constructor; until Scan is assigned, the width,
        /// kerb and OnTrack queries fall back to design data.
        /// </summary>
        public Race.SpeedProfile Profile;

        public TrackModel(string name, CCRSpline2D spline)
        {
            Name = name;
            int m = spline.NumPoints;
            Vector2[] raw = new Vector2[m];
            for (int i = 0; i < m; i++) raw[i] = spline.GetPosition(i);

            // -1 when the spline lacks the channel, which selects the fixed 6 m defaults below.
            int li = spline.IndexOfFloatChannel(AIPath.LeftWidthChannelName);
            int ri = spline.IndexOfFloatChannel(AIPath.RightWidthChannelName);

            // Centripetal Catmull-Rom through the design points, sampled at ~0.5 m and normalised
            // to Spacing afterwards.
            List<Vector2> dense = new();
            List<float> dl = new(), dr = new();
            for (int i = 0; i < m - 1; i++)
            {
                var p1 = raw[i];
                var p2 = raw[i + 1];
                // end points reflect so the tangent is continuous between segments
                var p0 = i > 0 ? raw[i - 1] : p1 + (p1 - p2);
                var p3 = i + 2 < m ? raw[i + 2] : p2 + (p2 - p1);
                // A 3.2 m segment gives ceil(6.4) = 7 samples at t = 0, 1/7, …, 6/7; t = 1 is left
                // to the next segment's t = 0, and the final design point is appended after the
                // loop.
                int subs = Mathf.Max(2, Mathf.CeilToInt((p2 - p1).magnitude / 0.5f));
                for (int k = 0; k < subs; k++)
                {
                    float t = (float)k / subs;
                    dense.Add(CentripetalCatmullRom(p0, p1, p2, p3, t));

                    // Channel values are negated; with no channels, lw = 6 and rw = -6 give 6 m on
                    // each side.
                    float lw = li >= 0 ? -Channel(spline, li, i, t, m) : 6f;
                    float rw = ri >= 0 ? -Channel(spline, ri, i, t, m) : -6f;
                    // Taking the larger value for the left and the negated smaller for the right
                    // splits the widths whichever channel holds the positive side: lw = 5 and rw =
                    // -4 give left 5, right 4, each floored at 0.5 m.
                    dl.Add(Mathf.Max(Mathf.Max(lw, rw), 0.5f));
                    dr.Add(Mathf.Max(-Mathf.Min(lw, rw), 0.5f));
                }
            }
            // No segment starts at the last design point, so it is added here with the last widths
            // repeated, keeping dense, dl and dr the same length.
            dense.Add(raw[m - 1]);
            dl.Add(dl[dl.Count - 1]);
            dr.Add(dr[dr.Count - 1]);

            // 1 m arc-length resampling
            List<Vector2> pts = new() { dense[0] };
            List<float> lw2 = new() { dl[0] };
            List<float> rw2 = new() { dr[0] };
            float acc = 0f;
            for (int i = 1; i < dense.Count; i++)
            {
                Vector2 a = dense[i - 1], b = dense[i];
                float segLen = (b - a).magnitude;
                // acc is the distance walked since the last emitted sample. With acc = 0.7 and a
                // 0.5 m segment, f = 0.6 places a sample 0.3 m along, and the leftover 0.2 m
                // carries into acc; advancing a lets one segment emit several samples.
                while (acc + segLen >= Spacing)
                {
                    float f = (Spacing - acc) / segLen;
                    a = Vector2.Lerp(a, b, f);
                    segLen = (b - a).magnitude;
                    acc = 0f;
                    pts.Add(a);
                    lw2.Add(Mathf.Lerp(dl[i - 1], dl[i], f));
                    rw2.Add(Mathf.Lerp(dr[i - 1], dr[i], f));
                }
                acc += segLen;
            }

            // Closed loops overlap between the start and the end of the path. Cut there so s is
            // 0..Length once.
            int cutAt = -1;
            float best = 20f;
            // Only the first half is searched, so the last point can't match itself or its near
            // neighbours; the closest sample within 20 m of the end marks where the lap begins,
            // and if none qualifies the track stays open.
            for (int i = 0; i < pts.Count / 2; i++)
            {
                float d = (pts[i] - pts[pts.Count - 1]).magnitude;
                if (d < best) { best = d; cutAt = i; }
            }
            if (cutAt >= 0)
            {
                Closed = true;
                RunInLength = cutAt * Spacing;
                // Drops the run-in before cutAt and the final sample, which closed onto pts[cutAt]
                // and would otherwise duplicate it.
                pts.RemoveRange(0, cutAt);
                lw2.RemoveRange(0, cutAt);
                rw2.RemoveRange(0, cutAt);
                pts.RemoveAt(pts.Count - 1);
                lw2.RemoveAt(lw2.Count - 1);
                rw2.RemoveAt(rw2.Count - 1);
            }

            Points = pts.ToArray();
            LeftWidth = lw2.ToArray();
            RightWidth = rw2.ToArray();
            // On a loop, the gap from the last sample back to the first counts as one more
            // Spacing, so s = Length wraps to sample 0.
            Length = Points.Length * Spacing;

            int n = Points.Length;
            Forward = new Vector2[n];
            for (int i = 0; i < n; i++)
                Forward[i] = (Points[Index(i + 1)] - Points[Index(i - 1)]).normalized;

            Curvature = new float[n];
            for (int i = 0; i < n; i++)
            {
                float ha = Mathf.Atan2(Forward[Index(i - CurvatureWindow)].y, Forward[Index(i - CurvatureWindow)].x);
                float hb = Mathf.Atan2(Forward[Index(i + CurvatureWindow)].y, Forward[Index(i + CurvatureWindow)].x);
                // DeltaAngle gives the signed heading change in (-180, 180], so crossing ±180°
                // doesn't read as a full turn; positive means the heading rotates
                // counter-clockwise. For example, 16° over 16 m is 0.279 rad / 16 ≈ 0.0175 per
                // metre, a radius of about 57 m, above the corner threshold.
                Curvature[i] = Mathf.DeltaAngle(ha * Mathf.Rad2Deg, hb * Mathf.Rad2Deg)
                             * Mathf.Deg2Rad / (2 * CurvatureWindow * Spacing);
            }

            FindCorners();
        }

        /// <summary>
        /// A modulo that stays non-negative: Wrap(-1, 10) = 9, whereas -1 % 10 is -1 in C#.
        /// </summary>
        private static int Wrap(int i, int n) => ((i % n) + n) % n;

        // The last segment's endpoint takes its width from the spline's first point.
        private static float Channel(CCRSpline2D spline, int channel, int seg, float t, int n)
        {
            if (seg < n - 1) return spline.SampleFloatChannel(channel, seg, t);
            float a = spline.SampleFloatChannel(channel, n - 2, 1f);
            float b = spline.SampleFloatChannel(channel, 0, 0f);
            return Mathf.Lerp(a, b, t);
        }

        /// <summary>
        /// Because loops wrap and open tracks clamp to the ends, callers can index i ± k without
        /// bounds checks.
        /// </summary>
        public int Index(int i) => Closed ? Wrap(i, Points.Length) : Mathf.Clamp(i, 0, Points.Length - 1);
        public float WrapS(float s) => Closed ? ((s % Length) + Length) % Length : Mathf.Clamp(s, 0f, Length);
        /// <summary>
        /// Shortest signed distance from a to b; on a 1000 m loop, DeltaS(990, 10) = -980 + 1000 =
        /// 20. Open tracks return the plain difference.
        /// </summary>
        public float DeltaS(float a, float b)
        {
            float d = b - a;
            if (!Closed) return d;
            if (d > Length / 2) d -= Length;
            if (d < -Length / 2) d += Length;
            return d;
        }

        /// <summary>Left normal at an index. +d is left.</summary>
        public Vector2 LeftNormal(int i) => new Vector2(-Forward[i].y, Forward[i].x);

        /// <summary>World position at design coordinates. d>0 is left of direction of travel.</summary>
        public Vector2 PositionAt(float s, float d)
        {
            s = WrapS(s);
            // Index wraps i and j, so an s just below Length on a loop blends the last sample with
            // sample 0.
            int i = Index(Mathf.FloorToInt(s / Spacing));
            int j = Index(i + 1);
            float f = s / Spacing - Mathf.Floor(s / Spacing);
            Vector2 c = Vector2.Lerp(Points[i], Points[j], f);
            // The normals are blended and renormalised so that the offset stays d metres where
            // neighbouring tangents differ.
            Vector2 nrm = Vector2.Lerp(LeftNormal(i), LeftNormal(j), f).normalized;
            return c + nrm * d;
        }

        /// <summary>Left edge of the road. Scan-derived surface when available, else the design.</summary>
        public float LeftWidthAt(float s) =>
            Scan != null ? Scan.RoadLeftAt(this, s) : LeftWidth[Index(Mathf.RoundToInt(WrapS(s) / Spacing))];
        public float RightWidthAt(float s) =>
            Scan != null ? Scan.RoadRightAt(this, s) : RightWidth[Index(Mathf.RoundToInt(WrapS(s) / Spacing))];
        /// <summary>Inner edge of the paved strip.</summary>
        public float LeftKerbAt(float s) => Scan != null ? Scan.KerbLeftAt(this, s) : LeftWidthAt(s);
        public float RightKerbAt(float s) => Scan != null ? Scan.KerbRightAt(this, s) : RightWidthAt(s);
        /// <summary>
        /// True if the surface at (s, d) is road or kerb. Without a scan everything counts as track.
        /// </summary>
        public bool OnTrack(float s, float d)
        {
            if (Scan == null) return true;
            var k = Scan.KindAt(this, s, d);
            return k == SurfaceKind.Road || k == SurfaceKind.Kerb;
        }

        /// <summary>
        /// Project a position to (s, d) by searching a window around the car's last index,
        /// falling back to a full search when that finds nothing close.
        /// </summary>
        public (float s, float d) Project(Vector2 pos, ref int hint)
        {
            int best = -1;
            float bestSq = float.MaxValue;
            // A negative hint, such as the -1 a new car starts with, skips the window and forces
            // the full scan.
            if (hint >= 0)
            {
                const int Window = 40; // 40 m either side of the last match
                for (int k = -Window; k <= Window; k++)
                {
                    int i = Index(hint + k);
                    float sq = (Points[i] - pos).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = i; }
                }
            }
            // bestSq carries over from the window, so the full scan only ever swaps in a closer
            // sample.
            if (best < 0 || bestSq > 15f * 15f)
            {
                // first placement or more than fifteen metres away: full scan
                for (int i = 0; i < Points.Length; i++)
                {
                    float sq = (Points[i] - pos).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = i; }
                }
            }
            // Stored back so that the next call's window centres on this match.
            hint = best;
            Vector2 v = pos - Points[best];
            // The offset from the matched sample is projected onto its tangent and left normal; s
            // may be slightly negative, which WrapS wraps on loops and clamps to 0 on open tracks.
            float s = Vector2.Dot(v, Forward[best]);
            float d = Vector2.Dot(v, LeftNormal(best));
            return (WrapS(best * Spacing + s), d);
        }

        // ------------------------------------------------------------------
        // corner extraction

        private void FindCorners()
        {
            int n = Points.Length;
            float minC = 1f / CornerRadius;

            // For a loop, start scanning at a straight so the first corner isn't clipped across
            // the wrap point.
            int start = 0;
            // Picks the first sample flatter than half the threshold (radius above 240 m); if
            // there is none, start stays 0.
            for (int i = 0; i < n; i++)
                if (Mathf.Abs(Curvature[i]) < minC * 0.5f) { start = i; break; }

            int runStart = -1, apex = -1, sign = 0;
            float apexC = 0f;
            // Loops scan one full lap from start; the extra pass at i == end forces c = 0, so a
            // run still open there is closed.
            int end = Closed ? start + n : n;
            for (int i = Closed ? start : 0; i <= end; i++)
            {
                int idx = Index(i);
                float c = i == end ? 0 : Curvature[idx];
                int s = c >= 0 ? 1 : -1;
                bool tight = Mathf.Abs(c) >= minC;

                // A run closes on a flat sample or a sign flip. On a flip, the same sample opens a
                // new run just below, so an S-bend yields two corners that share a boundary.
                if (runStart >= 0 && (!tight || s != sign))
                {
                    Corners.Add(new Corner(WrapS(runStart * Spacing), WrapS(apex * Spacing),
                                           WrapS(i * Spacing), sign, 1f / apexC));
                    runStart = -1;
                }
                if (tight && runStart < 0)
                { runStart = i; apex = i; sign = s; apexC = 0f; }
                if (tight && Mathf.Abs(c) > apexC) { apexC = Mathf.Abs(c); apex = i; }
            }

            // Starting at a straight makes later positions wrap past 0 on a loop, so sorting
            // restores order by Start.
            Corners.Sort((a, b) => a.Start.CompareTo(b.Start));
        }

        /// <summary>This corner or the next one ahead of s.</summary>
        public Corner? CornerAtOrAhead(float s)
        {
            Corner? best = null;
            float bestD = float.MaxValue;
            foreach (var c in Corners)
            {
                // Containment uses DeltaS, so a corner spanning the wrap point (Start near Length,
                // End near 0) still matches; the first containing corner in list order is
                // returned.
                if (DeltaS(c.Start, s) >= 0 && DeltaS(s, c.End) >= 0) return c;
                // On a 1000 m loop with corners starting at 100 and at 900 (ending 940), from s =
                // 950 the distances are 150 and 950, so the corner at 100 on the next lap is
                // returned; open tracks return null past the last corner.
                float d = Closed ? WrapS(c.Start - s) : c.Start - s;
                if (d >= 0 && d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        private static Vector2 CentripetalCatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            const float Alpha = 0.5f;
            float t0 = 0f;
            // Alpha 0.5 spaces the knots by the square root of point distance; the 1e-4 floor
            // keeps the denominators nonzero when points coincide.
            float t1 = t0 + Mathf.Max(Mathf.Pow((p1 - p0).magnitude, Alpha), 1e-4f);
            float t2 = t1 + Mathf.Max(Mathf.Pow((p2 - p1).magnitude, Alpha), 1e-4f);
            float t3 = t2 + Mathf.Max(Mathf.Pow((p3 - p2).magnitude, Alpha), 1e-4f);
            // t in 0..1 maps onto the knot interval t1..t2, so the curve runs from p1 at t = 0 to
            // p2 at t = 1 through the pyramid of linear blends below.
            float tt = Mathf.Lerp(t1, t2, t);
            Vector2 a1 = (t1 - tt) / (t1 - t0) * p0 + (tt - t0) / (t1 - t0) * p1;
            Vector2 a2 = (t2 - tt) / (t2 - t1) * p1 + (tt - t1) / (t2 - t1) * p2;
            Vector2 a3 = (t3 - tt) / (t3 - t2) * p2 + (tt - t2) / (t3 - t2) * p3;
            Vector2 b1 = (t2 - tt) / (t2 - t0) * a1 + (tt - t0) / (t2 - t0) * a2;
            Vector2 b2 = (t3 - tt) / (t3 - t1) * a2 + (tt - t1) / (t3 - t1) * a3;
            return (t2 - tt) / (t2 - t1) * b1 + (tt - t1) / (t2 - t1) * b2;
        }
    }
}

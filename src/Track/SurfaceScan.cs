/*
 * Builds a grid of surface kinds for a track by casting rays down onto its colliders, then reduces
 * each row to road, kerb and barrier clearances that callers read by distance along the track. The
 * constructor walks the rows in order and carries the last surface height found, so later rays
 * start just above the road. Each hit is classified through a per-collider cache. Penalty zones
 * are added twice, once from sampled cells and once from collider bounding boxes. They are then
 * summarised and finally widened by PenaltyReach. Every public accessor maps a distance through
 * Row and only reads what the constructor left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using CircuitSuperstars;
using FireMatCat;
using UnityEngine;

namespace BetterAI.Track;

/// <summary>What is under the wheels at one lateral offset.</summary>
internal enum SurfaceKind : byte
{
    None,
    Road,
    Kerb,
    Off,
    Penalty
}

/// <summary>
/// The surface of the track sampled on a grid: one row every <see cref="RowSpacing"/> metres along the
/// track, <see cref="Lateral"/> cells across it, <see cref="Step"/> metres apart and centred on the
/// centreline. From it come the road, kerb and barrier clearance on each side of every row and the rows
/// next to a penalty zone.
/// </summary>
internal sealed class SurfaceScan
{
    /// <summary>
    /// With 2 m spacing, a 3001 m track gets ceil(1500.5) = 1501 rows. A Step of 0.25 m over
    /// HalfWidth 25 m gives 100 * 2 + 1 = 201 cells, with the centreline at column 100.
    /// </summary>
    public const float RowSpacing = 2f;
    public const float Step = 0.25f;
    public const float HalfWidth = 25f;
    /// <summary>
    /// Three non-drivable cells in a row (0.75 m) end the outward walk in Edges; gaps of one or two
    /// cells are bridged.
    /// </summary>
    private const int OffRun = 3;

    /// <summary>Number of rows along the track.</summary>
    public readonly int Rows;

    /// <summary>Surface per cell, row by row, <see cref="Lateral"/> cells a row.</summary>
    public readonly SurfaceKind[] Kinds;
    /// <summary>
    /// Counts surface decisions by a text key that names the mesh or terrain material and the kind
    /// it gave. Keys are built in ClassifyHit and for penalty cells.
    /// </summary>
    public readonly Dictionary<string, int> Histogram = new Dictionary<string, int>();

    /// <summary>
    /// Clearance in metres from the centreline on each side, per row. Road reaches to the end of the
    /// tarmac run, Kerb to the end of tarmac and kerb together, Wall to the nearest barrier hit within
    /// <see cref="HalfWidth"/> (infinite where there is none). Height is the surface height of the row.
    /// </summary>
    public readonly float[] RoadLeft, RoadRight, KerbLeft, KerbRight, WallLeft, WallRight, Height;

    /// <summary>True where the ray down at the centreline landed on road or kerb.</summary>
    public readonly bool[] LineFound;

    /// <summary>How long the scan took, in milliseconds.</summary>
    public readonly long Millis;
    /// <summary>
    /// Rows whose centreline ray found no road or kerb, including every row before the first
    /// surface was found.
    /// </summary>
    public readonly int RowsWithoutRoad;
    /// <summary>
    /// Counts enabled colliders under penalty triggers, not the triggers themselves.
    /// </summary>
    public readonly int PenaltyZones;

    /// <summary>How far before and after a penalty zone its rows stay flagged, in metres.</summary>
    public const float PenaltyReach = 10f;

    /// <summary>
    /// Not readonly, because the constructor replaces both arrays with widened copies at its end.
    /// Indexed by row, with Left meaning the positive-offset side.
    /// </summary>
    public bool[] PenaltyLeft, PenaltyRight;

    /// <summary>
    /// One entry per run of flagged rows, built before the PenaltyReach widening, such as " L
    /// 100-140m kerb 3.5;".
    /// </summary>
    public string ZoneSummary = "";

    public SurfaceScan(TrackModel track)
    {
        var sw = Stopwatch.StartNew();

        // Every array below is indexed by row, and Kinds holds Rows * Lateral cells at r * Lateral
        // + column.
        Rows = Mathf.CeilToInt(track.Length / RowSpacing);
        Kinds = new SurfaceKind[Rows * Lateral];
        RoadLeft = new float[Rows];
        RoadRight = new float[Rows];
        KerbLeft = new float[Rows];
        KerbRight = new float[Rows];
        WallLeft = new float[Rows];
        WallRight = new float[Rows];
        Height = new float[Rows];
        LineFound = new bool[Rows];
        PenaltyLeft = new bool[Rows];
        PenaltyRight = new bool[Rows];

        var cfg = RacingSystemsConfig.Instance;
        // The wheel ray layers are the drivable surfaces, the wall assist layers the barriers.
        int drivable = cfg.wheelRaycastLayerMask.value;
        int barrier = cfg.wallAssistPenaltyLayerMask.value;
        // Every enabled collider under a penalty trigger counts as a zone.
        var zones = new List<(Collider col, Bounds bounds)>();
        foreach (var trigger in UnityEngine.Object.FindObjectsOfType<PenaltyTrigger>())
        {
            foreach (var col in trigger.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled) continue;
                zones.Add((col, col.bounds));
            }
        }
        PenaltyZones = zones.Count;

        // The surface each collider resolves to (null: ask the terrain), and the histogram key for it.
        Dictionary<IntPtr, SurfaceKind?> surfaceByCollider = new();
        Dictionary<IntPtr, string> meshNames = new();
        // Stays NaN until the first row finds road or kerb, then is carried from row to row.
        float lastSurfaceHeight = float.NaN;
        var terrainData = TrackData.DynamicTrackData.TerrainMaterialData;

        // A column above centre has a positive offset, which the code treats as the left side
        // (Edges with side 1, PenaltyLeft).
        int centre = Lateral / 2;
        for (int r = 0; r < Rows; r++)
        {
            float s = r * RowSpacing;
            Vector2 p0 = track.PositionAt(s, 0f);
            // One metre across the track at this row, for the lateral cells and the barrier rays.
            Vector2 sidePoint = track.PositionAt(s, 1f);
            // The point one metre sideways minus the centre point, so scaling it by a cell offset
            // d in metres places that cell.
            Vector2 across = sidePoint - p0;

            // Until a surface has been found the ray comes from the sky; after that every row casts
            // from just above the last height found.
            RaycastHit hit;
            bool onRacingLine;
            if (float.IsNaN(lastSurfaceHeight))
                onRacingLine = TopDrivable(new Vector3(p0.x, 1000f, p0.y), drivable, ClassifyHit, out hit);
            else
            {
                // Casts from 4 m above the last height down 12 m, finding a surface from 4 m above
                // to 8 m below it. A hit that isn't road or kerb counts as a miss.
                bool settled = Physics.Raycast(new Vector3(p0.x, lastSurfaceHeight + 4f, p0.y), Vector3.down, out hit, 12f, drivable, QueryTriggerInteraction.Ignore);
                if (settled) { var k0 = ClassifyHit(hit); settled = k0 == SurfaceKind.Road || k0 == SurfaceKind.Kerb; }
                onRacingLine = settled;
                // The fallback from 30 m up takes the highest road or kerb among all hits, passing
                // over anything above it that isn't drivable.
                if (!onRacingLine) onRacingLine = TopDrivable(new Vector3(p0.x, lastSurfaceHeight + 30f, p0.y), drivable, ClassifyHit, out hit);
            }

            LineFound[r] = onRacingLine;
            if (onRacingLine) lastSurfaceHeight = hit.point.y;
            Height[r] = lastSurfaceHeight;
            // Before any surface is known, the row keeps its default zeros and None cells, and no
            // wall rays are cast.
            if (float.IsNaN(lastSurfaceHeight)) { RowsWithoutRoad++; continue; }
            // A row that missed is still sampled at the carried height.
            if (!onRacingLine) RowsWithoutRoad++;

            // In a corner, cells on the inside further out than 0.9 of the radius are not sampled.
            float curvature = track.Curvature[track.Index(Mathf.RoundToInt(s))];
            // A curvature of 0.05 gives a limit of 0.9 / 0.05 = 18 m. A magnitude of 1e-4 or less
            // leaves every cell sampled.
            float straightLimit = Mathf.Abs(curvature) > 1e-4f ? 0.9f / Mathf.Abs(curvature) : float.PositiveInfinity;
            int turnSign = curvature > 0f ? 1 : -1;

            for (int column = 0; column < Lateral; column++)
            {
                float d = (column - centre) * Step;
                // The centre cell has d = 0, so it never exceeds the limit and is always sampled.
                if (Mathf.Sign(d) == turnSign && Mathf.Abs(d) > straightLimit) { Kinds[r * Lateral + column] = SurfaceKind.None; continue; }
                var from = new Vector3(p0.x + across.x * d, lastSurfaceHeight + 3f, p0.y + across.y * d);
                // Each cell is cast from 3 m above the carried height down 8 m, covering 3 m up to
                // 5 m down.
                SurfaceKind kind = Physics.Raycast(from, Vector3.down, out var cellHit, 8f, drivable, QueryTriggerInteraction.Ignore)
                    ? ClassifyHit(cellHit) : SurfaceKind.None;
                // The test point sits 1 m above the carried height rather than at the hit. Only
                // cells that hit something can become Penalty.
                if (zones.Count > 0 && kind != SurfaceKind.None && IsInsidePenaltyZone(new Vector3(from.x, lastSurfaceHeight + 1f, from.z)))
                {
                    kind = SurfaceKind.Penalty;
                    CountHit("Penalty zone");
                }
                Kinds[r * Lateral + column] = kind;
            }

            (RoadLeft[r], KerbLeft[r]) = Edges(r, 1);
            (RoadRight[r], KerbRight[r]) = Edges(r, -1);

            // Penalty cells in this row flag the side they lie on.
            for (int column = 0; column < Lateral; column++)
            {
                if (Kinds[r * Lateral + column] != SurfaceKind.Penalty) continue;
                // The centre column counts as right.
                if (column > centre) PenaltyLeft[r] = true; else PenaltyRight[r] = true;
            }

            // Distance to the nearest barrier along the row's lateral axis, each side.
            Vector3 rayOrigin = new Vector3(p0.x, lastSurfaceHeight + 0.6f, p0.y);
            Vector3 rayDir = new Vector3(across.x, 0f, across.y);
            // With no barrier layers the mask is 0, so both sides are infinite and no ray is cast.
            WallLeft[r] = barrier != 0 && Physics.Raycast(rayOrigin, rayDir, out var wl, HalfWidth, barrier, QueryTriggerInteraction.Ignore)
                ? wl.distance : float.PositiveInfinity;
            WallRight[r] = barrier != 0 && Physics.Raycast(rayOrigin, -rayDir, out var wr, HalfWidth, barrier, QueryTriggerInteraction.Ignore)
                ? wr.distance : float.PositiveInfinity;
        }

        // Penalty zones by their boxes: the corners are projected onto the track, and every row the box
        // spans (plus one row spacing either end) is flagged on the side the box lies, with the road and
        // kerb clearance there cut to the box's nearest lateral offset.
        {
            // Passed by ref to every Project call, across all corners and zones, so Project can
            // carry it from one call to the next.
            int hint = -1;
            foreach (var (col, bounds) in zones)
            {
                // firstS holds the first corner's s. The other corners are measured from it with
                // DeltaS, so sMin and sMax are offsets relative to that corner.
                float firstS = float.NaN;
                float sMin = float.MaxValue, sMax = float.MinValue, nearest = float.MaxValue, sum = 0f;
                for (int corner = 0; corner < 4; corner++)
                {
                    // Bit 0 of corner picks the x side and bit 1 the z side, giving the box's four
                    // corners in the ground plane; height is ignored.
                    var p = new Vector2(
                        bounds.center.x + ((corner & 1) == 0 ? -bounds.extents.x : bounds.extents.x),
                        bounds.center.z + ((corner & 2) == 0 ? -bounds.extents.z : bounds.extents.z));
                    var (s, d) = track.Project(p, ref hint);
                    if (float.IsNaN(firstS)) firstS = s;
                    float ds = track.DeltaS(firstS, s);
                    sMin = Mathf.Min(sMin, ds);
                    sMax = Mathf.Max(sMax, ds);
                    nearest = Mathf.Min(nearest, Mathf.Abs(d));
                    sum += d;
                }

                if (nearest > HalfWidth) continue;          // too far off the track to matter
                // The side is the sign of the summed offsets: corners at d = 6, 8, 6, 8 sum to 28,
                // so the box is on the left with nearest = 6 m.
                bool left = sum > 0f;
                // Steps one metre at a time from 2 m before to 2 m after the box. Row wraps and
                // rounds each position, so a row can be visited more than once, which only repeats
                // a flag and a minimum.
                for (float at = sMin - RowSpacing; at <= sMax + RowSpacing; at++)
                {
                    int row = Row(track, firstS + at);
                    // Clearances on that side can only shrink, to the box's nearest corner offset.
                    if (left) { PenaltyLeft[row] = true; KerbLeft[row] = Mathf.Min(KerbLeft[row], nearest); RoadLeft[row] = Mathf.Min(RoadLeft[row], nearest); }
                    else { PenaltyRight[row] = true; KerbRight[row] = Mathf.Min(KerbRight[row], nearest); RoadRight[row] = Mathf.Min(RoadRight[row], nearest); }
                }
            }
        }

        {
            var summary = new StringBuilder();
            for (int row = 0; row < Rows; row++)
                foreach (int sign in new[] { 1, -1 })
                {
                    var zone = sign > 0 ? PenaltyLeft : PenaltyRight;
                    // A run starts only at a flagged row whose previous row is not flagged, so a
                    // run crossing row 0 from the last row shows as two entries.
                    if (!zone[row] || (row > 0 && zone[row - 1])) continue;
                    int r1 = row;
                    float kerb = float.MaxValue;
                    while (r1 < Rows && zone[r1])
                    {
                        // Holds the smallest kerb clearance on that side within the run.
                        kerb = Mathf.Min(kerb, sign > 0 ? KerbLeft[r1] : KerbRight[r1]);
                        r1++;
                    }
                    summary.Append($" {(sign > 0 ? "L" : "R")} {row * RowSpacing:0}-{(r1 - 1) * RowSpacing:0}m kerb {kerb:0.0};");
                }
            ZoneSummary = summary.ToString();
        }

        // Flag the rows within PenaltyReach before and after each penalty row as well.
        {
            // 10 / 2 gives 5 rows, so each flagged row spreads 10 m each way.
            int reachRows = Mathf.CeilToInt(PenaltyReach / RowSpacing);
            // The spreading reads the original arrays and writes fresh ones, so a row flagged by
            // spreading does not spread again.
            var extendL = new bool[Rows];
            var extendR = new bool[Rows];
            for (int r = 0; r < Rows; r++)
            {
                if (!PenaltyLeft[r] && !PenaltyRight[r]) continue;
                for (int o = -reachRows; o <= reachRows; o++)
                {
                    // Wraps across the start line: a flagged row 0 flags rows Rows - 5 through 5.
                    int r1 = ((r + o) % Rows + Rows) % Rows;
                    extendL[r1] |= PenaltyLeft[r];
                    extendR[r1] |= PenaltyRight[r];
                }
            }
            PenaltyLeft = extendL;
            PenaltyRight = extendR;
        }

        Millis = sw.ElapsedMilliseconds;

        // A point is inside a zone when it is within the box's bounds and on its collider.
        bool IsInsidePenaltyZone(Vector3 point)
        {
            // Bounds.Contains is a quick box test. ClosestPoint returns the point itself when it
            // lies inside the collider, so a squared distance under 1e-4 (1 cm) counts as inside.
            foreach (var (col, bounds) in zones)
                if (bounds.Contains(point) && (col.ClosestPoint(point) - point).sqrMagnitude < 1e-4f)
                    return true;
            return false;
        }

        // The surface under a hit. Each collider is resolved once, by its surface descriptor or else by
        // its mesh name; colliders with neither (and terrain) are looked up in the terrain material data.
        SurfaceKind ClassifyHit(RaycastHit hit)
        {
            var col = hit.collider;
            if (col == null) return SurfaceKind.None;

            if (!surfaceByCollider.TryGetValue(col.Pointer, out var cached))
            {
                // Terrain colliders skip the descriptor and name checks only when terrain data
                // exists; otherwise they are classified like any mesh.
                bool terrain = col.TryCast<TerrainCollider>() != null && terrainData != null;
                var desc = terrain ? null : col.GetComponentInParent<DrivingSurfaceMaterialComponent>()?.surfaceMaterialDescriptor;
                string name = col.gameObject.name;
                if (desc != null)
                {
                    // A descriptor takes precedence over the mesh's own kind, but KindOf still
                    // checks the mesh name for kerb words.
                    cached = KindOf(desc, name);
                    meshNames[col.Pointer] = $"{cached} mesh '{name}' ({Describe(desc)})";
                }
                else if (!terrain && KindOfName(name) is SurfaceKind named)
                {
                    cached = named;
                    meshNames[col.Pointer] = $"{cached} untagged mesh '{name}'";
                }
                else cached = null;
                surfaceByCollider[col.Pointer] = cached;
            }

            if (cached != null)
            {
                // meshNames has an entry for every collider cached as non-null, so this lookup
                // finds one.
                CountHit(meshNames[col.Pointer]);
                return cached.Value;
            }

            // Looked up per hit point and never cached, because the terrain material varies across
            // the collider.
            var terrainDesc = terrainData?.GetDrivingSurfaceMaterial(hit.point);
            if (terrainDesc == null) { CountHit("None: no surface '" + col.gameObject.name + "'"); return SurfaceKind.None; }
            var kind = KindOf(terrainDesc, null);
            CountHit($"{kind} terrain ({Describe(terrainDesc)})");
            return kind;
        }
    }

    public bool PenaltyNearLeft(TrackModel t, float s) => PenaltyLeft[Row(t, s)];
    public bool PenaltyNearRight(TrackModel t, float s) => PenaltyRight[Row(t, s)];

    /// <summary>
    /// The clearance one side reaches: the tarmac run out from the centre, and the tarmac and kerb
    /// together. A penalty cell or <see cref="OffRun"/> cells in a row without road or kerb end the scan.
    /// </summary>
    private (float road, float kerb) Edges(int r, int side)
    {
        int centre = Lateral / 2;
        // Both start at centre, so a side with no road reaches 0 m. For example, 8 road, 4 kerb, 1
        // grass, 1 road and 3 grass cells give road 8 * 0.25 = 2 m and kerb 14 * 0.25 = 3.5 m.
        int road = centre, kerb = centre, offCells = 0;
        bool seenKerb = false;
        for (int i = 1; i <= centre; i++)
        {
            var kind = Kinds[r * Lateral + centre + side * i];
            if (kind == SurfaceKind.Penalty) break;
            // Road extends the tarmac run only before the first kerb cell; road beyond a kerb
            // extends only the kerb clearance.
            if (kind == SurfaceKind.Road && !seenKerb) { road = centre + side * i; kerb = road; offCells = 0; }
            else if (kind == SurfaceKind.Road || kind == SurfaceKind.Kerb) { seenKerb |= kind == SurfaceKind.Kerb; kerb = centre + side * i; offCells = 0; }
            else if (++offCells >= OffRun) break;
        }
        return (Mathf.Abs(road - centre) * Step, Mathf.Abs(kerb - centre) * Step);
    }

    /// <summary>
    /// The highest road or kerb hit along a vertical ray down from <paramref name="from"/>.
    /// </summary>
    private static bool TopDrivable(Vector3 from, int mask, Func<RaycastHit, SurfaceKind> classify, out RaycastHit best)
    {
        best = default;
        // Casts 2000 m down through every drivable layer, so from 1000 m it reaches 1000 m below
        // zero.
        var hits = Physics.RaycastAll(from, Vector3.down, 2000f, mask, QueryTriggerInteraction.Ignore);
        float highest = float.NegativeInfinity;
        bool any = false;
        foreach (var hit in hits)
        {
            // Hits no higher than the best so far are never classified. The order of RaycastAll's
            // results is not relied on.
            if (hit.point.y <= highest) continue;
            var kind = classify(hit);
            if (kind == SurfaceKind.Road || kind == SurfaceKind.Kerb) { best = hit; highest = hit.point.y; any = true; }
        }
        return any;
    }

    /// <summary>
    /// The surface a descriptor stands for: kerb, off-track and road names first, then the material category.
    /// </summary>
    private static SurfaceKind KindOf(DrivingSurfaceMaterialDescriptor desc, string meshName)
    {
        string name = desc.name;
        // Kerb checks come first, so a name with both kerb and grass words gives Kerb. After that,
        // off-track words take precedence over road words.
        if (Has(meshName, "kerb", "curb") || Has(name, "kerb", "curb") || desc.materialCategory == MaterialCategory.Vinyl)
            return SurfaceKind.Kerb;
        if (Has(name, "grass", "dirt", "gravel", "sand", "mud", "snow", "ice"))
            return SurfaceKind.Off;
        if (Has(name, "tarmac", "asphalt", "concrete", "road"))
            return SurfaceKind.Road;

        // The category decides only when no name matches, and everything outside the road-like
        // categories is Off.
        return desc.materialCategory switch
        {
            MaterialCategory.Unassigned => SurfaceKind.None,
            MaterialCategory.Ground or MaterialCategory.Tarmac or MaterialCategory.Land or MaterialCategory.Solid
            or MaterialCategory.RoadRoughLow or MaterialCategory.RoadRoughHigh
                => SurfaceKind.Road,
            _ => SurfaceKind.Off
        };
    }

    /// <summary>
    /// The surface a mesh without a descriptor stands for by its name, or null where the name tells nothing.
    /// </summary>
    private static SurfaceKind? KindOfName(string meshName)
    {
        // Null means unknown, which sends the collider to the terrain lookup in ClassifyHit.
        if (string.IsNullOrEmpty(meshName)) return null;
        if (Has(meshName, "kerb", "curb")) return SurfaceKind.Kerb;
        if (Has(meshName, "grass", "dirt", "gravel", "sand", "mud")) return SurfaceKind.Off;
        if (Has(meshName, "road", "tarmac", "asphalt", "track_surface", "pitlane", "pit_lane"))
            return SurfaceKind.Road;
        return null;
    }

    /// <summary>
    /// A case-insensitive substring match against any of the words; null or empty input matches
    /// none.
    /// </summary>
    internal static bool Has(string s, params string[] words)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (string w in words)
            if (s.Contains(w, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string Describe(DrivingSurfaceMaterialDescriptor d)
    {
        var grips = d.gripByTireType;
        // Only the first tyre type's grip figures are shown, and only when that entry exists.
        string grip = grips != null && grips.Length > 0 && grips[0] != null
            ? $", grip loss side {grips[0].sidewaysGripLoss:0.##} fwd {grips[0].forwardGripLoss:0.##} roll {grips[0].rollingResistance:0.##}"
            : "";
        return $"'{d.name}' {d.materialCategory}{grip}";
    }

    /// <summary>
    /// WrapS brings s onto the track, then the nearest row is taken. The clamp sends positions in
    /// the last half spacing, which would round to Rows, to the final row rather than row 0.
    /// </summary>
    private int Row(TrackModel t, float s) =>
        Mathf.Clamp(Mathf.RoundToInt(t.WrapS(s) / RowSpacing), 0, Rows - 1) % Rows;

    /// <summary>The surface at distance <paramref name="s"/> and lateral offset <paramref name="d"/>; None off the grid.</summary>
    public SurfaceKind KindAt(TrackModel t, float s, float d)
    {
        // Rounds to the nearest cell: d = 1.1 gives round(4.4) = 4, so column 104. Beyond about 25
        // m either side the offset is off the grid.
        int column = Mathf.RoundToInt(d / Step) + Lateral / 2;
        if (column < 0 || column >= Lateral) return SurfaceKind.None;
        return Kinds[Row(t, s) * Lateral + column];
    }

    public float RoadLeftAt(TrackModel t, float s) => RoadLeft[Row(t, s)];
    public float RoadRightAt(TrackModel t, float s) => RoadRight[Row(t, s)];
    public float KerbLeftAt(TrackModel t, float s) => KerbLeft[Row(t, s)];
    public float KerbRightAt(TrackModel t, float s) => KerbRight[Row(t, s)];

    /// <summary>Cells per row.</summary>
    public readonly static int Lateral = Mathf.RoundToInt(HalfWidth / Step) * 2 + 1;

    /// <summary>Count how often each surface decision fires.</summary>
    private void CountHit(string key) =>
        Histogram[key] = Histogram.TryGetValue(key, out int n) ? n + 1 : 1;
}

/// <summary>
/// Holds one corner as positions along the track, with its turn direction and smallest radius.
/// ToString prints a Direction above zero as L, such as "L 120-150-180m r=45".
/// </summary>
internal readonly struct Corner
{
    public readonly float Start;
    public readonly float Apex;
    public readonly float End;
    public readonly int Direction;
    public readonly float MinRadius;

    public Corner(float start, float apex, float end, int direction, float minRadius)
    {
        Start = start;
        Apex = apex;
        End = end;
        Direction = direction;
        MinRadius = minRadius;
    }

    public override string ToString() =>
        $"{(Direction > 0 ? "L" : "R")} {Start:0}-{Apex:0}-{End:0}m r={MinRadius:0}";
}

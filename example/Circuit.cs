/*
 * The game's part of the start: lays out a circuit in the stand-in game. The centreline is built
 * from straights and arcs; the AI path is a spline through it with the road's widths in its
 * channels; the terrain under it is painted tarmac, kerb and grass; the layer masks and the track
 * data are registered where the plugin looks for them. Penalty zones and cars are put on it by
 * position along the centreline (s) and offset to its left (d).
 */
using System;
using System.Collections.Generic;
using CircuitSuperstars;
using FireMatCat;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public sealed class Circuit
{
    public const int RoadLayer = 8, CarLayer = 9, BarrierLayer = 10;
    /// <summary>Tarmac to the left and right of the AI path, and the kerb beyond it on each side (m).</summary>
    public const float TarmacLeft = 4f, TarmacRight = 9f, KerbWidth = 1f;
    /// <summary>Metres between the design points of the AI path.</summary>
    const int PointSpacing = 4;
    /// <summary>Size of a painted terrain cell, and grass margin around the circuit (m).</summary>
    const float Cell = 0.25f, Margin = 40f;

    /// <summary>The centreline, one point a metre; a closed circuit does not repeat its first point.</summary>
    public readonly List<Vector2> Line = new();
    public readonly bool Closed;
    public readonly AIPath Path;

    /// <summary>Legs of (length, radius) from the origin heading along +x: radius 0 is straight, positive turns left.</summary>
    public Circuit(string name, params (float length, float radius)[] legs)
    {
        var p = new Vector2(0f, 0f);
        float heading = 0f;
        Line.Add(p);
        foreach (var (length, radius) in legs)
            for (float done = 0f; done < length - 0.001f; done += 1f)
            {
                float step = MathF.Min(1f, length - done), turn = radius == 0f ? 0f : step / radius;
                // Along the chord, which points at the middle of the step's turn.
                p += step * new Vector2(MathF.Cos(heading + turn * 0.5f), MathF.Sin(heading + turn * 0.5f));
                heading += turn;
                Line.Add(p);
            }
        Closed = (Line[^1] - Line[0]).magnitude < 0.5f;
        if (Closed) Line.RemoveAt(Line.Count - 1);

        var points = new List<Vector2>();
        for (int i = 0; i < Line.Count; i += PointSpacing) points.Add(Line[i]);
        points.Add(Closed ? Line[0] : Line[^1]);
        var spline = new CCRSpline2D(points.ToArray());
        // The game keeps the left width as a negative offset and the right as a positive one.
        spline.AddFloatChannel(AIPath.LeftWidthChannelName, Array.ConvertAll(points.ToArray(), _ => -TarmacLeft));
        spline.AddFloatChannel(AIPath.RightWidthChannelName, Array.ConvertAll(points.ToArray(), _ => TarmacRight));
        Path = new GameObject(name).AddComponent<AIPath>();
        Path.Spline = spline;
        AITrackDataManager.Instance = new AITrackDataManager { Paths = new Il2CppReferenceArray<AIPath>(new[] { Path }) };
        RacingSystemsConfig.Instance = new RacingSystemsConfig { wheelRaycastLayerMask = 1 << RoadLayer, wallAssistPenaltyLayerMask = 1 << BarrierLayer };
        LayGround();
    }

    public Vector2 Forward(int i) =>
        Closed || i < Line.Count - 1 ? (Line[(i + 1) % Line.Count] - Line[i]).normalized : (Line[i] - Line[i - 1]).normalized;
    public Vector2 Left(int i) => new Vector2(-Forward(i).y, Forward(i).x);

    /// <summary>The point at s metres along the centreline and d to its left.</summary>
    public Vector2 At(float s, float d)
    {
        int i = ((int)MathF.Floor(s) % Line.Count + Line.Count) % Line.Count, j = (i + 1) % Line.Count;
        float f = s - MathF.Floor(s);
        // The normal turns with the line, so that offsets on the outside of a bend leave no gaps.
        return Vector2.Lerp(Line[i], Line[j], f) + Vector2.Lerp(Left(i), Left(j), f).normalized * d;
    }

    /// <summary>Where a point lies: (s, d), searching near the hint first when it is not negative.</summary>
    public (float s, float d) Locate(Vector2 pos, ref int hint)
    {
        int best = 0;
        float bestSq = float.MaxValue;
        for (int k = hint < 0 ? 0 : hint - 30; k < (hint < 0 ? Line.Count : hint + 30); k++)
        {
            int i = (k % Line.Count + Line.Count) % Line.Count;
            float sq = (Line[i] - pos).sqrMagnitude;
            if (sq < bestSq) (bestSq, best) = (sq, i);
        }
        hint = best;
        Vector2 v = pos - Line[best];
        return (best + Vector2.Dot(v, Forward(best)), Vector2.Dot(v, Left(best)));
    }

    /// <summary>A flat terrain under the whole circuit, painted grass, with kerbs and then tarmac along the line.</summary>
    void LayGround()
    {
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in Line) (minX, minY, maxX, maxY) = (MathF.Min(minX, p.x), MathF.Min(minY, p.y), MathF.Max(maxX, p.x), MathF.Max(maxY, p.y));
        var origin = new Vector2(minX - Margin, minY - Margin);
        float width = maxX - minX + 2 * Margin, depth = maxY - minY + 2 * Margin;

        var ground = new GameObject("Terrain") { layer = RoadLayer };
        ground.transform.position = new Vector3(origin.x, 0f, origin.y);
        ground.AddComponent<TerrainCollider>().size = new Vector3(width, 0f, depth);

        var map = new TerrainMaterialData(origin, width, depth, Cell, Material("Grass", MaterialCategory.Ground));
        Paint(map, -TarmacRight - KerbWidth, TarmacLeft + KerbWidth, Material("Kerb", MaterialCategory.Vinyl));
        Paint(map, -TarmacRight, TarmacLeft, Material("Tarmac", MaterialCategory.Tarmac));
        TrackData.DynamicTrackData = new TrackData { TerrainMaterialData = map };
    }

    void Paint(TerrainMaterialData map, float right, float left, DrivingSurfaceMaterialDescriptor material)
    {
        const float Step = Cell * 0.8f;
        for (int i = 0; i < (Closed ? Line.Count : Line.Count - 1); i++)
            for (float along = 0f; along < 1f; along += Step)
            {
                // The point on the line and the metre to its left, found once for the whole row.
                Vector2 centre = At(i + along, 0f), leftward = At(i + along, 1f) - centre;
                for (float d = right; d <= left; d += Step)
                    map.Paint(centre + leftward * d, material);
            }
    }

    static DrivingSurfaceMaterialDescriptor Material(string name, MaterialCategory category) => new() { name = name, materialCategory = category };

    /// <summary>A penalty zone: a trigger box of length by width metres, 3 m tall, centred at (s, d).</summary>
    public void AddPenaltyZone(float s, float d, float length, float width)
    {
        var zone = new GameObject("Penalty zone");
        zone.AddComponent<PenaltyTrigger>();
        Vector2 p = At(s, d), f = Forward((int)s % Line.Count);
        zone.transform.position = new Vector3(p.x, 0.5f, p.y);
        zone.transform.forward = new Vector3(f.x, 0f, f.y);
        var box = zone.AddComponent<BoxCollider>();
        (box.size, box.isTrigger) = (new Vector3(width, 3f, length), true);
    }

    /// <summary>A car body of 4.5 x 1.9 m at (s, d), heading along the line; returns its transform.</summary>
    public Component Car(string name, float s, float d)
    {
        var car = new GameObject(name) { layer = CarLayer };
        Vector2 p = At(s, d), f = Forward((int)s % Line.Count);
        car.transform.position = new Vector3(p.x, 0f, p.y);
        car.transform.forward = new Vector3(f.x, 0f, f.y);
        var body = car.AddComponent<BoxCollider>();
        (body.center, body.size) = (new Vector3(0f, 0.6f, 0f), new Vector3(1.9f, 1.2f, 4.5f));
        return car.transform;
    }
}

/*
 * The track model and the surface scan that every job reads the track through.
 */
using System;
using System.Linq;
using BetterAI.Track;
using CircuitSuperstars;
using FireMatCat;
using UnityEngine;
using Xunit;

/// <summary>
/// Builds track models from harness circuits and checks how they read positions and surfaces. The
/// checks cover projecting a point to distance s and offset d with a search hint, wrapping
/// distances on a loop, finding corners on an open S-bend, cutting a run-in drawn past the start,
/// and how far the track edges and kerbs reach when grass or a penalty zone is painted into the
/// surface map.
/// </summary>
public class TrackTests
{
    [Fact]
    public void ProjectFindsPointsAcrossTheStartLineOfALoopFromAHintOnTheOtherSide()
    {
        Harness.Load();
        var track = Harness.Model(Harness.Stadium());

        // The hint starts two points before the end of a closed loop. A point 1.5 m past the start
        // has to be found across the line, and the hint moves to the first few points.
        int hint = track.Points.Length - 2;
        var (s, d) = track.Project(track.PositionAt(1.5f, 1f), ref hint);
        Assert.InRange(s, 1.4f, 1.6f);
        Assert.InRange(d, 0.95f, 1.05f);
        Assert.InRange(hint, 0, 3);
        (s, _) = track.Project(track.PositionAt(track.Length - 1.5f, 0f), ref hint);
        Assert.InRange(s, track.Length - 1.6f, track.Length - 1.4f);
    }

    [Fact]
    public void WrapSAndDeltaSWrapOnALoop()
    {
        Harness.Load();
        var track = Harness.Model(Harness.Stadium());

        Assert.Equal(track.Length - 1f, track.WrapS(-1f), 3);
        Assert.Equal(10f, track.WrapS(track.Length + 10f), 3);
        // DeltaS gives the shortest signed distance around the loop: from 10 m before the line to
        // 10 m past it is +20, and the reverse is -20.
        Assert.Equal(20f, track.DeltaS(track.Length - 10f, 10f), 3);
        Assert.Equal(-20f, track.DeltaS(10f, track.Length - 10f), 3);
    }

    [Fact]
    public void AnOpenSBendHasALeftAndARightCornerOverItsArcs()
    {
        Harness.Load();
        // Each bend is a quarter circle of radius 40, so its length is π/2 × 40.
        float arc = MathF.PI / 2f * 40f;
        var track = Harness.Model(new Circuit("S", (100f, 0f), (arc, 40f), (arc, -40f), (100f, 0f)));

        Assert.False(track.Closed);
        Assert.Equal(new[] { 1, -1 }, track.Corners.Select(c => c.Direction));
        Assert.All(track.Corners, c => Assert.InRange(c.MinRadius, 38f, 42f));
        // A corner may be detected a little before the bend's geometric start at 100.
        Assert.InRange(track.Corners[0].Start, 90f, 100f);
        Assert.InRange(track.Corners[1].End, 100f + 2 * arc, 110f + 2 * arc);
        // The track is open, so looking past the last corner does not wrap back to the first.
        Assert.Null(track.CornerAtOrAhead(120f + 2 * arc));
    }

    [Fact]
    public void ALoopDrawnPastItsStartHasTheRunInCut()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        // The design points go round once and then on along the first straight, which runs along +x.
        var points = Enumerable.Range(0, circuit.Line.Count / 4 + 9).Select(k => circuit.Line[k * 4 % circuit.Line.Count]).ToArray();
        var track = new TrackModel("run-in", new CCRSpline2D(points));

        Assert.True(track.Closed);
        Assert.InRange(track.RunInLength, points[^1].x - 1f, points[^1].x + 1f);
        Assert.InRange((track.Points[0] - points[^1]).magnitude, 0f, 1f);
        // The repeated stretch is cut away, so the length is a single lap and only the stadium's
        // two corners remain.
        Assert.InRange(track.Length, 400f + 60f * MathF.PI - 2f, 400f + 60f * MathF.PI + 2f);
        Assert.Equal(2, track.Corners.Count);
    }

    [Fact]
    public void EdgesBridgeOneOrTwoCellsOfGrassAndEndAtThree()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var map = TrackData.DynamicTrackData.TerrainMaterialData;
        // Grass is sampled from a point off the track, at z = -30.
        var grass = map.GetDrivingSurfaceMaterial(new Vector3(0f, 0f, -30f));
        // The first straight runs along +x with its left at +z: grass 2 cells wide at x 40, 3 at x 60.
        foreach (var (x, width) in new[] { (40f, 0.5f), (60f, 0.75f) })
            for (float px = x - 1f; px <= x + 1f; px += 0.1f)
                for (float z = 2.05f; z < 2f + width; z += 0.1f)
                    map.Paint(new Vector2(px, z), grass);
        var track = Harness.Model(circuit, scan: true);

        // At 20 no grass is painted, so this is the plain left width and kerb.
        Assert.Equal(4f, track.LeftWidthAt(20f), 1);
        Assert.Equal(5f, track.LeftKerbAt(20f), 1);
        Assert.Equal(10f, track.RightKerbAt(20f), 1);
        // The two-cell strip at 40 is bridged, and the width stays at 4.
        Assert.Equal(4f, track.LeftWidthAt(40f), 1);
        // The three-cell strip at 60 ends the left edge before the strip.
        Assert.Equal(1.75f, track.LeftWidthAt(60f), 1);
        Assert.Equal(SurfaceKind.Kerb, track.Scan.KindAt(track, 20f, 4.6f));
        Assert.False(track.OnTrack(20f, 7f));
    }

    [Fact]
    public void APenaltyZoneFlagsItsSideWithinItsReachAndCutsTheKerb()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        circuit.AddPenaltyZone(300f, 6.5f, 12f, 4f);
        var track = Harness.Model(circuit, scan: true);
        var scan = track.Scan;

        Assert.Equal(1, scan.PenaltyZones);
        Assert.True(scan.PenaltyNearLeft(track, 300f));
        // A point 1 m inside the reach before the zone is flagged. A point 3 m beyond the reach
        // after the zone is not.
        Assert.True(scan.PenaltyNearLeft(track, 300f - 6f - 2f - SurfaceScan.PenaltyReach + 1f));
        Assert.False(scan.PenaltyNearLeft(track, 300f + 6f + 2f + SurfaceScan.PenaltyReach + 3f));
        Assert.False(scan.PenaltyNearRight(track, 300f));
        // The zone's cells end the kerb a cell short of the box.
        Assert.Equal(4.25f, track.LeftKerbAt(300f), 2);
        // Away from the zone, the kerb keeps its usual 5 m reach.
        Assert.Equal(5f, track.LeftKerbAt(250f), 1);
    }
}

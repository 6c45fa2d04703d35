/*
 * The per-tick core's rules as the stand-in game drives it: neighbours, corner phases and a car put
 * back on the track; and the measure of a car from its colliders.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BetterAI.Race;
using CircuitSuperstars;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the per-tick core through the test harness: a few cars are placed on a stadium circuit,
/// the manager is stepped, and each car's state is read back by index. The first three tests check
/// neighbour links and gaps, the corner phase against a taught brake point and apex, and a car
/// moved far along the track getting a fresh state while keeping its measure. The last test checks
/// that a car is measured only from its enabled, non-trigger colliders, in its own heading frame.
/// Each test calls Harness.Load first.
/// </summary>
public class TickTests
{
    [Fact]
    public void NeighboursAreTheNearestCarsWhollyAheadAndBehindAndTheCarsAlongside()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(3, 3);
        // Car a is at 30, b at 40, and c is 2 ahead of a and 2.5 to its right.
        Harness.Car(ai, circuit, 1, 30f, 0f, 20f);
        Harness.Car(ai, circuit, 2, 40f, 0f, 20f);
        Harness.Car(ai, circuit, 3, 32f, -2.5f, 20f);
        ai.Update(1f / 60f);
        CarState a = Harness.State(ai, 0), b = Harness.State(ai, 1), c = Harness.State(ai, 2);

        // Gaps are measured nose to tail, so b's 10 m lead on a, less the 4.5 m car length, leaves
        // 5.5. c overlaps a, so it is alongside a rather than ahead of it.
        Assert.Same(b, a.Ahead);
        Assert.Equal(10f - 4.5f, a.GapAhead, 1);
        Assert.Null(a.Behind);
        Assert.Same(c, b.Behind);
        Assert.Equal(8f - 4.5f, b.GapBehind, 1);
        var beside = Assert.Single(a.AlongsideCars);
        Assert.Same(c, beside.Other);
        Assert.Equal(-1, beside.Side);
        // The side gap is the 2.5 m lateral offset less the 1.9 m car width.
        Assert.Equal(2.5f - 1.9f, beside.SideGap, 1);
        // The two 4.5 m bodies overlap by 2.5 m, and NoseAlong is that overlap as a share of the
        // length.
        Assert.Equal(2.5f / 4.5f, beside.NoseAlong, 1);
        // The hairpin ahead turns left: c has a on its inside, a has c on its outside.
        Assert.False(beside.Inside);
        Assert.True(c.AlongsideCars.Single().Inside);
    }

    [Fact]
    public void PhasesFollowTheLearnedBrakePointAndTheApex()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(4, 3);
        // The first car sits before the lap line, on the straight. The other three are spread
        // through the first corner, and none of them is moving.
        foreach (var (s, id) in new[] { (circuit.Line.Count - 23f, 1), (77f, 2), (108f, 3), (116f, 4) })
            Harness.Car(ai, circuit, id, s, 0f, 0f);
        // The first update gives each car a state and a track to teach. The second update sets the
        // phases from the taught points.
        ai.Update(1f / 60f);
        Harness.Teach(Harness.State(ai, 0).Track, 20f, 80f, brake: true);
        ai.Update(1f / 60f);

        Assert.Equal(new[] { CornerPhase.Straight, CornerPhase.Braking, CornerPhase.Entry, CornerPhase.Exit },
                     Enumerable.Range(0, 4).Select(i => Harness.State(ai, i).Phase));
        // The car at 77 is 20 m short of the corner, which is inside the taught braking distance,
        // so it is braking.
        Assert.Equal(20f, Harness.State(ai, 1).ToCorner, 0);
        Assert.Equal(0f, Harness.State(ai, 2).ToCorner);
    }

    [Fact]
    public void ACarPutBackFarAwayStartsAfreshButKeepsItsMeasure()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(1, 3);
        Harness.Car(ai, circuit, 1, 20f, 0f, 20f);
        // After one second the car has covered about 20 m.
        Harness.Run(ai, 1f);
        var before = Harness.State(ai, 0);
        Assert.InRange(before.Travelled, 15f, 25f);

        Vector2 far = circuit.At(300f, 0f);
        // Both the 2D record and the transform are moved, so the jump looks the same from either
        // one.
        ai.allVehicle2DVectors[0] = ai.allVehicle2DVectors[0] with { position = far };
        ai.allAutomobiles[0].transform.position = new Vector3(far.x, 0f, far.y);
        ai.Update(1f / 60f);

        var after = Harness.State(ai, 0);
        Assert.NotSame(before, after);
        Assert.Equal(0f, after.Travelled);
        Assert.True(after.Measured);
        // The car is measured only once, so the reset state keeps the first measurement.
        Assert.Single(Regex.Matches(Harness.Log.ToString(), "measured"));
    }

    [Fact]
    public void CarDimsMeasuresTheEnabledSolidCollidersAlongTheHeading()
    {
        Harness.Load();
        var body = new GameObject("Body");
        // The heading is diagonal, so the length has to come from the body's own axes and not from
        // world bounds.
        body.transform.forward = new Vector3(1f, 0f, 1f);
        body.AddComponent<BoxCollider>().size = new Vector3(1.9f, 1.2f, 4.5f);
        // This disabled collider and the trigger on the child are both left out, which leaves a
        // count of 1.
        body.AddComponent<BoxCollider>().enabled = false;
        var trigger = new GameObject("Trigger");
        trigger.transform.parent = body.transform;
        var zone = trigger.AddComponent<BoxCollider>();
        (zone.size, zone.isTrigger) = (new Vector3(10f, 10f, 10f), true);

        var (length, width, colliders) = CarDims.Measure(body.transform);
        Assert.Equal(4.5f, length, 2);
        Assert.Equal(1.9f, width, 2);
        Assert.Equal(1, colliders);
        // An object with no colliders gives an all-zero result.
        Assert.Equal((0f, 0f, 0), CarDims.Measure(new GameObject("Empty").transform));
    }
}

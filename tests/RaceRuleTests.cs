/*
 * The rules the racing jobs rest on, part by part: corner learning, space rules, tactics and the
 * cool-down.
 */
using System;
using System.Linq;
using BetterAI.Race;
using BetterAI.Track;
using CircuitSuperstars;
using UnityEngine;
using Xunit;

public class SpeedProfileTests
{
    [Theory]
    [InlineData(39f, 100f, false, "flat")]
    [InlineData(35f, 100f, false, "lift")]
    [InlineData(20f, 80f, true, "brake")]
    public void DeriveTellsFlatLiftAndBrakingCorners(float minimum, float zone, bool brake, string kind)
    {
        // The theory covers three cases. With a 39 m/s minimum the drop from 40 is too small to be
        // a corner worth slowing for. At 35 m/s without the brake the corner counts as a lift. At
        // 20 m/s with the brake over 80 m it counts as a braking corner.
        Harness.Load();
        var track = Harness.Model(Harness.Stadium());
        Harness.Teach(track, minimum, zone, brake);

        Assert.True(track.Profile.TryGet(track.Corners[0], out var corner));
        Assert.Equal(kind == "flat", corner.Flat);
        Assert.Equal(kind == "lift", corner.Lift);
        // The learned minimum must match the taught one to the nearest whole m/s.
        Assert.Equal(minimum, corner.MinSpeed, 0);
        if (kind == "flat") return;
        // The learned brake point must lie within 6 m of the taught zone's length before the
        // corner start.
        Assert.InRange(track.DeltaS(corner.BrakeAt, track.Corners[0].Start), zone - 6f, zone + 6f);
        // The zone is found a bin or two long, so the mean deceleration comes out a little low.
        float deceleration = (40f * 40f - minimum * minimum) / (2f * zone);
        // For the braking case, the taught mean deceleration is (40² − 20²) / (2 · 80) = 1200 /
        // 160 = 7.5 m/s². The learned value must fall between 85% and 102% of it.
        Assert.InRange(corner.Deceleration, 0.85f * deceleration, 1.02f * deceleration);
    }
}

public class SpaceRulesTests
{
    static TrackModel Track() => Harness.Model(Harness.Stadium());

    [Fact]
    public void FollowCapMeetsTheCarAheadWithinTheRoomAndLetsALineThatMissesGo()
    {
        Harness.Load();
        var track = Track();
        // The gap is set to 8.5 m directly rather than taken from the 13 m between the two
        // positions.
        var car = Harness.Car(track, "car", 20f, 0f, 30f);
        var ahead = Harness.Car(track, "ahead", 33f, 0f, 20f);
        (car.Ahead, car.GapAhead) = (ahead, 8.5f);

        // 8 m of room after the minimum gap, easing off at 1.5 m/s² on a straight.
        Assert.Equal(20f + Mathf.Sqrt(2f * SpaceRules.EaseOff * 8f), SpaceRules.FollowCap(car).Value, 3);
        // In the corner's entry phase the cap uses ExtraBraking in place of EaseOff.
        car.Phase = CornerPhase.Entry;
        Assert.Equal(20f + Mathf.Sqrt(2f * SpaceRules.ExtraBraking * 8f), SpaceRules.FollowCap(car).Value, 3);
        // With the car ahead 2.5 m to the side, the line no longer meets it and no cap is given.
        ahead.D = 2.5f;
        Assert.Null(SpaceRules.FollowCap(car));
        (ahead.D, car.Speed) = (0f, 24f);
        // Back on the line but closing at only 4 m/s instead of 10 m/s, the car gets no cap
        // either.
        Assert.Null(SpaceRules.FollowCap(car));
    }

    [Fact]
    public void DoorCapBacksOffACarClosingTheDoorAndDropsTheOvertakeOnIt()
    {
        Harness.Load();
        var track = Track();
        var car = Harness.Car(track, "car", 50f, 0f, 25f);
        // The other car is 3 m ahead and 2.2 m to the left, and is moving toward the car's side at
        // 1.5 m/s.
        var other = Harness.Car(track, "other", 53f, 2.2f, 24f);
        other.DRate = -1.5f;
        (car.Intent, car.PassTarget) = (Intent.AttackInside, other);
        car.AlongsideCars.Add(new Alongside { Other = other, Side = 1, SideGap = 0.3f, NoseAlong = 0.3f });

        // The cap is the closing car's speed minus BackOff. An inside attack on that same car is
        // dropped, and its intent and target are cleared.
        Assert.Equal(24f - SpaceRules.BackOff, SpaceRules.DoorCap(car));
        Assert.Equal(Intent.None, car.Intent);
        Assert.Null(car.PassTarget);
        // Once the other car stops moving sideways, no cap is given.
        other.DRate = 0f;
        Assert.Null(SpaceRules.DoorCap(car));
    }

    [Fact]
    public void CorridorCollapsesBetweenTwoCarsAndYieldsToTheNearerOneAhead()
    {
        Harness.Load();
        var track = Track();
        var car = Harness.Car(track, "car", 110f, 0f, 15f);
        car.Phase = CornerPhase.Entry;
        var low = Harness.Car(track, "low", 111f, -2f, 15f);
        // The low car is on the right and 1 m ahead. The high car is on the left and level with
        // the car.
        var high = Harness.Car(track, "high", 110f, 2.2f, 15f);
        car.AlongsideCars.Add(new Alongside { Other = low, Side = -1, SideGap = 0.1f, NoseAlong = 0.8f });
        car.AlongsideCars.Add(new Alongside { Other = high, Side = 1, SideGap = 0.3f, NoseAlong = 1f });

        // At s = 112 the space between the two cars is gone: both bounds land on the same offset,
        // and the car yields to the car that is ahead of it.
        Assert.True(SpaceRules.Corridor(car, 112f, out float lo, out float hi, out var yieldTo));
        Assert.Equal(0.1f, lo, 3);
        Assert.Equal(lo, hi);
        Assert.Same(low, yieldTo);
        // Moved 1 m behind, the low car is no longer one to yield to.
        low.S = 109f;
        SpaceRules.Corridor(car, 112f, out _, out _, out yieldTo);
        Assert.Null(yieldTo);
    }

    [Fact]
    public void UsableEdgesKeepFurtherFromAKerbWithAPenaltyZoneAhead()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        circuit.AddPenaltyZone(300f, 6.5f, 12f, 4f);
        var track = Harness.Model(circuit, scan: true);
        var car = Harness.Car(track, "car", 250f, 0f, 20f);
        car.Travelled = 100f;

        // At 250 m both edges are the kerbs pulled in by KerbMargin. The right kerb lies at
        // negative d.
        SpaceRules.UsableEdges(car, 250f, 1f, out float lo, out float hi);
        Assert.Equal(track.LeftKerbAt(250f) - SpaceRules.KerbMargin, hi, 2);
        Assert.Equal(-track.RightKerbAt(250f) + SpaceRules.KerbMargin, lo, 2);
        car.S = 275f;
        SpaceRules.UsableEdges(car, 275f, 1f, out _, out hi);
        // Closer to the penalty zone added at 300 m, the left edge also comes in by PenaltyMargin.
        Assert.Equal(4.25f - SpaceRules.KerbMargin - SpaceRules.PenaltyMargin, hi, 2);
    }
}

public class TacticsTests
{
    /// <summary>
    /// The profile is taught the braking case: 20 m/s minimum, with the brake on over an 80 m zone.
    /// </summary>
    static TrackModel Learned()
    {
        var track = Harness.Model(Harness.Stadium());
        Harness.Teach(track, 20f, 80f, brake: true);
        return track;
    }

    [Fact]
    public void PassClearHoldsForAPassClearOfItsTargetBelowPaceWithNobodySlowerInLane()
    {
        Harness.Load();
        var track = Learned();
        var car = Harness.Car(track, "car", 250f, 0f, 30f);
        // The pass target is 10 m ahead, 2.7 m to the left and 10 m/s slower.
        var slow = Harness.Car(track, "slow", 260f, 2.7f, 20f);
        (car.Intent, car.PassTarget) = (Intent.Pass, slow);

        Assert.True(Tactics.PassClear(car));
        // A car 15 m ahead and almost in the lane, slower than the passing car's 30 m/s, makes the
        // pass not clear.
        car.Ahead = Harness.Car(track, "ahead", 265f, 0.3f, 25f);
        car.GapAhead = 10f;
        Assert.False(Tactics.PassClear(car));
        car.Ahead = null;
        // With the passing car itself down to 95% of the profile's speed there, the pass is not
        // clear either.
        car.Speed = 0.95f * track.Profile.SpeedAt(250f);
        Assert.False(Tactics.PassClear(car));
    }

    [Fact]
    public void APassDeclinedBeforeAFlatCornerStaysDeclinedForTheStraight()
    {
        Harness.Load();
        var track = Learned();
        // Corner 0 is forced flat, so the straight after it runs on into corner 1.
        track.Profile.Corners[0].Flat = true;
        var car = Harness.Car(track, "car", 10f, 0f, 35f);
        car.Skill = 0.1f;
        // The pass is rolled per car, tactical corner and lap: pick a car whose roll for it declines.
        car.Id = Harness.IdRolling(track, 1, 3, roll => roll > Tactics.Opportunism(car.Skill));
        (car.Ahead, car.GapAhead) = (Harness.Car(track, "slow", 25f, 0f, 20f), 10.5f);
        int declined = Tactics.PassesDeclined;

        Tactics.Update(car, 1f / 60f);
        Tactics.Update(car, 1f / 60f);
        // Two ticks give one decline in the counter and a move count of 2 for the straight.
        Assert.Equal(declined + 1, Tactics.PassesDeclined);
        Assert.Equal(2, car.MovesThisStraight);
    }

    [Fact]
    public void FlatOutNeedsCompanyAndRoomToTheBrakePoint()
    {
        Harness.Load();
        var track = Learned();
        var car = Harness.Car(track, "car", 220f, 0f, 30f);
        car.PaceRatio = 1f;

        // A car with nobody ahead gets no flat-out run.
        Assert.False(Tactics.FlatOut(car, out _));
        (car.Ahead, car.GapAhead) = (Harness.Car(track, "ahead", 250f, 0f, 30f), 25.5f);
        Assert.True(Tactics.FlatOut(car, out bool full));
        Assert.True(full);
        car.BoxedIn = true;
        Assert.False(Tactics.FlatOut(car, out _));
        car.BoxedIn = false;
        // 20 m before corner 1 there is no longer room to the brake point.
        car.S = track.Corners[1].Start - 20f;
        Assert.False(Tactics.FlatOut(car, out _));
    }

    [Fact]
    public void LateBrakingSkipsBrakingOnlyAgainstARivalOutOfLaneUnderBraking()
    {
        Harness.Load();
        var track = Learned();
        // The car is 2 m to the left of a rival 2 m ahead, both under braking.
        var car = Harness.Car(track, "car", 60f, 2f, 35f);
        car.Phase = CornerPhase.Braking;
        (car.Intent, car.PassTarget) = (Intent.AttackInside, Harness.Car(track, "rival", 62f, 0f, 34f));

        Assert.Equal(Tactics.LateBrakeShare, Tactics.LateBraking(car));
        // At 1.5 m the rival is only half a metre from the car's lane, so late braking is off.
        car.PassTarget.D = 1.5f;
        Assert.Null(Tactics.LateBraking(car));
        car.PassTarget.D = 0f;
        // Late braking applies only under braking, not on the straight.
        car.Phase = CornerPhase.Straight;
        Assert.Null(Tactics.LateBraking(car));
    }

    [Fact]
    public void DiveCapIsTheSpeedThatStillMakesTheSqueezedApex()
    {
        Harness.Load();
        var track = Learned();
        Assert.True(track.Profile.TryGet(track.Corners[0], out var corner));
        var car = Harness.Car(track, "car", corner.MinAt - 30f, 2f, 30f);
        (car.Phase, car.Corner) = (CornerPhase.Braking, track.Corners[0]);
        (car.Intent, car.PassTarget) = (Intent.AttackInside, Harness.Car(track, "target", corner.MinAt - 28f, 0f, 28f));

        // Beside the target on the inside leaves half the usable width at most: sqrt(0.5) of the apex speed.
        float apex = corner.MinSpeed * Mathf.Sqrt(0.5f);
        float decel = Mathf.Max(6f, Tactics.DiveDecelShare * corner.PeakDeceleration);
        // For a 20 m/s minimum, apex = 20 · 0.707 ≈ 14.1 m/s. At the 6 m/s² floor the cap is √(200
        // + 2 · 6 · 30) = √560 ≈ 23.7 m/s.
        Assert.Equal(Mathf.Sqrt(apex * apex + 2f * decel * 30f), Tactics.DiveCap(car).Value, 2);
        // With the target moved to 18 m ahead of the car, no dive cap is given.
        car.PassTarget.S = corner.MinAt - 10f;
        Assert.Null(Tactics.DiveCap(car));
    }

    [Fact]
    public void AStrategicCarWaitsWhenALongStraightFollowsButNotWhenClosingFast()
    {
        Harness.Load();
        // This circuit has a 400 m straight after its first hairpin.
        var track = Harness.Model(new Circuit("Long", (100f, 0f), (MathF.PI * 30f, 30f), (400f, 0f), (MathF.PI * 30f, 30f), (300f, 0f)));
        var car = Harness.Car(track, "car", 60f, 0f, 30f);
        car.Skill = 0.9f;
        // The target is 10 m ahead and 1 m/s slower, and the car's skill is high.
        var target = Harness.Car(track, "target", 70f, 0f, 29f);

        Assert.True(Tactics.WaitsForBetterSpot(car, target, 0, out string why));
        Assert.Contains("straight follows", why);
        // Slowing the target by SureClosing raises the closing speed to 1 m/s plus SureClosing,
        // and the car no longer waits.
        target.Speed = 30f - Tactics.SureClosing;
        Assert.False(Tactics.WaitsForBetterSpot(car, target, 0, out _));
    }
}

public class CoolDownTests
{
    [Fact]
    public void ControlsDriveTowardTheTargetWithALightCappedBrakeAndNoThrottleTooClose()
    {
        // 2 m/s under the target gives throttle proportional to the shortfall, with no brake.
        Assert.Equal((2f * CoolDown.ThrottleGain, 0f), CoolDown.Controls(18f, 20f, false));
        Assert.Equal((0f, 0f), CoolDown.Controls(18f, 20f, true));
        // 1 m/s over the target gives BrakeGain of brake. At 20 m/s over, the brake stops at
        // MaxBrake.
        Assert.Equal((0f, 1f * CoolDown.BrakeGain), CoolDown.Controls(21f, 20f, false));
        Assert.Equal((0f, CoolDown.MaxBrake), CoolDown.Controls(40f, 20f, false));
    }

    [Fact]
    public void TooCloseWithinTheSpacingGapAheadOrTheSideMarginAlongside()
    {
        Harness.Load();
        var track = Harness.Model(Harness.Stadium());
        var car = Harness.Car(track, "car", 50f, 0f, 20f);
        var other = Harness.Car(track, "other", 80f, 0f, 20f);

        Assert.False(CoolDown.TooClose(car));
        (car.Ahead, car.GapAhead) = (other, CoolDown.Spacing * 20f - 1f);
        Assert.True(CoolDown.TooClose(car));
        car.GapAhead = CoolDown.Spacing * 20f + 1f;
        Assert.False(CoolDown.TooClose(car));
        // A car alongside within CoolDownSideMargin counts as too close even with the gap ahead
        // clear.
        car.AlongsideCars.Add(new Alongside { Other = other, Side = 1, SideGap = SpaceRules.CoolDownSideMargin - 0.1f });
        Assert.True(CoolDown.TooClose(car));
    }

    [Fact]
    public void TargetComesDownGentlyToARelaxedPaceUnderTheProfileAndBelowTheCarAheadWhenClose()
    {
        Harness.Load();
        var track = Harness.Model(Harness.Stadium(), scan: true);
        Harness.Teach(track, 20f, 80f, brake: true);
        var car = Harness.Car(track, "car", 250f, 0f, 38f);
        (car.Finished, car.FinishTime, car.FinishSpeed) = (true, 10f, 38f);

        Time.time = 11f;
        // One second after finishing at 38 m/s, the target has come down by Deceleration.
        Assert.Equal(38f - CoolDown.Deceleration, CoolDown.TargetSpeed(car), 2);
        Time.time = 60f;
        // Fifty seconds on, the target settles at PaceShare of the taught 40 m/s straight speed.
        Assert.Equal(CoolDown.PaceShare * 40f, CoolDown.TargetSpeed(car), 1);
        car.S = track.Corners[0].Start + 1f;
        Time.time = 10.5f;
        // Half a second after finishing but inside corner 0, the profile's 20 m/s is lower and
        // wins.
        Assert.Equal(20f, CoolDown.TargetSpeed(car), 0);
        (car.S, car.Ahead, car.GapAhead) = (250f, Harness.Car(track, "ahead", 260f, 0f, 30f), 5f);
        // 5 m behind a car going 30 m/s, the target drops TooCloseDrop below that car's speed.
        Assert.Equal(30f - CoolDown.TooCloseDrop, CoolDown.TargetSpeed(car), 2);
        // The relaxed line runs mid-way between the kerbs, 5 m left and 10 m right of the path.
        Assert.Equal(-2.5f, CoolDown.RelaxedD(track, 250f), 1);
    }
}

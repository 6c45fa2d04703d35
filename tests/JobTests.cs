/*
 * One test a job after loading, each through the plugin as the stand-in game drives it: the
 * options, the track and car models, space rules, tactics, corner learning, the cool-down and the
 * fault guard.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BetterAI.Race;
using CircuitSuperstars;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test starts with Harness.Load, which removes the patches, destroys the world, resets the
/// plugin's statics and points the config at a fresh temporary folder. Tests therefore do not
/// depend on each other's order, but they share that static state and must not run in parallel.
/// </summary>
public class JobTests
{
    /// <summary>
    /// BETTERAI_DISABLE is set to "1" and any other variable to "0". The finally block clears the
    /// variable even when the action throws, so later loads do not see it.
    /// </summary>
    static void WithVariable(string name, Action action)
    {
        Environment.SetEnvironmentVariable(name, name == "BETTERAI_DISABLE" ? "1" : "0");
        try { action(); }
        finally { Environment.SetEnvironmentVariable(name, null); }
    }

    [Fact]
    public void StoredSpaceRulesFalseIsReadBackAndTurnsTacticsOff()
    {
        // The stored config turns space rules off and tactics on, yet tactics are expected to come
        // out off too. The file must keep the stored false rather than be rewritten with the
        // default.
        Harness.Load("[Racing]\nSpaceRules = false\nTactics = true\n");

        Assert.False(SpaceRules.Enabled);
        Assert.False(Tactics.Enabled);
        Assert.True(CoolDown.Enabled);
        Assert.Contains("SpaceRules = false", File.ReadAllText(Harness.ConfigFile));
    }

    [Fact]
    public void TacticsVariableAtZeroTurnsTacticsOff()
    {
        // Only the tactics variable is set, so space rules stay at their default of on.
        WithVariable("BETTERAI_TACTICS", () => Harness.Load());

        Assert.True(SpaceRules.Enabled);
        Assert.False(Tactics.Enabled);
    }

    [Fact]
    public void DisableVariableBindsNothingAndPatchesNothing()
    {
        WithVariable("BETTERAI_DISABLE", () => Harness.Load());

        // With the disable variable set, the plugin neither writes its config file nor adds a
        // prefix to the game's AI update.
        Assert.False(File.Exists(Harness.ConfigFile));
        Assert.Empty(Harmony.GetPatchInfo(typeof(RacerAiManager).GetMethod(nameof(RacerAiManager.CalcControlValuesForUpdatingAi))).Prefixes);
    }

    [Fact]
    public void FirstTicksLogTheTrackTheSurfacesAndEachCarsSize()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(2, 3);
        Harness.Car(ai, circuit, 1, 20f, 0f, 0f);
        // Half way into a hairpin, heading across the world's axes.
        Harness.Car(ai, circuit, 2, 100f + MathF.PI * 30f / 4f, 0f, 0f);
        // A single tick of 1/60 s is enough for the track, surface and car-size lines to reach the
        // log.
        ai.Update(1f / 60f);

        string log = Harness.Log.ToString();
        // The expected length follows from the circuit's pieces: 100 + 30π + 200 + 30π + 100 = 400
        // + 60π ≈ 588.5 m, logged as 588 m, with both hairpins as left-hand corners of radius 30.
        Assert.Matches(@"Track model 'Stadium': 588 m, closed, .*, 2 corners: L \d+-\d+-\d+m r=30; L \d+-\d+-\d+m r=30", log);
        Assert.Contains("road L 4.0 R 9.0 m, kerb L 5.0 R 10.0 m", log);
        // Both cars must report the same 4.50 x 1.90 m, although the second is turned part way
        // round a hairpin.
        Assert.Equal(2, Regex.Matches(log, @"measured 4\.50 x 1\.90 m from 1 colliders").Count);
    }

    [Fact]
    public void CarsSideBySideOnAStraightKeepTheirOwnOffsets()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(2, 3);
        // Both cars are 30 m along the first 100 m straight at 20 m/s, one metre either side of
        // the line.
        Harness.Car(ai, circuit, 1, 30f, 1f, 20f);
        Harness.Car(ai, circuit, 2, 30f, -1f, 20f);
        ai.Update(1f / 60f);

        // The game aims both at the line (d = 0); each keeps its side instead.
        Assert.InRange(Harness.TargetD(ai, 0), 0.9f, 1.1f);
        Assert.InRange(Harness.TargetD(ai, 1), -1.1f, -0.9f);
    }

    [Fact]
    public void CarsSideBySideInACornerGetTargetsACarWidthAndMarginApart()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(2, 3);
        // At s = 110 the cars are 10 m past the end of the first straight, inside the hairpin, so
        // the phase must be Entry.
        Harness.Car(ai, circuit, 1, 110f, 1f, 15f);
        Harness.Car(ai, circuit, 2, 110f, -1f, 15f);
        ai.Update(1f / 60f);

        Assert.Equal(CornerPhase.Entry, Harness.State(ai, 0).Phase);
        // The targets must sit at least the measured 1.9 m car width plus SideMargin apart, with
        // 0.05 m of slack for rounding.
        Assert.True(Harness.TargetD(ai, 0) - Harness.TargetD(ai, 1) >= 1.9f + SpaceRules.SideMargin - 0.05f);
    }

    [Fact]
    public void ACarClosingFastOnASlowerCarAheadHasItsThrottleCut()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(2, 3);
        // Car 1 at 35 m/s starts 15 m behind car 2 at 15 m/s, closing at 20 m/s.
        Harness.Car(ai, circuit, 1, 20f, 0f, 35f);
        Harness.Car(ai, circuit, 2, 35f, 0f, 15f);
        ai.Update(1f / 60f);

        // Index 0 is car 1, the first car added to the manager.
        Assert.Equal(0f, ai.allControlValues[0].throttle);
        Assert.True(ai.allControlValues[0].brake > 0.5f);
        Assert.True(SpaceRules.Following > 0);
    }

    [Fact]
    public void ACarThreatenedFromBehindBeforeABrakingCornerCoversTheInside()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var track = Harness.Model(circuit);
        // The cover is rolled per car, corner and lap: pick a defender whose roll for it is low.
        int corner = track.Corners.FindIndex(c => c.Start > 300f);
        // Salt 1 is passed along with the corner, and the first id whose roll comes out under 0.1
        // becomes the defender.
        int id = int.Parse(Harness.IdRolling(track, corner, 1, roll => roll < 0.1f));
        var ai = new RacerAiManager(2, 3);
        // The defender is 240 m round, on the back straight before the second hairpin. The
        // attacker is 15 m behind it, 1.5 m to the right and 1 m/s faster.
        Harness.Car(ai, circuit, id, 240f, 0f, 30f);
        Harness.Car(ai, circuit, 1, 225f, -1.5f, 31f);
        ai.Update(1f / 60f);
        // The first tick creates the plugin's car states. Travelled is then set past the start's
        // calm, as Harness.Car does for the plugin's own cars.
        Harness.State(ai, 0).Travelled = Harness.State(ai, 1).Travelled = 1000f;
        Harness.Run(ai, 0.5f);

        var defender = Harness.State(ai, 0);
        Assert.Equal(Intent.Cover, defender.Intent);
        // Positive d is to the left, as the cool-down test's relaxed line shows, so covering the
        // inside of a left-hand hairpin means moving to positive d.
        Assert.True(defender.IntentD > 1.5f);
        Assert.True(defender.AimD > 0.1f);
        Assert.True(Harness.TargetD(ai, 0) > 0.1f);
    }

    [Fact]
    public void ALoneFastCarLearnsTheBrakingCorners()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(1, 10);
        Harness.Car(ai, circuit, 1, 20f, 0f, 0f);
        // A lone car starting from rest gets 91 s to lap and learn. The check below reads only the
        // text after the last "Summary at".
        Harness.Run(ai, 91f);

        string summary = Harness.Log.ToString().Split("Summary at").Last();
        // Each of the two hairpins must appear in the summary with a brake point, an entry speed
        // and a minimum speed.
        Assert.Equal(2, Regex.Matches(summary, @"L \d+-\d+-\d+m r=\d+: brake at \d+ from [\d.]+ m/s .*, min [\d.]+ m/s at \d+").Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AFinishedCarCoastsOnWithCoolDownAndStopsHardWithout(bool coolDown)
    {
        Harness.Load(coolDown ? null : "[Racing]\nRelaxedCoolDown = false\n");
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(1, 1);
        // The car starts near the end of the circuit's line at 25 m/s, and one second is enough to
        // be marked finished.
        Harness.Car(ai, circuit, 1, circuit.Line.Count - 20f, 0f, 25f);
        Harness.Run(ai, 1f);
        Assert.True(Harness.State(ai, 0).Finished);

        // hardest holds the largest deceleration seen, in m/s², taken from one frame's speed drop
        // times 60. For example, a drop of 0.05 m/s in a frame counts as 3 m/s².
        float hardest = 0f, last = ai.allVehicle2DVectors[0].velocity.magnitude;
        // 180 frames at 60 per second is three seconds after the finish.
        for (int frame = 0; frame < 180; frame++)
        {
            ai.Update(1f / 60f);
            float speed = ai.allVehicle2DVectors[0].velocity.magnitude;
            hardest = Mathf.Max(hardest, (last - speed) * 60f);
            last = speed;
        }
        if (coolDown)
        {
            Assert.InRange(hardest, 0f, 3f);
            // Coasting down from about 25 m/s at a gentle rate, not braking to a stop.
            Assert.InRange(last, 20f, 25f);
            Assert.True(ai.allControlValues[0].brake <= CoolDown.MaxBrake);
        }
        else
        {
            // Without the cool-down the car is fully stopped within those three seconds, with the
            // brake fully on.
            Assert.Equal(0f, last);
            Assert.Equal(1f, ai.allControlValues[0].brake);
        }
    }

    [Fact]
    public void ATickThatThrowsLogsOneErrorAndLeavesTheGameInControl()
    {
        Harness.Load();
        var circuit = Harness.Stadium();
        var ai = new RacerAiManager(2, 1);
        Harness.Car(ai, circuit, 1, circuit.Line.Count - 20f, 0f, 25f);
        Harness.Car(ai, circuit, 2, 100f, 0f, 0f);
        // Nulling car 2's path makes the plugin's tick throw on it.
        ai.allPaths[1] = null;
        Harness.Run(ai, 3f);

        // Over three seconds of ticks exactly one error is logged, not one per tick.
        Assert.Single(Regex.Matches(Harness.Log.ToString(), @"\[Error"));
        // Finished, so the game's own AI stops it hard.
        Assert.Equal(1f, ai.allControlValues[0].brake);
    }
}

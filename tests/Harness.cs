/*
 * What the tests share: loading the plugin as the loader does (a fresh config folder, the log
 * captured), a clean slate between tests (no patches, no world, no state left in the plugin's
 * statics), a small circuit laid out as the start lays out its own, and running the stand-in game.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BetterAI;
using BetterAI.Race;
using BetterAI.Track;
using CircuitSuperstars;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    public static StringWriter Log;
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    /// <summary>Loads the plugin with a fresh config folder holding the given config text, if any.</summary>
    public static void Load(string config = null)
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        foreach (var go in Object.FindObjectsOfType<GameObject>()) Object.Destroy(go);
        foreach (string field in new[] { "_failed", "_primary", "_manager" })
        {
            var f = typeof(AiTick).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
            f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
        AiTick.Tracks.Clear();
        SpaceRules.Enabled = Tactics.Enabled = CoolDown.Enabled = true;
        Time.time = 0f;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "betterai-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        if (config != null) File.WriteAllText(ConfigFile, config);
        Log = new StringWriter();
        Console.SetOut(Log);
        new Plugin().Load();
    }

    /// <summary>Two 200 m straights joined by two left-hand hairpins of 30 m radius.</summary>
    public static Circuit Stadium() =>
        new Circuit("Stadium", (100f, 0f), (MathF.PI * 30f, 30f), (200f, 0f), (MathF.PI * 30f, 30f), (100f, 0f));

    /// <summary>A car of the game on the circuit at (s, d), heading along it.</summary>
    public static int Car(RacerAiManager ai, Circuit circuit, int id, float s, float d, float speed, RacerAiMode mode = RacerAiMode.Fast) =>
        ai.AddCar(id, circuit.Path, circuit.Car("Car " + id, s, d), mode, 0.8f, speed);

    public static void Run(RacerAiManager ai, float seconds)
    {
        for (float t = 0f; t < seconds; t += 1f / 60f) ai.Update(1f / 60f);
    }

    public static CarState State(RacerAiManager ai, int i) => AiTick.Cars[ai.allIds[i].ToString()];

    /// <summary>The lateral offset of the car's drive target on the plugin's model of its track.</summary>
    public static float TargetD(RacerAiManager ai, int i)
    {
        int hint = -1;
        return State(ai, i).Track.Project(ai.allDriveTargets[i].targetSteerPosition, ref hint).d;
    }

    /// <summary>The plugin's model of a circuit with an empty speed profile, and its surface scan when asked.</summary>
    public static TrackModel Model(Circuit circuit, bool scan = false)
    {
        var track = new TrackModel(circuit.Path.name, circuit.Path.Spline);
        track.Profile = new SpeedProfile(track);
        if (scan) track.Scan = new SurfaceScan(track);
        return track;
    }

    /// <summary>
    /// Teaches the profile a lap at 40 m/s that slows to minimum before each corner, in a braking zone
    /// of the given length with the brake on or off, and holds the minimum through the corner.
    /// </summary>
    public static void Teach(TrackModel track, float minimum, float zone, bool brake)
    {
        const float Straight = 40f;
        var car = Car(track, "teacher", 0f, 0f, 0f);
        for (int pass = 0; pass < SpeedProfile.MinSamples; pass++)
            for (float s = 0.5f; s < track.Length; s += 1f)
            {
                car.S = s;
                car.Speed = Straight;
                bool braking = false;
                foreach (var c in track.Corners)
                {
                    float before = track.DeltaS(s, c.Start);
                    if (track.DeltaS(c.Start, s) >= 0f && track.DeltaS(s, c.End) >= 0f) car.Speed = minimum;
                    else if (before > 0f && before < zone)
                    {
                        car.Speed = Mathf.Sqrt(minimum * minimum + (Straight * Straight - minimum * minimum) * before / zone);
                        braking = brake;
                    }
                }
                track.Profile.Sample(car);
                track.Profile.SampleBrake(car, braking ? 1f : 0f);
            }
        track.Profile.Derive();
    }

    /// <summary>
    /// The first id from 10 up whose tactical roll for the corner and decision salt, past the first
    /// lap, meets the test; rolls hash the id differently in each process.
    /// </summary>
    public static string IdRolling(TrackModel track, int corner, int salt, Func<float, bool> test)
    {
        var roll = typeof(Tactics).GetMethod("Roll", BindingFlags.NonPublic | BindingFlags.Static);
        return Enumerable.Range(10, 1000).Select(i => i.ToString()).First(id =>
            test((float)roll.Invoke(null, new object[] { new CarState { Id = id, Track = track, Travelled = 1000f }, corner, salt })));
    }

    /// <summary>A car of the plugin's own on a track, past the start's calm.</summary>
    public static CarState Car(TrackModel track, string id, float s, float d, float speed) => new CarState
    {
        Id = id, Track = track, S = s, D = d, Speed = speed, Travelled = 1000f, Mode = RacerAiMode.Fast,
        Corner = track.CornerAtOrAhead(s), GapAhead = float.PositiveInfinity, GapBehind = float.PositiveInfinity,
    };
}

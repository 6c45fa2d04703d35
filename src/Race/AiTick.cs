/*
 * Hooks the game's per-tick AI control calculation through Harmony: Prefix runs before the game
 * computes control values and corrects drive targets, and Postfix trims throttle and brake
 * afterwards. State kept across ticks lives in static fields: per-car CarState keyed by id string,
 * one TrackModel per native spline pointer, and the primary track. Any exception sets _failed and
 * switches all per-tick work off, so the game's own AI stays in control instead of the error
 * repeating every frame. ApplyCoolDown steers finished cars toward a relaxed line a few metres
 * ahead.
 */
using System;
using System.Collections.Generic;
using BetterAI.Track;
using HarmonyLib;
using UnityEngine;
using CircuitSuperstars;

namespace BetterAI.Race;

[HarmonyPatch(typeof(RacerAiManager), nameof(RacerAiManager.CalcControlValuesForUpdatingAi))]
static partial class AiTick
{
    /// <summary>
    /// Per-car state keyed by the string form of the game's car id; Postfix skips any id without an
    /// entry here.
    /// </summary>
    public static readonly Dictionary<string, CarState> Cars = new();
    internal static readonly Dictionary<nint, TrackModel> Tracks = new();  // keyed by the native CCRSpline2D pointer
    public static readonly List<CarState> Active = new(32);

    private static nint _manager;
    private static bool _failed;
    private static bool _raceMoving;
    private static TrackModel _primary;
    private static int _tick;

    public const float EdgeMargin = 1f;     // metres that we want between the outside tyres and the edge
    private const float RestartJump = 50f;  // a path position further away than this between ticks means restart
    public static bool Debug;

    // ---------- Drive target corrections ----------

    static void Prefix(RacerAiManager __instance)
    {
        // Once any tick has thrown, every later call returns here and the game's own values stand.
        if (_failed) return;
        try { Tick(__instance); }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Logger.LogError($"AI tick failed, BetterAI per-tick work is off for this session: {e}");
        }
    }

    // Marks a car as done with its race and drops its intent and aim
    static void Finish(CarState car, float speed, string how)
    {
        car.Finished = true;
        car.FinishTime = Time.time;
        // A car crossing at 2 m/s records 5.
        car.FinishSpeed = Mathf.Max(speed, 5f);
        car.Intent = Intent.None;
        // Clearing the held aim makes ApplyCoolDown start from the car's actual offset D and lets
        // ApplySpaceRules return early when no car is alongside.
        car.IntentD = null;
        car.AimD = null;
        if (Debug) Plugin.Logger.LogInfo($"[Finish] t={Time.time:0.00} car {car.Id[..Math.Min(8, car.Id.Length)]} finished ({how}) at {speed:0.0} m/s, s={car.S:0}; " +
                                         $"keeps '{car.Track?.Name ?? _primary?.Name}'");
    }

    /// Cool-down aim for a car that has finished.
    static void ApplyCoolDown(RacerAiManager ai, CarState car)
    {
        var i = car.AiIndex;
        var dt = ai.allDriveTargets[i];
        // Aims at least 6 m ahead, so a SteerLead of 3 still aims 6 m on; WrapS keeps the result a
        // valid path position.
        float aim = car.Track.WrapS(car.S + Mathf.Max(car.SteerLead, 6f));
        // Offset 0 is chosen only while approaching a corner more than 2.5 s of travel away (at no
        // less than 5 m/s): at 20 m/s a corner 60 m ahead is beyond 50 m, so the aim goes to 0.
        float lineD = car.Phase != CornerPhase.Braking || car.ToCorner < 2.5f * Mathf.Max(car.Speed, 5f) ? CoolDown.RelaxedD(car.Track, aim) : 0f;
        // The aim eases toward the wanted line at a limited rate instead of snapping
        float elapsed = Mathf.Clamp(Time.time - car.LastAimTime, 0f, 0.2f);
        car.LastAimTime = Time.time;
        car.AimD = Mathf.MoveTowards(car.AimD ?? car.D, lineD, 1.2f * elapsed);
        float aimD = car.AimD.Value;
        // with cars alongside, the aim stays inside the free corridor
        if (car.AlongsideCars.Count > 0 && SpaceRules.Corridor(car, aim, out var cmin, out var cmax, out _))
            aimD = Mathf.Clamp(aimD, cmin, cmax);
        var pos = ai.allVehicle2DVectors[i].position;
        (dt.targetSteerPosition, dt.distanceToSteerTarget, dt.directionToSteerTarget) = SteerTo(car.Track, pos, aim, aimD);
        ai.allDriveTargets[i] = dt;
        // Recomputed every call; Postfix drives throttle and brake toward this speed.
        car.CoolDownSpeed = CoolDown.TargetSpeed(car);
    }
}

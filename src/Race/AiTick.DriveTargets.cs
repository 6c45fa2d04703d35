/*
 * Keeps cars from steering into each other by moving each drive target sideways into the free
 * corridor beside cars alongside, and caps speed when there is no room or the corridor needs a
 * tighter line than the corner allows. ApplySpaceRules projects the game's steer point onto the
 * track, clamps its offset, and writes the rebuilt target back through SteerTo. Counters on
 * SpaceRules record how often each case happens.
 */
using BetterAI.Track;
using CircuitSuperstars;
using UnityEngine;

namespace BetterAI.Race;

partial class AiTick
{
    static void ApplySpaceRules(RacerAiManager ai, CarState car)
    {
        if (car.AlongsideCars.Count == 0 && car.AimD == null) return;   // nothing to give, nothing to take
        var i = car.AiIndex;
        var dt = ai.allDriveTargets[i];
        // TargetHint is updated by ref and kept on the car between calls.
        var (aim, curD) = car.Track.Project(dt.targetSteerPosition, ref car.TargetHint);
        float wantD = car.AimD ?? curD;

        float lo = float.NegativeInfinity, hi = float.PositiveInfinity;   // no limit unless a corridor applies
        if (car.AlongsideCars.Count > 0 && SpaceRules.Corridor(car, aim, out lo, out hi, out var other) && other != null)
        {
            // no room alongside the other car: drop back below its speed
            car.RuleSpeedCap = Mathf.Max(5f, other.Speed - 2f);
            SpaceRules.NoRoom++;
        }

        if (car.AimD != null)
        {
            // An aim of our own is kept within the usable edges of the road.
            SpaceRules.UsableEdges(car, aim, SpaceRules.AimLookahead, out var minD, out var maxD);
            // Both the wanted offset and the stored aim are clamped, so a held aim cannot drift
            // off the road over later ticks.
            wantD = Mathf.Clamp(wantD, minD, maxD);
            car.AimD = Mathf.Clamp(car.AimD.Value, minD, maxD);
        }
        else if (curD >= lo && curD <= hi)
        {
            return;   // the line is around it and nothing else applies
        }
        // With no corridor lo and hi are infinite and the wanted offset passes through; wanting
        // 2.5 in a corridor of -1..1.8 gives 1.8.
        float d = Mathf.Clamp(wantD, lo, hi);

        // If the clear corridor calls for a line this corner's speed cannot hold, slow this pace for
        // the corner instead of pushing the car onto a wider line.
        if (SpaceRules.TighterLineCap(car, aim, curD, d) is float b)
        {
            // The lower cap wins, so a no-room cap set above is never raised here.
            car.RuleSpeedCap = Mathf.Min(car.RuleSpeedCap ?? float.PositiveInfinity, b);
            SpaceRules.Tighter++;
        }

        var pos = ai.allVehicle2DVectors[i].position;
        (dt.targetSteerPosition, dt.distanceToSteerTarget, dt.directionToSteerTarget) = SteerTo(car.Track, pos, aim, d);
        ai.allDriveTargets[i] = dt;
        // Counted only when the game's own line was moved, not when an aim of ours was applied.
        if (car.AimD == null) SpaceRules.Moved++;
    }

    // the point at path position ts and lateral offset d, with the distance and direction to it from pos
    static (Vector2 pos, float distance, Vector2 dir) SteerTo(TrackModel track, Vector2 pos, float ts, float d)
    {
        var p = track.PositionAt(ts, d);
        var d2 = p - pos;
        return (p, d2.magnitude, d2.normalized);
    }
}

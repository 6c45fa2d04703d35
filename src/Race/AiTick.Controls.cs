/*
 * Runs after the game has computed control values and edits throttle and brake for each
 * NORMAL-mode car in the range updated this tick. Finished cars get cool-down throttle and brake
 * outright; others go, in order, through pace and brake sampling, a clear-pass or flat-out
 * override, late braking or a dive cap, and finally the speed limits. The speed limit runs last so
 * it can take back throttle a pass or flat-out override just added. As in Prefix, any exception
 * stops all per-tick work for the session.
 */
using System;
using CircuitSuperstars;
using UnityEngine;

namespace BetterAI.Race;

partial class AiTick
{
    // ---------- Throttle, brakes, speed limits ----------

    static void Postfix(RacerAiManager __instance)
    {
        if (_failed) return;
        try
        {
            var ai = __instance;
            var r = ai.updatingIndexRange;
            // Bounded by both the update range and GetNumAi, so a range reaching past the current
            // car count is cut short.
            for (int i = r.start; i < r.start + r.length && i < ai.GetNumAi(); i++)
            {
                // Cars in any other mode keep the game's controls untouched.
                if (ai.allAiModes[i] != RacerAiMode.NORMAL) continue;
                if (!Cars.TryGetValue(ai.allIds[i].ToString(), out var car)) continue;
                // A finished car with a LaneOverride, or with cool-down disabled, takes the normal
                // path below instead.
                if (car.Finished && CoolDown.Enabled && car.LaneOverride == null)
                {
                    // A finished car is driven at its cool-down pace with our throttle and brake.
                    var cv = ai.allControlValues[i];
                    // The game's values are kept only for the log line.
                    float was = cv.throttle, wasB = cv.brake;
                    (cv.throttle, cv.brake) = CoolDown.Controls(car.Speed, car.CoolDownSpeed, CoolDown.TooClose(car));
                    ai.allControlValues[i] = cv;
                    if (Debug && Time.time >= car.NextCoolDownLog)
                    {
                        // Limits the log to once per second per car.
                        car.NextCoolDownLog = Time.time + 1f;
                        var dt = ai.allDriveTargets[i];
                        Plugin.Logger.LogInfo($"[CoolDown] t={Time.time:0.00} car {car.Id[..Math.Min(8, car.Id.Length)]} speed {car.Speed:0.0} target {car.CoolDownSpeed:0.0} " +
                                              $"game thr {was:0.00} brk {wasB:0.00} -> ours thr {cv.throttle:0.00} brk {cv.brake:0.00}; " +
                                              $"isStop {dt.isStop} speedMul {dt.speedMultiplier:0.00} force {ai.allForceMultipliers[i]:0.00} mode {ai.allAiModes[i]} " +
                                              $"d={car.D:0.0} aim={car.AimD ?? float.NaN:0.0} phase={car.Phase}");
                    }
                    continue;
                }
                Tactics.SamplePace(car);
                // The game's braking command is sampled into the speed profile.
                car.Track.Profile?.SampleBrake(car, ai.allControlValues[i].brake);
                // A clear pass: no brake and at least 0.8 throttle.
                if (Tactics.PassClear(car))
                {
                    // Higher game throttle is kept: 0.5 becomes 0.8, 0.95 stays.
                    ai.allControlValues[i] = ai.allControlValues[i] with { brake = 0f, throttle = Mathf.Max(ai.allControlValues[i].throttle, 0.8f) };
                }
                // Flat out: no brake, and full throttle when asked for.
                else if (SpaceRules.Enabled && Tactics.FlatOut(car, out bool fullThrottle))
                {
                    var cv = ai.allControlValues[i];
                    cv.brake = 0f;
                    if (fullThrottle) cv.throttle = 1f;
                    ai.allControlValues[i] = cv;
                }
                // A dive cap rules out late braking and zeroes the brake instead; the cap itself
                // is enforced as a speed limit below.
                var diveCap = SpaceRules.Enabled ? Tactics.DiveCap(car) : null;
                if (diveCap == null && Tactics.LateBraking(car) is float brakeMul)
                {
                    var cv = ai.allControlValues[i];
                    // The multiplier scales the game's brake: 0.8 brake with 0.5 gives 0.4.
                    cv.brake *= brakeMul;
                    ai.allControlValues[i] = cv;
                }
                else if (diveCap != null)
                {
                    var cv = ai.allControlValues[i];
                    cv.brake = 0f;
                    ai.allControlValues[i] = cv;
                }
                // Our speed limits: over the limit, throttle off and brake in proportion to the excess.
                float lim = Mathf.Min(car.SpeedCap ?? float.PositiveInfinity, car.RuleSpeedCap ?? float.PositiveInfinity);
                float range = 5f;   // m/s from limit to full braking on an ordinary limit
                // A dive cap below the other limits replaces them and narrows the range to 1.5
                // m/s.
                if (diveCap is float dc && dc < lim) { lim = dc; range = 1.5f; }   // a dive cap brakes harder
                if (!float.IsInfinity(lim))
                {
                    float over = car.Speed - lim;
                    if (over > 0f)
                    {
                        var cv = ai.allControlValues[i];
                        cv.throttle = 0f;
                        // Brake grows linearly with the excess: 2 m/s over with range 5 gives 0.4,
                        // while with range 1.5 the same excess is full brake; any stronger brake
                        // already set is kept.
                        cv.brake = Mathf.Max(cv.brake, Mathf.Clamp01(over / range));
                        ai.allControlValues[i] = cv;
                    }
                }
            }
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Logger.LogError($"AI control trim failed, BetterAI per-tick work is off for this session: {e}");
        }
    }
}

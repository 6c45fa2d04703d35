/*
 * The relaxed cool-down lap. After the finish a car coasts down from its finishing speed at a gentle
 * rate to an easy pace, drives the middle of the road instead of the racing line and keeps its
 * distance from the cars around it. AiTick.ApplyCoolDown steers toward RelaxedD and sets the car's
 * target from TargetSpeed; Postfix turns that target into throttle and brake through Controls.
 */
using BetterAI.Track;
using UnityEngine;

namespace BetterAI.Race;

internal static class CoolDown
{
    public static bool Enabled = true;

    /// <summary>Deceleration in m/s² at which the target comes down from the finishing speed.</summary>
    public const float Deceleration = 2f;
    /// <summary>Share of the profile's speed that the relaxed lap is driven at.</summary>
    public const float PaceShare = 0.6f;
    /// <summary>Pace in m/s where the profile has learned no speed.</summary>
    public const float EasyPace = 15f;
    /// <summary>How much slower in m/s than the car ahead (or than itself) a car too close is asked to go.</summary>
    public const float TooCloseDrop = 1f;
    /// <summary>Seconds of travel kept to the car ahead, and the fewest metres.</summary>
    public const float Spacing = 2f;
    public const float MinSpacing = 15f;
    /// <summary>Throttle for each m/s below the target.</summary>
    public const float ThrottleGain = 0.25f;
    /// <summary>Brake for each m/s over the target, and the most brake a finisher uses.</summary>
    public const float BrakeGain = 0.1f;
    public const float MaxBrake = 0.25f;

    /// <summary>The middle of the road between the kerbs at s.</summary>
    public static float RelaxedD(TrackModel track, float s) => (track.LeftKerbAt(s) - track.RightKerbAt(s)) * 0.5f;

    /// <summary>
    /// The finishing speed coming down at Deceleration to the relaxed pace, never above the
    /// profile's speed here; while too close, a little slower than the car ahead (or than itself
    /// where the car too close is alongside), so that the gaps open.
    /// </summary>
    public static float TargetSpeed(CarState car)
    {
        float profile = car.Track?.Profile?.SpeedAt(car.S) ?? float.NaN;
        float relaxed = float.IsNaN(profile) ? EasyPace : PaceShare * profile;
        float target = Mathf.Max(car.FinishSpeed - Deceleration * (Time.time - car.FinishTime), relaxed);
        if (!float.IsNaN(profile)) target = Mathf.Min(target, profile);
        if (!TooClose(car)) return target;
        float pace = car.Ahead != null ? Mathf.Min(car.Speed, car.Ahead.Speed) : car.Speed;
        return Mathf.Min(target, pace - TooCloseDrop);
    }

    /// <summary>A car ahead within the spacing gap, or a car alongside nearer than the cool-down side margin.</summary>
    public static bool TooClose(CarState car)
    {
        if (car.Ahead != null && car.GapAhead < Mathf.Max(Spacing * car.Speed, MinSpacing)) return true;
        foreach (Alongside beside in car.AlongsideCars)
            if (beside.SideGap < SpaceRules.CoolDownSideMargin) return true;
        return false;
    }

    /// <summary>
    /// Throttle in proportion to the shortfall below the target (none while too close); over it, a
    /// light brake in proportion to the excess, never more than MaxBrake.
    /// </summary>
    public static (float throttle, float brake) Controls(float speed, float target, bool tooClose)
    {
        if (speed > target) return (0f, Mathf.Min(MaxBrake, (speed - target) * BrakeGain));
        return (tooClose ? 0f : Mathf.Clamp01((target - speed) * ThrottleGain), 0f);
    }
}

/*
 * Holds what has been learned about one corner and formats it for logs. ToString prints only the
 * fields that apply: no speeds before the corner is learned, no brake point when it is taken flat,
 * and lift or brake otherwise.
 */
using BetterAI.Track;

namespace BetterAI.Race;

/// <summary>What the speed profile has learned about one corner.</summary>
internal struct CornerSpeed {
    public Corner Corner;
    public bool Known;
    public float MinSpeed;
    public float MinAt;
    public float LateralGrip;
    public float BrakeAt;
    public float BrakeSpeed;
    public float Deceleration;
    public float PeakDeceleration;
    public bool Flat;
    public bool Lift;
    /// <summary>
    /// Share of free-air samples in the braking zone with the brake on; NaN when there are fewer
    /// than LiftMinSamples.
    /// </summary>
    public float FreeBrakeShare;

    public override string ToString() {
        if (!Known) return $"{Corner}: not learned yet";
        if (Flat) return $"{Corner}: flat, min {MinSpeed:0.0} m/s at {MinAt:0}, lateral {LateralGrip:0.0} m/s²";
        return $"{Corner}: {(Lift ? "lift" : "brake")} at {BrakeAt:0} from {BrakeSpeed:0.0} m/s (free-air braking {FreeBrakeShare:P0}), min {MinSpeed:0.0} m/s at {MinAt:0}, "
            + $"lateral {LateralGrip:0.0} m/s², braking mean {Deceleration:0.0} peak {PeakDeceleration:0.0} m/s²";
    }
}

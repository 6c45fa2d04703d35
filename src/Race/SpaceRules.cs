/*
 * Turns the positions, lateral rates and speeds of neighbouring cars into speed ceilings, and into
 * a lateral band a car may use. Each ceiling is returned as null where it does not bind, and Min
 * combines ceilings treating null as no limit. The band is narrowed first by the cars alongside
 * and then by kerbs and penalty zones over the next second, and it collapses to a single line when
 * nothing is left. Corner grip, apex speed and braking come from the track's learned SpeedProfile.
 * DoorCap also writes to the car, dropping an overtake on a car that closes the door on it.
 */
using BetterAI.Track;
using UnityEngine;

namespace BetterAI.Race;

/// <summary>
/// Physical rules: a car does not run into the car ahead or alongside, backs off a car that closes
/// the door on it, keeps to a corridor between the cars beside it and the kerbs, and is not left
/// faster than the line it is pushed onto allows.
/// </summary>
internal static class SpaceRules {
    public static bool Enabled = true;

    /// <summary>Body width either side of the car's own line, so a wheel does not touch.</summary>
    public const float SideMargin = 0.7f;
    /// <summary>Side margin used when either car has finished.</summary>
    public const float CoolDownSideMargin = 1.5f;
    /// <summary>How much of the car and its neighbour must overlap before a gap matters.</summary>
    public const float MinOverlap = 0.25f;
    /// <summary>How far short of the kerb a car is held.</summary>
    public const float KerbMargin = 1.5f;
    /// <summary>Extra margin kept from a kerb with a penalty zone beside it.</summary>
    public const float PenaltyMargin = 1.0f;
    public const float LevelTolerance = 0.5f;
    /// <summary>
    /// Speed in m/s a car drops below a neighbour that closes the door on it.
    /// </summary>
    public const float BackOff = 2f;

    public static int Moved;
    public static int NoRoom;
    public static int Following;
    public static int Tighter;
    public static int InsideBrakes;

    /// <summary>
    /// Deceleration in m/s² assumed by FollowCap while either car is in a corner's entry or apex.
    /// </summary>
    public const float ExtraBraking = 2f;
    /// <summary>
    /// Deceleration in m/s² assumed by FollowCap on straights.
    /// </summary>
    public const float EaseOff = 1.5f;
    /// <summary>
    /// Lateral padding added to the half-widths when testing whether two cars' lines touch; it is
    /// also the side gap below which a car alongside is followed like a car ahead.
    /// </summary>
    public const float DiagonalOverlap = 0.3f;
    /// <summary>
    /// Bumper gap in metres taken off every gap before the follow speed is worked out.
    /// </summary>
    public const float MinGap = 0.5f;
    public const float LaneTolerance = 0.3f;
    /// <summary>
    /// Sideways speed in m/s toward this car at which a neighbour counts as closing the door.
    /// </summary>
    public const float DoorRate = 0.8f;
    /// <summary>
    /// Side gap at which a door closure matters, widened by half a metre for each m/s of closing
    /// rate.
    /// </summary>
    public const float DoorGap = 1f;

    /// <summary>
    /// Incremented once for every car and neighbour pair that DoorCap caps, on every call.
    /// </summary>
    public static int DoorBackOffs;

    /// <summary>
    /// Lateral grip in m/s² used when the profile has learned none.
    /// </summary>
    public const float DefaultGrip = 20f;
    /// <summary>
    /// Fraction of the learned grip a car is allowed on a line tighter than its own.
    /// </summary>
    public const float InsideGripFactor = 0.9f;
    /// <summary>
    /// Seconds of driving over which Corridor checks the kerbs.
    /// </summary>
    public const float CorridorLookahead = 1f;
    public const float AimLookahead = 3f;
    /// <summary>
    /// Metres a penalty-zone limit is relaxed for each second of travel needed to reach it.
    /// </summary>
    public const float ZoneConeRate = 2.5f;
    /// <summary>
    /// How far InsideLineCap moves the apex-speed factor from 1 toward the square root of the
    /// share.
    /// </summary>
    public const float InsideLineStrength = 0.7f;
    /// <summary>
    /// Lowest share InsideLineCap uses, so a squeezed car is never slowed by more than the factor
    /// allows.
    /// </summary>
    public const float InsideLineMinShare = 0.5f;

    static bool InCorner(CornerPhase phase) => phase is CornerPhase.Entry or CornerPhase.Exit;

    static bool IsOvertaking(Intent intent) => intent is Intent.Pass or Intent.AttackInside;

    /// <summary>The speed that keeps the car from running into the car ahead or a car beside it, or null.</summary>
    public static float? FollowCap(CarState car) {
        float? cap = null;
        if (car.Ahead != null) cap = Min(cap, FollowCap(car, car.Ahead, car.GapAhead));
        foreach (Alongside beside in car.AlongsideCars) {
            float ahead = car.Track.DeltaS(car.S, beside.Other.S);
            // While passing its own target the side gap must be below -0.3 m, a real overlap, so
            // the car can pull alongside; any other neighbour counts from a gap of 0.3 m.
            float overlap = car.Intent == Intent.Pass && beside.Other == car.PassTarget ? -DiagonalOverlap : DiagonalOverlap;
            // The centre-to-centre distance is turned into a bumper gap: 6 m apart with two 4 m
            // cars gives 2 m.
            if (ahead > 0f && beside.SideGap < overlap)
                cap = Min(cap, FollowCap(car, beside.Other, ahead - (car.Length + beside.Other.Length) * 0.5f));
        }
        return cap;
    }

    /// <summary>
    /// Null stands for no limit, so a value always wins over null.
    /// </summary>
    internal static float? Min(float? a, float? b) {
        if (a.HasValue) return b.HasValue ? Mathf.Min(a.Value, b.Value) : a;
        return b;
    }

    /// <summary>
    /// Returns null when the lines miss laterally, when the car can already stop behind the other,
    /// or when an overtaking car can clear the other's line in time.
    /// </summary>
    static float? FollowCap(CarState car, CarState ahead, float gap) {
        if (ahead.Track != car.Track) return null;
        bool cornering = InCorner(car.Phase) || InCorner(ahead.Phase);
        // Combined half-widths plus padding, less the lateral offset; negative means the lines
        // clear each other.
        float overlap = (car.Width + ahead.Width) * 0.5f + DiagonalOverlap - Mathf.Abs(ahead.D - car.D);
        if (overlap < 0f) return null;
        float room = gap - MinGap;
        bool passing = car.Intent == Intent.Pass || (IsOvertaking(car.Intent) && car.ToBrake > 0f);
        // An attacker with time to get out of the way before it arrives is left alone.
        if (passing && car.PassTarget == ahead && room > 0f
                && overlap / (car.Intent == Intent.Pass ? 3.5f : 2f) < 0.6f * room / Mathf.Max(car.Speed - ahead.Speed, 0.5f))
            return null;
        // This is the speed from which braking at the assumed rate just meets the other car's
        // speed within the room. Ahead at 30 m/s with 3 m of room on a straight: 30 + sqrt(2 * 1.5
        // * 3) = 33. With no room, the car is held 1 m/s under the other.
        float limit = room > 0f ? ahead.Speed + Mathf.Sqrt(2f * (cornering ? ExtraBraking : EaseOff) * room) : ahead.Speed - 1f;
        if (car.Speed <= limit) return null;
        // The cap never falls below 5 m/s.
        return Mathf.Max(5f, limit);
    }

    /// <summary>Backs off a car alongside and ahead that is moving across into this car's line.</summary>
    public static float? DoorCap(CarState car) {
        float? cap = null;
        foreach (Alongside beside in car.AlongsideCars) {
            CarState other = beside.Other;
            if (other.Finished || other.Track != car.Track || other.ConcedeTo == car
                    || car.Track.DeltaS(car.S, other.S) <= 0.5f * car.Length)
                continue;
            // Side is positive for a neighbour at higher D, so this is the neighbour's sideways
            // speed toward this car.
            float closing = -beside.Side * other.DRate;
            // At 2 m/s closing, a side gap of up to 2 m triggers the back-off.
            if (closing < DoorRate || beside.SideGap > DoorGap + closing * 0.5f) continue;
            cap = Min(cap, Mathf.Max(5f, other.Speed - BackOff));
            DoorBackOffs++;
            // An overtake on the car that closes the door is abandoned, so the car stops aiming
            // alongside it.
            if (car.PassTarget == other && IsOvertaking(car.Intent)) {
                car.Intent = Intent.None;
                car.IntentD = null;
                car.PassTarget = null;
                Tactics.Log?.Invoke($"{Short(car)} backs off {Short(other)}: it closes the door ({closing:0.0} m/s across, side gap {beside.SideGap:0.0} m)");
            }
        }
        return cap;
    }

    /// <summary>
    /// Truncates the id to eight characters for log lines.
    /// </summary>
    static string Short(CarState car) => car.Id.Length <= 8 ? car.Id : car.Id.Substring(0, 8);

    /// <summary>The speed a car pushed onto a tighter line than its own can carry there, or null.</summary>
    public static float? TighterLineCap(CarState car, float ts, float gameD, float d) {
        if (car.AlongsideCars.Count == 0) return null;
        TrackModel track = car.Track;
        float curvature = track.Curvature[track.Index(Mathf.RoundToInt(track.WrapS(ts) / TrackModel.Spacing))];
        float inward = (d - gameD) * Mathf.Sign(curvature);
        // Skipped on bends wider than 120 m radius and for moves of under 0.3 m.
        if (Mathf.Abs(curvature) < 1f / TrackModel.CornerRadius || inward < 0.3f) return null;
        // For a curvature of 1/40 with 4 m inward, the radius is 36 m, never below 3 m.
        float radius = Mathf.Max(1f / Mathf.Abs(curvature) - inward, 3f);
        // A corner's own learned grip overrides the profile median, which overrides DefaultGrip.
        float grip = track.Profile != null && track.Profile.LateralGrip > 0f ? track.Profile.LateralGrip : DefaultGrip;
        if (car.Corner is { } corner && track.Profile != null && track.Profile.TryGet(corner, out CornerSpeed speed) && speed.LateralGrip > 0f)
            grip = speed.LateralGrip;
        // With 20 m/s² of grip on 36 m: sqrt(0.9 * 20 * 36) ≈ 25.5 m/s.
        float limit = Mathf.Sqrt(InsideGripFactor * grip * radius);
        // The negated comparison also returns null when the limit is NaN.
        if (!(car.Speed > limit)) return null;
        return limit;
    }

    /// <summary>
    /// The lateral band a car may use between the cars beside it and the usable track edges.
    /// Where there is none, the band collapses to one line and the car may be told whom to yield to.
    /// </summary>
    public static bool Corridor(CarState car, float ts, out float lo, out float hi, out CarState yieldTo) {
        lo = float.NegativeInfinity;
        hi = float.PositiveInfinity;
        yieldTo = null;
        CarState low = null;
        CarState high = null;
        foreach (Alongside beside in car.AlongsideCars) {
            // Two 2 m wide cars racing get 2.7 m between their centre lines; a finished car on
            // either side makes it 3.5 m.
            float spacing = (car.Width + beside.Other.Width) * 0.5f + (car.Finished || beside.Other.Finished ? CoolDownSideMargin : SideMargin);
            // Edge is the closest D this car may take on its side of the neighbour. A neighbour at
            // D = 3 on the high side gives hi = 0.3.
            float edge = beside.Other.D - beside.Side * spacing;
            if (beside.NoseAlong < MinOverlap || car.Phase == CornerPhase.Straight)
                edge = beside.Side > 0 ? Mathf.Max(edge, car.D) : Mathf.Min(edge, car.D);
            if (beside.Side > 0) {
                if (edge < hi) {
                    hi = edge;
                    high = beside.Other;
                }
            } else if (edge > lo) {
                lo = edge;
                low = beside.Other;
            }
        }
        if (low == null && high == null) return false;
        // The car bounds are kept before the kerbs cut them, because a collapsed band is placed
        // from the cars themselves.
        UsableEdges(car, ts, CorridorLookahead, out float minD, out float maxD);
        float carsLo = lo;
        float carsHi = hi;
        lo = Mathf.Max(lo, minD);
        hi = Mathf.Min(hi, maxD);
        if (lo <= hi) return true;
        CarState blocker;
        if (low != null && high != null) {
            // Squeezed from both sides, the car takes the midpoint between the two neighbours and
            // yields to the nearer one.
            lo = hi = Mathf.Clamp((low.D + high.D) * 0.5f, minD, maxD);
            blocker = Mathf.Abs(high.D - car.D) < Mathf.Abs(low.D - car.D) ? high : low;
        } else if (high != null) {
            lo = hi = Mathf.Clamp(carsHi, minD, maxD);
            blocker = high;
        } else {
            lo = hi = Mathf.Clamp(carsLo, minD, maxD);
            blocker = low;
        }
        // The car is told to yield only to a blocker more than 0.5 m ahead that it is not passing,
        // and whose DeficitShare is below 0.15.
        if (car.Track.DeltaS(car.S, blocker.S) > 0.5f
                && (car.Intent != Intent.Pass || blocker != car.PassTarget)
                && Tactics.DeficitShare(blocker) < 0.15f)
            yieldTo = blocker;
        return true;
    }

    /// <summary>The lateral limits the kerbs and penalty zones leave over the next few seconds of driving.</summary>
    public static void UsableEdges(CarState car, float ts, float seconds, out float lo, out float hi) {
        TrackModel track = car.Track;
        SurfaceScan scan = track.Scan;
        float margin = EdgeMargin(car);
        float speed = Mathf.Max(car.Speed, 5f);
        // Speed * seconds less the distance from the car to ts, and never negative.
        float reach = Mathf.Max(0f, speed * seconds - track.DeltaS(car.S, ts));
        lo = float.NegativeInfinity;
        hi = float.PositiveInfinity;
        for (float ahead = 0f; ; ahead += 2f) {
            float s = ts + Mathf.Min(ahead, reach);
            bool penaltyLeft = scan != null && scan.PenaltyNearLeft(track, s);
            bool penaltyRight = scan != null && scan.PenaltyNearRight(track, s);
            // Early in the race the whole zone ahead counts; later it widens with distance.
            float cone = car.Travelled < 600f ? 0f : ZoneConeRate * Mathf.Min(ahead, reach) / speed;
            if (ahead == 0f || penaltyRight)
                lo = Mathf.Max(lo, -track.RightKerbAt(s) + margin + (penaltyRight ? PenaltyMargin : 0f) - cone);
            if (ahead == 0f || penaltyLeft)
                hi = Mathf.Min(hi, track.LeftKerbAt(s) - margin - (penaltyLeft ? PenaltyMargin : 0f) + cone);
            if (ahead >= reach) break;
        }
        // If the limits cross, both are set to their midpoint, so lo ≤ hi always holds on return.
        if (lo > hi) lo = hi = (lo + hi) * 0.5f;
    }

    /// <summary>
    /// A passing car may use its PassMargin, but never more than KerbMargin.
    /// </summary>
    public static float EdgeMargin(CarState car) =>
        car.Intent != Intent.Pass ? KerbMargin : Mathf.Min(car.PassMargin, KerbMargin);

    /// <summary>
    /// The speed a car kept off the inside of a corner by a car beside it can brake down to before
    /// the apex, or null where it keeps the inside line.
    /// </summary>
    public static float? InsideLineCap(CarState car) {
        if (!InCorner(car.Phase) || car.Corner is not { } corner) return null;
        if (Tactics.DiveCap(car).HasValue) return null;
        TrackModel track = car.Track;
        if (track.Profile == null || !track.Profile.TryGet(corner, out CornerSpeed speed) || speed.Flat) return null;
        float toApex = track.DeltaS(car.S, speed.MinAt);
        if (toApex <= 0f) return null;
        int direction = corner.Direction;
        float at = speed.MinAt;
        // Direction > 0 puts the inside at the left kerb, toward positive D.
        float inside = direction > 0 ? track.LeftKerbAt(at) - KerbMargin : -track.RightKerbAt(at) + KerbMargin;
        float outside = direction > 0 ? -track.RightKerbAt(at) + KerbMargin : track.LeftKerbAt(at) - KerbMargin;
        float width = Mathf.Abs(inside - outside);
        if (width < 2f) return null;
        float share = 1f;
        foreach (Alongside beside in car.AlongsideCars) {
            // Only neighbours whose Side is opposite the corner's direction, and which are not
            // conceding to this car, count. Share is the room left between the inside line and the
            // nearest line allowed beside them, as a fraction of the usable width.
            if (beside.Side == -direction && beside.Other.ConcedeTo != car) {
                float edge = beside.Other.D + direction * ((car.Width + beside.Other.Width) * 0.5f + SideMargin);
                share = Mathf.Min(share, Mathf.Abs(inside - edge) / width);
            }
        }
        share = Mathf.Clamp(share, InsideLineMinShare, 1f);
        if (share > 0.95f) return null;
        // A share of 0.5 gives 1 + 0.7 * (0.707 − 1) ≈ 0.795.
        float factor = Mathf.Lerp(1f, Mathf.Sqrt(share), InsideLineStrength);
        float apexSpeed = speed.MinSpeed * factor;
        float braking = Mathf.Max(6f, 0.6f * speed.PeakDeceleration);
        // The speed from which braking at the given rate reaches the reduced apex speed at the
        // apex. With a 20 m/s minimum, the apex speed is 15.9 m/s, and braking at 6 m/s² over 30 m
        // gives sqrt(252.8 + 360) ≈ 24.8 m/s.
        float limit = Mathf.Sqrt(apexSpeed * apexSpeed + 2f * braking * toApex);
        if (!(car.Speed > limit)) return null;
        return limit;
    }
}

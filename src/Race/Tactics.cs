/*
 * Chooses, each tick and for each computer-driven car, a lateral intent (cover, tow, break tow,
 * attack inside or outside, pass, opportunity) with a target offset IntentD, then eases the car's
 * aim AimD toward it. Update is the entry point: it keeps quiet for the start, gives slow-car
 * passing first claim, handles attacks still running inside a corner, and otherwise makes its
 * choices against the next corner that is not taken flat and that corner's brake point. Random
 * choices come from Roll, which hashes car, corner, lap and a salt, so one decision comes out the
 * same on every tick of a lap. Per-track caches of cover value and pylon limit are shared static
 * state cleared by Reset, and the static counters tally decisions for logging. DiveCap,
 * LateBraking, FlatOut, PassClear, SamplePace and UpdateCrawl are separate queries and hooks that
 * read the intent state Update leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BetterAI.Track;
using UnityEngine;

namespace BetterAI.Race
{
    /// <summary>
    /// Racecraft on the approach to corners: covering the inside, following in the tow,
    /// breaking a tow, attacking inside or outside, and passing slow cars.
    /// </summary>
    internal static class Tactics
    {
        /// <summary>
        /// Gates DiveCap, PassClear, FlatOut and LateBraking; Update itself does not read it, so
        /// intents are still chosen while it is false.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Innermost lateral offset per (track, corner index), filled on the first PylonLimit call
        /// for that corner and cleared only by Reset; a later call with another brakeAt gets the
        /// cached value.
        /// </summary>
        private static readonly Dictionary<(TrackModel, int), float> PylonLimits = new Dictionary<(TrackModel, int), float>();
        /// <summary>
        /// CoverValue results per (track, corner index), kept until Reset.
        /// </summary>
        private static readonly Dictionary<(TrackModel, int), float> CoverValues = new Dictionary<(TrackModel, int), float>();

        public const float LaneRate = 2f;     // metres/s at which a car moves one lane over
        /// <summary>
        /// Seconds of road an attacker needs to react; a cover counts as in time only if this much
        /// distance at current speed is left after the lane change.
        /// </summary>
        public const float AttackerReaction = 1.2f;
        /// <summary>
        /// Seconds before the brake point at which a tow is dropped when the car is not closing on
        /// the one ahead.
        /// </summary>
        public const float TowSetup = 3f;
        /// <summary>
        /// Seconds before braking below which a closing car stops sitting in the tow and may
        /// attack; ClearAttackLead replaces it for a clearly quicker car.
        /// </summary>
        public const float AttackLead = 2f;
        public const float ClearAttackLead = 1.3f;
        /// <summary>
        /// Extra lateral clearance, in metres, kept beside the target when attacking, on top of
        /// half the two cars' widths.
        /// </summary>
        public const float AttackGap = 0.8f;
        public const float DefendGap = 1f;
        /// <summary>
        /// A tow is only set up, and a tow only broken, with more than this many seconds of travel
        /// left to the brake point.
        /// </summary>
        public const float TowStraight = 2.5f;
        public const float TowGap = 1.2f;
        /// <summary>
        /// How far the covering line sits inside the usable inside edge, which itself lies 1.5 m in
        /// from the kerb.
        /// </summary>
        public const float InsideOffset = 2.2f;
        public const float OutsideGap = 1.2f;
        /// <summary>
        /// BreakTowChance scales the roll for breaking a tow; BreakTowShift is both the lateral
        /// overlap below which the follower counts as in the tow (as a share of width) and the
        /// extra metres moved beyond one car width.
        /// </summary>
        public const float BreakTowChance = 0.3f;
        public const float BreakTowShift = 0.6f;
        public const float InsideGap = 0.8f;

        /// <summary>
        /// Metres a car must have travelled before any tactic applies; until then Update clears its
        /// intent every tick.
        /// </summary>
        public const float StartCalm = 600f;

        /// <summary>
        /// Decision counters, only ever incremented here; Reset does not clear them.
        /// </summary>
        public static int Covers, CoversTooLate, AttacksInside, AttacksOutside, Switches,
            Tows, BreakTows, Passes, PassesBlocked, PassesDeclined;

        /// <summary>
        /// Pass thresholds: PassClosing is the share of the limit speed a car must be able to close
        /// at, PassDeficit and PassDeficitAnywhere are the shares under pace that make a car
        /// passable before a corner or crawling anywhere, and CrawlTime is the seconds that second
        /// deficit must last.
        /// </summary>
        public const float PassClosing = 0.12f;
        public const float PassDeficit = 0.15f;
        public const float PassDeficitAnywhere = 0.25f;
        public const float CrawlTime = 1.5f;
        /// <summary>
        /// At this share under pace the passing car may keep only PassMarginGrass metres from the
        /// kerb instead of 1.5 m.
        /// </summary>
        public const float PassDeficitGrass = 0.3f;
        public const float PassMinSpeed = 3f;
        /// <summary>
        /// PassHorizon is the seconds of closing within which the gap must lie; PassLookahead is
        /// the seconds past the slow car at which the kerb is checked; PassGap is the lateral
        /// clearance beside it.
        /// </summary>
        public const float PassHorizon = 2.5f;
        public const float PassRate = 3.5f;        // lateral m/s straight-line
        public const float PassLookahead = 1.5f;
        public const float PassGap = 0.8f;
        public const float PassMarginGrass = 0.2f;
        /// <summary>
        /// Optional sink for decision messages; every call goes through ?. so a null sink just
        /// drops them.
        /// </summary>
        public static Action<string> Log;

        /// <summary>
        /// FlatOut needs at least FlatLead seconds to the brake point and, with no car alongside, a
        /// car ahead within FlatRange seconds.
        /// </summary>
        public const float FlatLead = 1f, FlatRange = 2f;
        public const float PullOutMargin = 1.5f;
        public const float TowMinRoom = 0.5f;
        public const float PullOutClosing = 0.5f;
        public static int PullOuts, Boxed, FlatTicks, GiveWays, GiveWayRoom, Waits;
        /// <summary>
        /// Pass value by which the next braking corner must beat this one before a car waits for
        /// it.
        /// </summary>
        public const float BetterSpotMargin = 0.15f;
        /// <summary>
        /// LongStraight is the metres of straight after a corner that make waiting worthwhile;
        /// SureClosing is the closing speed in m/s above which a car never waits.
        /// </summary>
        public const float LongStraight = 350f;
        public const float SureClosing = 2f;
        /// <summary>
        /// ClearSkillGap applies when both cars run in Circle mode, ClearClosing (m/s) when the
        /// attacker does not.
        /// </summary>
        public const float ClearSkillGap = 0.04f;
        public const float ClearClosing = 1.5f;
        /// <summary>
        /// Share of the side-by-side half width the lateral offset must reach for two cars to count
        /// as out of each other's lane.
        /// </summary>
        public const float ReachOverlap = 0.85f;

        /// <summary>
        /// Share of braking returned by LateBraking whenever its conditions hold.
        /// </summary>
        public const float LateBrakeShare = 0.55f;

        /// <summary>
        /// Fraction of the corner's peak deceleration DiveCap assumes, floored at 6 m/s².
        /// </summary>
        public const float DiveDecelShare = 0.9f;
        public const float DiveBrakeGain = 1.5f;
        public const float DiveStrength = 1f;
        public static int DiveTicks, LateBrakes;

        /// <summary>
        /// ClosingAttack is the closing speed in m/s above which the attack chance rises to at
        /// least ClosingAttackChance; QuickerSkill is the skill lead that makes a car Quicker.
        /// </summary>
        public const float ClosingAttack = 1, ClosingAttackChance = 0.9f, QuickerSkill = 0.02f, AimLead = 0.4f;
        /// <summary>
        /// An in-corner opportunity opens when the car ahead sits MistakeWide metres toward the
        /// outside or MistakeSlow of its pace below the profile.
        /// </summary>
        public const float MistakeWide = 2.5f;
        public const float MistakeSlow = 0.15f;

        /// <summary>The cap for a corner being entered inside on its braking run, or
        /// null: the speed the car can still shed by the apex under its peak
        /// deceleration over the distance left. Only with a car alongside.</summary>
        public static float? DiveCap(CarState car)
        {
            // Only an inside attack during braking or corner entry, with a current corner, can get
            // a cap.
            if (!Enabled || car.Finished || car.Intent != Intent.AttackInside
                || car.Phase is not (CornerPhase.Braking or CornerPhase.Entry)
                || car.Corner is not { } corner) return null;
            TrackModel track = car.Track;
            // Needs a profiled, non-flat corner with a positive peak deceleration, since the cap
            // is built from that deceleration.
            if (track.Profile == null || !track.Profile.TryGet(corner, out var profile)
                || IsFlat(track, corner) || profile.PeakDeceleration <= 0) return null;
            // Distance still to the minimum-speed point; once it is reached or passed there is
            // nothing left to brake for and no cap.
            float d = track.DeltaS(car.S, profile.MinAt);
            if (d <= 0) return null;
            CarState target = car.PassTarget;
            if (target == null || target.Track != track || target.Finished) return null;
            // The target must lie between half a car length behind and 1.5 lengths plus half the
            // two lengths ahead; with both cars 4 m long that is -2 m to 10 m.
            float along = track.DeltaS(car.S, target.S);
            if (along < -car.Length * 0.5f || along > car.Length * 1.5f + (car.Length + target.Length) * 0.5f)
                return null;
            if (!OutOfLane(car, target)) return null;
            int dir = corner.Direction;
            float at = profile.MinAt;
            // The usable inside and outside edges, each KerbMargin in from its kerb, so width is
            // the usable track width at the apex.
            float insideEdge = dir > 0 ? track.LeftKerbAt(at) - SpaceRules.KerbMargin : -track.RightKerbAt(at) + SpaceRules.KerbMargin,
                outsideEdge = dir > 0 ? -track.RightKerbAt(at) + SpaceRules.KerbMargin : track.LeftKerbAt(at) - SpaceRules.KerbMargin,
                width = Mathf.Abs(insideEdge - outsideEdge);
            // Under 2 m of usable width there is no room to dive.
            if (width < 2) return null;
            // The offset where the attacker would sit beside the target on the inside, with 0.7 m
            // clearance between them.
            float inside = target.D + dir * ((car.Width + target.Width) * 0.5f + SpaceRules.SideMargin);
            // f is how far that spot lies from the inside edge as a share of the width, kept
            // within 0.5..1; with a 10 m width and the spot 2 m in, 0.2 becomes 0.5.
            float f = Mathf.Clamp(Mathf.Abs(insideEdge - inside) / width, 0.5f, 1f);
            // The apex speed is the profile's minimum speed times the square root of f; f = 0.5
            // gives about 0.71 of the minimum speed and f = 1 gives all of it.
            float apex = profile.MinSpeed * Mathf.Lerp(1, Mathf.Sqrt(f), DiveStrength);
            float decel = Mathf.Max(6f, DiveDecelShare * profile.PeakDeceleration);
            DiveTicks++;
            // The highest speed from which the apex speed can still be reached within d: with apex
            // 20 m/s, decel 9 m/s² and d 50 m that is sqrt(400 + 900) ≈ 36 m/s.
            return Mathf.Sqrt(apex * apex + 2f * decel * d);
        }

        public const float OpportunityGap = 1f;
        public static int Opportunities;
        public const float RejoinFrom = 0.8f;
        public const float RejoinMinRate = 0.4f;

        /// <summary>The innermost lateral offset allowed on the braking run to the apex
        /// where the surface scan reports a penalty near the inside edge.</summary>
        public static float PylonLimit(TrackModel track, int ci, float brakeAt)
        {
            // The first call for a corner fixes the limit, including the brakeAt it was given.
            if (PylonLimits.TryGetValue((track, ci), out float limit)) return limit;
            Corner corner = track.Corners[ci];
            int dir = corner.Direction;
            SurfaceScan scan = track.Scan;
            // Infinity on the inside means no limit; it holds whenever the scan is null or finds
            // no penalty on the inside edge.
            limit = dir > 0 ? float.PositiveInfinity : float.NegativeInfinity;
            // Speed estimate for the braking run: the mean of brake and minimum speed, at least 5
            // m/s, or 20 m/s without a known profile.
            float speed = track.Profile != null && track.Profile.TryGet(corner, out var profile) && profile.Known
                ? Mathf.Max(5f, (profile.BrakeSpeed + profile.MinSpeed) * 0.5f) : 20f;
            // Scans from the brake point to 15 m past the apex, wrapping across the line on a
            // closed track.
            float span = track.Closed ? track.WrapS(corner.Apex + 15f - brakeAt) : corner.Apex + 15f - brakeAt;
            for (float r = 0; scan != null && r <= span; r += 2f)
            {
                float s = brakeAt + r;
                // Relaxes the limit further along the run by 2.5 m per second of travel at the
                // estimated speed; at 20 m/s, 40 m on gives 5 m.
                float drift = SpaceRules.ZoneConeRate * r / speed;
                // Each penalty found on the inside pulls the limit to 1 m inside the usable edge
                // plus the drift, keeping the tightest value met.
                if (dir > 0 && scan.PenaltyNearLeft(track, s))
                    limit = Mathf.Min(limit, track.LeftKerbAt(s) - SpaceRules.KerbMargin - SpaceRules.PenaltyMargin + drift);
                else if (dir < 0 && scan.PenaltyNearRight(track, s))
                    limit = Mathf.Max(limit, -track.RightKerbAt(s) + SpaceRules.KerbMargin + SpaceRules.PenaltyMargin - drift);
            }
            PylonLimits[(track, ci)] = limit;
            return limit;
        }

        /// <summary>
        /// True once a car has been at least PassDeficitAnywhere under pace for CrawlTime seconds
        /// and still is; SlowSince is kept by UpdateCrawl, so without that call nothing counts as
        /// crawling.
        /// </summary>
        public static bool Crawling(CarState car)
            => car.SlowSince > 0 && Time.time - car.SlowSince >= CrawlTime && DeficitShare(car) >= PassDeficitAnywhere;

        /// <summary>
        /// Records when each car first fell PassDeficitAnywhere under pace and keeps that time
        /// while it stays there; recovering clears SlowSince to 0, so the next spell starts a fresh
        /// timer.
        /// </summary>
        public static void UpdateCrawl(List<CarState> cars)
        {
            foreach (var car in cars)
            {
                if (DeficitShare(car) >= PassDeficitAnywhere)
                {
                    if (car.SlowSince <= 0) car.SlowSince = Time.time;
                }
                else car.SlowSince = 0;
            }
        }

        /// <summary>How far the car is under the profile's speed here, as a share of it.</summary>
        public static float DeficitShare(CarState car)
        {
            // The speed limit comes from the track's profile at the car's position; with no track
            // or no profile the result is NaN.
            float limit = car.Track?.Profile?.SpeedAt(car.S) ?? float.NaN;
            // No profile, or a limit under 5 m/s, counts as no deficit, which avoids dividing by a
            // tiny limit.
            if (float.IsNaN(limit) || limit < 5f) return 0;
            // A limit of 40 m/s at 28 m/s gives 0.3; a car over the limit gives 0, never a
            // negative value.
            return Mathf.Max(0, (limit - car.Speed) / limit);
        }

        /// <summary>
        /// Clears both per-track caches so they are rebuilt for a new track or profile; the
        /// counters are kept.
        /// </summary>
        public static void Reset()
        {
            CoverValues.Clear();
            PylonLimits.Clear();
        }

        /// <summary>How much covering the inside of a corner is worth: long straight
        /// before it, short one after it, tight corner.</summary>
        public static float CoverValue(TrackModel track, int i)
        {
            if (CoverValues.TryGetValue((track, i), out float value)) return value;
            int count = track.Corners.Count;
            // Neighbours wrap around the list; on an open track the first corner's previous
            // neighbour is the last corner, which gives a negative gap and so a zero value.
            Corner corner = track.Corners[i], prev = track.Corners[(i - 1 + count) % count], next = track.Corners[(i + 1) % count];
            float before = track.Closed ? track.WrapS(corner.Start - prev.End) : corner.Start - prev.End;
            float after = track.Closed ? track.WrapS(next.Start - corner.End) : next.Start - corner.End;
            // The tightness factor is 0.25 below a 20 m minimum radius, 0.6 below 30 m and 1
            // otherwise.
            float tightness = corner.MinRadius < 20f ? 0.25f : corner.MinRadius < 30f ? 0.6f : 1f;
            // The straight before counts fully from 120 m, and the straight after takes off up to
            // 0.6 at 300 m or more; before 60 m, after 150 m and radius 25 m give 0.5 × 0.7 × 0.6
            // = 0.21.
            value = Mathf.Clamp01(before / 120f) * (1f - 0.6f * Mathf.Clamp01(after / 300f)) * tightness;
            CoverValues[(track, i)] = value;
            return value;
        }

        /// <summary>Stable per-car traits from its id: aggression and defence, 0..1.</summary>
        public static (float, float) Traits(CarState car)
        {
            // A fixed multiply-and-add hash over the id characters, so the traits are the same in
            // every run; int overflow simply wraps.
            int h = 17;
            foreach (char ch in car.Id) h = h * 31 + ch;
            // Two separate 10-bit slices of the hash, each divided by 1023, give aggression and
            // defence in 0..1.
            return (((h >> 3) & 1023) / 1023f, ((h >> 13) & 1023) / 1023f);
        }

        private static float Roll(CarState car, int cornerIndex, int salt)
        {
            // Whole laps completed, so the same corner gets a fresh roll on each lap.
            int lap = (int)(car.Travelled / Mathf.Max(car.Track.Length, 1f));
            // Mixes the id hash, corner, lap and salt, so every decision kind (salt 1 cover, 2
            // attack, 3 pass, 4 break tow, 5 opportunity, 6 wait) rolls on its own.
            // string.GetHashCode varies between processes, so rolls repeat within a run only.
            int h = car.Id.GetHashCode() * 397 ^ cornerIndex * 7919 ^ lap * 104729 ^ salt;
            h = (h ^ (h >> 13)) * 1540483477;
            // The low 16 bits of the mixed hash scaled to 0..1; for fixed inputs this is the same
            // on every tick, so a failed roll keeps failing until the chance it is compared with
            // changes.
            return ((h ^ (h >> 15)) & 65535) / 65535f;
        }

        public static void Update(CarState car, float dt)
        {
            TrackModel track = car.Track;
            // Cleared each tick; only the pull-out checks below set it again, and FlatOut reads
            // it.
            car.BoxedIn = false;
            if (car.Travelled < StartCalm)
            {
                End(car);
                Move(car, dt);
                return;
            }
            // Passing a car that is off its pace overrides every other tactic.
            if (UpdatePass(car))
            {
                Move(car, dt);
                return;
            }
            int ci = TacticalCorner(car);
            bool inFlat = car.Corner is { } current && IsFlat(track, current);
            // No current corner, or inside a corner that needs braking: pre-corner tactics do not
            // apply, and ToBrake is zeroed so RejoinRate falls back to the distance to the corner.
            if (ci < 0 || (car.Phase is CornerPhase.Entry or CornerPhase.Exit) && !inFlat)
            {
                car.ToBrake = 0;
                // Only an inside attack still running or a new opportunity keeps an intent here;
                // anything else is cleared.
                if (UpdateEntryAttack(car) || UpdateOpportunity(car))
                {
                    Move(car, dt);
                    return;
                }
                End(car);
                Move(car, dt);
                return;
            }

            Corner corner = track.Corners[ci];
            // A new tactical corner starts a new straight: the old intent is dropped, one move is
            // allowed again and any wait decision is forgotten.
            if (car.IntentCorner != ci)
            {
                End(car);
                car.IntentCorner = ci;
                car.MovesThisStraight = 0;
                car.WaitCorner = -1;
            }
            float brakeAt = BrakePoint(track, corner);
            float toBrake = BrakeDistance(car);
            car.ToBrake = toBrake;
            float v = Mathf.Max(car.Speed, 5f);
            int dir = corner.Direction;
            // The covering line is InsideOffset inside the usable inside edge, measured at the
            // car's centre, positive to the left when the corner turns that way.
            float insideLine = dir > 0
                ? track.LeftKerbAt(brakeAt) - SpaceRules.KerbMargin - InsideOffset + car.Width * 0.5f
                : -track.RightKerbAt(brakeAt) + SpaceRules.KerbMargin + InsideOffset - car.Width * 0.5f;
            float pylon = PylonLimit(track, ci, brakeAt);
            // A pylon limit may pull both the covering line and the inside edge further out from
            // the kerb.
            insideLine = dir > 0 ? Mathf.Min(insideLine, pylon) : Mathf.Max(insideLine, pylon);
            float insideEdge = dir > 0
                ? Mathf.Min(track.LeftKerbAt(brakeAt) - SpaceRules.KerbMargin, pylon)
                : Mathf.Max(-track.RightKerbAt(brakeAt) + SpaceRules.KerbMargin, pylon);
            var (aggression, defence) = Traits(car);

            // covering: someone close behind and at least as fast
            CarState behind = car.Behind;
            // A threat is a car behind within one second of gap that is no more than 0.3 m/s
            // slower; a car already alongside no longer counts as one.
            bool threatened = behind != null && !behind.Finished && behind.Track == track
                && car.GapBehind < 1f * v && behind.Speed >= car.Speed - 0.3f;
            if (threatened)
                foreach (var a in car.AlongsideCars)
                    if (a.Other == behind) threatened = false;

            // Yielding to a clearly quicker follower only uses up this straight's move, so no
            // cover or tow break follows; no intent is set.
            if (car.Intent == Intent.None && car.MovesThisStraight == 0 && behind != null && !behind.Finished
                && behind.Track == track && car.GapBehind < 1f * v && ClearlyQuicker(behind, car))
            {
                car.MovesThisStraight = 1;
                GiveWays++;
                Log?.Invoke($"{Short(car)} gives way to {Short(behind)} before {corner}: clearly quicker (skill {behind.Skill:0.00} vs {car.Skill:0.00}), no cover");
            }

            // A tow is broken only with a fast follower within TowGap seconds almost straight
            // behind and more than TowStraight seconds to braking; the chance grows with defence
            // and shrinks as covering the corner is worth more.
            if (car.Intent == Intent.None && car.MovesThisStraight == 0 && behind != null && !behind.Finished
                && behind.Track == track && car.GapBehind < TowGap * v && toBrake > TowStraight * v
                && behind.Speed > car.Speed && Mathf.Abs(behind.D - car.D) < car.Width * BreakTowShift
                && Roll(car, ci, 4) < defence * (1f - CoverValue(track, ci)) * BreakTowChance)
            {
                // The car moves away from the side the follower leans to, or toward the inside
                // when the follower is within 0.2 m of straight behind; with width 2, D 0 and the
                // follower at 0.5 the aim is D -2.6.
                int side = Mathf.Abs(behind.D - car.D) > 0.2f ? (behind.D > car.D ? -1 : 1) : dir;
                float d = car.D + side * (car.Width + BreakTowShift);
                float left = track.LeftKerbAt(car.S) - SpaceRules.KerbMargin;
                float right = -track.RightKerbAt(car.S) + SpaceRules.KerbMargin;
                // If the aim leaves the usable track (kerbs less 1.5 m) the other side is tried;
                // if neither fits no move is made and the check runs again next tick.
                if (d > left || d < right)
                {
                    side = -side;
                    d = car.D + side * (car.Width + BreakTowShift);
                }
                if (d <= left && d >= right)
                {
                    car.Intent = Intent.BreakTow;
                    car.IntentD = d;
                    car.MovesThisStraight = 1;
                    BreakTows++;
                    Log?.Invoke($"{Short(car)} breaks the tow of {Short(behind)} to the {(side == dir ? "inside" : "outside")} before {corner}, {toBrake:0} m to braking (cover value {CoverValue(track, ci):0.00})");
                }
            }
            // The tow break is dropped within 1.5 s of the brake point so the car can set up for
            // the corner.
            if (car.Intent == Intent.BreakTow && toBrake < v * 1.5f) End(car);

            // A car ahead within 20 m that is PassDeficit off its pace cancels the threat, so the
            // car does not cover while it is held up.
            if (car.Ahead != null && car.GapAhead < 20f && DeficitShare(car.Ahead) >= PassDeficit) threatened = false;

            if (car.Intent == Intent.None && threatened && car.MovesThisStraight == 0 && toBrake > 0)
            {
                float value = CoverValue(track, ci);
                // Chance of covering: the corner's cover value scaled by 0.3 plus 0.7 times
                // defence.
                float chance = value * (0.3f + 0.7f * defence);
                float moveTime = Mathf.Abs(insideLine - car.D) / LaneRate;
                // At 40 m/s with 200 m to braking, a 3 m move takes 1.5 s (60 m), leaving 140 m,
                // more than the 48 m reaction distance, so the cover is in time.
                bool inTime = toBrake - v * moveTime >= v * AttackerReaction;
                if (Roll(car, ci, 1) < chance)
                {
                    // Already within 0.5 m of the line, no intent is set, and the same roll is
                    // made again on later ticks.
                    if (inTime && Mathf.Abs(insideLine - car.D) > 0.5f)
                    {
                        car.Intent = Intent.Cover;
                        car.IntentD = insideLine;
                        car.MovesThisStraight = 1;
                        Covers++;
                        Log?.Invoke($"{Short(car)} covers the inside of {corner} (value {value:0.00}, chance {chance:0.00}) from {Short(behind)}, {toBrake:0} m to braking");
                    }
                    else if (!inTime)
                    {
                        car.MovesThisStraight = 1;
                        CoversTooLate++;
                    }
                }
                else car.MovesThisStraight = 1;
            }

            // attacking: the car ahead, or the one already being attacked
            bool Closing(CarState other, float g) => other != null && other.Track == track && g < 0.8f * v
                && (car.Speed - other.Speed > 0.3f || g < (Quicker(car, other) ? 0.5f : 0.25f) * v);

            CarState target = car.Ahead;
            bool attacking = car.Intent is Intent.AttackInside or Intent.AttackOutside;
            // An attack keeps its own target while it stays within 30 m along the track, even
            // after another car becomes the one directly ahead.
            if (attacking && car.PassTarget is { } passTarget && passTarget.Track == track && !passTarget.Finished
                && Mathf.Abs(track.DeltaS(car.S, passTarget.S)) < 30f)
                target = passTarget;
            if (target != null && target.Finished) target = null;
            float gap = target == null ? float.PositiveInfinity
                : target == car.Ahead ? car.GapAhead
                : track.DeltaS(car.S, target.S) - (car.Length + target.Length) * 0.5f;
            bool close = Closing(target, gap);

            // At the brake point an attack survives only with the target alongside or, for an
            // inside attack, within outbraking reach.
            if (attacking && toBrake <= 0)
            {
                bool alongside = false;
                foreach (var a in car.AlongsideCars) alongside |= a.Other == target;
                if (!alongside && (car.Intent != Intent.AttackInside || !OutBrakingReach(car, target)))
                {
                    Log?.Invoke($"{Short(car)} drops its attack on {Short(target)} at the braking point of {corner} (ds {(target == null ? float.NaN : track.DeltaS(car.S, target.S)):0.0} m, lateral {(target == null ? float.NaN : Mathf.Abs(target.D - car.D)):0.0} m)");
                    End(car);
                    attacking = false;
                }
            }

            // Once the car is more than a metre clear ahead of its target with time to spare, the
            // attack is over and the next car ahead becomes the target.
            if (attacking && target != null && toBrake > v * 0.5f
                && track.DeltaS(car.S, target.S) < -(car.Length + target.Length) * 0.5f - 1f)
            {
                Log?.Invoke($"{Short(car)} is past {Short(target)} before {corner}, {toBrake:0} m to braking");
                End(car);
                target = car.Ahead;
                if (target != null && target.Finished) target = null;
                gap = target == null ? float.PositiveInfinity : car.GapAhead;
                close = Closing(target, gap);
            }

            car.BoxedIn = false;
            bool free = car.Intent is Intent.None or Intent.Tow;
            // Closing into the car ahead within two seconds of braking leaves no time to pull out,
            // so the car is marked boxed in.
            if (free && target != null && target == car.Ahead && target.Track == track
                && MustPullOut(car, target, car.GapAhead) && toBrake <= v * 2f)
            {
                car.BoxedIn = true;
            }
            else if (free && target != null && target == car.Ahead && target.Track == track
                && toBrake > v * 2f && MustPullOut(car, target, car.GapAhead))
            {
                // The inside counts as shut when the target is already more than halfway toward
                // the covering line, or is covering.
                bool shut = target.D * dir > Mathf.Abs(insideLine) * 0.5f || target.Intent == Intent.Cover;
                // PullOutSide gives the first side with room and a clear lane and sets aim; 0
                // means boxed in.
                int side = PullOutSide(car, target, dir, insideEdge, shut, out float aim);
                if (side != 0)
                {
                    car.Intent = side == dir ? Intent.AttackInside : Intent.AttackOutside;
                    car.IntentD = aim;
                    car.PassTarget = target;
                    PullOuts++;
                    if (side == dir) AttacksInside++;
                    else AttacksOutside++;
                    Log?.Invoke($"{Short(car)} pulls out to the {(side == dir ? "inside" : "outside")} of {Short(target)} before {corner}, {toBrake:0} m to braking (gap {car.GapAhead:0.0} m, closing {car.Speed - target.Speed:0.0} m/s); aim d={aim:0.0}, defender d={target.D:0.0}");
                }
                else
                {
                    Boxed++;
                    car.BoxedIn = true;
                }
            }

            // Attack and tow choices stop while covering and within half a second of the brake
            // point.
            if (car.Intent != Intent.Cover && toBrake > v * 0.5f)
            {
                if (close)
                {
                    bool shut = target.D * dir > Mathf.Abs(insideLine) * 0.5f || target.Intent == Intent.Cover;
                    // The outside aim: beside the target away from the inside, with OutsideGap
                    // clearance.
                    float outside = target.D - dir * ((car.Width + target.Width) * 0.5f + OutsideGap);
                    bool brakes = track.Profile != null && track.Profile.TryGet(corner, out var profile) && !profile.Flat;
                    bool clearlyQuicker = ClearlyQuicker(car, target);
                    bool waiting = car.Intent is Intent.None or Intent.Tow;
                    // The car waits in the tow when the corner has no braking, or while it is
                    // still more than the attack lead from braking and is either clearly quicker
                    // or not quicker at all; a quicker but not clearly quicker car goes straight
                    // to the attack branch.
                    if (waiting && (!brakes || toBrake > (clearlyQuicker ? ClearAttackLead : AttackLead) * v
                        && (clearlyQuicker || !Quicker(car, target))))
                    {
                        // too early to commit: sit in the tow
                        if (car.Intent == Intent.None && Mathf.Abs(target.D - car.D) > 0.4f && DeficitShare(target) < PassDeficit)
                        {
                            car.Intent = Intent.Tow;
                            Tows++;
                        }
                    }
                    else if (waiting)
                    {
                        // The base chance rises with aggression and with the corner's pass value,
                        // then is lifted to at least 0.9 when closing fast or quicker, and to 1
                        // when clearly quicker.
                        float chance = AttackChance(aggression, PassValue(track, corner));
                        if (car.Speed - target.Speed > ClosingAttack || Quicker(car, target))
                            chance = Mathf.Max(chance, ClosingAttackChance);
                        if (clearlyQuicker) chance = 1f;
                        // A wait already decided for this corner keeps the chance at zero without
                        // rolling WaitsForBetterSpot again.
                        if (car.WaitCorner == ci)
                        {
                            chance = 0;
                        }
                        else if (WaitsForBetterSpot(car, target, ci, out string why))
                        {
                            car.WaitCorner = ci;
                            chance = 0;
                            Waits++;
                            Log?.Invoke($"{Short(car)} waits behind {Short(target)} into {corner}: {why}, {toBrake:0} m to braking");
                        }
                        // No room on the inside when the space between the inside edge and the
                        // target is less than the side-by-side width plus AttackGap less 0.3 m;
                        // with two 2 m wide cars that is 2.5 m.
                        bool noInside = dir * (insideEdge - target.D) < (car.Width + target.Width) * 0.5f + AttackGap - 0.3f;
                        if (Roll(car, ci, 2) < chance)
                        {
                            if (shut || noInside)
                            {
                                car.Intent = Intent.AttackOutside;
                                car.IntentD = outside;
                                AttacksOutside++;
                            }
                            else
                            {
                                car.Intent = Intent.AttackInside;
                                car.IntentD = InsideOf(car, target, dir, insideEdge);
                                AttacksInside++;
                            }
                            car.PassTarget = target;
                            Log?.Invoke($"{Short(car)} attacks {Short(target)} on the {(car.Intent == Intent.AttackInside ? "inside" : "outside")} of {corner}, {toBrake:0} m to braking; aim d={car.IntentD:0.0}, defender d={target.D:0.0}, inside line d={insideLine:0.0}");
                        }
                    }
                    else if (car.Intent == Intent.AttackInside && shut && toBrake > v * AttackerReaction * 0.5f)
                    {
                        car.Intent = Intent.AttackOutside;
                        car.IntentD = outside;
                        Switches++;
                        Log?.Invoke($"{Short(car)} switches to the outside of {Short(target)} into {corner}");
                    }
                    else if (car.Intent == Intent.AttackOutside)
                    {
                        car.IntentD = outside;
                    }
                }
                else if (car.Intent == Intent.None && target != null && target.Track == track
                    && car.GapAhead < TowGap * v && DeficitShare(target) < PassDeficit
                    && toBrake > TowStraight * v && Mathf.Abs(target.D - car.D) > 0.4f)
                {
                    car.Intent = Intent.Tow;
                    Tows++;
                }

                if (car.Intent == Intent.Tow)
                {
                    // The tow ends at the attack lead when closing, TowSetup seconds before
                    // braking otherwise, or when the gap grows past 1.56 s or the target falls off
                    // its pace; until then the car follows the target's offset.
                    float release = (close ? (ClearlyQuicker(car, target) ? ClearAttackLead : AttackLead) : TowSetup) * v;
                    if (target == null || car.GapAhead > TowGap * v * 1.3f || toBrake < release || DeficitShare(target) >= PassDeficit)
                        End(car);
                    else
                        car.IntentD = target.D;
                }
            }

            // The inside aim is recomputed each tick so it follows the target's current offset.
            if (car.Intent == Intent.AttackInside && target != null && target.Track == track)
                car.IntentD = InsideOf(car, target, dir, insideEdge);
            Move(car, dt);
        }

        /// <summary>Passing a car that is clearly off its pace, on a straight or beside it.</summary>
        private static bool UpdatePass(CarState car)
        {
            TrackModel track = car.Track;
            // Passing normally happens only on a straight or under braking; inside a corner only a
            // crawling car may be passed.
            bool beforeCorner = car.Phase is CornerPhase.Straight or CornerPhase.Braking;
            if (car.Intent == Intent.Pass)
            {
                CarState slow = car.PassTarget;
                if (slow == null || slow.Track != track || slow.Finished || slow.Ghosted)
                {
                    End(car);
                    return false;
                }
                float deficit = DeficitShare(slow);
                // In a corner a pass continues only against a car that is still crawling.
                if (!beforeCorner && !Crawling(slow))
                {
                    End(car);
                    return false;
                }
                // The pass ends once the car is past the slow one, or when the slow car is back
                // within 7.5% of its pace.
                if (track.DeltaS(car.S, slow.S) < -(car.Length + slow.Length) * 0.5f || deficit < 0.075f)
                {
                    End(car);
                    return false;
                }
                // Sides switch at most once a second, and only when the current side no longer
                // fits while the other side both fits and has a clear lane.
                if (Time.time >= car.PassSwitchAfter && !SideFits(car, slow, car.PassSide) && SideFits(car, slow, -car.PassSide)
                    && LaneClear(car, slow, slow.D - car.PassSide * ((car.Width + slow.Width) * 0.5f + PassGap), car.GapAhead + slow.Length + 10f))
                {
                    car.PassSide = -car.PassSide;
                    car.PassSwitchAfter = Time.time + 1f;
                    Log?.Invoke(Short(car) + " switches sides to pass " + Short(slow) + " (the other side closed)");
                }
                // The aim follows the slow car each tick, keeping PassGap beside it.
                car.IntentD = slow.D + car.PassSide * ((car.Width + slow.Width) * 0.5f + PassGap);
                return true;
            }

            // A crawling car alongside and ahead is passed at once, with no roll and no move
            // limit, on the side given by the negation of its Side.
            foreach (var a in car.AlongsideCars)
            {
                CarState other = a.Other;
                if (other.Finished || other.Ghosted || other.Track != track || track.DeltaS(car.S, other.S) <= 0 || !Crawling(other))
                    continue;
                car.Intent = Intent.Pass;
                car.PassTarget = other;
                car.PassSide = -a.Side;
                // A car at least 30% under pace lets the passer use the grass margin; otherwise it
                // keeps 1.5 m from the kerb.
                car.PassMargin = DeficitShare(other) >= PassDeficitGrass ? PassMarginGrass : SpaceRules.KerbMargin;
                car.IntentD = other.D + car.PassSide * ((car.Width + other.Width) * 0.5f + PassGap);
                Passes++;
                Log?.Invoke($"{Short(car)} drives on past slow {Short(other)} beside it ({other.Speed:0.0} m/s, {DeficitShare(other):P0} under pace)");
                return true;
            }

            CarState ahead = car.Ahead;
            if (ahead == null || ahead.Finished || ahead.Track != track) return false;
            if (!beforeCorner && !Crawling(ahead)) return false;
            float closing = car.Speed - ahead.Speed;
            if (closing < -0.5f) return false;
            float aheadLimit = track.Profile?.SpeedAt(ahead.S) ?? float.NaN;
            float ownLimit = track.Profile?.SpeedAt(car.S) ?? float.NaN;
            // could is the closing speed the car could reach at its own limit: with a limit of 40
            // m/s and the car ahead at 30 m/s it is at least 10 m/s.
            float could = float.IsNaN(ownLimit) ? closing : Mathf.Max(closing, ownLimit - ahead.Speed);
            // needed is at least 3 m/s or 12% of the own limit; 40 m/s needs 4.8 m/s, and the car
            // ahead must then be within could × PassHorizon = 25 m.
            float needed = Mathf.Max(PassMinSpeed, PassClosing * (float.IsNaN(ownLimit) ? car.Speed : ownLimit));
            if (could < needed || car.GapAhead > could * PassHorizon) return false;
            // Only a car ahead roughly in line, within the side-by-side half width plus 0.3 m, is
            // worth a pass.
            if (Mathf.Abs(ahead.D - car.D) > (car.Width + ahead.Width) * 0.5f + 0.3f) return false;
            float underPace = float.IsNaN(aheadLimit) ? closing : aheadLimit - ahead.Speed;
            float pace = float.IsNaN(aheadLimit) ? car.Speed : aheadLimit;
            // The car ahead must be at least 3 m/s and 15% under its own limit; at a 40 m/s limit
            // and 30 m/s, 10 m/s under is enough.
            if (underPace < Mathf.Max(PassMinSpeed, PassDeficit * pace)) return false;

            // The per-straight count is keyed to the tactical corner index, as in Update, and a
            // change of it clears the intent.
            int ci = TacticalCorner(car);
            if (car.IntentCorner != ci)
            {
                car.IntentCorner = ci;
                car.Intent = Intent.None;
                car.MovesThisStraight = 0;
            }
            if (car.MovesThisStraight >= 2) return false;
            // The chance of passing grows with skill; declining, like a successful pass, spends
            // both moves so nothing more is tried on this straight.
            if (Roll(car, ci, 3) > Opportunism(car.Skill))
            {
                car.MovesThisStraight = 2;
                PassesDeclined++;
                return false;
            }

            float margin = underPace >= PassDeficitGrass * pace ? PassMarginGrass : SpaceRules.KerbMargin;
            // The point where the lane is checked: the gap, past the slow car, then 1.5 s beyond
            // at the car's speed.
            float at = car.S + car.GapAhead + ahead.Length + Mathf.Max(car.Speed, 5f) * PassLookahead;
            // The inside of the current corner is tried first, or the left when there is no
            // corner.
            int inside = car.Corner is { } next ? next.Direction : 1;
            float need = (car.Width + ahead.Width) * 0.5f + PassGap;
            for (int pass = 0; pass < 2; pass++)
            {
                int side = pass == 0 ? inside : -inside;
                float d = ahead.D + side * need;
                float edge = side > 0 ? track.LeftKerbAt(at) - margin : -track.RightKerbAt(at) + margin;
                // A side is skipped when its aim would cross the kerb margin at the check point or
                // another car blocks the way.
                if ((side > 0 ? d > edge : d < edge) || !LaneClear(car, ahead, d, car.GapAhead + ahead.Length + 10f))
                    continue;
                car.Intent = Intent.Pass;
                car.IntentD = d;
                car.PassTarget = ahead;
                car.PassMargin = margin;
                car.PassSide = side;
                car.MovesThisStraight = 2;
                Passes++;
                Log?.Invoke($"{Short(car)} passes slow {Short(ahead)} on the {(side == inside ? "inside" : "outside")} ({ahead.Speed:0.0} m/s, {underPace:0.0} under pace, closing {closing:0.0} (could {could:0.0}), gap {car.GapAhead:0.0} m, skill {car.Skill:0.00}{(margin < SpaceRules.KerbMargin ? ", grass allowed" : "")})");
                return true;
            }
            // Counted on every tick both sides stay blocked, so one blocked pass can add many.
            PassesBlocked++;
            return false;
        }

        private static bool SideFits(CarState car, CarState slow, int side)
        {
            TrackModel track = car.Track;
            float d = slow.D + side * ((car.Width + slow.Width) * 0.5f + PassGap);
            // The fit is checked half a second past the slow car's rear at the car's speed, with
            // the edge margin from SpaceRules.
            float at = car.S + Mathf.Max(car.GapAhead, 0f) + slow.Length + Mathf.Max(car.Speed, 5f) * 0.5f;
            float margin = SpaceRules.EdgeMargin(car);
            float edge = side > 0 ? track.LeftKerbAt(at) - margin : -track.RightKerbAt(at) + margin;
            return side > 0 ? d <= edge : d >= edge;
        }

        public static bool PassClear(CarState car)
        {
            // Only for a pass on a straight or under braking that has already moved at least 0.3 m
            // clear laterally of its target.
            if (!Enabled || car.Intent != Intent.Pass || car.PassTarget is not { } target
                || car.Finished || car.Phase is not (CornerPhase.Straight or CornerPhase.Braking)
                || Mathf.Abs(target.D - car.D) < (car.Width + target.Width) * 0.5f + 0.3f)
                return false;
            float limit = car.Track.Profile?.SpeedAt(car.S) ?? float.NaN;
            // False with no profile, or when the car is already above 92% of the limit here.
            if (float.IsNaN(limit) || car.Speed > 0.92f * limit) return false;
            // Another slower car within 15 m ahead in the car's lane also makes it false.
            if (car.Ahead is { } other && other != target && car.GapAhead < 15f
                && other.Speed < car.Speed && Mathf.Abs(other.D - car.D) < (car.Width + other.Width) * 0.5f + 0.3f)
                return false;
            return true;
        }

        public static float PassValue(TrackModel track, Corner corner)
        {
            if (track.Profile == null || !track.Profile.TryGet(corner, out var profile) || profile.Flat)
                return 0.3f; // flat corners can't really be passed
            // Grows from 0.3 to 1 with the speed shed between brake speed and minimum speed over
            // 10 m/s; shedding 5 m/s gives 0.65.
            return Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((profile.BrakeSpeed - profile.MinSpeed) / 10f));
        }

        /// <summary>
        /// Quicker needs the target in Circle mode and a skill lead over QuickerSkill.
        /// </summary>
        private static bool Quicker(CarState car, CarState target)
            => target.Mode == CircuitSuperstars.RacerAiMode.Circle
               && car.Skill > target.Skill + QuickerSkill;

        /// <summary>
        /// Chance of strategic waiting: 0 at skill 0.6 or below, rising to 1 at 0.85.
        /// </summary>
        public static float Strategy(float skill)
            => Mathf.InverseLerp(0.6f, 0.85f, skill);

        /// <summary>Hold back at this corner when a long straight follows or the next
        /// braking corner is a better place to pass.</summary>
        public static bool WaitsForBetterSpot(CarState car, CarState target, int ci, out string why)
        {
            why = null;
            TrackModel track = car.Track;
            // A car closing at SureClosing or more, or failing the strategy roll, never waits.
            if (target == null || car.Speed - target.Speed >= SureClosing) return false;
            if (Roll(car, ci, 6) >= Strategy(car.Skill)) return false;
            int n = track.Corners.Count;
            int i = ci;
            // Finds the next corner that is not flat; on an open track the last corner has no next
            // one.
            for (int s = 0; s < n; s++)
            {
                if (!track.Closed && i == n - 1) return false;
                i = (i + 1) % n;
                if (!IsFlat(track, track.Corners[i])) break;
            }
            // Back at the same index means every other corner is flat.
            if (i == ci) return false;
            Corner current = track.Corners[ci], next = track.Corners[i];
            float separation = track.Closed ? track.WrapS(BrakePoint(track, next) - current.End) : BrakePoint(track, next) - current.End;
            // A straight under 90% of the lap is needed, so a lap whose only braking corner is
            // this one does not count.
            if (separation >= LongStraight && separation < track.Length * 0.9f)
            {
                why = $"a {separation:0} m straight follows";
                return true;
            }
            float currentValue = PassValue(track, current), nextValue = PassValue(track, next);
            // The next braking corner must have a pass value at least BetterSpotMargin higher.
            if (nextValue >= currentValue + BetterSpotMargin)
            {
                why = $"{next} is the better spot (pass value {nextValue:0.00} against {currentValue:0.00})";
                return true;
            }
            return false;
        }

        public static bool ClearlyQuicker(CarState car, CarState defender)
        {
            // Only a defender in Circle mode can be clearly out-paced.
            if (car == null || defender == null || defender.Mode != CircuitSuperstars.RacerAiMode.Circle) return false;
            // A Circle-mode attacker is judged by skill lead, any other by speed lead.
            return car.Mode == CircuitSuperstars.RacerAiMode.Circle
                ? car.Skill >= defender.Skill + ClearSkillGap
                : car.Speed - defender.Speed >= ClearClosing;
        }

        /// <summary>Where the vanilla driver starts to brake for the corner, falling back
        /// to its start for unprofiled or flat corners.</summary>
        public static float BrakePoint(TrackModel track, Corner corner)
        {
            if (track.Profile == null || !track.Profile.TryGet(corner, out var profile) || profile.Flat)
                return corner.Start;
            return profile.BrakeAt;
        }

        /// <summary>
        /// Corners marked Lift count as flat too, so they never become tactical corners.
        /// </summary>
        public static bool IsFlat(TrackModel track, Corner corner)
            => track.Profile != null && track.Profile.TryGet(corner, out var profile) && (profile.Flat || profile.Lift);

        /// <summary>The next corner that is not taken flat.</summary>
        public static int TacticalCorner(CarState car)
        {
            TrackModel track = car.Track;
            if (car.Corner is not { } current) return -1;
            int i = track.Corners.IndexOf(current);
            int count = track.Corners.Count;
            // Skips flat corners starting with the current one; the loop stops after one lap of
            // the list, and on an open track at the last corner even if that one is flat.
            for (int n = 0; n < count && IsFlat(track, track.Corners[i]); n++)
            {
                if (!track.Closed && i == count - 1) break;
                i = (i + 1) % count;
            }
            return i;
        }

        public static float BrakeDistance(CarState car)
        {
            TrackModel track = car.Track;
            int i = TacticalCorner(car);
            if (i < 0) return float.PositiveInfinity;
            float start = BrakePoint(track, track.Corners[i]);
            // Distances from a brake point more than half a lap ahead are treated as already
            // passed and give 0; on a 2000 m lap a brake point 30 m behind wraps to 1970 m and
            // returns 0.
            float d = track.Closed ? track.WrapS(start - car.S) : start - car.S;
            return d > track.Length * 0.5f ? 0 : d;
        }

        public static bool MustPullOut(CarState car, CarState t, float gap)
        {
            // overlap is how far the cars overlap laterally, plus 0.3 m.
            float overlap = (car.Width + t.Width) * 0.5f + 0.3f - Mathf.Abs(t.D - car.D);
            if (overlap <= 0) return false;
            float room = gap - 0.5f;
            // Less than a metre of gap always forces a pull-out.
            if (room < 0.5f) return true;
            float closing = car.Speed - t.Speed;
            if (closing < 0.5f) return false;
            // Seconds needed to move aside at about 2 m/s through the overlap and half the pass
            // gap.
            float moveTime = overlap / 2 + PassGap / 2;
            // Two 2 m cars in line give overlap 2.3 and 1.55 s; closing at 2 m/s the bound is 4.65
            // + 1.33 = 5.98 m, so a 6 m gap (room 5.5) must pull out.
            return room < closing * moveTime * 1.5f + closing * closing / 3;
        }

        /// <summary>Which way to pull out from behind the car ahead, or 0 when neither
        /// side has room.</summary>
        private static int PullOutSide(CarState car, CarState t, int inside, float attackInsideD, bool shut, out float aim)
        {
            TrackModel track = car.Track;
            float insideD = InsideOf(car, t, inside, attackInsideD);
            // Usable edges are taken one second of travel ahead.
            float ahead = track.WrapS(car.S + Mathf.Max(car.Speed, 5f));
            SpaceRules.UsableEdges(car, ahead, SpaceRules.AimLookahead, out float lo, out float hi);
            for (int pass = 0; pass < 2; pass++)
            {
                // The inside is tried first unless it is shut, then the outside.
                int side = (pass == 0) != shut ? inside : -inside;
                float d = side == inside ? insideD : t.D - inside * (((car.Width + t.Width) * 0.5f) + OutsideGap);
                // The aim is kept within the usable edges before the room check, so a clamped aim
                // may fail it.
                d = Mathf.Clamp(d, lo, hi);
                // Accepts a side only with at least the side-by-side half width plus PassGap less
                // 0.3 m beside the target, and a clear lane.
                if (side * (d - t.D) >= (car.Width + t.Width) * 0.5f + PassGap - 0.3f
                    && LaneClear(car, t, d, car.GapAhead + t.Length + 10))
                {
                    aim = d;
                    return side;
                }
            }
            aim = 0;
            return 0;
        }

        /// <summary>
        /// Chance of taking an opening: 0.3 at skill 0.1 or below, rising to 1 at 0.6.
        /// </summary>
        public static float Opportunism(float skill)
            => Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(0.1f, 0.6f, skill));

        private static bool LaneClear(CarState car, CarState slow, float d, float ahead)
        {
            // The lateral band the car would sweep between its offset and the aim.
            float lo = Mathf.Min(car.D, d), hi = Mathf.Max(car.D, d);
            foreach (var o in AiTick.Active)
            {
                if (o == car || o == slow || o.Track != car.Track || o.Finished || o.Ghosted) continue;
                float gap = car.Track.DeltaS(car.S, o.S);
                // Checks the other active cars from the car's length plus 6 m behind up to ahead
                // metres in front.
                if (gap < -(car.Length + 6) || gap > ahead) continue;
                float margin =(car.Width + o.Width) * 0.5f + 0.4f;
                // A car ahead and clear that is not more than 1 m/s slower is pulling away and is
                // ignored.
                if (gap > (car.Length + o.Length) * 0.5f && o.Speed >= car.Speed - 1f) continue; // pulling away right where we're headed
                // A car behind blocks only if it sits near the aim; a car overlapping or slower
                // ahead blocks if it is within margin of the swept band.
                if (gap < -(car.Length + o.Length) * 0.5f ? Mathf.Abs(o.D - d) < margin
                    : o.D + margin > lo && o.D - margin < hi) return false;
            }
            return true;
        }

        /// <summary>The aim on the inside: the overlap beside the target or the inside
        /// target, whichever lies further out from the kerb.</summary>
        private static float InsideOf(CarState car, CarState target, int inside, float insideD)
        {
            float overlap = target.D + inside * ((car.Width + target.Width) * 0.5f + AttackGap);
            // For a left-hand inside the smaller offset is taken, for a right-hand inside the
            // larger.
            return inside > 0 ? Math.Min(overlap, insideD) : Math.Max(overlap, insideD);
        }

        public static bool FlatOut(CarState car, out bool fullThrottle)
        {
            fullThrottle = false;
            // No flat-out hint while tactics are off, in the start phase, conceding or boxed in.
            if (!Enabled || car.Finished || car.Track == null || car.Travelled < StartCalm || car.ConcedeTo != null || car.BoxedIn)
                return false;
            if (car.Phase is not (CornerPhase.Straight or CornerPhase.Braking)
                && !(car.Corner is { } corner && IsFlat(car.Track, corner)))
                return false;
            float v = Mathf.Max(car.Speed, 5f);
            // Needs at least FlatLead seconds of travel to the brake point.
            if (BrakeDistance(car) < v * FlatLead) return false;
            // Needs company: a car alongside, or a car ahead within FlatRange seconds.
            if (car.AlongsideCars.Count == 0 && (car.Ahead == null || car.GapAhead > FlatRange * v)) return false;
            float limit = car.Track.Profile?.SpeedAt(car.S) ?? float.NaN;
            // Full throttle only while below the learned pace share of the limit by more than 0.3
            // m/s; with no pace learned yet it stays false.
            fullThrottle = !float.IsNaN(car.PaceRatio) && !float.IsNaN(limit) && car.Speed < car.PaceRatio * limit - 0.3f;
            FlatTicks++;
            return true;
        }

        /// <summary>Learns the car's pace against the profile on clear straights.</summary>
        public static void SamplePace(CarState car)
        {
            if (car.Finished || car.Track?.Profile == null || car.Travelled < StartCalm || car.Phase != CornerPhase.Straight)
                return;
            // Only clear running counts: nobody alongside and no car within 40 m ahead.
            if (car.AlongsideCars.Count > 0 || car.Ahead != null && car.GapAhead < 40f) return;
            float limit = car.Track.Profile.SpeedAt(car.S);
            if (float.IsNaN(limit) || limit < 5f) return;
            // Clamped to 0.7..1.1 so one odd sample cannot skew the ratio much.
            float ratio = Mathf.Clamp(car.Speed / limit, 0.7f, 1.1f);
            // The first sample sets the ratio; later ones move it 1% of the way each time.
            car.PaceRatio = float.IsNaN(car.PaceRatio) ? ratio : Mathf.Lerp(car.PaceRatio, ratio, 0.01f);
        }

        /// <summary>
        /// Clears the intent and target but not MovesThisStraight, IntentCorner or WaitCorner, so a
        /// cleared car still cannot make a second move this straight.
        /// </summary>
        private static void End(CarState car)
        {
            car.Intent = Intent.None;
            car.IntentD = null;
            car.PassTarget = null;
        }

        public static bool OutOfLane(CarState car, CarState other)
        {
            foreach (var a in car.AlongsideCars)
                if (a.Other == other) return true;
            // Otherwise out of lane means an offset of at least 85% of the side-by-side half
            // width; two 2 m cars need 1.7 m.
            return Mathf.Abs(other.D - car.D) >= (car.Width + other.Width) * 0.5f * ReachOverlap;
        }

        /// <summary>The share of its braking the car may skip when it attacks on the
        /// inside (or passes) with its rival beside it, or null.</summary>
        public static float? LateBraking(CarState car)
        {
            if (!Enabled || car.Finished || car.Phase is not (CornerPhase.Braking or CornerPhase.Entry)) return null;
            // In entry only an inside attack before the minimum-speed point qualifies; under
            // braking both inside attacks and passes do.
            if (car.Phase == CornerPhase.Entry
                && !(car.Intent == Intent.AttackInside && car.Corner is { } corner && car.Track.Profile != null
                     && car.Track.Profile.TryGet(corner, out var profile) && !(car.Track.DeltaS(car.S, profile.MinAt) <= 0)))
                return null;
            CarState rival = car.Intent == Intent.AttackInside ? car.PassTarget ?? car.Ahead
                : car.Intent == Intent.Pass ? car.PassTarget : null;
            // An inside attack with no target takes a car alongside that is not Inside and whose
            // Side is opposite the corner direction; the last one found wins.
            if (car.Intent == Intent.AttackInside && rival == null)
            {
                int dir = car.Corner is { } current ? current.Direction : 0;
                foreach (var a in car.AlongsideCars)
                    if (!a.Inside && a.Side == -dir) rival = a.Other;
            }
            if (rival == null || rival.Track != car.Track) return null;
            float along = car.Track.DeltaS(car.S, rival.S);
            // Uses the same along-track window as DiveCap, and the rival must be out of lane.
            if (along < -car.Length * 0.5f || along > car.Length * 1.5f + (car.Length + rival.Length) * 0.5f) return null;
            if (!OutOfLane(car, rival)) return null;
            LateBrakes++;
            return LateBrakeShare;
        }

        /// <summary>Keeps an inside attack going through the corner while the target is
        /// still within reach and there is room.</summary>
        private static bool UpdateEntryAttack(CarState car)
        {
            if (car.Intent != Intent.AttackInside || car.Phase is not (CornerPhase.Entry or CornerPhase.Exit)
                || car.Corner is not { } corner) return false;
            CarState target = car.PassTarget;
            if (target == null || target.Finished || target.Ghosted || target.Track != car.Track) return false;
            bool alongside = false;
            foreach (var a in car.AlongsideCars) alongside |= a.Other == target;
            float along = car.Track.DeltaS(car.S, target.S);
            // The attack ends once the car is past the target, or when the target is neither
            // alongside nor within outbraking reach; Update then clears the intent.
            if (along < -(car.Length + target.Length) * 0.5f || !alongside && !OutBrakingReach(car, target))
            {
                Log?.Invoke($"{Short(car)} ends its attack on {Short(target)} in {corner} ({(along < 0 ? "past it" : "out of reach")}: ds {along:0.0} m, lateral {Mathf.Abs(target.D - car.D):0.0} m)");
                return false;
            }
            float need = (car.Width + target.Width) * 0.5f + AttackGap;
            if (car.Phase == CornerPhase.Entry)
            {
                car.IntentD = InsideAim(car, target, corner.Direction, need, 0.5f);
                return true;
            }
            // On the exit the car stays on whichever side of the target it already is.
            int side = car.D >= target.D ? 1 : -1;
            float wanted = target.D + side * need;
            // Usable edges half a second ahead, clamping the aim so it stays on the road.
            SpaceRules.UsableEdges(car, car.Track.WrapS(car.S + Mathf.Max(car.Speed, 5f) * 0.5f), 1f, out float lo, out float hi);
            float aim = Mathf.Clamp(wanted, lo, hi);
            // With less than the needed gap less 0.3 m on that side the attack ends.
            if (side * (aim - target.D) < need - 0.3f)
            {
                Log?.Invoke($"{Short(car)} ends its attack on {Short(target)} in {corner} (no room on the exit: lateral {Mathf.Abs(target.D - car.D):0.0} m)");
                return false;
            }
            car.IntentD = aim;
            return true;
        }

        private static bool OutBrakingReach(CarState car, CarState target)
        {
            if (target == null || target.Track != car.Track) return false;
            // Too close laterally, under ReachOverlap of the half width, is not a reach.
            if (Mathf.Abs(target.D - car.D) < (car.Width + target.Width) * 0.5f * ReachOverlap) return false;
            float along = car.Track.DeltaS(car.S, target.S);
            // The window matches DiveCap's, except that the car may not be exactly half a length
            // behind.
            return along > -car.Length * 0.5f && along <= car.Length * 1.5f + (car.Length + target.Length) * 0.5f;
        }

        public static float AttackChance(float aggression, float passValue)
            => (0.3f + 0.6f * aggression) * (0.4f + 0.6f * passValue);

        public static string CornerReport(TrackModel track)
        {
            var report = new StringBuilder();
            // Also fills the cover value cache for every corner of the track.
            for (int i = 0; i < track.Corners.Count; i++)
                report.Append($"\n  {track.Corners[i]}: cover value {CoverValue(track, i):0.00}, pass value {PassValue(track, track.Corners[i]):0.00}");
            return report.ToString();
        }

        private static void Move(CarState car, float dt)
        {
            MoveAim(car, dt);
            // Without an attack or pass intent the aim may not run more than 0.4 m ahead of the
            // car's offset, so covers, tows and tow breaks drift across gently.
            if (car.AimD is float aim && (car.Intent is Intent.None or Intent.Cover or Intent.Tow or Intent.BreakTow))
                car.AimD = Mathf.Clamp(aim, car.D - 0.4f, car.D + 0.4f);
        }

        private static void MoveAim(CarState car, float dt)
        {
            if (car.IntentD is float intent)
            {
                float from = car.AimD ?? car.D;
                // Lateral rates in m/s: tows follow slowly, passes move fastest.
                float rate = car.Intent switch
                {
                    Intent.Tow => 1f,
                    Intent.Pass => PassRate,
                    _ => LaneRate,
                };
                car.AimD = Mathf.MoveTowards(from, intent, rate * dt);
                return;
            }
            // With no intent, a car more than 0.8 m off the line on a straight or under braking
            // and with nobody alongside starts rejoining from where it is.
            if (!car.AimD.HasValue && Mathf.Abs(car.D) > RejoinFrom && car.AlongsideCars.Count == 0
                && car.Phase is CornerPhase.Straight or CornerPhase.Braking)
                car.AimD = car.D;
            if (car.AimD is float aim)
            {
                // Moves the aim toward offset 0 and drops it once within 0.2 m, handing control
                // back.
                float next = Mathf.MoveTowards(aim, 0f, RejoinRate(car, aim) * dt);
                car.AimD = Mathf.Abs(next) < 0.2f ? null : next;
            }
        }

        /// <summary>Takes the inside of a car ahead that ran wide or is off its pace in
        /// the corner.</summary>
        private static bool UpdateOpportunity(CarState car)
        {
            float Need(CarState other) => (car.Width + other.Width) * 0.5f + AttackGap;

            TrackModel track = car.Track;
            if (car.Corner is not { } corner || car.Phase is not (CornerPhase.Entry or CornerPhase.Exit)) return false;
            int dir = corner.Direction;
            if (car.Intent == Intent.Opportunity)
            {
                CarState target = car.PassTarget;
                // Ends when the target is gone or the car has moved to another corner.
                if (target == null || target.Track != track || target.Finished || target.Ghosted
                    || car.IntentCorner != track.Corners.IndexOf(corner))
                {
                    End(car);
                    return false;
                }
                float along = track.DeltaS(car.S, target.S);
                bool alongside = false;
                foreach (var a in car.AlongsideCars) alongside |= a.Other == target;
                // The target has recovered once it is no more than 1.25 m toward the outside and
                // within 7.5% of its pace.
                bool recovered = target.D * dir > -1.25f && DeficitShare(target) < 0.075f;
                // Ends when past the target, or when the target has recovered and is not
                // alongside.
                if (along < -(car.Length + target.Length) * 0.5f || recovered && !alongside)
                {
                    End(car);
                    return false;
                }
                car.IntentD = InsideAim(car, target, dir, Need(target), 0.5f);
                return true;
            }

            CarState ahead = car.Ahead;
            if (ahead == null || ahead.Finished || ahead.Ghosted || ahead.Track != track) return false;
            // The car ahead must be within one second of gap.
            if (car.GapAhead > OpportunityGap * Mathf.Max(car.Speed, 5f)) return false;
            // Distance run wide toward the outside; with dir 1 and the car ahead at -3 m that is 3
            // m, past MistakeWide.
            float wide = -ahead.D * dir;
            float deficit = DeficitShare(ahead);
            if (wide < MistakeWide && deficit < MistakeSlow) return false;
            float aim = InsideAim(car, ahead, dir, Need(ahead), 0.5f);
            // The inside aim, clamped to the usable edge, must leave at least the needed gap less
            // 0.3 m.
            if (dir * (aim - ahead.D) < Need(ahead) - 0.3f) return false;
            if (!LaneClear(car, ahead, aim, car.GapAhead + ahead.Length + 10f)) return false;
            int ci = track.Corners.IndexOf(corner);
            // Rolls with its own salt against the same skill-based chance as passing.
            if (Roll(car, ci, 5) > Opportunism(car.Skill)) return false;
            car.Intent = Intent.Opportunity;
            car.IntentD = aim;
            car.PassTarget = ahead;
            car.IntentCorner = ci;
            Opportunities++;
            Log?.Invoke($"{Short(car)} takes the inside of {Short(ahead)} in {corner} ({(wide >= MistakeWide ? $"ran {wide:0.0} m wide" : $"{deficit:P0} off pace")}, gap {car.GapAhead:0.0} m)");
            return true;
        }

        private static float InsideAim(CarState car, CarState t, int dir, float need, float ahead = 0.5f)
        {
            float aim = t.D + dir * need;
            SpaceRules.UsableEdges(car, car.Track.WrapS(car.S + Mathf.Max(car.Speed, 5f) * ahead), SpaceRules.AimLookahead, out float lo, out float hi);
            // Moves toward the inside only as far as the usable edge half a second ahead allows.
            return dir > 0 ? Mathf.Min(aim, hi) : Mathf.Max(aim, lo);
        }

        /// <summary>Lateral rate back to the racing line: spread over the time left to
        /// the braking point or corner on a straight, the lane rate elsewhere.</summary>
        private static float RejoinRate(CarState car, float aim)
        {
            if (car.Phase != CornerPhase.Straight) return LaneRate;
            float v = Mathf.Max(car.Speed, 5f);
            // Uses the distance to braking, else to the corner, else four seconds of travel when
            // no corner lies ahead.
            float distance = car.ToBrake > 0 ? car.ToBrake : float.IsInfinity(car.ToCorner) ? v * 4f : car.ToCorner;
            // Arrives 0.3 s early, but never plans for under half a second.
            float time = Mathf.Max(distance / v - 0.3f, 0.5f);
            // Rejoining from 3 m with 100 m to braking at 40 m/s takes 2.2 s, about 1.36 m/s,
            // within 0.4..2.
            return Mathf.Clamp(Mathf.Abs(aim) / time, RejoinMinRate, LaneRate);
        }

        private static string Short(CarState c)
        {
            if (c == null) return "-";
            // Log names are the id's first eight characters, or "-" for no car.
            return c.Id.Length <= 8 ? c.Id : c.Id.Substring(0, 8);
        }
    }
}

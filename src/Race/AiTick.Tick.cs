/*
 * The per-tick core that Prefix calls. It brings every car's CarState up to date with the game
 * (track position, speed, corner phase, finish), finds each car's neighbours, feeds the speed
 * profiles and, once the race moves, runs the cool-down, tactics and space rules for the cars the
 * game updates this tick. Every SummaryEvery seconds of game time it logs the decision counters and
 * what has been learned about the primary track's corners.
 */
using System.Linq;
using BetterAI.Track;
using CircuitSuperstars;
using FireParticipation;
using UnityEngine;

namespace BetterAI.Race;

partial class AiTick
{
    /// <summary>Seconds of Time.time between summary lines.</summary>
    private const float SummaryEvery = 30f;
    /// <summary>Speed in m/s above which a car counts as rolling, which starts the race.</summary>
    private const float RollingSpeed = 1f;
    /// <summary>At most this many cars are kept alongside each car.</summary>
    private const int MaxAlongside = 8;
    private static float _nextSummary;

    static void Tick(RacerAiManager ai)
    {
        // A new manager is a new session: nothing known about its cars carries over.
        if (ai.Pointer != _manager)
        {
            Cars.Clear();
            Active.Clear();
            _raceMoving = false;
            Tactics.Reset();
            _manager = ai.Pointer;
            _nextSummary = Time.time + SummaryEvery;
        }
        _tick++;
        float dt = Time.deltaTime;
        int n = ai.GetNumAi();
        Active.Clear();
        for (int i = 0; i < n; i++) Active.Add(Follow(ai, i, dt));
        foreach (string gone in Cars.Where(kv => kv.Value.SeenTick != _tick).Select(kv => kv.Key).ToList())
            Cars.Remove(gone);

        foreach (var car in Active) FindNeighbours(car);
        Tactics.UpdateCrawl(Active);
        foreach (var car in Active) car.Track.Profile?.Sample(car);
        foreach (var track in Tracks.Values) track.Profile?.MaybeDerive();

        if (_raceMoving)
        {
            var r = ai.updatingIndexRange;
            for (int i = r.start; i < r.start + r.length && i < n; i++)
            {
                if (ai.allAiModes[i] != RacerAiMode.NORMAL) continue;
                var car = Cars[ai.allIds[i].ToString()];
                car.RuleSpeedCap = null;
                car.SpeedCap = null;
                if (car.Finished && CoolDown.Enabled && car.LaneOverride == null)
                {
                    ApplyCoolDown(ai, car);
                    continue;
                }
                if (Tactics.Enabled) Tactics.Update(car, dt);
                if (!SpaceRules.Enabled) continue;
                float? follow = SpaceRules.FollowCap(car), door = SpaceRules.DoorCap(car), inside = SpaceRules.InsideLineCap(car);
                if (follow != null) SpaceRules.Following++;
                if (inside != null) SpaceRules.InsideBrakes++;
                car.SpeedCap = SpaceRules.Min(SpaceRules.Min(follow, door), inside);
                ApplySpaceRules(ai, car);
            }
        }

        if (Time.time >= _nextSummary)
        {
            _nextSummary = Time.time + SummaryEvery;
            LogSummary();
        }
    }

    /// <summary>The state of the car at index i, brought up to date with the game.</summary>
    static CarState Follow(RacerAiManager ai, int i, float dt)
    {
        int id = ai.allIds[i];
        string key = id.ToString();
        if (!Cars.TryGetValue(key, out var car)) Cars[key] = car = new CarState { Id = key };
        CCRSpline2D spline = ai.allPaths[i].Spline;
        TrackModel track = TrackFor(spline);
        if (!car.Measured) Measure(car, ai.allAutomobiles[i]);

        var vectors = ai.allVehicle2DVectors[i];
        // A car seen before on this track moves on from where it was; otherwise it starts afresh.
        bool known = car.Track == track;
        int hint = known ? car.Hint : -1;
        var (s, d) = track.Project(vectors.position, ref hint);
        if (known && Mathf.Abs(track.DeltaS(car.S, s)) > RestartJump)
        {
            // Put back somewhere else: a fresh state that keeps the measured size.
            Cars[key] = car = new CarState { Id = key, Length = car.Length, Width = car.Width, Measured = true };
            known = false;
        }
        if (known)
        {
            car.Travelled += track.DeltaS(car.S, s);
            car.DRate = dt > 0f ? (d - car.D) / dt : 0f;
        }
        car.AiIndex = i;
        car.SeenTick = _tick;
        car.Mode = ai.allPaceModes[i];
        car.Skill = ai.allSkills[i];
        car.Track = track;
        car.RaceSpline = spline.Pointer;
        car.Hint = hint;
        car.S = s;
        car.D = d;
        car.Speed = vectors.velocity.magnitude;
        car.OnTrack = track.OnTrack(s, d);
        car.SteerLead = ai.allDriveTargets[i].distanceToSteerTarget;
        car.Corner = track.CornerAtOrAhead(s);
        car.PrevPhase = car.Phase;
        car.Phase = CornerPhase.Straight;
        car.ToCorner = float.PositiveInfinity;
        if (car.Corner is { } corner)
        {
            if (track.DeltaS(corner.Start, s) >= 0f && track.DeltaS(s, corner.End) >= 0f)
            {
                car.ToCorner = 0f;
                car.Phase = track.DeltaS(s, corner.Apex) > 0f ? CornerPhase.Entry : CornerPhase.Exit;
            }
            else
            {
                car.ToCorner = track.Closed ? track.WrapS(corner.Start - s) : corner.Start - s;
                // Braking from the corner's brake point, where that lies before its start.
                float brakeLead = track.DeltaS(Tactics.BrakePoint(track, corner), corner.Start);
                if (brakeLead > 0f && car.ToCorner <= brakeLead) car.Phase = CornerPhase.Braking;
            }
        }
        if (!car.Finished && ParticipationManager.Instance != null && ParticipationManager.Instance.HasFinished(id))
            Finish(car, car.Speed, "took the flag");
        if (car.Speed > RollingSpeed) _raceMoving = true;
        return car;
    }

    /// <summary>The nearest cars wholly ahead and behind on the same track, and the cars alongside.</summary>
    static void FindNeighbours(CarState car)
    {
        car.Ahead = car.Behind = null;
        car.GapAhead = car.GapBehind = float.PositiveInfinity;
        car.AlongsideCars.Clear();
        TrackModel track = car.Track;
        foreach (var other in Active)
        {
            if (other == car || other.Track != track) continue;
            // Bumper gaps: the centre distance less half of both lengths.
            float ds = track.DeltaS(car.S, other.S), reach = (car.Length + other.Length) * 0.5f;
            if (ds > reach)
            {
                if (ds - reach < car.GapAhead) (car.Ahead, car.GapAhead) = (other, ds - reach);
            }
            else if (ds < -reach)
            {
                if (-ds - reach < car.GapBehind) (car.Behind, car.GapBehind) = (other, -ds - reach);
            }
            else if (car.AlongsideCars.Count < MaxAlongside)
            {
                int side = other.D > car.D ? 1 : -1;
                float overlap = Mathf.Min(car.Length * 0.5f, ds + other.Length * 0.5f) - Mathf.Max(-car.Length * 0.5f, ds - other.Length * 0.5f);
                car.AlongsideCars.Add(new Alongside
                {
                    Other = other,
                    Side = side,
                    SideGap = Mathf.Abs(other.D - car.D) - (car.Width + other.Width) * 0.5f,
                    NoseAlong = Mathf.Clamp01(overlap / car.Length),
                    Inside = car.Corner is { } corner && side == corner.Direction,
                });
            }
        }
    }

    static void LogSummary()
    {
        string corners = _primary?.Profile == null ? ""
            : $"; corners of '{_primary.Name}':\n  {string.Join("\n  ", _primary.Profile.Corners)}{Tactics.CornerReport(_primary)}";
        Plugin.Logger.LogInfo($"Summary at {Time.time:0} s. Space rules: moved {SpaceRules.Moved}, no room {SpaceRules.NoRoom}, following {SpaceRules.Following}, " +
                              $"tighter line {SpaceRules.Tighter}, inside brakes {SpaceRules.InsideBrakes}, door back-offs {SpaceRules.DoorBackOffs}. " +
                              $"Tactics: covers {Tactics.Covers} ({Tactics.CoversTooLate} too late), attacks inside {Tactics.AttacksInside} outside {Tactics.AttacksOutside}, " +
                              $"switches {Tactics.Switches}, tows {Tactics.Tows}, tow breaks {Tactics.BreakTows}, passes {Tactics.Passes} ({Tactics.PassesBlocked} blocked, " +
                              $"{Tactics.PassesDeclined} declined), pull-outs {Tactics.PullOuts}, boxed {Tactics.Boxed}, flat-out ticks {Tactics.FlatTicks}, " +
                              $"give-ways {Tactics.GiveWays}, waits {Tactics.Waits}, dive ticks {Tactics.DiveTicks}, late brakes {Tactics.LateBrakes}, " +
                              $"opportunities {Tactics.Opportunities}{corners}");
    }
}

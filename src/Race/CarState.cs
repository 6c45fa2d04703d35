/*
 * Holds one car's state between planner ticks as plain mutable fields, with no behaviour of its
 * own. S and D are track coordinates in the TrackModel sense, and Hint is the index passed by
 * reference to TrackModel.Project; its initial -1 makes the first projection a full scan. Fields
 * typed CarState (Ahead, Behind, PassTarget, ConcedeTo, SwitchbackOn) hold references to other
 * cars' live state objects, so changes made through one car are visible from the cars that point
 * at it.
 */
using System.Collections.Generic;
using BetterAI.Track;
using CircuitSuperstars;

namespace BetterAI.Race
{
    /// <summary>Everything the plan needs to know about one car between ticks.</summary>
    internal sealed class CarState
    {
        public string Id;
        public int AiIndex;
        public float Skill = 0.75f;
        /// <summary>The car's speed over the profile's on clear straights, learned by Tactics.SamplePace; NaN until the first sample.</summary>
        public float PaceRatio = float.NaN;
        public float Length = 4.5f, Width = 1.9f;
        public TrackModel Track;
        public int Hint = -1;
        public bool OnTrack = true;

        /// <summary>
        /// Same convention as TrackModel.Project: S is distance along the centreline in metres and
        /// D is positive to the left.
        /// </summary>
        public float S, D;
        public float Speed;
        public RacerAiMode Mode;
        public bool IsPlayer;

        /// <summary>Lateral offset forced on the car's path, if any.</summary>
        public float? LaneOverride;
        public float LaneTarget;
        public float? SpeedCap;

        public Intent Intent;
        public float? IntentD;
        /// <summary>
        /// The lateral offset the car is steered to, eased toward IntentD; null leaves the game's line.
        /// </summary>
        public float? AimD;
        public int MovesThisStraight;

        public CarState PassTarget;
        public int PassSide;
        public float PassSwitchAfter;
        public float ToBrake;
        public float SlowSince;
        public float PassMargin;
        /// <summary>Last tick's phase, so a transition can be detected once rather than every tick.</summary>
        public CornerPhase PrevPhase;
        /// <summary>A faster car we are holding up.</summary>
        public CarState ConcedeTo;
        /// <summary>A faster car behind we are giving the switchback to.</summary>
        public CarState SwitchbackOn;
        /// <summary>The corner each coupling came from.</summary>
        public Corner? SwitchbackCorner;
        public Corner? ConcedeCorner;
        /// <summary>When the coupling began (Running seconds).</summary>
        public float ConcedeSince;
        /// <summary>When we last sent a corner aim (Running seconds).</summary>
        public float LastAimTime;
        /// <summary>
        /// Both start at -1, below any valid list index.
        /// </summary>
        public int WaitCorner = -1;
        public int IntentCorner = -1;

        /// <summary>
        /// A pointer-sized integer, 0 until assigned.
        /// </summary>
        public nint RaceSpline;

        /// <summary>Set when this car has finished the race.</summary>
        public bool Finished;
        public float FinishTime;
        /// <summary>Speed at the moment of crossing.</summary>
        public float FinishSpeed;
        public float CoolDownSpeed;
        public float NextCoolDownLog;
        /// <summary>Distance ahead of a finisher to continue steering along the racing line.</summary>
        public float SteerLead;
        /// <summary>Speed ceiling from the space rules this tick (null = don't cap).</summary>
        public float? RuleSpeedCap;

        public CornerPhase Phase;
        public Corner? Corner;
        public float ToCorner;
        public bool BoxedIn;

        /// <summary>The tick this car last appeared in the scan.</summary>
        public int SeenTick;
        /// <summary>
        /// Starts at -1 like Hint, the value Project treats as having no previous match.
        /// </summary>
        public int TargetHint = -1;
        /// <summary>
        /// Each neighbour reference is paired with its gap field; both are plain fields that hold
        /// whatever was last assigned.
        /// </summary>
        public CarState Ahead, Behind;
        public float GapAhead, GapBehind;

        /// <summary>Lateral rate since last tick.</summary>
        public float DRate;
        /// <summary>Distance covered since the run began.</summary>
        public float Travelled;
        /// <summary>False until AiTick.Measure has looked at the car's colliders.</summary>
        public bool Measured;
        /// <summary>The car's track spline has been cleared.</summary>
        public bool Ghosted;
        /// <summary>The spline nodes as Plan last left them.</summary>
        public nint[] GhostKeys;

        /// <summary>This car's alongside pairs for the current check (≤8). Allocated once, not per car per check.</summary>
        public readonly List<Alongside> AlongsideCars = new(8);
    }
}

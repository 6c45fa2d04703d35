/*
 * Stand-in for the game's AI racing and its participation layer. RacerAiManager holds the per-car
 * arrays and runs one frame in Update: for the cars in the updating range it sets each drive target
 * (a point on the car's path a look-ahead ahead), then calls CalcControlValuesForUpdatingAi, which
 * sets throttle and brake toward the speed the path's curvature allows for the car's skill and pace
 * mode, and the steer toward the drive target; then it moves every car and counts its laps. After
 * its last lap a car is finished, and from then on the game's AI stops it hard (isStop).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FireParticipation;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CircuitSuperstars
{
    public enum RacerAiMode { NORMAL, Fast, Circle }

    public struct AiDriveTarget
    {
        public Vector2 targetSteerPosition;
        public float distanceToSteerTarget;
        public Vector2 directionToSteerTarget;
        public bool isStop;
        public float speedMultiplier;
    }

    public struct AiControlValues
    {
        public float throttle, brake, steer;
    }

    public struct Vehicle2DVectors
    {
        public Vector2 position, velocity;
    }

    public struct IndexRange
    {
        public int start, length;
    }

    public class RacerAiManager : Il2CppObjectBase
    {
        /// <summary>Every car's lateral grip, full braking, drive (m/s²), top speed (m/s) and rolling drag (m/s²).</summary>
        const float Grip = 14f, Braking = 10f, Drive = 7f, TopSpeed = 65f, Rolling = 0.3f;
        /// <summary>How far ahead on its path a car steers: a minimum, and metres per m/s.</summary>
        const float LookAhead = 8f, LookAheadPerSpeed = 0.5f;
        /// <summary>How far ahead the AI looks for the corners it must brake for.</summary>
        const float BrakeHorizon = 250f;

        public readonly Il2CppStructArray<int> allIds;
        public readonly Il2CppStructArray<AiDriveTarget> allDriveTargets;
        public readonly Il2CppStructArray<AiControlValues> allControlValues;
        public readonly Il2CppStructArray<Vehicle2DVectors> allVehicle2DVectors;
        /// <summary>NORMAL where the AI drives the car.</summary>
        public readonly Il2CppStructArray<RacerAiMode> allAiModes;
        /// <summary>The pace the AI drives a car at: Fast or Circle.</summary>
        public readonly Il2CppStructArray<RacerAiMode> allPaceModes;
        public readonly Il2CppStructArray<float> allSkills;
        public readonly Il2CppStructArray<float> allForceMultipliers;
        public readonly Il2CppReferenceArray<AIPath> allPaths;
        /// <summary>Each car's body, which holds its colliders.</summary>
        public readonly Il2CppReferenceArray<Component> allAutomobiles;
        public IndexRange updatingIndexRange;

        readonly int _laps;
        readonly Route[] _routes;
        readonly int[] _at, _lapsDone;
        readonly Vector2[] _heading;
        readonly Dictionary<CCRSpline2D, Route> _routeOf = new();
        int _count;

        public RacerAiManager(int capacity, int laps)
        {
            allIds = new(capacity);
            allDriveTargets = new(capacity);
            allControlValues = new(capacity);
            allVehicle2DVectors = new(capacity);
            allAiModes = new(capacity);
            allPaceModes = new(capacity);
            allSkills = new(capacity);
            allForceMultipliers = new(capacity);
            allPaths = new(capacity);
            allAutomobiles = new(capacity);
            _laps = laps;
            _routes = new Route[capacity];
            _at = new int[capacity];
            _lapsDone = new int[capacity];
            _heading = new Vector2[capacity];
            ParticipationManager.Instance = new ParticipationManager();
        }

        public int GetNumAi() => _count;

        public int LapsDone(int i) => _lapsDone[i];

        /// <summary>Adds an AI car on a path, where its body stands and heading its way, rolling at a speed.</summary>
        public int AddCar(int id, AIPath path, Component body, RacerAiMode paceMode, float skill, float speed)
        {
            int i = _count++;
            (allIds[i], allPaths[i], allAutomobiles[i]) = (id, path, body);
            (allAiModes[i], allPaceModes[i], allSkills[i], allForceMultipliers[i]) = (RacerAiMode.NORMAL, paceMode, skill, 1f);
            Vector3 p = body.transform.position, f = body.transform.forward;
            _heading[i] = new Vector2(f.x, f.z);
            allVehicle2DVectors[i] = new Vehicle2DVectors { position = new Vector2(p.x, p.z), velocity = _heading[i] * speed };
            if (!_routeOf.TryGetValue(path.Spline, out _routes[i])) _routes[i] = _routeOf[path.Spline] = new Route(path.Spline);
            _at[i] = _routes[i].Nearest(allVehicle2DVectors[i].position, -1);
            updatingIndexRange = new IndexRange { start = 0, length = _count };
            return i;
        }

        /// <summary>One frame of dt seconds.</summary>
        public void Update(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            for (int i = updatingIndexRange.start; i < updatingIndexRange.start + updatingIndexRange.length && i < _count; i++)
            {
                var v = allVehicle2DVectors[i];
                Vector2 target = _routes[i].Ahead(_at[i], LookAhead + LookAheadPerSpeed * v.velocity.magnitude), to = target - v.position;
                allDriveTargets[i] = new AiDriveTarget
                {
                    targetSteerPosition = target, distanceToSteerTarget = to.magnitude, directionToSteerTarget = to.normalized,
                    speedMultiplier = 1f, isStop = ParticipationManager.Instance.HasFinished(allIds[i]),
                };
            }
            CalcControlValuesForUpdatingAi();
            for (int i = 0; i < _count; i++) Move(i, dt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalcControlValuesForUpdatingAi()
        {
            for (int i = updatingIndexRange.start; i < updatingIndexRange.start + updatingIndexRange.length && i < _count; i++)
            {
                if (allAiModes[i] != RacerAiMode.NORMAL) continue;
                var target = allDriveTargets[i];
                float speed = allVehicle2DVectors[i].velocity.magnitude;
                var c = new AiControlValues();
                if (target.isStop) c.brake = 1f;
                else
                {
                    float share = (allPaceModes[i] == RacerAiMode.Fast ? 0.95f : 0.85f) * (0.85f + 0.15f * allSkills[i]);
                    float wanted = _routes[i].SpeedAhead(_at[i], Grip * share, 0.9f * Braking * share, BrakeHorizon) * target.speedMultiplier;
                    if (speed < wanted) c.throttle = Mathf.Clamp01((wanted - speed) * 0.5f);
                    else c.brake = Mathf.Clamp01((speed - wanted) * 0.3f);
                }
                // Pure pursuit: the turn rate that arcs through the steer target.
                Vector2 h = _heading[i], d = target.directionToSteerTarget;
                float yaw = 2f * speed * (h.x * d.y - h.y * d.x) / Mathf.Max(target.distanceToSteerTarget, 1f);
                c.steer = Mathf.Clamp(yaw / YawLimit(speed), -1f, 1f);
                allControlValues[i] = c;
            }
        }

        static float YawLimit(float speed) => Mathf.Min(1.5f, Grip / Mathf.Max(speed, 1f));

        void Move(int i, float dt)
        {
            var c = allControlValues[i];
            var v = allVehicle2DVectors[i];
            float speed = v.velocity.magnitude;
            speed = Mathf.Max(0f, speed + (c.throttle * Drive * (1f - speed / TopSpeed) - c.brake * Braking - Rolling) * dt);
            // Positive steer turns left, counter-clockwise seen from above.
            float turn = c.steer * YawLimit(speed) * dt, cos = System.MathF.Cos(turn), sin = System.MathF.Sin(turn);
            Vector2 h = _heading[i];
            h = _heading[i] = new Vector2(h.x * cos - h.y * sin, h.x * sin + h.y * cos).normalized;
            v.velocity = h * speed;
            v.position += v.velocity * dt;
            allVehicle2DVectors[i] = v;
            var body = allAutomobiles[i].transform;
            body.position = new Vector3(v.position.x, body.position.y, v.position.y);
            body.forward = new Vector3(h.x, 0f, h.y);
            int was = _at[i];
            _at[i] = _routes[i].Nearest(v.position, was);
            if (_routes[i].Crossed(was, _at[i]) && ++_lapsDone[i] == _laps) ParticipationManager.Instance.Finish(allIds[i]);
        }

        /// <summary>A path sampled about every metre, with its radius at each sample.</summary>
        sealed class Route
        {
            readonly Vector2[] _p;
            readonly float[] _step, _radius;
            readonly bool _closed;

            public Route(CCRSpline2D spline)
            {
                var pts = new List<Vector2>();
                for (int s = 0; s < spline.NumPoints - 1; s++)
                {
                    int n = Mathf.Max(1, Mathf.CeilToInt((spline.GetPosition(s + 1) - spline.GetPosition(s)).magnitude));
                    for (int k = 0; k < n; k++) pts.Add(spline.Evaluate(s, (float)k / n));
                }
                Vector2 last = spline.GetPosition(spline.NumPoints - 1);
                _closed = (last - pts[0]).magnitude < 1f;
                if (!_closed) pts.Add(last);
                _p = pts.ToArray();
                _step = new float[_p.Length];
                _radius = new float[_p.Length];
                for (int i = 0; i < _p.Length; i++)
                {
                    _step[i] = (_p[Index(i + 1)] - _p[i]).magnitude;
                    // The turn between the chords 4 samples back and ahead; R = mean chord / turn.
                    Vector2 a = _p[i] - _p[Index(i - 4)], b = _p[Index(i + 4)] - _p[i];
                    float turn = Mathf.Abs(Mathf.Atan2(a.x * b.y - a.y * b.x, Vector2.Dot(a, b)));
                    _radius[i] = turn > 1e-4f ? (a.magnitude + b.magnitude) * 0.5f / turn : 1e4f;
                }
            }

            int Index(int i) => _closed ? (i % _p.Length + _p.Length) % _p.Length : Mathf.Clamp(i, 0, _p.Length - 1);

            public int Nearest(Vector2 pos, int hint)
            {
                int best = 0;
                float bestSq = float.MaxValue;
                int from = hint < 0 ? 0 : hint - 30, to = hint < 0 ? _p.Length - 1 : hint + 60;
                for (int k = from; k <= to; k++)
                {
                    float sq = (_p[Index(k)] - pos).sqrMagnitude;
                    if (sq < bestSq) (bestSq, best) = (sq, Index(k));
                }
                return best;
            }

            public Vector2 Ahead(int i, float metres)
            {
                for (float d = 0f; d < metres && (_closed || i < _p.Length - 1); i = Index(i + 1)) d += _step[i];
                return _p[i];
            }

            /// <summary>The highest speed from which every bend within the horizon can still be taken.</summary>
            public float SpeedAhead(int i, float grip, float braking, float horizon)
            {
                float best = float.MaxValue;
                for (float d = 0f; d <= horizon; i = Index(i + 1))
                {
                    best = Mathf.Min(best, Mathf.Sqrt(grip * _radius[i] + 2f * braking * d));
                    if (!_closed && i == _p.Length - 1) break;
                    d += _step[i];
                }
                return best;
            }

            /// <summary>Whether a move between two samples crossed the start of a closed path.</summary>
            public bool Crossed(int from, int to) => _closed && from > _p.Length * 3 / 4 && to < _p.Length / 4;
        }
    }
}

namespace FireParticipation
{
    /// <summary>The game's participation layer: which participants have finished the race.</summary>
    public class ParticipationManager
    {
        readonly HashSet<int> _finished = new();

        public static ParticipationManager Instance { get; set; }

        public bool HasFinished(int participantId) => _finished.Contains(participantId);
        public void Finish(int participantId) => _finished.Add(participantId);
    }
}

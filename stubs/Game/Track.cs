/*
 * Stand-in for the game's track data: the AI path (a Catmull-Rom spline through design points with
 * float channels such as the road widths, sampled per segment), the manager that holds the paths,
 * the racing systems config with its layer masks, penalty triggers, and the dynamic track data
 * whose terrain material lookup tells the surface at a point.
 */
using System.Collections.Generic;
using FireMatCat;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CircuitSuperstars
{
    public class CCRSpline2D : Il2CppObjectBase
    {
        readonly Vector2[] _points;
        readonly List<string> _channelNames = new();
        readonly List<float[]> _channels = new();

        public CCRSpline2D(Vector2[] points) => _points = points;

        public int NumPoints => _points.Length;
        public Vector2 GetPosition(int index) => _points[index];

        /// <summary>Adds a channel holding one value per point.</summary>
        public void AddFloatChannel(string name, float[] values)
        {
            _channelNames.Add(name);
            _channels.Add(values);
        }

        public int IndexOfFloatChannel(string name) => _channelNames.IndexOf(name);

        /// <summary>The channel between point <paramref name="segment"/> (t = 0) and the next (t = 1).</summary>
        public float SampleFloatChannel(int channel, int segment, float t)
        {
            float[] c = _channels[channel];
            return Mathf.Lerp(c[segment], c[Mathf.Min(segment + 1, c.Length - 1)], t);
        }

        /// <summary>The curve between point <paramref name="segment"/> (t = 0) and the next (t = 1).</summary>
        public Vector2 Evaluate(int segment, float t)
        {
            int last = _points.Length - 1;
            Vector2 p1 = _points[segment], p2 = _points[Mathf.Min(segment + 1, last)];
            Vector2 p0 = segment > 0 ? _points[segment - 1] : 2f * p1 - p2;
            Vector2 p3 = segment + 2 <= last ? _points[segment + 2] : 2f * p2 - p1;
            // Cubic Hermite form with Catmull-Rom tangents.
            Vector2 m1 = (p2 - p0) * 0.5f, m2 = (p3 - p1) * 0.5f;
            float t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * p1 + (t3 - 2 * t2 + t) * m1 + (-2 * t3 + 3 * t2) * p2 + (t3 - t2) * m2;
        }
    }

    public class AIPath : Component
    {
        public const string LeftWidthChannelName = "LeftWidth";
        public const string RightWidthChannelName = "RightWidth";

        public CCRSpline2D Spline { get; set; }
    }

    public class AITrackDataManager : Object
    {
        public static AITrackDataManager Instance { get; set; }

        public Il2CppReferenceArray<AIPath> Paths { get; set; }
    }

    public class RacingSystemsConfig : Object
    {
        public static RacingSystemsConfig Instance { get; set; }

        /// <summary>Layers the wheels stand on.</summary>
        public LayerMask wheelRaycastLayerMask;
        /// <summary>Layers of the barriers that push cars back.</summary>
        public LayerMask wallAssistPenaltyLayerMask;
    }

    /// <summary>Marks a zone beside the track where cutting is penalised; its colliders are the zone.</summary>
    public class PenaltyTrigger : Component
    {
    }

    public class TrackData : Object
    {
        public static TrackData DynamicTrackData { get; set; }

        public TerrainMaterialData TerrainMaterialData { get; set; }
    }
}

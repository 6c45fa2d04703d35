/*
 * Measures a car from its colliders: the size, along and across the car's heading, of the box that
 * holds every enabled, non-trigger collider under its body. AiTick.Measure decides whether the
 * result is plausible enough to use.
 */
using UnityEngine;

namespace BetterAI.Race;

internal static class CarDims
{
    /// <summary>
    /// Metres out from a collider's centre of the probe points whose closest points on the collider
    /// are its extremes along and across the heading.
    /// </summary>
    private const float Probe = 1000f;

    /// <summary>Length and width in metres and the number of colliders used; all 0 with none.</summary>
    public static (float length, float width, int colliders) Measure(Component automobile)
    {
        Transform body = automobile.transform;
        Vector3 forward = body.forward, right = body.right;
        float front = float.MinValue, back = float.MaxValue, rightEdge = float.MinValue, leftEdge = float.MaxValue;
        int used = 0;
        foreach (var col in automobile.GetComponentsInChildren<Collider>())
        {
            if (!col.enabled || col.isTrigger) continue;
            used++;
            Vector3 centre = col.bounds.center;
            foreach (var dir in new[] { forward, -forward, right, -right })
            {
                Vector3 p = col.ClosestPoint(centre + dir * Probe) - body.position;
                float along = Vector3.Dot(p, forward), across = Vector3.Dot(p, right);
                front = Mathf.Max(front, along);
                back = Mathf.Min(back, along);
                rightEdge = Mathf.Max(rightEdge, across);
                leftEdge = Mathf.Min(leftEdge, across);
            }
        }
        return used == 0 ? (0f, 0f, 0) : (front - back, rightEdge - leftEdge, used);
    }
}

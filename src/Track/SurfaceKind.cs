using FireMatCat;
using FireMatCat.RoadTrafficSystem;
using UnityEngine;

namespace BetterAI.Track;

/// <summary>
/// Surface categories stored as a byte; None, the zero value, is the default.
/// </summary>
internal enum SurfaceKind : byte {
    None,
    Road,
    Kerb,
    Off,
    Penalty,
}

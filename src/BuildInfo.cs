/*
 * Holds the mod's version string as a compile-time constant.
 */
namespace BetterAI;

internal static class BuildInfo {
    public const string Version = "0.1.0";
}

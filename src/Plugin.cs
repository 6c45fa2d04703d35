/*
 * Reads the plugin's three racing options once at load, then applies every Harmony patch in the
 * assembly. Each option comes from the config file and is then forced off when its environment
 * variable is "0". A global disable variable returns before anything is bound or patched.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BetterAI.Race;
using HarmonyLib;

namespace BetterAI;

/// <summary>
/// Better AI for a Unity IL2CPP racing game. Three options, each of which can also be switched off
/// through an environment variable:
///
///  - Space rules (<c>SpaceRules</c>): AI cars leave a car width to any car alongside them instead of
///    turning in on it.
///  - Tactics (<c>Tactics</c>, needs space rules): on straights AI cars cover the inside, attack on the
///    side with room and sit in the tow.
///  - Relaxed cool-down (<c>RelaxedCoolDown</c>): after the finish, cars coast down and drive a relaxed,
///    spaced-out lap instead of braking hard.
///
/// BETTERAI_DISABLE=1 leaves the game's own AI untouched.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.betterai.iracingarcade";
    public const string Name = "BetterAI";
    public const string Version = "0.1.0";

    /// <summary>
    /// Set from the plugin's Log at the start of Load, so it is null until Load runs.
    /// </summary>
    internal static ManualLogSource Logger;

    private Harmony _harmony;

    public override void Load()
    {
        Logger = Log;

        // Checked first, so when it is set no config entries are bound and no patches are applied.
        if (System.Environment.GetEnvironmentVariable("BETTERAI_DISABLE") == "1")
        {
            Logger.LogInfo($"{Name} {Version} loaded but disabled (BETTERAI_DISABLE=1): the game's own AI runs untouched");
            return;
        }

        // Config.Bind creates the entry with this default when the config file lacks it, and
        // otherwise returns the stored value.
        SpaceRules.Enabled = Config.Bind(
            "Racing",
            "SpaceRules",
            true,
            "AI cars leave a car width to any car alongside them instead of turning in on it.").Value;

        // Only "0" changes anything, so the variable can turn an option off but never on.
        if (System.Environment.GetEnvironmentVariable("BETTERAI_SPACE_RULES") == "0") SpaceRules.Enabled = false;

        // This short-circuits: with space rules off, the Tactics entry is never bound and tactics
        // stay off, whatever the config file says.
        Tactics.Enabled = SpaceRules.Enabled && Config.Bind(
            "Racing",
            "Tactics",
            true,
            "On straights AI cars cover the inside, attack on the side with room and sit in the tow (needs SpaceRules).").Value;

        if (System.Environment.GetEnvironmentVariable("BETTERAI_TACTICS") == "0") Tactics.Enabled = false;

        CoolDown.Enabled = Config.Bind(
            "Racing",
            "RelaxedCoolDown",
            true,
            "After the finish, cars coast down and drive a relaxed, spaced-out lap instead of braking hard.").Value;

        if (System.Environment.GetEnvironmentVariable("BETTERAI_COOLDOWN") == "0") CoolDown.Enabled = false;


        Logger.LogInfo($"Space rules {(SpaceRules.Enabled ? "on" : "off")}, tactics {(Tactics.Enabled ? "on" : "off")}, " +
            $"cool-down {(CoolDown.Enabled ? "on" : "off")}"
            );

        // The Harmony ID is the plugin Guid. PatchAll runs after every flag above has its final
        // value.
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(Plugin).Assembly);

        Logger.LogInfo($"{Name} {Version} loaded");
    }
}

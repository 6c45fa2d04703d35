/*
 * Job 1, loading: the options of section [Racing], their environment variables, and the patches.
 */
using System;
using System.IO;
using BetterAI;
using BetterAI.Race;
using CircuitSuperstars;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// The null-conditional makes an unpatched method count as not patched, since Harmony's
    /// GetPatchInfo gives null for a method with no patches.
    /// </summary>
    static bool Patched() =>
        Harmony.GetPatchInfo(typeof(RacerAiManager).GetMethod(nameof(RacerAiManager.CalcControlValuesForUpdatingAi)))?.Prefixes.Count > 0;

    [Fact]
    public void EmptyConfigGetsTheThreeEntriesWithDefaultsAndThePatchIsApplied()
    {
        // No config text is passed, so the fresh folder has no file and all three entries must be
        // written with their defaults.
        Harness.Load();

        string config = File.ReadAllText(Harness.ConfigFile);
        Assert.Contains("[Racing]", config);
        Assert.Contains("SpaceRules = true", config);
        Assert.Contains("Tactics = true", config);
        Assert.Contains("RelaxedCoolDown = true", config);
        Assert.True(SpaceRules.Enabled && Tactics.Enabled && CoolDown.Enabled);
        Assert.True(Patched());
        Assert.Contains("Space rules on, tactics on, cool-down on", Harness.Log.ToString());
    }
}

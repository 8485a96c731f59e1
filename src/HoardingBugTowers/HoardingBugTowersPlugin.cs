using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace HoardingBugTowers;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class HoardingBugTowersPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.calrilix.hoardingbugtowers";
    public const string PluginName = "Hoarding Bug Towers";
    public const string PluginVersion = "0.4.2";

    /// <summary>
    /// Chance per attempt for a guarding bug. Each bug attempts at most once every 2 seconds.
    /// </summary>
    internal const float StackChance = 0.15f;
    internal const float TripleChance = 0.45f;
    // Distance above the lower bug for each tower level.
    internal const float StackHeight = 1.3f;
    internal const float StackJitter = 0.15f;

    /// <summary>
    /// Guarding towers last 1–22 seconds. Scrambling towers use 0.5 to ScrambleStackSeconds.
    /// </summary>
    internal const float MinStackSeconds = 1f;
    internal const float MaxStackSeconds = 22f;
    internal const float FollowSmoothTime = 0.13f;
    internal const float DismountSmoothTime = 0.35f;
    internal const float DismountNudgeDistance = 0.8f;
    internal const float AggroNudgeUp = 0.18f;
    internal const float GuardRadius = 20f;
    internal const float CrowdedStackChance = 0.35f;
    internal const int CrowdedBugCount = 3;
    internal const float CrowdedRadius = 5f;
    internal const float ScrambleStackSeconds = 3.5f;
    // A small chance for an established tower to admit another rider,
    // up to MaxRiders bugs on top of the base.
    internal const float GrowStackChance = 0.08f;
    internal const int MaxRiders = 2;

    internal static ManualLogSource Log;

    private void Awake()
    {
        // Assigned before patching, so patched methods can log from their first call.
        Log = Logger;
        new Harmony(PluginGuid).PatchAll();

        Logger.LogInfo($"{PluginName} {PluginVersion} has loaded!");
    }
}

/*
 * Relies on SceneTest's static setup having loaded the plug-in. It checks that the banner was
 * logged and that Harmony holds a postfix owned by the plug-in's GUID on both HoarderBugAI.Update
 * and Terminal.Start.
 */
using HarmonyLib;
using Xunit;

namespace HoardingBugTowers.Tests;

public sealed class PluginTests : SceneTest
{
    public PluginTests()
        : base(1)
    {
    }

    [Fact]
    public void LoadsAndPatchesTheGame()
    {
        Assert.Contains("Hoarding Bug Towers 0.4.2 has loaded!", Log.ToString());
        foreach (System.Reflection.MethodBase method in new[]
        {
            AccessTools.Method(typeof(HoarderBugAI), "Update"),
            AccessTools.Method(typeof(Terminal), "Start")
        })
        {
            Assert.Contains(
                Harmony.GetPatchInfo(method).Postfixes,
                patch => patch.owner == HoardingBugTowersPlugin.PluginGuid);
        }
    }
}

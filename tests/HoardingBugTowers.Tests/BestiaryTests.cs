/*
 * Runs Terminal.Start through the stub engine and checks the plug-in's patch on the hoarding bug's
 * bestiary entry: it rewrites the terminal list's matching node, falls back to other loaded nodes,
 * and warns when nothing matches. NewRun clears the patch's static once-per-run flag, so each case
 * is independent of test order.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HoardingBugTowers.Tests;

public sealed class BestiaryTests : SceneTest
{
    public BestiaryTests()
        : base(1)
    {
    }

    // The patch applies once per run; each case here starts as a new run would.
    private static void NewRun() => AccessTools.Field(typeof(HoardingBugBestiaryPatch), "applied").SetValue(null, false);

    private static TerminalNode Node(string creature) => new TerminalNode { creatureName = creature, displayText = creature };

    private static void StartTerminal(TerminalNodesList nodes)
    {
        new GameObject("Terminal").AddComponent<Terminal>().terminalNodes = nodes;
        Engine.RunFrame(0.02f);
    }

    [Fact]
    public void ReplacesTheTerminalsHoardingBugEntryOnce()
    {
        NewRun();
        TerminalNode loaded = Node("Hoarding bugs");
        TerminalNode hoarder = Node("Hoarding bugs");
        TerminalNode flea = Node("Snare fleas");
        StartTerminal(new TerminalNodesList { allTerminalNodes = { flea, hoarder } });
        // The second Start, with no list, finds the flag set and changes nothing; 'loaded' matches
        // by name yet must stay as it is, since the list held the node to replace.
        StartTerminal(null);

        Assert.StartsWith("Sigurd's danger level: 0%", hoarder.displayText);
        Assert.Equal("Snare fleas", flea.displayText);
        Assert.Equal("Hoarding bugs", loaded.displayText);
    }

    [Fact]
    public void FallsBackToLoadedNodesAndWarnsWhenNoneMatch()
    {
        NewRun();
        // This node is in no terminal list and its name differs in case and number from the
        // others, yet the fallback must still find and rewrite it.
        TerminalNode loaded = Node("HOARDING BUG");
        StartTerminal(null);
        Assert.StartsWith("Sigurd's danger level: 0%", loaded.displayText);

        NewRun();
        // Destroy takes it out of the stub's live objects, so nothing matches and the warning
        // lands in SceneTest's Log.
        Object.Destroy(loaded);
        StartTerminal(new TerminalNodesList { allTerminalNodes = { Node("Snare fleas") } });
        Assert.Contains("Could not find the hoarding bug TerminalNode", Log.ToString());
    }
}

/*
 * Rewrites the display text of one TerminalNode after the Terminal's Start method runs. Nodes are
 * searched first in the Terminal's own terminalNodes list and then among every loaded TerminalNode
 * object. The first node whose creature name contains both "hoard" and "bug" is changed. A static
 * flag skips all later Terminal starts after one success, and a warning is logged only when both
 * searches find no match.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoardingBugTowers;

/// <summary>
/// Replaces the hoarding bug's terminal bestiary text once the Terminal
/// has started. Game types are resolved by name at runtime.
/// </summary>
[HarmonyPatch]
internal static class HoardingBugBestiaryPatch
{
    /// <summary>
    /// The replacement written into the matching node's displayText.
    /// </summary>
    private const string BestiaryText = "Sigurd's danger level: 0%\n\nScientific name: Linepithema-crassus\n\nHoarding bugs (of the order Hymenoptera) are large, social insects. While often found living alone, they have been found to share their nests with members of their own species. They measure a height of 3 feet on average, with bulbous bodies. The thinness of their fluid and blood and the material of their carapaces contributes to their low weight, making them capable of flight with their membranous wings. It also makes their bodies somewhat transparent.\n\nHoarding bugs were given their name due to their territorial nature. Once they have chosen a place as their nest, they will seek to adorn it with any object they can find and will protect these objects as a part of the nest. Hoarding bugs are not so dangerous alone as they are in large hives. However, if left alone, hoarding bugs are surprisingly neutral and pose little danger. wWe love the stupid cuddle bugs.!! - tjhis has been a note from the indomitable Sigurd\n\n/ ????\n\nDATE: TOMORROW, Latest Brindlecoats Scienced discovery:\n\nIt's like a hierarchy. The top of the stack is like the alpha. wolf pack type shit.\nAWOOOOOOOoooo I feel it deep within, itâ€™s just beneath the skkin i must confess tgat i feeel like a monsterrrr\n\nWe have also found a recorded copy of an old cartoon named we bare bears .\n\t-sincerely Tavrin of The Brindlecoats";

    /// <summary>
    /// Set after the first successful replacement and never reset.
    /// </summary>
    private static bool applied;

    private static MethodBase TargetMethod()
    {
        Type terminal = AccessTools.TypeByName("Terminal");
        return terminal == null
            ? null
            : AccessTools.Method(terminal, "Start");
    }

    [HarmonyPostfix]
    private static void TerminalStartPostfix(object __instance)
        => Apply(__instance);

    private static void Apply(object terminal)
    {
        if (applied) return;

        Type nodeType = AccessTools.TypeByName("TerminalNode");
        if (nodeType == null) return;

        FieldInfo creatureName = AccessTools.Field(
            nodeType, "creatureName");
        FieldInfo displayText = AccessTools.Field(
            nodeType, "displayText");

        // If either field is missing, the method stops without the warning at the end.
        if (creatureName == null || displayText == null) return;

        // Prefer the node list held by the Terminal itself.
        // Resources.FindObjectsOfTypeAll is only the fallback.
        FieldInfo terminalNodesField = AccessTools.Field(
            terminal.GetType(), "terminalNodes");

        // Every step of this chain tolerates null: a missing field or value leaves nodes unset and
        // falls through to the global search.
        object terminalNodes = terminalNodesField?.GetValue(terminal);

        FieldInfo allNodesField = terminalNodes == null
            ? null
            : AccessTools.Field(terminalNodes.GetType(), "allTerminalNodes");

        if (allNodesField?.GetValue(terminalNodes) is IEnumerable nodes
            && ApplyToNodes(nodes, creatureName, displayText))
        {
            return;
        }

        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene.
        if (ApplyToNodes(
            Resources.FindObjectsOfTypeAll(nodeType),
            creatureName,
            displayText))
        {
            return;
        }

        HoardingBugTowersPlugin.Log.LogWarning(
            "Could not find the hoarding bug TerminalNode; bestiary text was not changed.");
    }

    /// <summary>
    /// Returns true after changing the first match and leaves any later matches alone. Example:
    /// "Hoarding bug" contains both "hoard" and "bug" when case is ignored, so it matches, while
    /// "Hoarder" alone does not.
    /// </summary>
    private static bool ApplyToNodes(
        IEnumerable nodes,
        FieldInfo creatureName,
        FieldInfo displayText)
    {
        foreach (object node in nodes)
        {
            // Null nodes and names that are not strings are skipped.
            string name = node == null
                ? null
                : creatureName.GetValue(node) as string;
            if (name == null
                || name.IndexOf("hoard", StringComparison.OrdinalIgnoreCase) < 0
                || name.IndexOf("bug", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            displayText.SetValue(node, BestiaryText);
            applied = true;
            HoardingBugTowersPlugin.Log.LogInfo(
                "Updated the hoarding bug Terminal bestiary entry.");
            return true;
        }

        return false;
    }
}

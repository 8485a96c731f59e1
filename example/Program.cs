// Does the host's part: BepInEx's chainloader loads the plug-in, the game starts a host with
// hoarding bugs round a nest, a crowd away from it and a terminal, and frames run.
// Arguments: seconds to run (60) and a random seed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

// The invariant culture makes "0.5" parse the same in every locale.
float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
if (args.Length > 1)
{
    UnityEngine.Random.InitState(int.Parse(args[1], CultureInfo.InvariantCulture));
}

// The game's own code is loaded before the chainloader adds the [BepInPlugin] class.
Assembly.Load("Assembly-CSharp");
// Single throws unless exactly one type in the mod carries [BepInPlugin].
Type pluginType = Assembly.Load("HoardingBugTowers").GetTypes()
    .Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
new GameObject("BepInEx_Manager").AddComponent(pluginType);

new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();

Vector3 nest = new Vector3(10f, 0f, 10f);
List<HoarderBugAI> bugs = new List<HoarderBugAI>();
for (int i = 0; i < 9; i++)
{
    // Four bugs guard the nest; five crowd together 40 m away.
    Vector3 centre = i < 4 ? nest : nest + new Vector3(40f, 0f, 0f);
    GameObject bug = new GameObject($"bug{i + 1}");
    // Offsets on a 0.9 m grid. For example, bug5 (i = 4) starts at (50.9, 0, 10).
    bug.transform.position = centre + new Vector3(i % 3 * 0.9f, 0f, i % 2 * 0.9f);
    bug.AddComponent<NavMeshAgent>();
    bug.AddComponent<Collider>();
    HoarderBugAI ai = bug.AddComponent<HoarderBugAI>();
    // Every bug shares this nest, so the five crowd bugs stand 40 m from their own nest.
    ai.nestPosition = nest;
    bugs.Add(ai);
}

TerminalNode hoarder = new TerminalNode { creatureName = "Hoarding bugs", displayText = "Hoarding bugs ..." };
Terminal terminal = new GameObject("Terminal").AddComponent<Terminal>();
terminal.terminalNodes = new TerminalNodesList
{
    allTerminalNodes = { new TerminalNode { creatureName = "Snare fleas", displayText = "Snare fleas ..." }, hoarder }
};

const int FramesPerSecond = 50;
// At the default 60 s this runs 3000 frames of 0.02 s.
for (int frame = 1; frame <= seconds * FramesPerSecond; frame++)
{
    Engine.RunFrame(1f / FramesPerSecond);
    if (frame == 1)
    {
        // The terminal's Start runs in the first frame, so this shows the bestiary entry as it
        // stands after that.
        Console.WriteLine($"Bestiary: {hoarder.displayText.Split('\n')[0]}");
    }
    // Report once per simulated second.
    if (frame % FramesPerSecond != 0)
    {
        continue;
    }

    IEnumerable<string> riders = bugs
        .Select(bug => (bug, member: bug.GetComponent("BugTowerMember")))
        .Where(pair => pair.member != null)
        .Select(pair => $"{pair.bug.gameObject.name} on "
            + $"{Traverse.Create(pair.member).Field<Component>("lower").Value?.gameObject.name ?? "nothing"}"
            + $" at {pair.bug.transform.position.y:F2} m");
    // "-" stands in when no bug is riding.
    Console.WriteLine($"{frame / FramesPerSecond,3}s: {string.Join(", ", riders.DefaultIfEmpty("-"))}");
}

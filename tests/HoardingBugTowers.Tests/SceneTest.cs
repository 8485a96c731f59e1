using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// The tests share the engine's clock and Harmony's patches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoardingBugTowers.Tests;

// Loads the plug-in once per run as the example does, starts a host, and clears each test's scene.
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// Collects all console output of the run, the plug-in's log included.
    /// </summary>
    internal static readonly StringWriter Log = new();
    internal static readonly Vector3 Nest = new(0f, 0f, 0f);
    private static readonly NetworkManager Host;
    private static readonly GameObject PluginHost;

    static SceneTest()
    {
        // Redirected before the plug-in loads, so its load message is captured.
        Console.SetOut(Log);
        Assembly.Load("Assembly-CSharp");
        Type pluginType = Assembly.Load("HoardingBugTowers").GetTypes()
            .Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
        PluginHost = new GameObject("BepInEx_Manager");
        PluginHost.AddComponent(pluginType);
        Host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Host.StartHost();
    }

    protected SceneTest(int seed)
    {
        UnityEngine.Random.InitState(seed);
    }

    public void Dispose()
    {
        // Destroys everything but the two hosts and their components. Owner-less objects such as
        // TerminalNodes go too, since their owner is null.
        foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(typeof(UnityEngine.Object)))
        {
            GameObject owner = obj as GameObject ?? (obj as Component)?.gameObject;
            if (owner != PluginHost && owner != Host.gameObject)
            {
                UnityEngine.Object.Destroy(obj);
            }
        }
        // A test may have started a client that took over Singleton; this makes the shared host
        // the server again.
        Host.StartHost();
        // Past the mod's 2 s refresh, so the next test's bugs are seen afresh.
        Engine.RunFrame(2f);
    }

    // A hoarding bug on the floor with a solid collider and a trigger.
    internal static HoarderBugAI Bug(float x, float z)
    {
        GameObject bug = new GameObject("bug");
        bug.transform.position = new Vector3(x, 0f, z);
        bug.AddComponent<NavMeshAgent>();
        bug.AddComponent<Collider>();
        bug.AddComponent<Collider>().isTrigger = true;
        HoarderBugAI ai = bug.AddComponent<HoarderBugAI>();
        ai.nestPosition = Nest;
        return ai;
    }

    internal static BugTowerBase[] Towers() => UnityEngine.Object.FindObjectsOfType(typeof(BugTowerBase)).Cast<BugTowerBase>().ToArray();

    internal static void Run(float seconds) => RunUntil(() => false, seconds);

    internal static bool RunUntil(Func<bool> done, float seconds = 60f)
    {
        // 50 frames of 0.02 s per second, so 60 s is 3000 frames. done is checked only after a
        // frame, so at least one frame always runs.
        for (int frame = 0; frame < seconds * 50f; frame++)
        {
            Engine.RunFrame(0.02f);
            if (done())
            {
                return true;
            }
        }
        return false;
    }
}

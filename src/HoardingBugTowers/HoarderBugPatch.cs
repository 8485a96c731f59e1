/*
 * Builds towers of hoarding bugs on the server by hooking each HoarderBugAI Update. Each bug tries
 * at most once every two seconds, against a shared list of all bugs that is refreshed at the same
 * interval. A bug without a tower may start one with one or two riders, while a bug already
 * carrying a tower may take one more. Riders must match the lower bug's nest-guarding state.
 * BugTowerBase on the lower bug holds the rider count that departing BugTowerMember components
 * lower, and it removes itself when none remain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Unity.Netcode;
using HarmonyLib;

namespace HoardingBugTowers;

// Counts the riders currently stacked on a lower bug.
internal sealed class BugTowerBase : MonoBehaviour
{
    internal int Riders { get; private set; }

    /// <summary>
    /// Set to the number of riders placed when the tower is created.
    /// </summary>
    internal void Initialize(int count) => Riders = count;

    internal void AddRider() => Riders++;

    /// <summary>
    /// Called once for each departing rider. At zero the base removes itself, so the lower bug is
    /// no longer treated as a tower and may start a new one.
    /// </summary>
    internal void RiderLeft()
    {
        Riders--;
        if (Riders <= 0)
        {
            Destroy(this);
        }
    }
}

[HarmonyPatch]
internal static class HoarderBugPatch
{
    /// <summary>
    /// Time.time at which each bug, keyed by instance ID, may try again.
    /// </summary>
    private static readonly Dictionary<int, float> NextAttemptByBug = new();
    /// <summary>
    /// All bugs found at the last scan, shared by every bug's attempt until the next refresh.
    /// </summary>
    private static readonly List<Component> BugSnapshot = new();
    /// <summary>
    /// Resolved from the first bug type checked and reused after that.
    /// </summary>
    private static FieldInfo nestPositionField;
    private static float nextSnapshot;

    /// <summary>
    /// Looks up HoarderBugAI.Update by name, and returns null when the type does not exist.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        Type type = AccessTools.TypeByName("HoarderBugAI");
        return type == null
            ? null
            : AccessTools.Method(type, "Update");
    }

    [HarmonyPostfix]
    private static void UpdatePostfix(Component __instance)
    {
        if (__instance == null
            || NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        int bugId = __instance.GetInstanceID();
        if (NextAttemptByBug.TryGetValue(bugId, out float availableAt)
            && Time.time < availableAt)
        {
            return;
        }

        // The next attempt is booked before any work, so a bug that fails to stack still waits two
        // seconds.
        NextAttemptByBug[bugId] = Time.time + 2f;

        // FindObjectsOfType runs at most once every two seconds across all bugs, not once per bug.
        if (Time.time >= nextSnapshot)
        {
            nextSnapshot = Time.time + 2f;
            BugSnapshot.Clear();
            // HoarderBugAI is not referenced directly, so the patched
            // instance's own type is used for the search.
            foreach (UnityEngine.Object obj
                in UnityEngine.Object.FindObjectsOfType(__instance.GetType()))
            {
                if (obj is Component snapshotBug)
                {
                    BugSnapshot.Add(snapshotBug);
                }
            }
        }

        TryCreateStack(__instance, BugSnapshot);
    }

    internal static void TryCreateStack(
        Component lower,
        List<Component> bugs)
    {
        // A rider never becomes the base of another tower.
        if (lower.GetComponent<BugTowerMember>() != null)
        {
            return;
        }

        BugTowerBase towerBase =
            lower.GetComponent<BugTowerBase>();

        // An existing tower is only grown through its shared rider count.
        if (towerBase != null)
        {
            TryGrowStack(lower, towerBase, bugs);
            return;
        }

        List<Component> candidates =
            new List<Component>();

        // Every other free bug within CrowdedRadius (5) counts toward the crowd, but only bugs
        // within 2.2 can ride.
        int nearbyBugCount = 0;
        foreach (Component candidateComponent in bugs)
        {
            if (candidateComponent == lower
                || candidateComponent.GetComponent<BugTowerMember>()
                    != null
                || candidateComponent.GetComponent<BugTowerBase>()
                    != null)
            {
                continue;
            }

            float candidateDistance = Vector3.Distance(
                candidateComponent.transform.position,
                lower.transform.position);

            if (candidateDistance <= HoardingBugTowersPlugin.CrowdedRadius)
            {
                nearbyBugCount++;
            }

            if (candidateDistance > 2.2f)
            {
                continue;
            }

            candidates.Add(candidateComponent);
        }

        if (candidates.Count == 0)
        {
            return;
        }

        // Example: a lower bug 30 units from its nest with three free bugs within 5 units is
        // scrambling, with a stack chance of 0.35. At 10 units from its nest it is guarding, with
        // a chance of 0.15, whatever the crowd.
        bool guarding = IsGuardingNest(lower);
        bool scrambling = !guarding
            && nearbyBugCount >= HoardingBugTowersPlugin.CrowdedBugCount;

        if (!guarding && !scrambling)
        {
            return;
        }

        // A crowd of bugs away from the nest stacks more readily.
        float stackChance = scrambling
            ? HoardingBugTowersPlugin.CrowdedStackChance
            : HoardingBugTowersPlugin.StackChance;

        if (UnityEngine.Random.value > stackChance)
        {
            return;
        }

        // Riders share the lower bug's state: nest guards stack with
        // nest guards, scrambling bugs with scrambling bugs.
        candidates.RemoveAll(candidate => guarding
            ? !IsGuardingNest(candidate)
            : IsGuardingNest(candidate));

        if (candidates.Count == 0)
        {
            return;
        }

        // A bug's index in this list is its tower level: 0 is the base and 1 is the first rider.
        List<Component> stack = new List<Component>
        {
            lower,
            candidates[UnityEngine.Random.Range(0, candidates.Count)]
        };

        // Sometimes a second rider joins the new tower.
        if (UnityEngine.Random.value < HoardingBugTowersPlugin.TripleChance)
        {
            // The second rider is the first other candidate in list order, not a random one.
            foreach (Component candidateComponent in candidates)
            {
                if (candidateComponent != stack[1]
                    && Vector3.Distance(
                        candidateComponent.transform.position,
                        lower.transform.position) <= 2.2f)
                {
                    stack.Add(candidateComponent);
                    break;
                }
            }
        }

        // All riders of a new tower share one release time.
        float minimumLifetime = scrambling
            ? 0.5f
            : HoardingBugTowersPlugin.MinStackSeconds;

        float maximumLifetime = scrambling
            ? HoardingBugTowersPlugin.ScrambleStackSeconds
            : HoardingBugTowersPlugin.MaxStackSeconds;

        // This keeps the range from inverting. Example: scrambling towers last 0.5 to 3.5 seconds
        // and guarding towers 1 to 22.
        maximumLifetime = Math.Max(
            minimumLifetime,
            maximumLifetime);

        float endTime = Time.time + UnityEngine.Random.Range(
            minimumLifetime,
            maximumLifetime);

        BugTowerBase active =
            lower.gameObject.AddComponent<BugTowerBase>();

        // The base counts riders only, so a triple starts at 2.
        active.Initialize(stack.Count - 1);

        for (int level = 1; level < stack.Count; level++)
        {
            BugTowerMember member =
                stack[level].gameObject.AddComponent<BugTowerMember>();

            member.Attach(lower, active, level, endTime);
        }
    }

    private static void TryGrowStack(
        Component lower,
        BugTowerBase towerBase,
        List<Component> bugs)
    {
        // Growth stops at MaxRiders (2) riders, which makes three bugs the tallest tower.
        if (towerBase.Riders >= HoardingBugTowersPlugin.MaxRiders)
        {
            return;
        }

        List<Component> candidates = new List<Component>();

        foreach (Component candidateComponent in bugs)
        {
            if (candidateComponent == lower
                || candidateComponent.GetComponent<BugTowerMember>()
                    != null
                || candidateComponent.GetComponent<BugTowerBase>()
                    != null)
            {
                continue;
            }

            if (Vector3.Distance(
                candidateComponent.transform.position,
                lower.transform.position) <= 2.2f)
            {
                candidates.Add(candidateComponent);
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        bool guarding = IsGuardingNest(lower);

        candidates.RemoveAll(candidate => guarding
            ? !IsGuardingNest(candidate)
            : IsGuardingNest(candidate));

        if (candidates.Count == 0)
        {
            return;
        }

        if (UnityEngine.Random.value
            > HoardingBugTowersPlugin.GrowStackChance)
        {
            return;
        }

        Component rider = candidates[
            UnityEngine.Random.Range(0, candidates.Count)];

        // Example: a tower with one rider places the newcomer at level 2, which is 2.6 above the
        // base. Its own release time of 1 to 22 seconds does not depend on the riders already
        // there.
        int level = towerBase.Riders + 1;
        float maximumLifetime = Math.Max(
            HoardingBugTowersPlugin.MinStackSeconds,
            HoardingBugTowersPlugin.MaxStackSeconds);

        float endTime = Time.time + UnityEngine.Random.Range(
            HoardingBugTowersPlugin.MinStackSeconds,
            maximumLifetime);

        // The count rises before the rider attaches, so its later departure balances it.
        towerBase.AddRider();

        BugTowerMember member = rider.gameObject.AddComponent<BugTowerMember>();
        member.Attach(lower, towerBase, level, endTime);
    }

    /// <summary>
    /// A bug counts as guarding while it is within GuardRadius of the
    /// nest position stored on HoarderBugAI.
    /// </summary>
    private static bool IsGuardingNest(Component bug)
    {
        if (nestPositionField == null)
        {
            nestPositionField = AccessTools.Field(
                bug.GetType(),
                "nestPosition");
        }

        // A missing field or a value that is not a Vector3 means the bug is not guarding.
        if (!(nestPositionField?.GetValue(bug) is Vector3 nestPosition))
        {
            return false;
        }

        return Vector3.Distance(
            bug.transform.position,
            nestPosition) <= HoardingBugTowersPlugin.GuardRadius;
    }
}

/*
 * Places hoarding bugs with SceneTest.Bug and runs the stub engine in 0.02 s frames until a
 * condition holds or a time limit passes. It then checks the towers the plug-in builds, where the
 * bottom bug carries a BugTowerBase and each rider a BugTowerMember, comparing heights, distances
 * and durations with the plug-in's public constants. Seed 7 gives each run the same random draws.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Plugin = HoardingBugTowers.HoardingBugTowersPlugin;

namespace HoardingBugTowers.Tests;

public sealed class TowerTests : SceneTest
{
    /// <summary>
    /// Tolerance in metres for positions read after frames have run, such as a rider's horizontal
    /// offset from the bug below.
    /// </summary>
    private const float Settled = 0.05f;

    public TowerTests()
        : base(7)
    {
    }

    /// <summary>
    /// Both bugs have the origin as their nest and stand 1 m apart there, so they must form one
    /// tower within RunUntil's default 60 s. Whichever bug got the BugTowerBase is returned as the
    /// bottom.
    /// </summary>
    private static (HoarderBugAI Bottom, HoarderBugAI Rider) NestTower()
    {
        HoarderBugAI first = Bug(1f, 0f);
        HoarderBugAI second = Bug(2f, 0f);
        Assert.True(RunUntil(() => Towers().Length == 1));
        return first.GetComponent<BugTowerBase>() != null ? (first, second) : (second, first);
    }

    private static float Height(HoarderBugAI rider, HoarderBugAI bottom) => rider.transform.position.y - bottom.transform.position.y;

    private static float Apart(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    /// <summary>
    /// Every release must restore this: no BugTowerMember, feet at y = 0, the agent resumed with
    /// updatePosition on, and all colliders enabled, the trigger included.
    /// </summary>
    private static void AssertReleased(HoarderBugAI rider)
    {
        NavMeshAgent agent = rider.GetComponent<NavMeshAgent>();
        Assert.Null(rider.GetComponent<BugTowerMember>());
        Assert.Equal(0f, rider.transform.position.y, 3);
        Assert.Equal(rider.transform.position, agent.nextPosition);
        Assert.False(agent.isStopped);
        Assert.True(agent.updatePosition);
        Assert.All(rider.GetComponentsInChildren<Collider>(true), collider => Assert.True(collider.enabled));
    }

    [Fact]
    public void GuardsAtTheNestStackAndTheRiderIsCarried()
    {
        (HoarderBugAI bottom, HoarderBugAI rider) = NestTower();
        // Pitch and roll are set so the check below can show they are removed while the yaw of 90
        // stays.
        rider.transform.rotation = Quaternion.Euler(20f, 90f, 10f);
        bottom.transform.position += new Vector3(3f, 0f, 0f);
        Run(0.8f);

        Assert.Null(bottom.GetComponent<BugTowerMember>());
        Assert.NotNull(rider.GetComponent<BugTowerMember>());
        Assert.Equal(1, bottom.GetComponent<BugTowerBase>().Riders);
        Assert.InRange(Height(rider, bottom), Plugin.StackHeight - Plugin.StackJitter, Plugin.StackHeight + Plugin.StackJitter);
        Assert.InRange(Apart(rider.transform.position, bottom.transform.position), 0f, Settled);
        Assert.Equal(new Vector3(0f, 90f, 0f), rider.transform.eulerAngles);
        Assert.True(rider.GetComponent<NavMeshAgent>().isStopped);
        Assert.False(rider.GetComponent<NavMeshAgent>().updatePosition);
        Collider[] colliders = rider.GetComponentsInChildren<Collider>(true);
        // Each bug has one solid collider and one trigger: on the rider the solid one is off and
        // the trigger stays on.
        Assert.All(colliders, collider => Assert.Equal(collider.isTrigger, collider.enabled));
    }

    [Fact]
    public void ARiderClimbsDownBesideTheTowerAtItsReleaseTime()
    {
        (HoarderBugAI bottom, HoarderBugAI rider) = NestTower();
        Assert.True(RunUntil(() => rider.GetComponent<BugTowerMember>() == null, 30f));

        AssertReleased(rider);
        // The rider lands DismountNudgeDistance, within Settled, beside the bottom bug, and the
        // bottom bug is left with no tower.
        Assert.InRange(
            Apart(rider.transform.position, bottom.transform.position),
            Plugin.DismountNudgeDistance - Settled,
            Plugin.DismountNudgeDistance + Settled);
        Assert.Null(bottom.GetComponent<BugTowerBase>());
    }

    [Fact]
    public void ARiderClimbsDownAsSoonAsTheBugBelowIsGone()
    {
        (HoarderBugAI bottom, HoarderBugAI rider) = NestTower();
        Run(0.5f);
        UnityEngine.Object.Destroy(bottom.gameObject);
        // A release at its time, MinStackSeconds or more after forming, could not end by then.
        Run(1.5f);

        AssertReleased(rider);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnAngryRiderBreaksAwayHoversAndClimbsDownWhenCalm(bool chasing)
    {
        (HoarderBugAI bottom, HoarderBugAI rider) = NestTower();
        bottom.transform.position += new Vector3(3f, 0f, 0f);
        Run(0.8f);
        // The expected hover height is the carried height plus AggroNudgeUp, held between 0.18 and
        // 1.48 m; a sum of 1.6 would give 1.48.
        float hover = Mathf.Clamp(Height(rider, bottom) + Plugin.AggroNudgeUp, 0.18f, 1.48f);
        rider.inChase = chasing;
        // Each case sets one anger cue only: inChase alone, or a fresh player in angryAtPlayer
        // alone.
        rider.angryAtPlayer = chasing ? null : new GameObject("player").AddComponent<PlayerControllerB>();
        Engine.RunFrame(0.02f);
        Assert.Null(bottom.GetComponent<BugTowerBase>());

        // It breaks away where it was carried to, not where it mounted.
        Run(0.5f);
        Assert.InRange(Apart(rider.transform.position, bottom.transform.position), 0f, Settled);

        // The game's AI moves the chasing bug's agent.
        rider.GetComponent<NavMeshAgent>().nextPosition = new Vector3(5f, 0f, 5f);
        Run(1f);
        // While it hovers it keeps its BugTowerMember and follows its agent to (5, 5) at the hover
        // height.
        Assert.NotNull(rider.GetComponent<BugTowerMember>());
        Assert.InRange(Vector3.Distance(rider.transform.position, new Vector3(5f, hover, 5f)), 0f, Settled);

        rider.inChase = false;
        rider.angryAtPlayer = null;
        Assert.True(RunUntil(() => rider.GetComponent<BugTowerMember>() == null, 5f));
        AssertReleased(rider);
    }

    [Fact]
    public void ACrowdAwayFromTheNestScramblesBriefly()
    {
        for (int i = 0; i < 4; i++)
        {
            // Four bugs in a 2 × 2 block 1 m apart, at x 40–41 and z 0–1, about 40 m from the nest
            // at the origin.
            Bug(40f + i % 2, i / 2);
        }
        for (int tower = 0; tower < 3; tower++)
        {
            // In each of three rounds the last tower must be gone before a new one forms, so three
            // towers have to appear in turn.
            Assert.True(RunUntil(() => Towers().Length == 0));
            Assert.True(RunUntil(() => Towers().Length == 1));
            BugTowerBase active = Towers()[0];
            float formed = Time.time;
            int riders = active.Riders;

            // Growth may add a rider; the tower's own riders leave at its release time.
            Assert.True(RunUntil(() =>
            {
                bool left = active.Riders < riders;
                riders = active.Riders;
                return left;
            }));
            // Time.time was read when the tower was first seen, up to a frame after it formed. A
            // scramble tower must last at least 0.5 s and lose a rider by ScrambleStackSeconds,
            // with 0.05 s allowed for frame steps.
            Assert.InRange(Time.time - formed, 0.5f, Plugin.ScrambleStackSeconds + 0.05f);
        }
    }

    [Fact]
    public void ATowerAdmitsOneMoreNearbyBugAtTheNextLevel()
    {
        HoarderBugAI[] bugs = { Bug(0f, 1f), Bug(1f, 1f), Bug(0.5f, 2f) };
        BugTowerBase tower = null;
        int riders = 0;
        HoarderBugAI[] free = bugs;
        HoarderBugAI grown = null;
        Assert.True(RunUntil(
            () =>
            {
                BugTowerBase now = Towers().SingleOrDefault();
                // Growth means the same tower, not a new one, going from one rider to two. The
                // grown bug is the one that was free on the frame before and now rides.
                if (now != null && now == tower && riders == 1 && now.Riders == 2)
                {
                    grown = free.Single(bug => bug.GetComponent<BugTowerMember>() != null);
                }
                tower = now;
                riders = now?.Riders ?? 0;
                free = bugs.Where(bug => bug.GetComponent<BugTowerMember>() == null).ToArray();
                return grown != null;
            },
            600f));

        Run(0.9f);
        // After 0.9 s to settle, the grown rider must sit two levels up: twice StackHeight, within
        // StackJitter.
        HoarderBugAI bottom = bugs.Single(bug => bug.GetComponent<BugTowerBase>() == tower);
        Assert.InRange(
            Height(grown, bottom),
            2 * Plugin.StackHeight - Plugin.StackJitter,
            2 * Plugin.StackHeight + Plugin.StackJitter);
    }

    [Fact]
    public void OnAClientNothingStacksAndRidersLetGo()
    {
        (HoarderBugAI bottom, HoarderBugAI rider) = NestTower();
        // The client NetworkManager becomes the singleton with IsServer false; SceneTest.Dispose
        // starts the host again afterwards.
        new GameObject("client").AddComponent<NetworkManager>().StartClient();
        Engine.RunFrame(0.02f);

        Assert.Null(rider.GetComponent<BugTowerMember>());
        Assert.False(RunUntil(() => Towers().Length > 0, 30f));
    }

    [Fact]
    public void GuardsAndBugsAwayFromTheNestNeverShareATower()
    {
        // The guard's own nest is where it stands; the others' is far away.
        HoarderBugAI guard = Bug(40f, 0f);
        guard.nestPosition = guard.transform.position;
        for (int i = 0; i < 3; i++)
        {
            Bug(41f + i % 2, i - 1f);
        }
        int towers = 0;

        Assert.False(RunUntil(
            () =>
            {
                towers += Towers().Length;
                return guard.GetComponent<BugTowerBase>() != null || guard.GetComponent<BugTowerMember>() != null;
            },
            60f));
        // Towers did form beside the guard, so its staying out is not just because no tower formed
        // at all.
        Assert.NotEqual(0, towers);
    }

    [Fact]
    public void FewerThanACrowdAwayFromTheNestNeverStack()
    {
        for (int i = 0; i < Plugin.CrowdedBugCount; i++)
        {
            // The bugs are laid out as in the scramble test. Since four bugs there do stack, this
            // test expects a crowd to need more than CrowdedBugCount bugs.
            Bug(40f + i % 2, i / 2);
        }

        Assert.False(RunUntil(() => Towers().Length > 0, 60f));
    }

    [Fact]
    public void NoTowerHoldsMoreThanMaxRiders()
    {
        HoarderBugAI[] bugs = Enumerable.Range(0, 5).Select(i => Bug(i % 3 * 0.7f, i / 3 * 0.7f)).ToArray();
        float highest = 0f;

        Assert.False(RunUntil(
            () =>
            {
                // Tracks the highest any bug stands and stops at once if a tower counts more than
                // MaxRiders.
                highest = Math.Max(highest, bugs.Max(bug => bug.transform.position.y));
                return Towers().Any(tower => tower.Riders > Plugin.MaxRiders);
            },
            120f));
        // The top rider must also have reached MaxRiders levels, so the cap was actually met and
        // not just never approached.
        Assert.InRange(highest, Plugin.MaxRiders * Plugin.StackHeight - Plugin.StackJitter, Plugin.MaxRiders * Plugin.StackHeight + Plugin.StackJitter + Settled);
    }
}

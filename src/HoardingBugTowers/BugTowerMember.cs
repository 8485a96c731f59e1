/*
 * Moves a hoarding bug that rides on top of another bug, and only runs on the server. Attach takes
 * motion away from the rider's NavMeshAgent and turns off its solid colliders. Each LateUpdate
 * then picks one state: follow a set height above the lower bug, hover along the rider's own agent
 * path once it turns angry, or dismount to a point sampled on the NavMesh. Leaving the tower by
 * any route reports to the shared BugTowerBase at most once. The final release gives control back
 * to the agent, turns the colliders back on and removes the component.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using HarmonyLib;

namespace HoardingBugTowers;

internal sealed class BugTowerMember : MonoBehaviour
{
    /// <summary>
    /// The bug this rider sits on. It is cleared when the rider breaks off to chase. A destroyed
    /// lower bug compares equal to null, which starts a dismount.
    /// </summary>
    private Component lower;
    private BugTowerBase towerBase;
    /// <summary>
    /// Tower position counted from the base: 1 sits one StackHeight above the lower bug, 2 sits
    /// two.
    /// </summary>
    private int level;
    /// <summary>
    /// Time.time at which a rider that is not angry begins to dismount.
    /// </summary>
    private float releaseAt;
    private float heightJitter;
    private NavMeshAgent agent;
    private Vector3 followVelocity;
    private bool dismounting;
    private Vector3 dismountTarget;
    private Vector3 dismountNudgeTarget;
    private Vector3 dismountVelocity;
    private bool nudgingToDismount;
    /// <summary>
    /// Reflection handles into the rider's HoarderBugAI fields, looked up on first use and reused
    /// after that.
    /// </summary>
    private FieldInfo inChaseField;
    private FieldInfo angryAtPlayerField;
    private bool aggroHovering;
    /// <summary>
    /// Vertical offset kept above the agent's path while the rider hovers.
    /// </summary>
    private float hoverHeight;
    /// <summary>
    /// Guards NotifyTowerLeft so the tower's rider count drops at most once for this member.
    /// </summary>
    private bool leftTower;

    internal void Attach(
        Component bottom,
        BugTowerBase activeBase,
        int towerLevel,
        float endTime)
    {
        lower = bottom;
        towerBase = activeBase;
        level = towerLevel;
        releaseAt = endTime;
        // Each rider gets a random offset of up to ±0.15 so stacked bugs do not line up exactly.
        heightJitter = UnityEngine.Random.Range(
            -HoardingBugTowersPlugin.StackJitter,
            HoardingBugTowersPlugin.StackJitter);

        agent = GetComponent<NavMeshAgent>();
        if (agent != null)
        {
            // The rider is carried by the bug below; its agent stops
            // steering until release.
            agent.isStopped = true;
            // With updatePosition off, the agent stops writing its simulated position into the
            // transform, so LateUpdate can place the rider freely.
            agent.updatePosition = false;
            agent.updateRotation = false;
        }

        // Solid colliders are disabled while riding and restored on release.
        solidColliders = GetComponentsInChildren<Collider>(true);
        // Trigger colliders stay on, and inactive children are included because of the true
        // argument.
        foreach (Collider collider in solidColliders)
        {
            if (!collider.isTrigger)
            {
                collider.enabled = false;
            }
        }
    }

    private void LateUpdate()
    {
        // On other peers the component removes itself, and OnDestroy still reports the rider as
        // gone.
        if (!IsServer())
        {
            Destroy(this);
            return;
        }

        // States are checked in a fixed order: a dismount runs to the end, then hovering, and only
        // an idle rider is tested for anger or release.
        if (dismounting)
        {
            UpdateDismount();
            return;
        }

        if (aggroHovering)
        {
            // A hovering rider that calms down dismounts where it is, because lower was already
            // cleared.
            if (IsAngry())
            {
                UpdateAggroHover();
            }
            else
            {
                BeginDismount();
            }
            return;
        }

        if (IsAngry())
        {
            BeginAggroHover();
            return;
        }

        if (lower == null || Time.time >= releaseAt)
        {
            BeginDismount();
            return;
        }

        // Example: level 2 with a jitter of 0.05 aims 2 * 1.3 + 0.05 = 2.65 above the lower bug's
        // pivot.
        Vector3 target = lower.transform.position
            + Vector3.up * (
                HoardingBugTowersPlugin.StackHeight * level
                + heightJitter);

        transform.position = Vector3.SmoothDamp(
            transform.position,
            target,
            ref followVelocity,
            Math.Max(
                0.01f,
                HoardingBugTowersPlugin.FollowSmoothTime));

        // Keep the rider upright; only its own heading remains.
        transform.rotation = Quaternion.Euler(
            0f,
            transform.eulerAngles.y,
            0f);
    }

    /// <summary>
    /// A missing HoarderBugAI or field counts as not angry. The bug is angry when inChase is true
    /// or angryAtPlayer holds any non-null value.
    /// </summary>
    private bool IsAngry()
    {
        Component bug = GetComponent("HoarderBugAI");
        if (bug == null)
        {
            return false;
        }

        inChaseField ??= AccessTools.Field(bug.GetType(), "inChase");
        angryAtPlayerField ??= AccessTools.Field(
            bug.GetType(),
            "angryAtPlayer");

        return inChaseField?.GetValue(bug) is bool inChase && inChase
            || angryAtPlayerField?.GetValue(bug) != null;
    }

    private void BeginDismount()
    {
        dismounting = true;
        NotifyTowerLeft();

        // A near-zero random sample falls back to Vector2.right, so Normalize always gives a unit
        // direction 0.8 units long once scaled.
        Vector2 offset = UnityEngine.Random.insideUnitCircle;
        if (offset.sqrMagnitude < 0.001f)
        {
            offset = Vector2.right;
        }
        offset.Normalize();

        Vector3 requested = transform.position
            + new Vector3(offset.x, 0f, offset.y)
            * HoardingBugTowersPlugin.DismountNudgeDistance;

        // The release point is searched within 5 units of the nudged spot, then around the lower
        // bug; failing both, the rider comes down where it stands.
        if (NavMesh.SamplePosition(requested, out NavMeshHit hit, 5f, NavMesh.AllAreas))
        {
            dismountTarget = hit.position;
        }
        else if (lower != null
            && NavMesh.SamplePosition(
                lower.transform.position,
                out hit,
                5f,
                NavMesh.AllAreas))
        {
            dismountTarget = hit.position;
        }
        else
        {
            dismountTarget = transform.position;
        }

        // Move sideways at the current height first, then down to the
        // sampled release point.
        dismountNudgeTarget = new Vector3(
            dismountTarget.x,
            transform.position.y,
            dismountTarget.z);

        // The sideways phase is skipped when the target is within 0.05 units horizontally, since
        // 0.05 squared is 0.0025.
        nudgingToDismount = Vector3.SqrMagnitude(
            dismountNudgeTarget - transform.position) > 0.0025f;
    }

    private void BeginAggroHover()
    {
        aggroHovering = true;
        lower = null;
        NotifyTowerLeft();

        // Lift the rider slightly as it breaks away to chase.
        transform.position += Vector3.up
            * HoardingBugTowersPlugin.AggroNudgeUp;

        // Follow the native NavMesh path while rendering one fixed height
        // above its real surface.
        if (agent != null)
        {
            // The agent's simulated position is set to the rider before it resumes steering, and
            // the height gap is clamped between AggroNudgeUp and 1.48. Example: a rider 2.6 above
            // the agent's point hovers at 1.48.
            agent.nextPosition = transform.position;
            agent.isStopped = false;
            hoverHeight = Mathf.Clamp(
                transform.position.y - agent.nextPosition.y,
                HoardingBugTowersPlugin.AggroNudgeUp,
                1.48f);
        }
        else
        {
            hoverHeight = HoardingBugTowersPlugin.StackHeight;
        }
    }

    private void UpdateAggroHover()
    {
        // Without an agent the hovering rider stays put until it calms down and dismounts.
        if (agent == null)
        {
            return;
        }

        // The agent still has updatePosition off, so its path is read from nextPosition and the
        // rider is eased after it with a short 0.08 s smooth time.
        Vector3 target = agent.nextPosition + Vector3.up * hoverHeight;
        transform.position = Vector3.SmoothDamp(
            transform.position,
            target,
            ref followVelocity,
            0.08f);
    }

    private void UpdateDismount()
    {
        // The sideways phase uses half the dismount smooth time. It hands over once within 0.05
        // units and zeroes the velocity so the descent starts from rest.
        if (nudgingToDismount)
        {
            transform.position = Vector3.SmoothDamp(
                transform.position,
                dismountNudgeTarget,
                ref dismountVelocity,
                Math.Max(
                    0.01f,
                    HoardingBugTowersPlugin.DismountSmoothTime * 0.5f));

            if (Vector3.SqrMagnitude(
                transform.position - dismountNudgeTarget) > 0.0025f)
            {
                return;
            }

            transform.position = dismountNudgeTarget;
            dismountVelocity = Vector3.zero;
            nudgingToDismount = false;
        }

        transform.position = Vector3.SmoothDamp(
            transform.position,
            dismountTarget,
            ref dismountVelocity,
            Math.Max(
                0.01f,
                HoardingBugTowersPlugin.DismountSmoothTime));

        if (Vector3.SqrMagnitude(
            transform.position - dismountTarget) > 0.0025f)
        {
            return;
        }

        transform.position = dismountTarget;
        ReleaseToNavigation();
    }

    private void ReleaseToNavigation()
    {
        if (agent != null)
        {
            // Warp is only tried while the agent is on a NavMesh; otherwise the agent just regains
            // control of the transform.
            if (agent.isOnNavMesh)
            {
                // Snap the agent to the sampled release point.
                agent.Warp(dismountTarget);
            }

            agent.updatePosition = true;
            agent.updateRotation = true;
            if (agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }
        }

        if (solidColliders != null)
        {
            foreach (Collider collider in solidColliders)
            {
                // Colliders destroyed while riding compare equal to null and are skipped.
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }
        }

        // This triggers OnDestroy, whose tower notice does nothing now, because leftTower was set
        // when the dismount began.
        Destroy(this);
    }

    private void NotifyTowerLeft()
    {
        if (leftTower)
        {
            return;
        }
        leftTower = true;

        if (towerBase != null)
        {
            towerBase.RiderLeft();
        }
    }

    private void OnDestroy()
    {
        NotifyTowerLeft();
    }

    private static bool IsServer()
    {
        return NetworkManager.Singleton != null
            && NetworkManager.Singleton.IsServer;
    }

    /// <summary>
    /// Starts as an empty array so the release loop works even if Attach never filled it.
    /// </summary>
    private Collider[] solidColliders = Array.Empty<Collider>();
}

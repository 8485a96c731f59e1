// Stand-in for UnityEngine.AI: the NavMesh is one flat walkable floor at y = 0, and an
// agent steers nothing by itself; the game's AI (here the example or a test) moves it.
using System;

namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position;
}

public static class NavMesh
{
    public const int AllAreas = -1;

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
        return Math.Abs(sourcePosition.y) <= maxDistance;
    }
}

public sealed class NavMeshAgent : Component
{
    private Vector3 simulatedPosition;
    private bool movesTransform = true;

    public bool isStopped;
    public bool updateRotation = true;

    // While it does not update the transform, the agent keeps its own position; when it
    // does again, the transform snaps back to it.
    public bool updatePosition
    {
        get => movesTransform;
        set
        {
            if (movesTransform && !value)
            {
                simulatedPosition = transform.position;
            }
            else if (!movesTransform && value)
            {
                transform.position = simulatedPosition;
            }
            movesTransform = value;
        }
    }

    public Vector3 nextPosition
    {
        get => movesTransform ? transform.position : simulatedPosition;
        set
        {
            // The agent stays on the NavMesh's surface.
            simulatedPosition = new Vector3(value.x, 0f, value.z);
            if (movesTransform)
            {
                transform.position = simulatedPosition;
            }
        }
    }

    public bool isOnNavMesh => NavMesh.SamplePosition(nextPosition, out _, 0.1f, NavMesh.AllAreas);

    /// <summary>
    /// Keeps the given height and always returns true; Unity's Warp puts the agent on the NavMesh
    /// or returns false.
    /// </summary>
    public bool Warp(Vector3 newPosition)
    {
        simulatedPosition = newPosition;
        transform.position = newPosition;
        return true;
    }
}

// The stand-in engine's own player loop (not a Unity API): RunFrame advances Time, then
// calls Start once per behaviour, Update on every live behaviour, then LateUpdate.
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        MonoBehaviour[] behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
        foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => behaviour != null && !behaviour.Started))
        {
            behaviour.Started = true;
            Send(behaviour, "Start");
        }
        foreach (string message in new[] { "Update", "LateUpdate" })
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour != null)
                {
                    Send(behaviour, message);
                }
            }
        }
    }

    // Calls a message method by name, public or not, as Unity does.
    internal static void Send(Object target, string message)
    {
        target.GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(target, null);
    }
}

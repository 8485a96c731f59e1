// Stand-in for BepInEx's plug-in base and attribute; the host (the example or a test)
// plays the chainloader and adds the plug-in class to a GameObject.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    /// <summary>
    /// GUID and Version are dropped here, unlike BepInEx, which keeps all three.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.Name = Name;
    }

    public string Name { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
    }

    protected ManualLogSource Logger { get; }
}

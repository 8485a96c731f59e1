// Stand-in for UnityEngine's object model (Object, Component, MonoBehaviour, GameObject,
// Transform, Collider, ScriptableObject, Resources), kept in memory with no scene or renderer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

#pragma warning disable CS0660, CS0661
public class Object
{
    internal static readonly List<Object> Live = new();
    private static int lastId;
    private readonly int id = ++lastId;
    private bool destroyed;

    public Object()
    {
        Live.Add(this);
    }

    public int GetInstanceID() => id;

    /// <summary>
    /// Here the object leaves the live list and gets OnDestroy at once, so it reads as null on the
    /// very next line, while Unity holds a Destroy back until the current frame's updates are done.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj == null)
        {
            return;
        }
        Live.Remove(obj);
        obj.destroyed = true;
        obj.OnDestroyed();
    }

    public static Object[] FindObjectsOfType(Type type) => Live.Where(type.IsInstanceOfType).ToArray();

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b) => IsGone(a) && IsGone(b) || ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    private static bool IsGone(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

    private protected virtual void OnDestroyed()
    {
    }
}
#pragma warning restore CS0660, CS0661

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.Components.OfType<T>().FirstOrDefault();

    public Component GetComponent(string type) => gameObject.Components.FirstOrDefault(component => component.GetType().Name == type);

    // The stand-in has no hierarchy: a GameObject's children are only itself.
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.Components.OfType<T>().ToArray();

    private protected override void OnDestroyed()
    {
        gameObject.Components.Remove(this);
        Engine.Send(this, "OnDestroy");
    }
}

public class MonoBehaviour : Component
{
    internal bool Started;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    public string name;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        Component component = (Component)Activator.CreateInstance(componentType, true);
        component.gameObject = this;
        Components.Add(component);
        Engine.Send(component, "Awake");
        return component;
    }

    private protected override void OnDestroyed()
    {
        foreach (Component component in Components.ToArray())
        {
            Destroy(component);
        }
    }
}

public sealed class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation;

    public Vector3 eulerAngles => rotation.eulerAngles;
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
}

public class ScriptableObject : Object
{
}

public static class Resources
{
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type);
}

// Stands in for Unity's UnityEngine object model (Object, GameObject, Component, MonoBehaviour,
// Transform) and its player loop: Frames runs what the engine would run each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None }
public enum FindObjectsInactive { Exclude, Include }
public enum PrimitiveType { Sphere }

public class Object
{
    static int nextId;
    internal static readonly List<Object> Live = new();
    readonly int id = --nextId;
    internal bool destroyed;
    internal float destroyAt = float.NaN;

    public string name { get; set; } = "";

    public Object() { Live.Add(this); }

    public int GetInstanceID() => id;

    /// <summary>Unity's null check: a destroyed object equals null.</summary>
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other ? this == other : o is null && this == null;
    public override int GetHashCode() => id;

    public static void Destroy(Object o) => Destroy(o, 0f);

    public static void Destroy(Object o, float t)
    {
        if (o is null) return;
        o.destroyAt = Time.time + t;
        // A zero delay destroys at once in this stub, so the object equals null straight away;
        // Unity waits until after the current Update loop.
        if (t <= 0f) o.Kill();
    }

    internal virtual void Kill()
    {
        destroyed = true;
        Live.Remove(this);
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
        FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);

    /// <summary>
    /// Both arguments are ignored; every undestroyed object of the type is returned, since there is
    /// no active state in this stub.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
        Live.OfType<T>().Where(o => !o.destroyed).ToArray();
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
    }

    public Transform transform => (Transform)components[0];
    public GameObject gameObject => this;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        c.name = name;
        components.Add(c);
        c.Added();
        // Unity sends Awake as the component is added.
        Frames.Send(c, "Awake");
        return c;
    }

    public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshRenderer>();
        go.AddComponent<Collider>();
        return go;
    }

    internal override void Kill()
    {
        Transform[] children = transform.children.ToArray();
        base.Kill();
        foreach (Component c in components.ToArray()) c.Kill();
        foreach (Transform child in children) child.gameObject.Kill();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    internal virtual void Added() { }

    internal override void Kill()
    {
        base.Kill();
        gameObject.components.Remove(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class Collider : Component { }

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    Transform parent;
    Vector3 local;

    public Vector3 position
    {
        // Only the parent's position is added in this stub; Unity also applies the parent's
        // rotation and scale.
        get => parent == null ? local : parent.position + local;
        set => local = parent == null ? value : value - parent.position;
    }

    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 localScale { get; set; } = Vector3.one;

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 world = position;
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
        // With worldPositionStays false, this stub resets the local offset to zero; Unity keeps
        // the existing local position under the new parent.
        if (worldPositionStays) position = world;
        else local = default;
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r)
    {
        position = p;
        rotation = r;
    }
}

/// <summary>
/// What the engine does each frame, for a host that has no engine: advances the clocks, sends
/// Update to every live behaviour, carries out timed destroys, and runs OnGUI passes.
/// </summary>
public static class Frames
{
    public static void Step(float seconds)
    {
        Time.time += seconds;
        Time.unscaledTime += seconds;
        Time.deltaTime = seconds;
        foreach (Object o in Object.Live.ToArray())
            if (!o.destroyed && !float.IsNaN(o.destroyAt) && Time.time >= o.destroyAt) o.Kill();
        // Start is never sent in this stub; Unity calls it once before a behaviour's first Update.
        foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
            if (!b.destroyed && b.enabled) Send(b, "Update");
        foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
            if (!b.destroyed && b.enabled) Send(b, "LateUpdate");
    }

    /// <summary>One OnGUI pass; returns the labels drawn in it.</summary>
    public static List<string> Gui()
    {
        GUI.Drawn.Clear();
        foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
            if (!b.destroyed && b.enabled) Send(b, "OnGUI");
        return new List<string>(GUI.Drawn);
    }

    internal static void Send(Object target, string message)
    {
        for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) continue;
            // Like the engine, a throwing message is logged and the frame goes on.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(target.GetType().Name + "." + message + ": " + e.InnerException); }
            return;
        }
    }
}

// Stand-in for the Unity engine's object model: objects, game objects, components, the
// behaviour lifecycle (Awake, OnEnable, Update, LateUpdate, OnDisable, OnDestroy) and the clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    // A destroyed object tests false and equals null, as in the engine.
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name;

    /// <summary>
    /// Destruction happens at once in this stub, with the object torn down during the call, unlike
    /// Unity, where Destroy takes effect at the end of the current frame.
    /// </summary>
    public static void Destroy(Object o) { if (o) o.OnDestroyed(); }
    /// <summary>
    /// DontDestroyOnLoad does nothing in this stub, unlike Unity, which moves the object out of its
    /// scene so that it survives a scene load.
    /// </summary>
    public static void DontDestroyOnLoad(Object o) { }
    internal virtual void OnDestroyed() => destroyed = true;

    /// <summary>A shallow copy; components copy what they own in OnCloned.</summary>
    internal virtual Object Clone() { var copy = (Object)MemberwiseClone(); copy.destroyed = false; return copy; }

    public static T Instantiate<T>(T original) where T : ScriptableObject
    {
        var copy = (T)original.Clone();
        copy.name = original.name + "(Clone)";
        return copy;
    }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
        Copy(original, null, position, rotation);

    /// <summary>
    /// The worldPositionStays argument is ignored here: the copy always takes the original's local
    /// position and rotation under the new parent, whereas Unity, when it is true, keeps the
    /// original's world position and rotation.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
        Copy(original, parent, original.transform.localPosition, original.transform.localRotation);

    private static GameObject Copy(GameObject original, Transform parent, Vector3 position, Quaternion rotation)
    {
        var map = new Dictionary<Object, Object>();
        var copy = CopyTree(original, parent, map);
        copy.name = original.name + "(Clone)";
        copy.transform.localPosition = position;
        copy.transform.localRotation = rotation;
        // References inside the copied hierarchy point at the copies, as the engine remaps them.
        foreach (var component in map.Values.OfType<Component>())
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                        field.SetValue(component, mapped);
            component.OnCloned();
        }
        if (copy.activeInHierarchy) copy.Activate();
        return copy;
    }

    private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(original.name) { layer = original.layer, active = original.activeSelf };
        map[original] = copy;
        map[original.transform] = copy.transform;
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.localRotation = original.transform.localRotation;
        if (parent != null) copy.transform.Attach(parent);
        foreach (var component in original.components)
        {
            if (component is Transform) continue;
            var clone = (Component)component.Clone();
            clone.gameObject = copy;
            copy.components.Add(clone);
            map[component] = clone;
        }
        foreach (var child in original.transform.children.ToArray()) CopyTree(child.gameObject, copy.transform, map);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool active = true;
    public int layer;
    public Transform transform { get; }
    public GameObject gameObject => this;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        Engine.objects.Add(this);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (!was && activeInHierarchy) Activate();
        else if (was && !activeInHierarchy) Deactivate();
    }

    /// <summary>Runs Awake (once) and OnEnable on the behaviours of an object that became active.</summary>
    internal void Activate()
    {
        foreach (var b in components.OfType<Behaviour>().ToArray()) Engine.Wake(b);
        foreach (var child in transform.children.ToArray()) if (child.gameObject.active) child.gameObject.Activate();
    }

    internal void Deactivate()
    {
        foreach (var b in components.OfType<MonoBehaviour>().ToArray()) if (b.awoken && b.enabled) Engine.Call(b, "OnDisable");
        foreach (var child in transform.children.ToArray()) if (child.gameObject.active) child.gameObject.Deactivate();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        // A particle system brings its renderer along, as the engine adds it.
        if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
        if (component is Behaviour b && activeInHierarchy) Engine.Wake(b);
        return component;
    }

    public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.components.Where(c => c).OfType<T>());
        foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
    }

    internal override void OnDestroyed()
    {
        if (destroyed) return;
        if (activeInHierarchy) Deactivate();
        foreach (var child in transform.children.ToArray()) child.gameObject.OnDestroyed();
        foreach (var c in components.ToArray())
        {
            if (c is MonoBehaviour m && m.awoken) Engine.Call(m, "OnDestroy");
            c.destroyed = true;
        }
        transform.Attach(null);
        destroyed = true;
        Engine.objects.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    /// <summary>Called on a copy made by Instantiate, once references are remapped.</summary>
    internal virtual void OnCloned() { }

    internal override void OnDestroyed()
    {
        if (destroyed) return;
        if (this is MonoBehaviour m && m.awoken)
        {
            if (m.enabled && gameObject.activeInHierarchy) Engine.Call(m, "OnDisable");
            Engine.Call(m, "OnDestroy");
        }
        destroyed = true;
        gameObject.components.Remove(this);
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;
    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (this is MonoBehaviour m && m.awoken && gameObject.activeInHierarchy) Engine.Call(m, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken;
    internal override Object Clone() { var copy = (MonoBehaviour)base.Clone(); copy.awoken = false; return copy; }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// CreateInstance sends no Awake or OnEnable in this stub, unlike Unity, which calls both on a
    /// new ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    /// <summary>
    /// Transforms here carry no scale, so points map by rotation and offset alone, unlike Unity,
    /// where localScale also applies.
    /// </summary>
    public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var (p, r) = (position, rotation);
        bool was = gameObject.activeInHierarchy;
        Attach(newParent);
        if (worldPositionStays) { position = p; rotation = r; }
        bool now = gameObject.activeInHierarchy;
        if (!was && now) gameObject.Activate();
        else if (was && !now) gameObject.Deactivate();
    }

    internal void Attach(Transform newParent)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public static class Time
{
    public static double timeAsDouble { get; private set; }
    public static float time => (float)timeAsDouble;
    public static float unscaledTime => (float)timeAsDouble;
    public static float deltaTime { get; private set; }
    internal static void Advance(float seconds) { deltaTime = seconds; timeAsDouble += seconds; }
}

/// <summary>
/// The frame driver: advances the clock, then runs Update and LateUpdate on live behaviours.
/// </summary>
public static class Engine
{
    internal static readonly List<GameObject> objects = new();
    private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

    /// <summary>
    /// Only Update and LateUpdate are sent each frame in this stub, and Start and FixedUpdate are
    /// never called. Unity calls Start once before a behaviour's first Update, and FixedUpdate on
    /// its fixed time step.
    /// </summary>
    public static void Frame(float seconds)
    {
        Time.Advance(seconds);
        var live = Live();
        Send(live, "Update");
        Send(live, "LateUpdate");
    }

    /// <summary>Quits the game: sends OnApplicationQuit to the live behaviours, then destroys every object.</summary>
    public static void Quit()
    {
        Send(Live(), "OnApplicationQuit");
        Clear();
    }

    private static MonoBehaviour[] Live() =>
        objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray();

    private static void Send(MonoBehaviour[] live, string message)
    {
        foreach (var b in live) if (b.awoken && b.isActiveAndEnabled) Call(b, message);
    }

    /// <summary>Destroys every object, so that a new world starts from nothing.</summary>
    public static void Clear()
    {
        foreach (var o in objects.ToArray()) if (o && o.transform.parent == null) Object.Destroy(o);
        objects.Clear();
    }

    internal static void Wake(Behaviour b)
    {
        if (b is not MonoBehaviour m) return;
        if (!m.awoken) { m.awoken = true; Call(m, "Awake"); }
        if (m && m.enabled && m.gameObject.activeInHierarchy) Call(m, "OnEnable");
    }

    internal static void Call(MonoBehaviour b, string name)
    {
        var key = (b.GetType(), name);
        if (!methods.TryGetValue(key, out var method))
        {
            for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            methods[key] = method;
        }
        try { method?.Invoke(b, null); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); }
    }
}

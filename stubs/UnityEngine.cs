// Stand-in for the Unity engine (UnityEngine): objects, the GameObject and Transform hierarchy,
// components and their messages, coroutines, a flat-ground physics step and the frame loop that
// the host (example/) calls. Not the engine: just enough of it, done plainly, for the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class SerializeField : Attribute { }

public class Object
{
    // Every live object, so Resources.FindObjectsOfTypeAll can list them.
    private static readonly List<Object> Live = new();
    private static readonly List<(Object target, double at)> Doomed = new();
    private string _name = "";
    private bool _destroyed;

    public Object() => Live.Add(this);

    public string name
    {
        get => this is Component c ? c.gameObject.name : _name;
        set { if (this is Component c) c.gameObject.name = value; else _name = value; }
    }

    public static implicit operator bool(Object o) => o is not null && !o._destroyed;

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b)
    {
        bool aLive = a, bLive = b;
        return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override string ToString() => $"{name} ({GetType().Name})";

    internal static List<T> All<T>() => Live.OfType<T>().ToList();

    public static void Destroy(Object obj, float t = 0f)
    {
        if (!obj) return;
        // A zero delay destroys the object at once, whereas Unity always waits until the end of
        // the current frame.
        if (t > 0f) Doomed.Add((obj, Time.timeAsDouble + t));
        else DestroyNow(obj);
    }

    internal static void DestroyDue()
    {
        foreach (var doomed in Doomed.Where(d => Time.timeAsDouble >= d.at - 1e-6).ToList())
        {
            Doomed.Remove(doomed);
            DestroyNow(doomed.target);
        }
    }

    /// <summary>
    /// Unlike Unity, no OnDisable or OnDestroy message is sent to the destroyed components.
    /// </summary>
    private static void DestroyNow(Object obj)
    {
        if (!obj) return;
        obj._destroyed = true;
        Live.Remove(obj);
        if (obj is GameObject go)
        {
            foreach (Transform child in go.transform) DestroyNow(child.gameObject);
            go.transform.Unparent();
            foreach (var component in go.components.ToList()) DestroyNow(component);
        }
        else if (obj is Component component && component.gameObject is { } owner)
        {
            owner.Detach(component);
        }
    }

    public static T Instantiate<T>(T original) where T : Object => original switch
    {
        GameObject go => (T)(Object)Clone(go, null, null),
        Component c => (T)(Object)Clone(c.gameObject, null, null).GetComponent(c.GetType()),
        _ => throw new ArgumentException("Only GameObjects and components are instantiated here."),
    };

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
        Clone(original, position, rotation);

    // Clones the tree with its components: fields are copied, and references to objects inside
    // the tree point at their copies. Awake runs once the whole copy is in place.
    private static GameObject Clone(GameObject original, Vector3? position, Quaternion? rotation)
    {
        var map = new Dictionary<Object, Object>();
        var root = CopyTree(original, map);
        root.name = original.name + "(Clone)";
        if (position.HasValue) root.transform.position = position.Value;
        if (rotation.HasValue) root.transform.rotation = rotation.Value;
        foreach (var (from, to) in map)
            if (from is Component and not Transform) CopyFields(from, to, map);
        foreach (var component in map.Values.OfType<Component>()) component.Wake();
        return root;
    }

    private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(original.name, original.transform.GetType()) { layer = original.layer };
        copy.SetActiveQuietly(original.activeSelf);
        map[original] = copy;
        map[original.transform] = copy.transform;
        CopyFields(original.transform, copy.transform, map);
        foreach (Transform child in original.transform)
            CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
        foreach (var component in original.components.Where(c => c is not Transform))
            map[component] = copy.AddComponentQuietly(component.GetType());
        return copy;
    }

    // Copies what Unity would serialize: fields below Component that are neither readonly nor
    // marked NonSerialized. Lists and arrays get copies of their own.
    private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
    {
        // Private fields without SerializeField are copied too, and other reference fields stay
        // shared, whereas Unity copies only public or SerializeField fields and clones
        // serializable class values.
        for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!field.IsInitOnly && !field.Attributes.HasFlag(FieldAttributes.NotSerialized))
                    field.SetValue(to, Remap(field.GetValue(from), map));
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o:
                return map.TryGetValue(o, out var copy) ? copy : o;
            case Array array:
                var newArray = (Array)array.Clone();
                for (var i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                return newArray;
            case IList list when value.GetType().IsGenericType:
                var newList = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) newList.Add(Remap(item, map));
                return newList;
            default:
                return value;
        }
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public class GameObject : Object
{
    private readonly List<Component> _components = new();
    private bool _active = true;
    // A prefab or other asset: not in the scene, so nothing on it wakes or runs.
    internal bool isAsset;
    public int layer;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)AddComponentQuietly(components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
    }

    public Transform transform { get; }
    public GameObject gameObject => this;
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    internal bool inScene => !transform.root.gameObject.isAsset;
    internal IReadOnlyList<Component> components => _components;

    /// <summary>
    /// Unity also sends OnEnable or OnDisable here, but this stub only wakes components that are
    /// not yet awake.
    /// </summary>
    public void SetActive(bool value)
    {
        _active = value;
        if (value) foreach (var component in GetComponentsInChildren<Component>()) component.Wake();
    }

    internal void SetActiveQuietly(bool value) => _active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = AddComponentQuietly(type);
        component.Wake();
        return component;
    }

    internal Component AddComponentQuietly(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.Attach(this);
        _components.Add(component);
        return component;
    }

    internal void Detach(Component component) => _components.Remove(component);

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(_components.OfType<T>());
        foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
    }

    public T GetComponentInParent<T>()
    {
        // Inactive objects are searched too, whereas Unity's GetComponentInParent skips them by
        // default.
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } component) return component;
        return default;
    }

    // Delivers a message (OnTriggerEnter, OnTriggerExit, ...) to every component that has it.
    public void SendMessage(string methodName, object value)
    {
        // A component without the method is skipped silently, whereas Unity logs an error by
        // default when no component receives the message.
        foreach (var component in _components.ToList()) component.Send(methodName, value);
    }
}

public class Component : Object
{
    private static readonly Dictionary<(Type, string, int), MethodInfo> Messages = new();
    private GameObject _gameObject;
    private bool _awake;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;

    internal void Attach(GameObject owner) => _gameObject = owner;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    /// <summary>
    /// Only Awake is sent, so OnEnable and Start, which Unity also calls, never reach components in
    /// this stub.
    /// </summary>
    internal void Wake()
    {
        if (_awake || !gameObject.inScene || !gameObject.activeInHierarchy) return;
        _awake = true;
        Send("Awake");
    }

    // Calls a message method by name, whatever its visibility, as Unity does.
    internal void Send(string message, params object[] args)
    {
        var key = (GetType(), message, args.Length);
        if (!Messages.TryGetValue(key, out var method))
        {
            for (var type = GetType(); method == null && type != null; type = type.BaseType)
                method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
            Messages[key] = method;
        }
        try
        {
            method?.Invoke(this, args);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
        }
    }
}

public class Transform : Component, IEnumerable
{
    private Vector3 _localPosition;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;
    [NonSerialized] private Transform _parent;
    private readonly List<Transform> _children = new();

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }
    public Transform parent { get => _parent; set => SetParent(value); }
    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
    }

    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
    public Vector3 InverseTransformPoint(Vector3 point) => Vector3.Divide(Quaternion.Inverse(rotation) * (point - position), lossyScale);

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        var (worldPosition, worldRotation, worldScale) = (position, rotation, lossyScale);
        Unparent();
        _parent = parent;
        parent?._children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
        _localScale = parent == null ? worldScale : Vector3.Divide(worldScale, parent.lossyScale);
    }

    internal void Unparent()
    {
        _parent?._children.Remove(this);
        _parent = null;
    }

    // A path of child names, such as "ScatterArrow/Arrow".
    public Transform Find(string path)
    {
        var found = this;
        foreach (var part in path.Split('/'))
            if ((found = found._children.FirstOrDefault(c => c.name == part)) == null) return null;
        return found;
    }
}

public class RectTransform : Transform
{
    public Vector2 offsetMin, offsetMax, anchoredPosition;
}

public class Behaviour : Component
{
    private bool _enabled = true;
    /// <summary>
    /// Setting this sends no OnEnable or OnDisable, unlike Unity.
    /// </summary>
    public bool enabled { get => _enabled; set => _enabled = value; }
}

public class MonoBehaviour : Behaviour
{
    private readonly List<Coroutine> _coroutines = new();

    // Runs the routine to its first yield at once, then on each frame, as Unity does.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(routine);
        _coroutines.Add(coroutine);
        if (!coroutine.Step()) _coroutines.Remove(coroutine);
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => _coroutines.Remove(routine);

    /// <summary>
    /// Coroutines are kept while their object is inactive and resume when it is active again,
    /// whereas Unity stops them when the object is deactivated.
    /// </summary>
    internal void StepCoroutines()
    {
        foreach (var coroutine in _coroutines.ToList())
            if (coroutine.startFrame != Time.frameCount && !coroutine.Step()) _coroutines.Remove(coroutine);
    }
}

public sealed class Coroutine
{
    private readonly IEnumerator _routine;
    private double _resumeAt;
    internal readonly int startFrame = Time.frameCount;

    internal Coroutine(IEnumerator routine) => _routine = routine;

    // False once the routine has finished.
    internal bool Step()
    {
        if (Time.timeAsDouble < _resumeAt - 1e-6) return true;
        if (!_routine.MoveNext()) return false;
        // Any yield other than WaitForSeconds, including a nested coroutine, waits just one frame,
        // whereas Unity would wait for the nested routine or for the end of the frame.
        _resumeAt = _routine.Current is WaitForSeconds wait ? Time.timeAsDouble + wait.seconds : 0;
        return true;
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public class Rigidbody : Component
{
    public Vector3 velocity;

    public Vector3 position { get => transform.position; set => transform.position = value; }

    // The track is flat ground at y = 0: a body that reaches it stops falling there.
    internal void Step(float seconds)
    {
        // No gravity is applied, unlike a Unity body with useGravity, so only the set velocity
        // moves it.
        var next = position + velocity * seconds;
        if (next.y < 0f)
        {
            next.y = 0f;
            if (velocity.y < 0f) velocity.y = 0f;
        }
        position = next;
    }
}

public class Collider : Behaviour
{
    public bool isTrigger;
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    // The world box around the turned and scaled collider.
    public override Bounds bounds
    {
        get
        {
            var half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            var turn = transform.rotation;
            var extents = Abs(turn * new Vector3(half.x, 0f, 0f)) + Abs(turn * new Vector3(0f, half.y, 0f)) + Abs(turn * new Vector3(0f, 0f, half.z));
            return new Bounds(transform.TransformPoint(center), extents * 2f);
        }
    }

    private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    /// <summary>
    /// Only the x scale sets the radius, whereas Unity uses the largest absolute scale component.
    /// </summary>
    public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * radius * transform.lossyScale.x));
}

// The host's side of the engine: one call, one frame.
public static class EngineLoop
{
    // Advances Time, runs FixedUpdate, the physics step, Update and coroutines on the enabled
    // behaviours of active objects, ends what is due to be destroyed and draws each camera.
    public static void Frame()
    {
        Time.Advance();
        // FixedUpdate runs exactly once per frame, while Unity may run it zero or more times, and
        // LateUpdate is never sent.
        foreach (var behaviour in Running()) behaviour.Send("FixedUpdate");
        foreach (var body in Object.All<Rigidbody>().Where(b => b && InScene(b))) body.Step(Time.fixedDeltaTime);
        foreach (var behaviour in Running()) behaviour.Send("Update");
        foreach (var behaviour in Object.All<MonoBehaviour>().Where(b => b && InScene(b))) behaviour.StepCoroutines();
        Object.DestroyDue();
        foreach (var camera in Object.All<Camera>().Where(c => c && c.enabled && InScene(c))) Rendering.RenderPipelineManager.Draw(camera);
    }

    private static IEnumerable<MonoBehaviour> Running() =>
        Object.All<MonoBehaviour>().Where(b => b && b.enabled && InScene(b));

    private static bool InScene(Component c) => c.gameObject.inScene && c.gameObject.activeInHierarchy;
}

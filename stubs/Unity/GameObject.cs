// Stand-in for Unity (UnityEngine): GameObject, Component, Transform hierarchy with real TRS, RectTransform, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's scene objects. Each GameObject keeps its Transform at index 0 of its component
/// list, followed by its other components. Transforms form the parent and child tree, and world
/// position, rotation and scale are derived from the chain of local TRS matrices. Activation
/// changes, new MonoBehaviours and parent moves that change activeInHierarchy are handed to
/// Lifecycle, and a RectTransform added later replaces the plain Transform in place.
/// </summary>
public enum PrimitiveType
{
    Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5,
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool activeSelfValue = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name) : this(name, Type.EmptyTypes)
    {
    }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
        t.gameObjectValue = this;
        this.components.Add(t);
        foreach (Type c in components)
        {
            if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
    }

    public Transform transform => (Transform)components[0];
    /// <summary>
    /// Any int is kept here, unlike Unity, which only allows layers 0 to 31.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in the
    /// project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => activeSelfValue;
    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parentValue)
            {
                if (!t.gameObjectValue.activeSelfValue || t.gameObjectValue.destroyed) return false;
            }
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (activeSelfValue == value || destroyed) return;
        bool before = activeInHierarchy;
        activeSelfValue = value;
        if (before != activeInHierarchy)
        {
            if (value) Lifecycle.Activate(this);
            else Lifecycle.Deactivate(this);
        }
    }

    public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform))
        {
            return transform is RectTransform existing ? existing : Transform.UpgradeToRect(this);
        }
        Component c = AddComponentQuietly(type);
        if (c is MonoBehaviour mb && activeInHierarchy)
        {
            Lifecycle.Awaken(mb);
        }
        return c;
    }

    internal Component AddComponentQuietly(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObjectValue = this;
        components.Add(c);
        if (c is MonoBehaviour mb) Lifecycle.Register(mb);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
        {
            if (c is T t) return t;
        }
        return default(T);
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] found = GetComponentsInChildren<T>(includeInactive);
        return found.Length > 0 ? found[0] : default(T);
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(transform, includeInactive, list);
        return list.ToArray();
    }

    private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
    {
        if (includeInactive || t.gameObjectValue.activeInHierarchy)
        {
            foreach (Component c in t.gameObjectValue.components)
            {
                if (c is T x) list.Add(x);
            }
        }
        foreach (Transform child in t.children)
        {
            Collect(child, includeInactive, list);
        }
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.parentValue)
        {
            if (!includeInactive && !t.gameObjectValue.activeInHierarchy) continue;
            foreach (Component c in t.gameObjectValue.components)
            {
                if (c is T x) return x;
            }
        }
        return default(T);
    }
}

public class Component : Object
{
    internal GameObject gameObjectValue;

    public GameObject gameObject => gameObjectValue;
    public Transform transform => gameObjectValue?.transform;
    public override string name
    {
        get { return gameObjectValue != null ? gameObjectValue.name : base.name; }
        set { if (gameObjectValue != null) gameObjectValue.name = value; else base.name = value; }
    }
    public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);
}

public class Transform : Component, IEnumerable
{
    internal Transform parentValue;
    internal List<Transform> children = new List<Transform>();
    private Vector3 localPositionValue;
    private Quaternion localRotationValue = Quaternion.identity;
    private Vector3 localScaleValue = Vector3.one;

    internal Transform()
    {
    }

    public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; } }
    public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = Quaternion.Normalize(value); } }
    public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; } }

    public Transform parent => parentValue;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
            return parentValue != null ? parentValue.localToWorldMatrix * local : local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get { return parentValue != null ? parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue) : localPositionValue; }
        set { localPositionValue = parentValue != null ? parentValue.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
    }
    public Quaternion rotation
    {
        get { return parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue; }
        set { localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value; }
    }
    public Vector3 lossyScale => parentValue != null ? localToWorldMatrix.lossyScale : localScaleValue;
    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == this || (p != null && p.IsChildOf(this))) return;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        bool before = gameObjectValue.activeInHierarchy;
        AttachQuietly(p);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScaleValue = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        bool after = gameObjectValue.activeInHierarchy;
        if (before != after)
        {
            if (after) Lifecycle.Activate(gameObjectValue);
            else Lifecycle.Deactivate(gameObjectValue);
        }
    }

    private static float Div(float a, float b) => b != 0f ? a / b : a;

    internal void AttachQuietly(Transform p)
    {
        parentValue?.children.Remove(this);
        parentValue = p != null && !p.destroyed ? p : null;
        parentValue?.children.Add(this);
    }

    internal virtual void CopyLocalFrom(Transform source)
    {
        localPositionValue = source.localPositionValue;
        localRotationValue = source.localRotationValue;
        localScaleValue = source.localScaleValue;
    }

    internal static RectTransform UpgradeToRect(GameObject go)
    {
        Transform old = go.transform;
        var rt = new RectTransform { gameObjectValue = go, parentValue = old.parentValue, children = old.children };
        rt.CopyLocalFrom(old);
        foreach (Transform child in rt.children) child.parentValue = rt;
        if (old.parentValue != null) old.parentValue.children[old.parentValue.children.IndexOf(old)] = rt;
        go.components[0] = rt;
        old.destroyed = true;
        return rt;
    }

    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            foreach (Transform child in current.children)
            {
                if (child.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next == null) return null;
            current = next;
        }
        return current;
    }

    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t != null; t = t.parentValue)
        {
            if (ReferenceEquals(t, p)) return true;
        }
        return false;
    }

    public void SetAsFirstSibling()
    {
        if (parentValue == null) return;
        parentValue.children.Remove(this);
        parentValue.children.Insert(0, this);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

    internal override void CopyLocalFrom(Transform source)
    {
        base.CopyLocalFrom(source);
        if (source is RectTransform r)
        {
            anchoredPosition = r.anchoredPosition;
            sizeDelta = r.sizeDelta;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
        }
    }
}

public class Behaviour : Component
{
    internal bool enabledValue = true;

    public bool enabled
    {
        get { return enabledValue; }
        set
        {
            if (enabledValue == value) return;
            enabledValue = value;
            if (this is MonoBehaviour mb) Lifecycle.EnabledChanged(mb);
        }
    }

    public bool isActiveAndEnabled => enabledValue && !destroyed && gameObjectValue != null && gameObjectValue.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started, enableCalled;
    internal readonly List<Coroutine> coroutines = new List<Coroutine>();

    public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
    public void StopAllCoroutines()
    {
        foreach (Coroutine c in coroutines.ToArray()) c.Stop();
    }
}

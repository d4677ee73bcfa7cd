// Stand-in for Unity (UnityEngine): Object identity, Destroy and Instantiate (tree copy with field copying and remapping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public class Object
{
    private static int nextInstanceId;
    private int instanceId = --nextInstanceId;
    private string objectName = "";
    internal bool destroyed, destroying;

    public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
    public int GetInstanceID() => instanceId;

    internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

    public static implicit operator bool(Object o) => IsAlive(o);
    public static bool operator ==(Object a, Object b)
    {
        bool aa = IsAlive(a), ba = IsAlive(b);
        return aa || ba ? ReferenceEquals(a, b) : true;
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
    public override int GetHashCode() => instanceId;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    // Assets (Mesh, Material ...) are cloned member-wise; subclasses deepen what they own.
    internal virtual Object CloneAsset()
    {
        var copy = (Object)MemberwiseClone();
        copy.instanceId = --nextInstanceId;
        return copy;
    }

    /// <summary>
    /// Destruction happens at once here, just as in DestroyImmediate. Unity's Destroy defers it to
    /// the end of the current frame, so in Unity the object still tests as alive until then, and
    /// its OnDisable and OnDestroy have not yet run.
    /// </summary>
    public static void Destroy(Object obj) => Lifecycle.DestroyObject(obj);
    public static void DestroyImmediate(Object obj) => Lifecycle.DestroyObject(obj);

    public static T Instantiate<T>(T original, Transform parent) where T : Object =>
        (T)Cloner.Clone(original, parent, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Cloner.Clone(original, null, position, rotation);
}

// Copies a GameObject tree the way Unity's Instantiate does: public and [SerializeField] fields of
// scripts (all fields of UnityEngine's own components), lists/arrays element-wise, references into
// the tree remapped, [Serializable] classes deep-copied.
internal static class Cloner
{
    private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
    private static readonly HashSet<Type> EngineBases = new HashSet<Type>
    {
        typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform),
    };

    internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null)
        {
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        var map = new Dictionary<Object, Object>();
        var pairs = new List<KeyValuePair<Component, Component>>();
        GameObject root = CopyTree(source, map, pairs);
        root.name = source.name + "(Clone)";
        foreach (var pair in pairs)
        {
            CopyFields(pair.Key, pair.Value, map);
        }

        Transform t = root.transform;
        if (parent)
        {
            t.AttachQuietly(parent);
        }
        if (position.HasValue)
        {
            t.position = position.Value;
            t.rotation = rotation.Value;
        }
        if (root.activeInHierarchy)
        {
            Lifecycle.Activate(root);
        }
        return original is GameObject ? root : map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
    {
        var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
        copy.activeSelfValue = source.activeSelf;
        copy.layer = source.layer;
        copy.tag = source.tag;
        map[source] = copy;
        map[source.transform] = copy.transform;
        copy.transform.CopyLocalFrom(source.transform);
        foreach (Component c in source.components.ToArray())
        {
            if (c is Transform || !c) continue;
            Component cc = copy.AddComponentQuietly(c.GetType());
            map[c] = cc;
            pairs.Add(new KeyValuePair<Component, Component>(c, cc));
        }
        foreach (Transform child in source.transform.children.ToArray())
        {
            GameObject childCopy = CopyTree(child.gameObject, map, pairs);
            childCopy.transform.AttachQuietly(copy.transform);
        }
        return copy;
    }

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Behaviour fb)
        {
            ((Behaviour)to).enabledValue = fb.enabledValue;
        }
        foreach (FieldInfo f in Fields(from.GetType()))
        {
            if (TryCopy(f.GetValue(from), f.FieldType, map, 0, out object value))
            {
                f.SetValue(to, value);
            }
        }
    }

    private static FieldInfo[] Fields(Type type)
    {
        if (FieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
        var list = new List<FieldInfo>();
        for (Type t = type; t != null && !EngineBases.Contains(t); t = t.BaseType)
        {
            bool builtIn = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !IsSerializable(f.FieldType)) continue;
                if (builtIn || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
            }
        }
        return FieldCache[type] = list.ToArray();
    }

    private static bool IsSerializable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
        if (typeof(Object).IsAssignableFrom(t)) return true;
        if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t.IsAbstract) return false;
        if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
        if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)) return true;
        if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
        return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericTypeDefinition;
    }

    private static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, int depth, out object result)
    {
        result = value;
        if (value == null) return true;
        Type t = value.GetType();
        if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return true;
        if (value is Object o)
        {
            result = map.TryGetValue(o, out Object mapped) ? mapped : o;
            return true;
        }
        if (depth > 10 || !IsSerializable(t)) return false;
        if (value is Array array)
        {
            Type et = t.GetElementType();
            Array copy = Array.CreateInstance(et, array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                if (TryCopy(array.GetValue(i), et, map, depth + 1, out object e)) copy.SetValue(e, i);
            }
            result = copy;
            return true;
        }
        if (value is IList list && t.IsGenericType)
        {
            Type et = t.GetGenericArguments()[0];
            var copy = (IList)Activator.CreateInstance(t);
            foreach (object item in list)
            {
                copy.Add(TryCopy(item, et, map, depth + 1, out object e) ? e : null);
            }
            result = copy;
            return true;
        }
        if (t.IsValueType && !HasReferences(t)) return true;
        // A boxed struct from GetValue is already a private copy; a class gets a fresh instance.
        object clone = t.IsValueType ? value
            : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
        for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
        {
            bool builtIn = bt.Namespace != null && bt.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
            foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(builtIn || f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                if (TryCopy(f.GetValue(value), f.FieldType, map, depth + 1, out object fv)) f.SetValue(clone, fv);
            }
        }
        result = clone;
        return true;
    }

    private static bool HasReferences(Type t)
    {
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType))) return true;
        }
        return false;
    }
}

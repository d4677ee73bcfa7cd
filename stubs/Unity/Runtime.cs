// Stand-in for Unity (UnityEngine): life cycle by reflection, coroutines, Time, Input, Cursor and the host's frame loop UnityStub.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

// The host's frame loop (not part of real Unity). Each frame: frameCount++, time and unscaledTime += FrameSeconds;
// keys pressed before it are down during it; pending Start, then Update, then LateUpdate on every active enabled
// MonoBehaviour in creation order; then coroutines resume (null: next frame; WaitForSecondsRealtime: unscaledTime).
public static class UnityStub
{
    public static float FrameSeconds { get; } = 0.1f;

    public static void PressKey(KeyCode key) => Input.pending.Add(key);

    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.down = Input.pending;
            Input.pending = new HashSet<KeyCode>();
            try
            {
                Lifecycle.Frame();
            }
            finally
            {
                Input.down = new HashSet<KeyCode>();
            }
        }
    }
}

internal static class Lifecycle
{
    private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

    internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);

    internal static void Frame()
    {
        behaviours.RemoveAll(b => b.destroyed);
        MonoBehaviour[] snapshot = behaviours.ToArray();
        foreach (MonoBehaviour mb in snapshot)
        {
            if (!mb.started && mb.awoken && mb.isActiveAndEnabled)
            {
                mb.started = true;
                Call(mb, "Start");
            }
        }
        foreach (MonoBehaviour mb in snapshot)
        {
            if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
        }
        foreach (MonoBehaviour mb in snapshot)
        {
            if (mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
        }
        // Coroutines resume only after every LateUpdate here. In Unity, a coroutine waiting on
        // yield null resumes after the Update calls and before LateUpdate.
        foreach (Coroutine c in coroutines.ToArray())
        {
            if (!c.done && c.Ready) c.Run();
        }
    }

    private static MethodInfo Find(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        }
        return methods[(type, name)] = found;
    }

    internal static void Call(MonoBehaviour mb, string name)
    {
        MethodInfo m = Find(mb.GetType(), name);
        if (m == null) return;
        try
        {
            object result = m.Invoke(mb, null);
            if (result is IEnumerator routine) mb.StartCoroutine(routine);
        }
        catch (TargetInvocationException ex)
        {
            LogException(ex.InnerException ?? ex, mb, name);
        }
    }

    // Like Unity, an exception in a message or coroutine is logged and the frame goes on.
    internal static void LogException(Exception ex, Object context, string where)
    {
        System.Console.WriteLine("[Error:Unity Log] " + ex.GetType().Name + ": " + ex.Message +
            " (in " + context.GetType().Name + "." + where + ")");
        System.Console.Error.WriteLine(ex.ToString());
    }

    internal static void Awaken(MonoBehaviour mb)
    {
        if (!mb.awoken)
        {
            mb.awoken = true;
            Call(mb, "Awake");
        }
        if (!mb.enableCalled && mb.isActiveAndEnabled)
        {
            mb.enableCalled = true;
            Call(mb, "OnEnable");
        }
    }

    private static void Disable(MonoBehaviour mb)
    {
        if (!mb.enableCalled) return;
        mb.enableCalled = false;
        Call(mb, "OnDisable");
    }

    internal static void EnabledChanged(MonoBehaviour mb)
    {
        if (mb.enabledValue)
        {
            if (mb.gameObjectValue.activeInHierarchy) Awaken(mb);
        }
        else
        {
            Disable(mb);
        }
    }

    // go has just become active in hierarchy: Awake (first time) and OnEnable down the tree.
    internal static void Activate(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        foreach (Component c in go.components.ToArray())
        {
            if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy) Awaken(mb);
        }
        foreach (Transform child in go.transform.children.ToArray())
        {
            if (child.gameObjectValue.activeSelfValue) Activate(child.gameObjectValue);
        }
    }

    // go has just become inactive in hierarchy: OnDisable down the tree, coroutines stop.
    internal static void Deactivate(GameObject go)
    {
        foreach (Component c in go.components.ToArray())
        {
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                mb.StopAllCoroutines();
            }
        }
        foreach (Transform child in go.transform.children.ToArray())
        {
            Deactivate(child.gameObjectValue);
        }
    }

    internal static void DestroyObject(Object obj)
    {
        if (!obj || obj.destroying) return;
        switch (obj)
        {
            case GameObject go:
                DestroyGameObject(go);
                break;
            case Transform t:
                System.Console.WriteLine("[Error:Unity Log] Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead.");
                break;
            case Component c:
                DestroyComponent(c);
                break;
            default:
                obj.destroying = true;
                obj.destroyed = true;
                break;
        }
    }

    private static void DestroyGameObject(GameObject go)
    {
        MarkDestroying(go.transform);
        if (go.activeInHierarchy) Deactivate(go);
        SendOnDestroy(go.transform);
        go.transform.AttachQuietly(null);
        MarkDestroyed(go.transform);
    }

    private static void MarkDestroying(Transform t)
    {
        t.gameObjectValue.destroying = true;
        foreach (Component c in t.gameObjectValue.components) c.destroying = true;
        foreach (Transform child in t.children) MarkDestroying(child);
    }

    private static void SendOnDestroy(Transform t)
    {
        foreach (Component c in t.gameObjectValue.components.ToArray())
        {
            if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed)
            {
                mb.StopAllCoroutines();
                Call(mb, "OnDestroy");
            }
        }
        foreach (Transform child in t.children.ToArray()) SendOnDestroy(child);
    }

    private static void MarkDestroyed(Transform t)
    {
        GameObject go = t.gameObjectValue;
        go.destroyed = true;
        foreach (Component c in go.components)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        }
        foreach (Transform child in t.children) MarkDestroyed(child);
    }

    private static void DestroyComponent(Component c)
    {
        c.destroying = true;
        if (c is MonoBehaviour mb)
        {
            Disable(mb);
            mb.StopAllCoroutines();
            if (mb.awoken) Call(mb, "OnDestroy");
        }
        c.gameObjectValue.components.Remove(c);
        c.destroyed = true;
    }
}

public class YieldInstruction
{
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset()
    {
    }
}

// Counts Time.unscaledTime from the moment it is first polled (when it is yielded).
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    private float waitUntil = -1f;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting
    {
        get
        {
            if (waitUntil < 0f) waitUntil = Time.unscaledTime + waitTime;
            bool wait = Time.unscaledTime < waitUntil;
            if (!wait) waitUntil = -1f;
            return wait;
        }
    }
    public override void Reset() { waitUntil = -1f; }
}

public sealed class Coroutine : YieldInstruction
{
    private readonly MonoBehaviour owner;
    private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    private int waitFrame = -1;
    private Coroutine waitFor;
    internal bool done;

    private Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null || !owner || !owner.gameObject.activeInHierarchy)
        {
            System.Console.WriteLine("[Error:Unity Log] Coroutine couldn't be started because the game object '" +
                (owner ? owner.name : "null") + "' is inactive!");
            return null;
        }
        var c = new Coroutine(owner, routine);
        owner.coroutines.Add(c);
        Lifecycle.coroutines.Add(c);
        c.Run();
        return c;
    }

    internal bool Ready =>
        (waitFrame < 0 || Time.frameCount > waitFrame) && (waitFor == null || waitFor.done);

    internal void Run()
    {
        waitFrame = -1;
        waitFor = null;
        while (!done)
        {
            IEnumerator top = stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception ex)
            {
                Lifecycle.LogException(ex, owner, "coroutine");
                Stop();
                return;
            }
            if (done) return;
            if (!more)
            {
                stack.Pop();
                if (stack.Count == 0) Stop();
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator nested)
            {
                stack.Push(nested);
                continue;
            }
            if (y is Coroutine other)
            {
                if (other.done) continue;
                waitFor = other;
                return;
            }
            // Any other yielded value, a YieldInstruction included, waits exactly one frame here.
            // In Unity, WaitForSeconds, WaitForFixedUpdate and WaitForEndOfFrame each follow their
            // own timing.
            waitFrame = Time.frameCount;
            return;
        }
    }

    internal void Stop()
    {
        done = true;
        owner.coroutines.Remove(this);
        Lifecycle.coroutines.Remove(this);
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
    /// <summary>
    /// timeScale is fixed at 1 with no setter, so deltaTime always equals FrameSeconds. Unity lets
    /// scripts set timeScale to slow, speed up or pause scaled time.
    /// </summary>
    public static float timeScale { get; } = 1f;
}

public static class Input
{
    internal static HashSet<KeyCode> pending = new HashSet<KeyCode>();
    internal static HashSet<KeyCode> down = new HashSet<KeyCode>();
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
}

public enum CursorLockMode
{
    None = 0, Locked = 1, Confined = 2,
}

public static class Cursor
{
    public static bool visible { get; set; } = true;
    /// <summary>
    /// visible and lockState are only stored here and nothing reads them, whereas Unity applies
    /// them to the system cursor.
    /// </summary>
    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    LeftBracket = 91, Backslash = 92, RightBracket = 93,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2,
}

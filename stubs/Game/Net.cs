// Stand-in for the game's own classes (Valheim, global namespace): network objects ZNet, ZNetPeer, ZRoutedRpc, ZDO, ZNetView, ZNetScene. No real network: one process plays the local game and, through GameWorld, its peers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public sealed class ZStandInSocket : ISocket
{
    private readonly string m_hostName;

    public ZStandInSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
}

public class ZNet
{
    public static ZNet instance;

    private readonly long m_uid;
    private bool m_isServer = true;
    private bool m_localAdmin = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();

    public ZNet(long uid)
    {
        m_uid = uid;
    }

    public long GetUID()
    {
        return m_uid;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    // The host of a local game is always admin-or-host; the admin flag matters as a client.
    public bool LocalPlayerIsAdminOrHost()
    {
        return m_isServer || m_localAdmin;
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.FirstOrDefault(p => p.m_uid == uid);
    }

    public bool IsAdmin(string hostName)
    {
        return !string.IsNullOrEmpty(hostName) && m_adminList.Contains(hostName);
    }

    internal void SetServer(bool server)
    {
        m_isServer = server;
    }

    internal void SetLocalAdmin(bool admin)
    {
        m_localAdmin = admin;
    }

    internal ZNetPeer AddPeer(long uid, string hostName, bool admin)
    {
        m_peers.RemoveAll(p => p.m_uid == uid);
        ZNetPeer peer = new ZNetPeer { m_uid = uid, m_socket = new ZStandInSocket(hostName) };
        m_peers.Add(peer);
        m_adminList.Remove(hostName);
        if (admin)
        {
            m_adminList.Add(hostName);
        }
        return peer;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    private readonly long m_serverPeerID;

    // serverPeerID is the server's uid when this game is a client (unused while it is the server).
    public ZRoutedRpc(long serverPeerID)
    {
        m_serverPeerID = serverPeerID;
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f)
    {
        m_functions[name] = (sender, args) => f(sender, Arg<T1>(args, 0), Arg<T2>(args, 1));
    }

    public long GetServerPeerID()
    {
        if (ZNet.instance == null)
        {
            return 0L;
        }
        return ZNet.instance.IsServer() ? ZNet.instance.GetUID() : m_serverPeerID;
    }

    /// <summary>
    /// Only a call addressed to this process's own uid runs a handler. Any other target gets a
    /// console line and reaches no one, whereas the game routes the call to that peer over the
    /// network.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
        if (targetPeerID == self)
        {
            Deliver(self, methodName, parameters);
            return;
        }
        System.Console.WriteLine("[RPC sent] " + methodName + " to " + targetPeerID + ": " + string.Join(", ", (parameters ?? new object[0]).Select(p => p == null ? "null" : p.ToString())));
    }

    // Runs the handler registered under methodName as if sender had called it; false when none is.
    public bool Deliver(long sender, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out Action<long, object[]> function))
        {
            return false;
        }
        function(sender, parameters ?? new object[0]);
        return true;
    }

    private static T Arg<T>(object[] args, int index)
    {
        object value = index < args.Length ? args[index] : null;
        if (value == null || value is T)
        {
            return (T)value;
        }
        return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class ZDO
{
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(long owner)
    {
        m_owner = owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return ZNet.instance != null && m_owner == ZNet.instance.GetUID();
    }

    public void Set(string name, float value) { m_values[name] = value; }
    public void Set(string name, int value) { m_values[name] = value; }
    public void Set(string name, long value) { m_values[name] = value; }
    public void Set(string name, string value) { m_values[name] = value ?? ""; }

    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }

    // Host: every stored value, sorted by key.
    public IEnumerable<KeyValuePair<string, object>> GetValues()
    {
        return m_values.OrderBy(pair => pair.Key, StringComparer.Ordinal);
    }

    private T Get<T>(string name, T defaultValue)
    {
        return m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    // While set (placement ghosts), a new ZNetView gets no ZDO, as in the game.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZNet.instance == null)
        {
            return;
        }
        m_zdo = new ZDO(ZNet.instance.GetUID());
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner() && ZNet.instance != null)
        {
            m_zdo.SetOwner(ZNet.instance.GetUID());
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private GameObject m_prefabRoot;

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab && prefab.name == name)
            {
                return prefab;
            }
        }
        return null;
    }

    // Registers a prefab; a root object is parented under the inactive prefab container so it never wakes.
    public void AddPrefab(GameObject prefab)
    {
        if (!prefab || m_prefabs.Contains(prefab) || GetPrefab(prefab.name))
        {
            return;
        }
        if (prefab.transform.parent == null)
        {
            prefab.transform.SetParent(PrefabRoot, false);
        }
        m_prefabs.Add(prefab);
    }

    internal Transform PrefabRoot
    {
        get
        {
            if (!m_prefabRoot)
            {
                m_prefabRoot = new GameObject("_ZNetScenePrefabs");
                m_prefabRoot.SetActive(false);
            }
            return m_prefabRoot.transform;
        }
    }
}

// Stand-in for the game's network layer, all peers in one process: ZDOs hold values and an owner,
// each client has a session id, and an RPC runs on the ZDO owner's side, as that owner.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        // This hash differs from the game's own GetStableHashCode, so values computed here don't
        // match the game's.
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private readonly int prefab;
    private long owner;
    private readonly Dictionary<string, string> strings = new();
    private readonly Dictionary<string, long> longs = new();
    private readonly Dictionary<string, float> floats = new();

    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; this.prefab = prefab; this.owner = owner; }
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public string GetString(string name, string defaultValue = "") => strings.TryGetValue(name, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => longs.TryGetValue(name, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0) => floats.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, string value) => strings[name] = value;
    public void Set(string name, long value) => longs[name] = value;
    public void Set(string name, float value) => floats[name] = value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private long session;
    private uint nextId;
    /// <summary>Peers that drop whatever is sent to them, for a test to lose a request.</summary>
    public readonly HashSet<long> m_unreachable = new();

    public ZDOMan(long sessionID) { session = sessionID; instance = this; }
    public static long GetSessionID() => instance?.session ?? 0;
    public ZDO CreateNewZDO(int prefab) => new(new ZDOID(session, ++nextId), prefab, session);

    /// <summary>Every peer shares the ZDOs here, so sending one at once has nothing left to do.</summary>
    public void ForceSendZDO(long peer, ZDOID id) { }

    /// <summary>Runs the handler on the owner's side, with the session switched to the owner.</summary>
    internal void Route(ZNetView view, Delegate handler, object[] parameters)
    {
        long sender = session, owner = view.GetZDO().GetOwner();
        if (handler == null || m_unreachable.Contains(owner)) return;
        session = owner;
        try { handler.DynamicInvoke(parameters.Prepend(sender).ToArray()); }
        finally { session = sender; }
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime start = new(2026, 1, 1);
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>The network clock, following the frame clock.</summary>
    public DateTime GetTime() => start.AddTicks((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    private readonly Dictionary<string, Delegate> rpcs = new();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        zdo = ZDOMan.instance.CreateNewZDO(name.Replace("(Clone)", "").GetStableHashCode());
        ZNetScene.instance?.AddInstance(this);
    }

    private void OnDestroy() { ZNetScene.instance?.RemoveInstance(this); zdo = null; }
    internal override UnityEngine.Object Clone() { var copy = (ZNetView)base.Clone(); copy.zdo = null; return copy; }

    public bool IsValid() => zdo != null;
    public bool IsOwner() => IsValid() && zdo.IsOwner();
    public ZDO GetZDO() => zdo;
    public void ClaimOwnership() { if (IsValid()) zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => rpcs[name] = handler;
    public void Unregister(string name) => rpcs.Remove(name);
    /// <summary>
    /// Even when another peer owns the ZDO, the handler runs before InvokeRPC returns, whereas the
    /// game delivers the call to that peer over the network.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZDOMan.instance.Route(this, rpcs.GetValueOrDefault(method), parameters);
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly List<ZNetView> instances = new();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
    public GameObject FindInstance(ZDOID id) => instances.FirstOrDefault(v => v && v.IsValid() && v.GetZDO().m_uid == id)?.gameObject;
    internal void AddInstance(ZNetView view) => instances.Add(view);
    internal void RemoveInstance(ZNetView view) => instances.Remove(view);
}

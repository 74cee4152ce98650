// Stand-in for the game's own classes (networking): string hashes, ZDO key/value store, ZNetView, ZNetScene.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash on every run.
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            // This hash is a different function from the game's own GetStableHashCode, so a hash
            // made here matches none that the game itself stores or looks up.
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_value = "value".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

// One networked object's data: typed values by key hash, the owner's session id and its id.
public class ZDO
{
    public ZDOID m_uid;

    private long _owner;
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> _vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, ZDOID> _ids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        _owner = owner;
    }

    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => _owner == ZNetView.s_sessionID;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => _floats[hash] = value;
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(int hash, int value, bool okForNotOwner = false) => _ints[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => _longs[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => _strings[hash] = value;
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => _vecs[hash] = value;
    public void Set(string name, ZDOID value) => _ids[name.GetStableHashCode()] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => _vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => _ids.TryGetValue(name.GetStableHashCode(), out ZDOID v) ? v : ZDOID.None;
}

// Gives its GameObject a ZDO when it wakes (unless m_forceDisableInit), owned by the local session.
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static long s_sessionID = 1L;
    internal static uint s_nextID = 1u;

    [NonSerialized]
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(new ZDOID(s_sessionID, s_nextID++), s_sessionID);
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.s_instances.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject FindInstance(ZDOID id) =>
        s_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;
}

// Stand-in for the game's network layer, as one process that is its own server: ZDO (typed values
// by key, prefab, position, rotation, owner), ZDOMan keeping them by ZDOID, ZPackage (a real binary
// writer and reader), ZNet (world id, clock, server flag, peers), ZRoutedRpc delivering to this process,
// ZNetView binding its object's ZDO, and ZNetScene holding the prefabs and keeping the loaded
// objects in step with the ZDOs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run and on every machine (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        // The game computes its stable hash by a different formula, so hashes of the same name
        // here differ from the game's.
        uint h = 2166136261;
        foreach (char c in s) { h ^= c; h *= 16777619; }
        return (int)h;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }
}

public static class ZDOVars
{
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int n = ReadInt();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("Bad byte array length " + n);
        return m_reader.ReadBytes(n);
    }
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class ZDO
{
    public ZDOID m_uid;
    internal bool m_valid = true;
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    internal ZDO(ZDOID uid, Vector3 pos, int prefab) { m_uid = uid; m_position = pos; m_prefab = prefab; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion q) => m_rotation = q;

    T Get<T>(int key, T def) => m_values.TryGetValue(key, out object v) && v is T t ? t : def;
    public long GetLong(int key, long def = 0) => Get(key, def);
    public int GetInt(int key, int def = 0) => Get(key, def);
    public float GetFloat(int key, float def = 0) => Get(key, def);
    public bool GetBool(int key, bool def = false) => Get(key, def);
    public string GetString(int key, string def = "") => Get(key, def);
    public Vector3 GetVec3(int key, Vector3 def) => Get(key, def);
    public Quaternion GetQuaternion(int key, Quaternion def) => Get(key, def);
    public byte[] GetByteArray(int key, byte[] def = null) => Get(key, def);

    public void Set(int key, long v) => m_values[key] = v;
    public void Set(int key, int v) => m_values[key] = v;
    public void Set(int key, float v) => m_values[key] = v;
    public void Set(int key, bool v) => m_values[key] = v;
    public void Set(int key, string v) => m_values[key] = v ?? "";
    public void Set(int key, Vector3 v) => m_values[key] = v;
    public void Set(int key, Quaternion v) => m_values[key] = v;
    public void Set(int key, byte[] v) => m_values[key] = v;

    public void Serialize(ZPackage p)
    {
        p.Write(m_prefab);
        p.Write(m_position);
        p.Write(m_rotation);
        p.Write(m_values.Count);
        foreach (KeyValuePair<int, object> kv in m_values)
        {
            p.Write(kv.Key);
            switch (kv.Value)
            {
                case long l: p.Write(0); p.Write(l); break;
                case int i: p.Write(1); p.Write(i); break;
                case float f: p.Write(2); p.Write(f); break;
                case bool b: p.Write(3); p.Write(b); break;
                case string s: p.Write(4); p.Write(s); break;
                case Vector3 v: p.Write(5); p.Write(v); break;
                case Quaternion q: p.Write(6); p.Write(q); break;
                case byte[] a: p.Write(7); p.Write(a); break;
            }
        }
    }

    public void Deserialize(ZPackage p)
    {
        m_prefab = p.ReadInt();
        m_position = p.ReadVector3();
        m_rotation = p.ReadQuaternion();
        int n = p.ReadInt();
        for (int k = 0; k < n; k++)
        {
            int key = p.ReadInt();
            switch (p.ReadInt())
            {
                case 0: m_values[key] = p.ReadLong(); break;
                case 1: m_values[key] = p.ReadInt(); break;
                case 2: m_values[key] = p.ReadSingle(); break;
                case 3: m_values[key] = p.ReadBool(); break;
                case 4: m_values[key] = p.ReadString(); break;
                case 5: m_values[key] = p.ReadVector3(); break;
                case 6: m_values[key] = p.ReadQuaternion(); break;
                case 7: m_values[key] = p.ReadByteArray(); break;
            }
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint m_nextID;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; }

    /// <summary>The world is loaded again in a new session, which takes over its objects.</summary>
    public void Resume(long sessionID)
    {
        s_sessionID = sessionID;
        foreach (ZDO z in m_objectsByID.Values) z.SetOwner(sessionID);
    }
    public static long GetSessionID() => s_sessionID;
    public IEnumerable<ZDO> All() => new List<ZDO>(m_objectsByID.Values);
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO(new ZDOID(s_sessionID, ++m_nextID), position, prefab);
        z.SetOwner(s_sessionID);
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    public void DestroyZDO(ZDO z)
    {
        if (!z.IsOwner()) return;
        m_objectsByID.Remove(z.m_uid);
        z.m_valid = false;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    /// <summary>False when this process is a client of a server elsewhere.</summary>
    public bool m_isServer = true;
    /// <summary>The other processes connected to this one; a single-player world has none.</summary>
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// This stub returns Unity's Time.time; the game's ZNet returns network time kept in step with
    /// the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

/// <summary>A connected process: its session id and the ZDO of its player's character.</summary>
public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    /// <summary>The peer id of the server when this process is only a client.</summary>
    public long m_serverPeerID = 1;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public long GetServerPeerID() => ZNet.instance != null && ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : m_serverPeerID;

    /// <summary>Delivers to this process; there are no other peers, so calls to them are lost.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        if (target != Everybody && target != ZDOMan.GetSessionID()) return;
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        var all = new object[args.Length + 1];
        all[0] = ZDOMan.GetSessionID();
        args.CopyTo(all, 1);
        f.DynamicInvoke(all);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the game instantiates a placement ghost: its views get no ZDO.</summary>
    public static bool m_forceDisableInit;
    internal static ZDO s_spawning;
    public bool m_persistent;
    [NonSerialized] ZDO m_zdo;

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_spawning != null) { m_zdo = s_spawning; s_spawning = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView v) && (object)v == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>How far from the local player objects are loaded, in metres on the ground.</summary>
    public float m_activeArea = 80f;
    [NonSerialized] Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] Vector3 m_loadedAround;
    [NonSerialized] bool m_loaded;
    [NonSerialized] internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;

    public void Destroy(GameObject go)
    {
        ZNetView v = go.GetComponent<ZNetView>();
        if (v != null && v.GetZDO() != null)
        {
            v.GetZDO().SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(v.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Whether every object around a point was there after the last loading pass.</summary>
    public bool IsAreaReady(Vector3 p) => m_loaded && Near(p, m_loadedAround);

    bool Near(Vector3 a, Vector3 b)
    {
        Vector3 d = a - b;
        d.y = 0;
        return d.magnitude < m_activeArea;
    }

    void Update()
    {
        Player me = Player.m_localPlayer;
        if (ZDOMan.instance == null || me == null) return;
        Vector3 here = me.transform.position;
        // Owned objects write where they are into their ZDOs; those out of range unload.
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (kv.Value == null) { m_instances.Remove(kv.Key); continue; }
            Transform t = kv.Value.transform;
            if (kv.Key.IsValid() && kv.Key.IsOwner()) { kv.Key.SetPosition(t.position); kv.Key.SetRotation(t.rotation); }
            if (!kv.Key.IsValid() || !Near(kv.Key.GetPosition(), here)) { m_instances.Remove(kv.Key); UnityEngine.Object.Destroy(kv.Value.gameObject); }
        }
        foreach (ZDO z in ZDOMan.instance.All())
        {
            if (m_instances.ContainsKey(z) || !Near(z.GetPosition(), here)) continue;
            GameObject prefab = GetPrefab(z.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_spawning = z;
            UnityEngine.Object.Instantiate(prefab, z.GetPosition(), z.GetRotation());
            ZNetView.s_spawning = null;
        }
        m_loadedAround = here;
        m_loaded = true;
    }
}

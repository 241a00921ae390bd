// Stand-in for the game's network layer (ZNet, ZDOMan, ZDO, ZNetView, ZNetScene, ZPackage, ZDOVars): one machine that is
// server and owner of everything it spawns; RPCs are delivered synchronously on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

// The hashes of the values the game keeps on its network objects.
public static class ZDOVars
{
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
}

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public int ReadInt() { m_writer.Flush(); return m_reader.ReadInt32(); }
    public long ReadLong() { m_writer.Flush(); return m_reader.ReadInt64(); }
    public float ReadSingle() { m_writer.Flush(); return m_reader.ReadSingle(); }
    public bool ReadBool() { m_writer.Flush(); return m_reader.ReadBoolean(); }
    public string ReadString() { m_writer.Flush(); return m_reader.ReadString(); }
}

// One network object's state: typed values by hash, an owner, and a revision that rises with every change.
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public Vector3 m_position;
    public uint DataRevision;
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, byte[] value) => Put(m_byteArrays, hash, value);

    void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetPeer
{
    public long m_uid;
}

// Keeps every network object of this machine.
public class ZDOMan
{
    public static ZDOMan instance;
    // This machine's peer id.
    public const long SessionID = 0x5EA0_0001L;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1;
    public float m_releaseTimer;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => SessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(SessionID, m_nextUid++), position) { m_owner = SessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }

    // There is no other peer to send to.
    public void ForceSendZDO(ZDOID id) { }

    public void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        Player p = Player.m_localPlayer;
        if (p != null) ReleaseNearbyZDOS(p.transform.position);
    }

    // Claims the objects near the reference point that nobody owns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition)
    {
        // Only unowned objects within 128 units on the ground plane are claimed, and nothing owned
        // here is ever given up; the game's ZDOMan also hands back objects it owns once they leave
        // its active area.
        foreach (ZDO zdo in m_objectsByID.Values)
            if (!zdo.HasOwner() && Utils.DistanceXZ(zdo.m_position, refPosition) < 128f) zdo.SetOwner(SessionID);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static readonly DateTime StartTime = new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc);
    public static bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
    }

    void Update() => ZDOMan.instance?.Update(Time.deltaTime);

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Time here is a fixed start instant plus Time.time, so it starts over with every run; the
    /// game's ZNet takes its time from the loaded world and keeps it in step with the server.
    /// </summary>
    public DateTime GetTime() => StartTime.AddSeconds(Time.time);
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => null;

    // Only whether this machine is the server matters here; nothing is opened to others.
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) => m_isServer = server;

    public static void ResetServerHost() { }
}

// The network identity of a spawned object: its ZDO and its RPCs.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public ZDO m_zdo;
    public Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    void Awake()
    {
        m_functions = new Dictionary<string, Action<long, object[]>>();
        m_zdo = null;
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
    }

    void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) m_zdo.m_position = transform.position;
    }

    void OnDestroy()
    {
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && this != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));

    // An argument as the handler's type; numbers are converted the way they would be read off the wire.
    static T Arg<T>(object[] a, int i) => i >= a.Length || a[i] == null ? default : a[i] is T t ? t : (T)Convert.ChangeType(a[i], typeof(T));

    // Every peer is this machine, so the call is delivered here whoever it is meant for.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out Action<long, object[]> f)) return;
        var args = new object[parameters?.Length ?? 0];
        // Arguments cross the network as copies.
        for (int i = 0; i < args.Length; i++)
            args[i] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i] is HitData h ? h.Clone() : parameters[i];
        f(ZDOMan.GetSessionID(), args);
    }

    // Sent to the owner of the object, which is this machine.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0L, method, parameters);
}

// Knows every networked prefab by name.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Vanilla.Prefabs.Values)
        {
            if (prefab == null) continue;
            if (prefab.GetComponent<ZNetView>() != null) { if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); }
            else if (!m_nonNetViewPrefabs.Contains(prefab)) m_nonNetViewPrefabs.Add(prefab);
        }
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        GameObject found = GetPrefab(name.GetStableHashCode());
        if (found != null && found.name == name) return found;
        // Prefabs added to the lists after Awake are found by name and remembered.
        found = m_prefabs.Find(p => p != null && p.name == name) ?? m_nonNetViewPrefabs.Find(p => p != null && p.name == name);
        if (found != null) m_namedPrefabs[name.GetStableHashCode()] = found;
        return found;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null ? p : null;

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is removed whoever owns it; the game's ZNetScene destroys a ZDO only when this
        // machine owns it, and otherwise only removes the local object.
        if (view != null && view.GetZDO() != null)
        {
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

// Plain stand-in for the game's network objects (ZNet, ZDO, ZNetView, ZNetScene), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

// One peer: this one. Its Awake brings up the ZDOMan with this peer's session id.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This peer's session id: one fixed peer, so runs repeat.</summary>
    private const long PeerID = 1000003L;

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(PeerID);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    /// <summary>
    /// Always true in this stub, while the game's ZNet answers true only on the instance that
    /// hosts.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>
    /// Plain local frame time, unlike the game's ZNet, which keeps a network time that clients take
    /// from the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    public ZDOID LocalPlayerCharacterID
    {
        get
        {
            var player = Player.m_localPlayer;
            var zdo = player != null && player.m_nview != null ? player.m_nview.GetZDO() : null;
            return zdo != null ? zdo.m_uid : ZDOID.None;
        }
    }

    // One peer: there are no remote peers.
    public ZNetPeer GetPeer(long uid) => null;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var id = LocalPlayerCharacterID;
        if (id != ZDOID.None) list.Add(new PlayerInfo { m_characterID = id });
        return list;
    }
}

public class ZNetPeer
{
    public ZDOID m_characterID;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object o) => o is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }

    private readonly long m_sessionID;
    private uint m_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), prefab, position) { m_owner = m_sessionID };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objects.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objects.TryGetValue(id, out var zdo) ? zdo : null;

    // Adds every ZDO of the prefab from index on, in creation order; index moves to the end.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = m_objects.Values.ToList();
        for (; index < all.Count; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return true;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal bool m_valid = true;
    internal ZNetView m_view;
    private readonly int m_prefab;
    private Vector3 m_position;
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    // A ZDO with a live object is where that object is; an unloaded one keeps what was set.
    public Vector3 GetPosition() => m_view != null ? m_view.transform.position : m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    private void Put<T>(int hash, T value) => m_values[(typeof(T), hash)] = value;
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out var v) ? (T)v : defaultValue;

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

// Keys the game's own components keep in their ZDOs.
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_view = this;
    }

    private void OnDestroy() => ReleaseZDO();

    private void ReleaseZDO()
    {
        if (m_zdo == null) return;
        m_zdo.m_view = null;
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // Unloading keeps the ZDO where the object was; the object goes at the end of the frame.
    internal void Unload()
    {
        if (m_zdo != null)
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.m_view = null;
            m_zdo = null;
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    // The ZDO goes at once; the object at the end of the frame.
    public void Destroy()
    {
        ReleaseZDO();
        UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1], (V)args[2]);

    // One peer: the handler runs at once, sent by this peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f(ZNet.GetUID(), parameters ?? Array.Empty<object>());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id)
    {
        var view = ZDOMan.instance?.GetZDO(id)?.m_view;
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null) view.Destroy();
        else UnityEngine.Object.Destroy(go);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(string base64) : this(new MemoryStream(Convert.FromBase64String(base64 ?? ""))) { }
    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream);
        m_reader = new BinaryReader(stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());
}

// Stand-in for the game's network layer (ZNet, ZNetPeer, ZRpc, ZRoutedRpc, ZPackage, ZDO, ZDOMan, ZNetView, ZNetScene):
// plain and in-process. This process is the server; an RPC is a direct call to the other end's handler; ZDOs live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    /// <summary>The game's stable string hash (the same on every run and machine).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_target = "target".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3 }
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant = true) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;
    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); _stream.Position = 0; }
    public void Write(int v) => _writer.Write(v);
    public void Write(uint v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(double v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Quaternion q) { _writer.Write(q.x); _writer.Write(q.y); _writer.Write(q.z); _writer.Write(q.w); }
    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
    public void Clear() { _stream = new MemoryStream(); _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public byte[] GenerateHash() => System.Security.Cryptography.SHA512.HashData(GetArray());
    public void WriteCompressed(ZPackage p)
    {
        using var ms = new MemoryStream();
        using (var z = new GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true)) z.Write(p.GetArray());
        Write(ms.ToArray());
    }
    public ZPackage ReadCompressedPackage()
    {
        var data = ReadByteArray();
        using var z = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var outp = new MemoryStream();
        z.CopyTo(outp);
        return new ZPackage(outp.ToArray());
    }
}

/// <summary>A connection's RPC end; the other end is in the same process and a call runs its handler at once.</summary>
public class ZRpc
{
    private readonly Dictionary<int, Delegate> _handlers = new Dictionary<int, Delegate>();
    public ZRpc m_remote;
    /// <summary>The ZNet of the process this end belongs to; while its handlers run it is ZNet.instance.</summary>
    public ZNet m_owner;
    public static void Connect(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }
    public void Register(string name, Action<ZRpc> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => _handlers[name.GetStableHashCode()] = f;
    public void Unregister(string name) => _handlers.Remove(name.GetStableHashCode());
    /// <summary>
    /// The parameters reach the other end's handler as the same objects, with no serialization,
    /// unlike the game's ZRpc, which packs them into a package sent over the connection.
    /// </summary>
    public void Invoke(string method, params object[] parameters) => m_remote?.Handle(method, parameters);
    private void Handle(string method, object[] parameters)
    {
        if (!_handlers.TryGetValue(method.GetStableHashCode(), out var d)) return;
        var args = new object[parameters.Length + 1];
        args[0] = this;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        var before = ZNet.instance;
        if (m_owner != null) ZNet.instance = m_owner;
        try { d.DynamicInvoke(args); }
        finally { ZNet.instance = before; }
    }
    public bool IsConnected() => m_remote != null;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_server;
    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull, ErrorPlatformExcluded, ErrorCrossplayPrivilege, ErrorKicked }
    public static ZNet instance;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public bool m_isServer = true;
    public double m_netTime = 2040.0;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private static long _nextUid = 1000;
    private readonly long _uid = ++_nextUid;

    private void Awake() { instance = this; }
    public bool IsServer() => m_isServer;
    /// <summary>
    /// Always false in this stub; the game reports whether this server runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public long GetUID() => _uid;
    public long GetWorldUID() => WorldGenerator.instance?.m_world.m_uid ?? 0L;
    public Vector3 m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public static bool IsSinglePlayer => instance != null && instance.m_isServer && instance.m_peers.Count == 0;

    /// <summary>Called when a peer connects: the game's own part registers the handshake RPCs.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.m_owner = this;
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", (rpc, error) => m_connectionStatus = (ConnectionStatus)error);
        peer.m_rpc.Register("Disconnect", rpc => Disconnect(peer));
    }

    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        if (!m_isServer) m_connectionStatus = ConnectionStatus.Connected;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    private float _portalTimer;
    /// <summary>The server's frame tick: time advances with the frame; portals are linked when a tag changed, else every few seconds.</summary>
    public void Update()
    {
        m_netTime += Time.deltaTime;
        if (!m_isServer || ZDOMan.instance == null || ((_portalTimer += Time.deltaTime) < 5f && ZDOMan.instance.m_dirtyPortals == 0)) return;
        _portalTimer = 0f;
        ZDOMan.instance.ConnectPortals();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetNetTime(double time) => m_netTime = time;
    public static bool IsServerInstance() => instance != null && instance.m_isServer;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> _handlers = new Dictionary<int, Delegate>();
    private readonly bool _server;
    public ZRoutedRpc(bool server) { _server = server; instance = this; }
    public void Register(string name, Action<long> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => _handlers[name.GetStableHashCode()] = f;
    public long GetServerPeerID() => ZDOMan.GetSessionID();
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    /// <summary>Every player of the stand-in world is in this process, so the call is delivered here.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!_handlers.TryGetValue(methodName.GetStableHashCode(), out var d)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        d.DynamicInvoke(args);
    }
    internal void InvokeOn(ZDOID target, string methodName, object[] parameters)
    {
        var zdo = ZDOMan.instance?.GetZDO(target);
        var nv = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
        nv?.HandleRoutedRPC(methodName, parameters);
    }
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    private Vector3 _pos;
    private Quaternion _rot = Quaternion.identity;
    private int _prefab;
    private long _owner;
    internal bool _valid = true;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public uint DataRevision { get; private set; }

    public bool IsValid() => _valid;
    public Vector3 GetPosition() => _pos;
    public void SetPosition(Vector3 pos) { _pos = pos; DataRevision++; }
    public Quaternion GetRotation() => _rot;
    public void SetRotation(Quaternion rot) { _rot = rot; DataRevision++; }
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;
    public Vector2i GetSector() => ZoneSystem.GetZone(_pos);
    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;
    public bool HasOwner() => _owner != 0;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    private void Put(int hash, object v) { _values[hash] = v; DataRevision++; }
    public void Set(string name, int v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, bool v) => Put(name.GetStableHashCode(), v ? 1 : 0);
    public void Set(string name, string v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, Quaternion v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, int v) => Put(hash, v);
    public void Set(int hash, float v) => Put(hash, v);
    public void Set(int hash, long v) => Put(hash, v);
    public void Set(int hash, bool v) => Put(hash, v ? 1 : 0);
    public void Set(int hash, string v) => Put(hash, v);
    public void Set(int hash, Vector3 v) => Put(hash, v);
    public void Set(int hash, Quaternion v) => Put(hash, v);
    private T Get<T>(int hash, T def) => _values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public int GetInt(string name, int def = 0) => Get(name.GetStableHashCode(), def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public float GetFloat(string name, float def = 0f) => Get(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public long GetLong(string name, long def = 0) => Get(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0) => Get(hash, def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public bool GetBool(int hash, bool def = false) => _values.TryGetValue(hash, out var v) && v is int i ? i != 0 : def;
    public string GetString(string name, string def = "") => Get(name.GetStableHashCode(), def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(string name, Vector3 def) => Get(name.GetStableHashCode(), def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public Quaternion GetQuaternion(string name, Quaternion def) => Get(name.GetStableHashCode(), def);
    public bool RemoveInt(string name) => _values.Remove(name.GetStableHashCode());
    public bool RemoveFloat(string name) => _values.Remove(name.GetStableHashCode());

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => _connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { if (target.IsNone()) _connections.Remove(type); else _connections[type] = target; }
    public override string ToString() => m_uid.ToString();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long _sessionID = 1;
    private uint _nextId = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public static Action<ZDO> m_onZDODestroyed;
    public ZDOMan(long sessionID) { _sessionID = sessionID; instance = this; }
    public static long GetSessionID() => _sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var z = new ZDO { m_uid = new ZDOID(_sessionID, _nextId++) };
        z.SetPosition(position);
        z.SetPrefab(prefabHash);
        z.SetOwner(_sessionID);
        m_objectsByID[z.m_uid] = z;
        return z;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        zdo._valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        m_onZDODestroyed?.Invoke(zdo);
    }
    public void FindSectorObjects(Vector2i sector, SimulationDistance dist, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = dist.m_area;
        foreach (var z in m_objectsByID.Values)
        {
            var s = z.GetSector();
            if (Math.Abs(s.x - sector.x) <= area && Math.Abs(s.y - sector.y) <= area) sectorObjects.Add(z);
            else if (dist.m_includeDistant && z.Distant && distantSectorObjects != null
                     && Math.Abs(s.x - sector.x) <= dist.m_distantArea && Math.Abs(s.y - sector.y) <= dist.m_distantArea) distantSectorObjects.Add(z);
        }
    }
    public int m_dirtyPortals;
    public void SetDirtyPortals() => m_dirtyPortals++;
    public List<ZDO> GetPortals() => m_objectsByID.Values.Where(z => ZNetScene.instance?.GetPrefab(z.GetPrefab())?.GetComponent<TeleportWorld>() != null).ToList();
    /// <summary>The server's portal links: a portal whose partner is gone or has another tag takes the unlinked portal of its kind and tag.</summary>
    public void ConnectPortals()
    {
        m_dirtyPortals = 0;
        var portals = GetPortals();
        bool Linked(ZDO z) => GetZDO(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) is ZDO o && o.GetString(ZDOVars.s_tag, "") == z.GetString(ZDOVars.s_tag, "");
        foreach (var z in portals.Where(z => !Linked(z)))
        {
            z.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            var other = portals.FirstOrDefault(o => o != z && o.GetPrefab() == z.GetPrefab() && o.GetString(ZDOVars.s_tag, "") == z.GetString(ZDOVars.s_tag, "") && !Linked(o));
            if (other == null) continue;
            z.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, z.m_uid);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    public ZDO m_zdo;
    private readonly Dictionary<int, Delegate> _rpcs = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void SetPersistent(bool p) { m_persistent = p; if (m_zdo != null) m_zdo.Persistent = p; }
    public void Register(string name, Action<long> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Unregister(string name) => _rpcs.Remove(name.GetStableHashCode());
    /// <summary>
    /// Runs this view's own handler at once, whereas the game's ZNetView sends the call to the
    /// object's owner, which may be another peer.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => HandleRoutedRPC(method, parameters);
    /// <summary>
    /// The targetID is ignored and the handler runs locally, whereas the game routes the call to
    /// that peer or, for Everybody, to every peer.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) => HandleRoutedRPC(method, parameters);
    internal void HandleRoutedRPC(string method, object[] parameters)
    {
        if (!_rpcs.TryGetValue(method.GetStableHashCode(), out var d)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        d.DynamicInvoke(args);
    }
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }
}

public class ZSyncTransform : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    /// <summary>How far from the local player the scene keeps objects of ZDOs loaded (the game's active area).</summary>
    public float m_activeRange = 192f;

    /// <summary>The game's Awake: the scene's instance and the lookup table of its prefabs by name hash.</summary>
    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var g) ? g : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var nv) && nv != null ? nv : null;
    public GameObject FindInstance(ZDOID id) { var z = ZDOMan.instance?.GetZDO(id); return z != null ? FindInstance(z)?.gameObject : null; }
    internal void AddInstance(ZDO zdo, ZNetView nv) => m_instances[zdo] = nv;
    internal void RemoveInstance(ZDO zdo, ZNetView nv) { if (m_instances.TryGetValue(zdo, out var cur) && ReferenceEquals(cur, nv)) m_instances.Remove(zdo); }
    /// <summary>
    /// Always true in this stub, whereas the game reports whether the zone around the point is
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    /// <summary>Destroys an object and, when this process owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            var zdo = nv.GetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            nv.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>The game's per-frame object loading: ZDOs near the local player get their object, gone ZDOs lose it.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        var refPos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        // A destroyed view takes itself out (OnDestroy); an entry without a view stays until its ZDO goes.
        foreach (var kv in m_instances.Where(kv => !kv.Key.IsValid()).ToList())
        {
            m_instances.Remove(kv.Key);
            if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
        }
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            if (!zdo.Distant && Vector3.Distance(zdo.GetPosition(), refPos) > m_activeRange) continue;
            CreateObject(zdo);
        }
    }
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        if (go.GetComponent<ZNetView>() == null) m_instances[zdo] = null;
        return go;
    }
}

// Stand-in for the game's own networking (global namespace): one process is both server and
// client. ZDOs are kept in a dictionary, routed RPCs go straight to the handlers registered under
// their name, and packages serialise values for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Stores world-object data as ZDOs in one in-process table and hands routed calls straight to
/// local handlers. ZNetView takes a ZDO when it wakes, either the one ZNetScene is creating an
/// object for or a new one. ZNetScene then makes and drops objects around the local player each
/// frame. ZPackage writes and reads values with a BinaryWriter and BinaryReader over a single
/// stream.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public int CompareTo(ZDOID o) => UserID != o.UserID ? UserID.CompareTo(o.UserID) : ID.CompareTo(o.ID);
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string s)
    {
        // This mix differs from the game's own stable hash, so hash values here do not match the
        // game's and only agree with other keys hashed in this stub.
        unchecked { int h = 5381; foreach (char c in s) h = h * 33 ^ c; return h; }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    int _prefab; long _owner; Vector3 _pos; Quaternion _rot = Quaternion.identity;
    public ZDOID m_uid;
    public bool Persistent, Distant, Created;
    public byte TempRemoveEarmark;
    public ObjectType Type;
    internal bool Valid = true;

    public bool IsValid() => Valid;
    public int GetPrefab() => _prefab;
    public void SetPrefab(int p) => _prefab = p;
    public Vector3 GetPosition() => _pos;
    public void SetPosition(Vector3 p) => _pos = p;
    public Quaternion GetRotation() => _rot;
    public void SetRotation(Quaternion r) => _rot = r;
    public Vector2s GetSector() => ZoneSystem.GetZone(_pos);
    public long GetOwner() => _owner;
    public void SetOwner(long o) => _owner = o;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    T Get<T>(int key, T def) => _values.TryGetValue(key, out var v) && v is T t ? t : def;
    public void Set(string key, object v) => Set(key.GetStableHashCode(), v);
    public void Set(int key, object v, bool okForNotOwner) => Set(key, v);
    public void Set(int key, object v) { if (v is ZDOID id) { _values[key] = id; return; } _values[key] = v; }
    public int GetInt(string key, int def = 0) => Get(key.GetStableHashCode(), def);
    public int GetInt(int key, int def = 0) => Get(key, def);
    public long GetLong(string key, long def = 0) => Get(key.GetStableHashCode(), def);
    public long GetLong(int key, long def = 0) => Get(key, def);
    public float GetFloat(string key, float def = 0) => Get(key.GetStableHashCode(), def);
    public float GetFloat(int key, float def = 0) => Get(key, def);
    public bool GetBool(string key, bool def = false) => Get(key.GetStableHashCode(), def);
    public bool GetBool(int key, bool def = false) => Get(key, def);
    public string GetString(string key, string def = "") => Get(key.GetStableHashCode(), def);
    public string GetString(int key, string def = "") => Get(key, def);
    public byte[] GetByteArray(string key, byte[] def = null) => Get(key.GetStableHashCode(), def);
    public byte[] GetByteArray(int key, byte[] def = null) => Get(key, def);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);
    public bool GetVec3(string key, out Vector3 v) { bool ok = _values.TryGetValue(key.GetStableHashCode(), out var o) && o is Vector3; v = ok ? (Vector3)o : Vector3.zero; return ok; }
    public Vector3 GetVec3(string key, Vector3 def) => Get(key.GetStableHashCode(), def);
    public Quaternion GetQuaternion(string key, Quaternion def) => Get(key.GetStableHashCode(), def);
    public override string ToString() => "ZDO " + m_uid;
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long _session = 1;
    readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    uint _next = 1;
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long session) { _session = session; instance = this; }
    public static long GetSessionID() => _session;
    public IEnumerable<ZDO> All => _zdos.Values;

    public ZDO CreateNewZDO(Vector3 pos, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(_session, _next++) };
        z.SetPosition(pos); z.SetPrefab(prefab); z.SetOwner(_session);
        _zdos[z.m_uid] = z;
        return z;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _zdos.TryGetValue(id, out var z) ? z : null;
    /// <summary>Another part of the world destroys a ZDO: the scene drops its object.</summary>
    public void DestroyZDO(ZDO z) { if (Forget(z)) ZNetScene.instance?.OnZDODestroyed(z); }
    internal bool Forget(ZDO z)
    {
        if (z == null || !_zdos.Remove(z.m_uid)) return false;
        z.Valid = false;
        return true;
    }
    /// <summary>
    /// The empty body queues nothing, whereas the game's marks the ZDO to be sent to peers ahead of
    /// the rest.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    /// <summary>
    /// Only ZDOs whose sector equals the given one are added, and dist and distant are ignored. The
    /// game gathers the area around the sector and puts the far ones in the distant list.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance dist, List<ZDO> into, List<ZDO> distant)
    {
        foreach (var z in _zdos.Values) if (z.GetSector() == sector) into.Add(z);
    }
    /// <summary>Adds every ZDO of the prefab to the list in one go; true when done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> into, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        into.AddRange(_zdos.Values.Where(z => z.GetPrefab() == hash));
        index = int.MaxValue;
        return true;
    }
}

public struct SimulationDistance
{
    public int Near, Far; public bool Distant;
    public SimulationDistance(int near, int far, bool distant) { Near = near; Far = far; Distant = distant; }
}

public class ZPackage
{
    readonly MemoryStream _stream = new MemoryStream();
    readonly BinaryWriter _w; readonly BinaryReader _r;
    public ZPackage() { _w = new BinaryWriter(_stream); _r = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _w.Write(data); _stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public void Write(int v) => _w.Write(v);
    public void Write(uint v) => _w.Write(v);
    public void Write(long v) => _w.Write(v);
    public void Write(float v) => _w.Write(v);
    public void Write(bool v) => _w.Write(v);
    public void Write(string v) => _w.Write(v ?? "");
    public void Write(byte[] v) { _w.Write(v.Length); _w.Write(v); }
    public void Write(Vector3 v) { _w.Write(v.x); _w.Write(v.y); _w.Write(v.z); }
    public void Write(Quaternion q) { _w.Write(q.x); _w.Write(q.y); _w.Write(q.z); _w.Write(q.w); }
    public void Write(ZDOID id) { _w.Write(id.UserID); _w.Write(id.ID); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public int ReadInt() => _r.ReadInt32();
    public uint ReadUInt() => _r.ReadUInt32();
    public long ReadLong() => _r.ReadInt64();
    public float ReadSingle() => _r.ReadSingle();
    public bool ReadBool() => _r.ReadBoolean();
    public string ReadString() => _r.ReadString();
    public byte[] ReadByteArray() => _r.ReadBytes(_r.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_r.ReadInt64(), _r.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() { _w.Flush(); return _stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
}

public interface ISocket { string GetHostName(); }

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public long m_playerID;
    public string m_playerName = "";
    public Vector3 m_refPos;
    /// <summary>
    /// This is fixed at true whatever m_uid holds, whereas the game's is true only once the peer
    /// has a non-zero id.
    /// </summary>
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_server = true, m_dedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    void Awake() { instance = this; }
    public bool IsServer() => m_server;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_server ? null : m_peers.FirstOrDefault();
    /// <summary>The local player counts as admin on their own server.</summary>
    public readonly HashSet<string> m_adminList = new HashSet<string>();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZDO> GetAllCharacterZDOS() => ZDOMan.instance.All.Where(z => z.GetPrefab() == "Player".GetStableHashCode()).ToList();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody => 0L;
    readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();
    readonly Dictionary<ZDOID, Dictionary<string, Action<long, object[]>>> _objects = new Dictionary<ZDOID, Dictionary<string, Action<long, object[]>>>();
    public ZRoutedRpc() { instance = this; }

    /// <summary>As the game's routed calls do, a handler reads the values it takes; more sent are ignored.</summary>
    static Action<long, object[]> Call(Delegate d) => (s, a) => d.DynamicInvoke(new object[] { s }.Concat(a).Take(d.Method.GetParameters().Length).ToArray());
    void Add(string name, Delegate d) => _handlers[name] = Call(d);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<A>(string name, Action<long, A> f) => Add(name, f);
    public void Register<A, B>(string name, Action<long, A, B> f) => Add(name, f);
    public void Register<A, B, C>(string name, Action<long, A, B, C> f) => Add(name, f);
    public void Register<A, B, C, D>(string name, Action<long, A, B, C, D> f) => Add(name, f);
    public void Register<A, B, C, D, E>(string name, Action<long, A, B, C, D, E> f) => Add(name, f);
    internal void RegisterObject(ZDOID id, string name, Delegate d)
    {
        if (!_objects.TryGetValue(id, out var map)) _objects[id] = map = new Dictionary<string, Action<long, object[]>>();
        map[name] = Call(d);
    }

    /// <summary>Delivers the call in this process (server and client are one), with the local
    /// session as sender. Arguments pass through a package so handlers get fresh copies.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        // target is ignored, so the handler registered under the name runs here whichever peer was
        // named. A name with no handler does nothing.
        if (_handlers.TryGetValue(method, out var h)) h(ZDOMan.GetSessionID(), Copy(args));
    }
    public void InvokeRoutedRPC(string method, params object[] args) => InvokeRoutedRPC(Everybody, method, args);
    public void InvokeRoutedRPC(long target, ZDOID id, string method, params object[] args)
    {
        if (_objects.TryGetValue(id, out var map) && map.TryGetValue(method, out var h)) h(ZDOMan.GetSessionID(), Copy(args));
    }
    static object[] Copy(object[] args) => args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody => 0L;
    /// <summary>Set while a placement ghost is made: its view gets no ZDO.</summary>
    public static bool m_forceDisableInit;
    public bool m_persistent, m_distant;
    public ZDO.ObjectType m_type;
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register(string name, Action<long> f) => ZRoutedRpc.instance.RegisterObject(m_zdo.m_uid, name, f);
    public void Register<A>(string name, Action<long, A> f) => ZRoutedRpc.instance.RegisterObject(m_zdo.m_uid, name, f);
    public void InvokeRPC(long target, string method, params object[] args) { if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, args); }
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(Everybody, method, args);
    void Awake()
    {
        // An object made for a ZDO takes it over at once, so the other parts' Awake see it.
        if (m_zdo == null && ZNetScene.instance?.m_initZDO is ZDO init) { m_zdo = init; ZNetScene.instance.m_initZDO = null; }
        else if (m_zdo == null && !m_forceDisableInit && ZDOMan.instance != null && ZNetScene.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation); m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Created = true;
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }
    void OnDestroy() { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    internal ZDO m_initZDO;
    void Awake() { instance = this; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public ZNetView FindInstance(ZDO z) => z != null && m_instances.TryGetValue(z, out var v) ? v : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance.GetZDO(id))?.gameObject;
    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null) { m_instances.Remove(nv.GetZDO()); ZDOMan.instance.Forget(nv.GetZDO()); }
        Object.Destroy(go);
    }
    /// <summary>Makes the object for a ZDO that has none yet.</summary>
    public GameObject CreateObject(ZDO z)
    {
        var prefab = GetPrefab(z.GetPrefab());
        if (prefab == null) return null;
        m_initZDO = z;
        try
        {
            var go = Object.Instantiate(prefab, z.GetPosition(), z.GetRotation());
            var nv = go.GetComponent<ZNetView>();
            if (nv != null) { nv.m_zdo = z; m_instances[z] = nv; }
            z.Created = true;
            return go;
        }
        finally { m_initZDO = null; }
    }
    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out var nv)) { m_instances.Remove(zdo); if (nv) Object.Destroy(nv.gameObject); }
    }
    /// <summary>Each frame the objects of the ZDOs in the local player's active area are made, and
    /// those of the others dropped.</summary>
    void Update()
    {
        if (Player.m_localPlayer == null || ZDOMan.instance == null) return;
        var here = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        // The local player's own object always stays, wherever its ZDO last was.
        var near = ZDOMan.instance.All.Where(z => InActiveArea(z.GetSector(), here) || z == Player.m_localPlayer.m_nview?.GetZDO()).ToList();
        foreach (var z in near) if (!z.Created) CreateObject(z);
        RemoveObjects(near, new List<ZDO>());
    }
    /// <summary>Marks the ZDOs in the area with this frame's mark and drops the objects of every
    /// ZDO without it; whatever else carries the mark (the mod's doing) is kept.</summary>
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte mark = (byte)(Time.frameCount & 0xFF);
        foreach (var z in currentNearObjects.Concat(currentDistantObjects)) z.TempRemoveEarmark = mark;
        foreach (var kv in m_instances.ToList())
            if (kv.Key.TempRemoveEarmark != mark) { m_instances.Remove(kv.Key); if (kv.Value) Object.Destroy(kv.Value.gameObject); kv.Key.Created = false; }
    }
    public static bool InActiveArea(Vector2s zone, Vector2s refZone) => Math.Abs(zone.x - refZone.x) <= ZoneSystem.ActiveArea && Math.Abs(zone.y - refZone.y) <= ZoneSystem.ActiveArea;
    public static bool InActiveArea(Vector3 pos, Vector3 refPos) => InActiveArea(ZoneSystem.GetZone(pos), ZoneSystem.GetZone(refPos));
    public bool OutsideActiveArea(Vector3 point) => Player.m_localPlayer == null || !InActiveArea(point, Player.m_localPlayer.transform.position);
}

public class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetFloat(int hash, float value) => _floats[hash] = value;
    public float GetFloat(int hash) => _floats.TryGetValue(hash, out var v) ? v : 0f;
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncBodyVelocity, m_characterParentSync;
    /// <summary>The owner writes where the object stands into its ZDO, as the game sends it to the others.</summary>
    void LateUpdate()
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        if (m_syncPosition) view.GetZDO().SetPosition(transform.position);
        if (m_syncRotation) view.GetZDO().SetRotation(transform.rotation);
    }
}

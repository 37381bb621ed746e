// Stand-in for the game's networking and object store (ZDO, ZDOID, ZDOMan, ZDOVars, ZNet,
// ZNetView, ZRoutedRpc, ZPackage). One process plays the server and every peer: peers are ids,
// and an RPC runs its handler at once, as the receiving peer, with the sender's id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public partial class ZDO
{
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDOID m_uid;
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Persistent { get; set; } = true;

    public ZDO(ZDOID uid) { m_uid = uid; }

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object v) && v is T t ? t : defaultValue;

    private void SetValue<T>(int hash, T value)
    {
        if (m_values.TryGetValue((typeof(T), hash), out object old) && Equals(old, value)) return;
        m_values[(typeof(T), hash)] = value;
        DataRevision++;
    }

    private bool Remove<T>(int hash)
    {
        if (!m_values.Remove((typeof(T), hash))) return false;
        DataRevision++;
        return true;
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => SetValue(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => SetValue(hash, value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => SetValue(hash, value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        SetValue(hashes.Key, id.UserID);
        SetValue(hashes.Value, (long)id.ID);
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key);
        uint id = (uint)GetLong(hashes.Value);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public bool RemoveInt(int hash) => Remove<int>(hash);
    public bool RemoveFloat(int hash) => Remove<float>(hash);
    public bool RemoveLong(int hash) => Remove<long>(hash);
    public bool RemoveVec3(int hash) => Remove<Vector3>(hash);

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public override string ToString() => m_uid.ToString();
}

/// <summary>The table of every ZDO in the world.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++));
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.DataRevision = 0;
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public IEnumerable<ZDO> All() => m_objectsByID.Values.ToList();
    public void DestroyZDO(ZDO zdo) { if (m_objectsByID.Remove(zdo.m_uid)) m_onZDODestroyed?.Invoke(zdo); }
    /// <summary>
    /// Both ForceSendZDO overloads do nothing in this stub, whereas the game queues the ZDO to be
    /// sent to the peer or peers at once.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void ForceSendZDO(ZDOID id) { }
    public int NrOfObjects() => m_objectsByID.Count;
    public Action<ZDO> m_onZDODestroyed;

    /// <summary>The ZDOs of each sector of ZoneSystem.SectorToIndex, by their position; null for an empty sector.</summary>
    public List<ZDO>[] m_objectsBySector
    {
        // The array is rebuilt from every ZDO on each read, so edits to the returned lists are
        // lost. ZDOs whose sector lies outside the grid are left out. The game instead keeps this
        // as a stored array that it updates as ZDOs move.
        get
        {
            int width = 2 * ZoneSystem.c_SectorRadius + 1;
            var sectors = new List<ZDO>[width * width];
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                uint sector = ZoneSystem.SectorToIndex(zdo.GetSector()).Sector;
                if (sector < sectors.Length) (sectors[sector] ??= new List<ZDO>()).Add(zdo);
            }
            return sectors;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
}

/// <summary>The session: this process is the server, and every peer is an id in it.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    private readonly List<long> m_peers = new List<long>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public bool m_isServer = true;
    public bool m_isDedicated;
    private double m_netTime = 2040.0;

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
        public long m_userID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public static long GetUID() => s_uid;

    /// <summary>Makes uid the peer that the following code runs as; returns the previous one.</summary>
    public static long ActAs(long uid) { long previous = s_uid; s_uid = uid; return previous; }

    /// <summary>Starts the session as the peer uid, the server.</summary>
    public void StartServer(long uid) { s_uid = uid; if (!m_peers.Contains(uid)) m_peers.Add(uid); }

    /// <summary>Connects another peer, which the same process plays.</summary>
    public void AddPeer(long uid, string playerName = "", ZDOID characterID = default)
    {
        if (!m_peers.Contains(uid)) m_peers.Add(uid);
        m_players.RemoveAll(p => p.m_userID == uid);
        if (playerName != "") m_players.Add(new PlayerInfo { m_name = playerName, m_characterID = characterID, m_userID = uid });
    }

    public void RemovePeer(long uid) { m_peers.Remove(uid); m_players.RemoveAll(p => p.m_userID == uid); }
    public List<long> GetPeerIds() => m_peers.ToList();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<PlayerInfo> GetPlayerList() => m_players.ToList();
    public int GetNrOfPlayers() => m_players.Count;
    public double GetTimeSeconds() => m_netTime + Time.time;
    public DateTime GetTime() => new DateTime(2024, 1, 1).AddSeconds(GetTimeSeconds());
    public float GetWrappedDayTimeSeconds() => (float)(GetTimeSeconds() % 1800.0);
    public void SetNetTime(double time) => m_netTime = time - Time.time;

    public World m_world = new World("Stand-in world");
    public World GetWorld() => m_world;
    public SimulationDistance m_simulationDistance = new SimulationDistance();

    /// <summary>How many zones around a player the game simulates.</summary>
    public class SimulationDistance
    {
        public int NearSimulationDistance = 4;
        public bool IsClassic;
    }

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    /// <summary>A peer's reported position, and whether it shares it with the others.</summary>
    public void SetPlayerPosition(long uid, Vector3 position, bool shared)
    {
        int i = m_players.FindIndex(p => p.m_userID == uid);
        if (i < 0) return;
        PlayerInfo info = m_players[i];
        info.m_position = position;
        info.m_publicPosition = shared;
        m_players[i] = info;
    }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>
    /// With no target this stub delivers to the peer the code currently runs as, whereas the game's
    /// overload without a target sends to the server peer.
    /// </summary>
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), method, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        long sender = ZNet.GetUID();
        IEnumerable<long> targets = targetPeerID == Everybody ? ZNet.instance.GetPeerIds() : new[] { targetPeerID };
        foreach (long target in targets) Deliver(target, sender, f, parameters);
    }

    internal static void Deliver(long target, long sender, Delegate f, object[] parameters)
    {
        long previous = ZNet.ActAs(target);
        try { f.DynamicInvoke(new object[] { sender }.Concat(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p)).ToArray()); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
        finally { ZNet.ActAs(previous); }
    }
}

/// <summary>Joins a scene object to its ZDO and carries the object's RPCs.</summary>
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO s_nextZDO;
    public ZDO m_zdo;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        // a copy of a prefab gets an RPC table of its own, not the prefab's
        m_functions = new Dictionary<int, Delegate>();
        if (s_nextZDO != null) { m_zdo = s_nextZDO; s_nextZDO = null; }
        else if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void SetPersistent(bool persistent) => m_zdo.Persistent = persistent;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner() == 0L ? ZNet.GetUID() : m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        long sender = ZNet.GetUID();
        IEnumerable<long> targets = targetID == Everybody ? ZNet.instance.GetPeerIds() : new[] { targetID };
        foreach (long target in targets)
            if (this) ZRoutedRpc.Deliver(target, sender, f, parameters);
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
}

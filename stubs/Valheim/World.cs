// Stand-in for Valheim's networked world (Valheim's game code can't be had here): ZNet as a listen host with
// remote peers a test can add, ZRoutedRpc, ZPackage, ZDOMan/ZDO/ZDOID, ZNetScene, ZNetView, ZSyncTransform,
// ZoneSystem with global keys and flat ground, World, Game with the PlayerProfile, Utils and
// StringExtensionMethods. The world (persistent ZDOs and global keys) is saved to a JSON file when it is left.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Valheim's deterministic string hash: two interleaved djb2-style hashes.</summary>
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

public static class Utils
{
    /// <summary>The prefab an object was made from: its name up to the first '(' or space ("Boar(Clone)" -> "Boar").</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static Vector3 ColorToVec3(Color c) => new Vector3(c.r, c.g, c.b);

    public static long GenerateUID() => System.Random.Shared.NextInt64(1, long.MaxValue);
}

/// <summary>A byte package; a new ZPackage over the same bytes reads from the start.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();

    public byte[] GetArray() => m_stream.ToArray();
}

public readonly struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A world object's data: prefab, place, owner and values by key (kept by the key's stable hash).</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal bool m_valid = true;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value ?? "";
    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_floats[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;

    // The save form of a ZDO in the world file.
    internal class Saved
    {
        public long User;
        public uint Id;
        public int Prefab;
        public float[] Pos;
        public float[] Rot;
        public Dictionary<int, string> Strings;
        public Dictionary<int, int> Ints;
        public Dictionary<int, float> Floats;
        public Dictionary<int, long> Longs;
    }

    internal Saved Save() => new Saved
    {
        User = m_uid.UserID, Id = m_uid.ID, Prefab = m_prefab,
        Pos = new[] { m_position.x, m_position.y, m_position.z },
        Rot = new[] { m_rotation.x, m_rotation.y, m_rotation.z, m_rotation.w },
        Strings = m_strings, Ints = m_ints, Floats = m_floats, Longs = m_longs,
    };

    // Loaded objects have no owner until somebody near them claims them.
    internal static ZDO Load(Saved s) => new ZDO(new ZDOID(s.User, s.Id), new Vector3(s.Pos[0], s.Pos[1], s.Pos[2]))
    {
        m_prefab = s.Prefab,
        m_rotation = new Quaternion(s.Rot[0], s.Rot[1], s.Rot[2], s.Rot[3]),
        Persistent = true,
        m_strings = s.Strings ?? new Dictionary<int, string>(),
        m_ints = s.Ints ?? new Dictionary<int, int>(),
        m_floats = s.Floats ?? new Dictionary<int, float>(),
        m_longs = s.Longs ?? new Dictionary<int, long>(),
    };
}

/// <summary>Every ZDO of the world, created by ZNet.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
        s_sessionID = Utils.GenerateUID();
    }

    public static long GetSessionID() => s_sessionID;

    internal IEnumerable<ZDO> AllZDOs => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Only the owner can destroy a ZDO.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    /// <summary>Adds the ZDOs of that prefab to the list; true once the whole world has been looked through.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        if (index > 0) return true;
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index++;
        return true;
    }

    public void ShutDown()
    {
        if (instance == this) instance = null;
    }

    internal List<ZDO.Saved> Save() => m_objectsByID.Values.Where(z => z.Persistent).Select(z => z.Save()).ToList();

    internal void Load(IEnumerable<ZDO.Saved> saved)
    {
        foreach (var s in saved)
        {
            var zdo = ZDO.Load(s);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

/// <summary>Ties a GameObject to its ZDO. Made by ZNetScene for an existing ZDO, it takes that one; otherwise it
/// creates a new ZDO for itself, as a placed piece or a spawned creature does.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(this);
    }

    internal override void ResetCopy()
    {
        base.ResetCopy();
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

/// <summary>Keeps the transform and the ZDO in step: the owner writes it, everybody else follows it.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
            if (m_syncScale) zdo.Set("scale", transform.localScale.x);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
            if (m_syncScale) transform.localScale = Vector3.one * zdo.GetFloat("scale", transform.localScale.x);
        }
    }
}

/// <summary>The prefabs by name and hash, and the live instance of each ZDO: every frame it makes an instance of
/// every ZDO whose prefab it knows and drops the instances whose ZDO is gone.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        var view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    internal void RemoveInstance(ZNetView nview)
    {
        var zdo = nview.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out var known) && ReferenceEquals(known, nview)) m_instances.Remove(zdo);
    }

    /// <summary>Destroys a networked object together with its ZDO (when this peer owns it).</summary>
    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            var zdo = nview.GetZDO();
            m_instances.Remove(zdo);
            nview.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var kv in m_instances.ToList())
        {
            if (kv.Key.IsValid() && kv.Value != null) continue;
            m_instances.Remove(kv.Key);
            if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
        }
        foreach (var zdo in ZDOMan.instance.AllZDOs.ToList())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab != null) CreateObject(zdo, prefab);
        }
    }

    private void CreateObject(ZDO zdo, GameObject prefab)
    {
        // Nobody (connected) owns it: this peer takes it, as the nearest one would.
        long owner = zdo.GetOwner();
        if (owner == 0 || (owner != ZDOMan.GetSessionID() && ZNet.instance?.GetPeer(owner) == null))
            zdo.SetOwner(ZDOMan.GetSessionID());

        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        var go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        var nview = go.GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() != zdo)
        {
            Debug.LogError("Prefab " + prefab.name + " has no ZNetView to take its ZDO");
            Object.DestroyImmediate(go);
            return;
        }
        m_instances[zdo] = nview;
    }
}

public class World
{
    public string m_name;
    /// <summary>Where the world is saved (JSON).</summary>
    public string m_savePath;

    public World(string name, string savePath)
    {
        m_name = name;
        m_savePath = savePath;
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A connection's identity: the peer's platform id.</summary>
public class ZSocket : ISocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

/// <summary>A remote player connected to this host. It keeps what it was sent; SendToServer makes it talk.</summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ISocket m_socket;
    public ZDOID m_characterID = ZDOID.None;

    /// <summary>Stand-in: the packages routed to this peer, in order, each readable from the start.</summary>
    public List<ZPackage> Received = new List<ZPackage>();

    /// <summary>Stand-in: this peer calls a routed RPC on the server.</summary>
    public void SendToServer(string method, ZPackage pkg) =>
        ZRoutedRpc.instance.HandleRoutedRPC(m_uid, method, new ZPackage(pkg.GetArray()));
}

/// <summary>RPCs by name between the peers; this process is the server.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, System.Action<long, ZPackage>> m_functions = new Dictionary<int, System.Action<long, ZPackage>>();

    public ZRoutedRpc() => instance = this;

    public long GetServerPeerID() => ZNet.GetUID();

    public void Register(string name, System.Action<long, ZPackage> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>To this process: handled here with this process as sender. To a remote peer: the peer keeps it.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage pkg)
    {
        long self = ZNet.GetUID();
        if (targetPeerID == self || targetPeerID == Everybody)
            HandleRoutedRPC(self, methodName, new ZPackage(pkg.GetArray()));
        if (targetPeerID == self || ZNet.instance == null) return;
        foreach (var peer in ZNet.instance.GetPeers())
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID)
                peer.Received.Add(new ZPackage(pkg.GetArray()));
    }

    public void HandleRoutedRPC(long sender, string methodName, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, pkg);
        else Debug.LogWarning("No RPC named " + methodName);
    }
}

/// <summary>The listen host: server and player in one process. Remote peers are added by tests.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;

    /// <summary>Platform ids of the admins (filled by the host or a test).</summary>
    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => IsServer();
    public string GetWorldName() => m_world?.m_name;

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>Stand-in: a remote player joins. With a player id, their character appears in the world as
    /// a Player object (from a ZDO they own), as a remote player does.</summary>
    public ZNetPeer AddPeer(long uid, string playerName, string hostName, long playerID = 0, Vector3 position = default)
    {
        var peer = new ZNetPeer { m_uid = uid, m_playerName = playerName, m_socket = new ZSocket(hostName) };
        if (playerID != 0)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            zdo.SetOwner(uid);
            zdo.Set("playerID", playerID);
            zdo.Set("playerName", playerName);
            peer.m_characterID = zdo.m_uid;
        }
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>Leaving the world: saves it and drops the connections.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save) SaveWorld();
        m_peers.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        ZDOMan.instance?.ShutDown();
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    private class SavedWorld
    {
        public List<string> GlobalKeys = new List<string>();
        public List<ZDO.Saved> Zdos = new List<ZDO.Saved>();
    }

    public void SaveWorld()
    {
        if (m_world?.m_savePath == null || ZDOMan.instance == null) return;
        var data = new SavedWorld { Zdos = ZDOMan.instance.Save(), GlobalKeys = ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>() };
        Directory.CreateDirectory(Path.GetDirectoryName(m_world.m_savePath));
        File.WriteAllText(m_world.m_savePath, JsonConvert.SerializeObject(data, Formatting.Indented));
    }

    public void LoadWorld()
    {
        if (m_world?.m_savePath == null || !File.Exists(m_world.m_savePath)) return;
        var data = JsonConvert.DeserializeObject<SavedWorld>(File.ReadAllText(m_world.m_savePath));
        ZDOMan.instance.Load(data.Zdos);
        foreach (var key in data.GlobalKeys) ZoneSystem.instance?.SetGlobalKey(key);
    }
}

/// <summary>Global keys and the ground. The ground is flat at GroundHeight.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float GroundHeight = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public List<string> GetGlobalKeys() => m_globalKeys.OrderBy(k => k).ToList();

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GroundHeight;
        return true;
    }
}

/// <summary>The world modifiers the code asks about (Valheim has many more).</summary>
public enum GlobalKeys
{
    KeepInvOnDeath,
}

/// <summary>The game session: the player's profile and spawning.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Makes the local player from the profile and calls OnSpawned.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var player = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned();
        return player;
    }

    /// <summary>Writes the local player into the profile and the profile to disk.</summary>
    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

/// <summary>A character: id, name and what Player.Save wrote (inventory, skills, keys), kept in a JSON file.</summary>
public class PlayerProfile
{
    private readonly string m_filename;
    private long m_playerID;
    private string m_playerName;
    private byte[] m_playerData;

    public PlayerProfile(string filename, string name, long playerID)
    {
        m_filename = filename;
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    private class Saved
    {
        public long Id;
        public string Name;
        public string Data;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(m_filename));
        var saved = new Saved { Id = m_playerID, Name = m_playerName, Data = m_playerData == null ? null : System.Convert.ToBase64String(m_playerData) };
        File.WriteAllText(m_filename, JsonConvert.SerializeObject(saved, Formatting.Indented));
    }

    /// <summary>Reads the file if there is one; false when the character is new.</summary>
    public bool Load()
    {
        if (!File.Exists(m_filename)) return false;
        var saved = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(m_filename));
        m_playerID = saved.Id;
        m_playerName = saved.Name ?? m_playerName;
        m_playerData = saved.Data == null ? null : System.Convert.FromBase64String(saved.Data);
        return true;
    }
}

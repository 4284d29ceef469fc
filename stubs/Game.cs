// Stand-in for the game's own classes, as one process that hosts a world: it is the server and its
// only client, a routed message reaches its handler at once, and the world's ZDOs outlive each
// scene. Objects are created from stored ZDOs only within ActiveArea of the local player. World
// holds the game's start-up that the example and the tests share.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class ZDOVars
{
    public static readonly int
        s_leftItem = "leftItem".GetStableHashCode(), s_rightItem = "rightItem".GetStableHashCode(),
        s_chestItem = "chestItem".GetStableHashCode(), s_legItem = "legItem".GetStableHashCode(),
        s_helmetItem = "helmetItem".GetStableHashCode(), s_shoulderItem = "shoulderItem".GetStableHashCode(),
        s_utilityItem = "utilityItem".GetStableHashCode(), s_trinketItem = "trinketItem".GetStableHashCode(),
        s_beardItem = "beardItem".GetStableHashCode(), s_hairItem = "hairItem".GetStableHashCode(),
        s_leftBackItem = "leftBackItem".GetStableHashCode(), s_rightBackItem = "rightBackItem".GetStableHashCode(),
        s_leftItemVariant = "leftItemVariant".GetStableHashCode(),
        s_shoulderItemVariant = "shoulderItemVariant".GetStableHashCode(),
        s_leftBackItemVariant = "leftBackItemVariant".GetStableHashCode(),
        s_leftItemQuality = "leftItemQuality".GetStableHashCode(),
        s_rightItemQuality = "rightItemQuality".GetStableHashCode(),
        s_shoulderItemQuality = "shoulderItemQuality".GetStableHashCode(),
        s_leftBackItemQuality = "leftBackItemQuality".GetStableHashCode(),
        s_rightBackItemQuality = "rightBackItemQuality".GetStableHashCode(),
        s_modelIndex = "modelIndex".GetStableHashCode(), s_noBeard = "noBeard".GetStableHashCode(),
        s_noHair = "noHair".GetStableHashCode(), s_skinColor = "skinColor".GetStableHashCode(),
        s_hairColor = "hairColor".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default }

    public readonly int m_prefab;
    public readonly bool m_persistent;
    Vector3 m_position;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(int prefab, Vector3 position, bool persistent)
    {
        m_prefab = prefab;
        m_position = position;
        m_persistent = persistent;
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    public long GetLong(string name, long defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDO> m_objects = new List<ZDO>();

    // All at once: the list is filled in one pass, which is then done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objects.Where(z => z.m_prefab == hash));
        // The index is neither read nor moved, unlike the game, which walks the ZDOs in steps
        // across calls and advances it.
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = ZNetScene.s_creating;
        if (m_zdo == null)
        {
            m_zdo = new ZDO(gameObject.name.GetStableHashCode(), transform.position, m_persistent);
            ZDOMan.instance.m_objects.Add(m_zdo);
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    // The only peer already owns everything.
    public void ClaimOwnership() { }
}

public class ZNetScene : MonoBehaviour
{
    public const float ActiveArea = 128f;
    public static ZNetScene instance;
    internal static ZDO s_creating;

    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        // Objects kept from the scene before are already the instances of their ZDOs.
        foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.IsValid()) m_instances[view.GetZDO()] = view;
    }

    public GameObject GetPrefab(string name) =>
        m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance.m_objects.Remove(view.GetZDO());
        }
        Object.Destroy(go);
    }

    void Update()
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        foreach (var zdo in ZDOMan.instance.m_objects.ToArray())
        {
            if (m_instances.TryGetValue(zdo, out var view) && view != null) continue;
            if ((zdo.GetPosition() - me.transform.position).magnitude > ActiveArea) continue;
            if (!m_namedPrefabs.TryGetValue(zdo.m_prefab, out var prefab)) continue;
            s_creating = zdo;
            try { Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
            finally { s_creating = null; }
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name = "";
    public bool m_dead;
    public Collider m_lastGroundCollider;

    public bool IsDead() => m_dead;
    public string GetPlayerName() => m_name;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    // A teleport here ends the moment it starts.
    public bool IsTeleporting() => false;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead()) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    void OnDestroy()
    {
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }
}

public class PlayerProfile
{
    public long m_playerID;
    public string m_playerName;

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    void Awake()
    {
        instance = this;
    }

    void Start() { }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.IsValid() && !view.GetZDO().m_persistent) Object.Destroy(view.gameObject);
        ZDOMan.instance.m_objects.RemoveAll(zdo => !zdo.m_persistent);
        Frames.UnloadScene();
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    /// <summary>
    /// A fixed true: this one process is always the server, where the game answers for each
    /// instance.
    /// </summary>
    public bool IsServer() => true;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly long m_id = DateTime.UtcNow.Ticks;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    // Every peer is this one, so the message is handled here and now, sent by the server.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f))
            f.DynamicInvoke(new object[] { GetServerPeerID() }.Concat(parameters).ToArray());
    }

    public long GetServerPeerID() => m_id;
}

public static class World
{
    static GameObject s_assets, s_player;

    // A new Player prefab, kept under an inactive holder as an asset outside the scene.
    public static GameObject PlayerPrefab()
    {
        if (s_assets == null)
        {
            s_assets = new GameObject("Assets");
            s_assets.SetActive(false);
            Object.DontDestroyOnLoad(s_assets);
        }
        var player = new GameObject("Player");
        player.transform.parent = s_assets.transform;
        player.AddComponent<ZNetView>();
        player.AddComponent<VisEquipment>();
        player.AddComponent<Player>();
        player.AddComponent<Collider>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<AudioSource>();
        var visual = new GameObject("Visual");
        visual.transform.parent = player.transform;
        visual.AddComponent<Animator>();
        return player;
    }

    // Loads a world with these prefabs (the one Player prefab when none are given) for this player.
    public static void Load(long playerId, string playerName, params GameObject[] prefabs)
    {
        ZDOMan.instance ??= new ZDOMan();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs.Length > 0 ? prefabs : new[] { s_player ??= PlayerPrefab() });
        main.AddComponent<Game>().m_playerProfile = new PlayerProfile { m_playerID = playerId, m_playerName = playerName };
        main.SetActive(true);
        Frames.Run(Frames.Step);
    }

    public static Player Spawn(Vector3 position)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.m_name = Game.instance.GetPlayerProfile().m_playerName;
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

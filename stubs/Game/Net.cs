// Stand-in for the game's classes: the world clock, networked objects (ZDO, ZNetView, ZNetScene)
// and the zone system's locations and global keys. One peer, which owns everything it creates;
// the world's data (time, objects, keys) outlives a logout, as the saved world does.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static double m_netTime = 1800.0 * 1.3; // day 1, morning

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => m_netTime += Time.deltaTime;
    public double GetTimeSeconds() => m_netTime;
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => ZDOMan.instance.m_objects.Contains(this);
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
}

public class ZDOMan
{
    public static readonly ZDOMan instance = new ZDOMan();
    static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);
    public readonly List<ZDO> m_objects = new List<ZDO>();
    uint m_nextUid = 1;

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_position = position, m_prefab = prefabHash, m_owner = s_sessionID };
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo);
}

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene while it creates the object of an existing ZDO.
    public static ZDO m_initZDO;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (m_initZDO == null) m_zdo.m_rotation = transform.rotation;
        m_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // The saved world's objects come into being, as the game creates them around the player.
    void Update()
    {
        // Each ZDO gets an object here whatever its distance from the player, and objects are
        // never unloaded; the game only instantiates objects in the zones near the player and
        // removes them again once those zones fall out of range.
        foreach (var zdo in ZDOMan.instance.m_objects.ToList())
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;

    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        var go = Instantiate(prefab, zdo.m_position, zdo.m_rotation);
        ZNetView.m_initZDO = null;
        return go;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    // Destroys a networked object together with its ZDO.
    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            m_instances.Remove(nview.GetZDO());
            ZDOMan.instance.DestroyZDO(nview.GetZDO());
        }
        Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation { public string m_prefabName; }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;
    // "name value" pairs, saved with the world.
    static readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public void RegisterLocation(string prefabName, Vector3 position) =>
        m_locationInstances[GetZone(position)] = new LocationInstance
            { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position, m_placed = true };

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var li in m_locationInstances.Values)
        {
            float d = Vector3.Distance(li.m_position, point);
            if (li.m_location.m_prefabName != name || d >= best) continue;
            best = d;
            closest = li;
        }
        return best < float.MaxValue;
    }

    // "name value" -> name and value.
    static string KeyName(string key, out string value)
    {
        int i = key.IndexOf(' ');
        value = i < 0 ? "" : key.Substring(i + 1);
        return i < 0 ? key : key.Substring(0, i);
    }

    public void SetGlobalKey(string keyValue) => m_globalKeysValues[KeyName(keyValue, out string value)] = value;
    public void RemoveGlobalKey(string key) => m_globalKeysValues.Remove(KeyName(key, out _));
    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(KeyName(name, out _));
    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(KeyName(name, out _), out value);
    public List<string> GetGlobalKeys() =>
        m_globalKeysValues.Select(kv => kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key).ToList();
}

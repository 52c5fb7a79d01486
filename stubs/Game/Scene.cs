// Stand-in for the game's networked scene: prefabs by name and hash, ZDOs in zone sectors, views
// that tie an object to its ZDO, routed RPC, and the world objects the plugin reads (area
// effects, wards, bases, pieces, trees, fire). Plain replacements of the game's classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    static long next = 1;
    public long m_uid = next++;
    public int m_prefab;
    public Vector3 m_position;
    public long m_owner;
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name.GetStableHashCode(), out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public struct SimulationDistance
{
    public int Area, DistantArea;
    public bool IncludeCenter;
    public SimulationDistance(int area, int distantArea, bool includeCenter) { Area = area; DistantArea = distantArea; IncludeCenter = includeCenter; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_position = position, m_prefab = prefab, m_owner = ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0 };
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo);

    /// <summary>Every ZDO in the sectors within Area of the given sector.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // This stub only uses Area. It never fills distantSectorObjects and ignores DistantArea
        // and IncludeCenter, whereas the game also collects the distant sectors' objects. For
        // example, sector (0,0) with Area 1 takes the 3×3 block from (-1,-1) to (1,1).
        foreach (ZDO zdo in m_objects)
        {
            Vector2i at = zdo.GetSector();
            if (Math.Abs(at.x - sector.x) <= distance.Area && Math.Abs(at.y - sector.y) <= distance.Area) sectorObjects.Add(zdo);
        }
    }
}

/// <summary>Ties a spawned object to its ZDO: a new one when spawned here, the given one when the
/// scene creates an object for a ZDO made elsewhere.</summary>
public class ZNetView : MonoBehaviour
{
    internal static ZDO initZDO;
    ZDO zdo;
    bool owner;

    void Awake()
    {
        if (ZDOMan.instance == null) return;
        if (initZDO != null) { zdo = initZDO; initZDO = null; }
        else
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
            owner = true;
        }
        ZNetScene.instance?.m_instances.Add(zdo, this);
    }

    void OnDestroy()
    {
        if (zdo == null) return;
        ZNetScene.instance?.m_instances.Remove(zdo);
        if (owner) ZDOMan.instance?.DestroyZDO(zdo);
        zdo = null;
    }

    public bool IsValid() => zdo != null;
    /// <summary>
    /// In this stub ownership is fixed in Awake. It is true only when the view created its own ZDO,
    /// and never for one handed in through initZDO. In the game, IsOwner compares the ZDO's owner
    /// with the local peer's id, so it can change.
    /// </summary>
    public bool IsOwner() => owner;
    public ZDO GetZDO() => zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    /// <summary>Fills the prefab list when the scene wakes.</summary>
    public static Action<ZNetScene> Setup;

    void Awake()
    {
        instance = this;
        Setup?.Invoke(this);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    /// <summary>Makes the local object of a ZDO that was made elsewhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.initZDO = zdo;
        GameObject made = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        ZNetView.initZDO = null;
        return made;
    }

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

/// <summary>Routed RPC: handlers by name; a call to this machine runs here, others go to the
/// network (Send, set by the network when one is up).</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();
    public Action<long, string, object[]> Send;

    public ZRoutedRpc(long id) => m_id = id;

    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == m_id || targetPeerID == Everybody) Receive(m_id, methodName, parameters);
        if (targetPeerID != m_id) Send?.Invoke(targetPeerID, methodName, parameters);
    }

    public void Receive(long sender, string methodName, object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out var handler)) handler(sender, parameters);
    }
}

// ---- world objects -----------------------------------------------------------------------------

public class Piece : MonoBehaviour { public string m_name = ""; }
public class TreeLog : MonoBehaviour { }

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        GameOutput.Line("[damage] tree " + gameObject.name.Replace("(Clone)", "") + " took " + hit.m_damage);
    }
}

/// <summary>A ward: keeps strikes and fire out of its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        return Math.Sqrt(d.x * d.x + d.z * d.z) <= m_radius + radius;
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32 }
    public Type m_type;
}

public class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> All = new List<ShieldGenerator>();
    public float m_radius = 20f;
    void Awake() => All.Add(this);
    void OnDestroy() => All.Remove(this);
    public static bool IsInsideShield(Vector3 point) => All.Any(s => Vector3.Distance(s.transform.position, point) <= s.m_radius);
}

public static class Cover
{
    /// <summary>A roof is a piece collider above the point.</summary>
    public static bool IsUnderRoof(Vector3 point) =>
        Physics.Raycast(point, Vector3.up, out RaycastHit _, 30f, LayerMask.GetMask("piece"));
}

public class Projectile : MonoBehaviour
{
    /// <summary>The object a collider belongs to: its networked root, or its own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        if (view != null) return view.gameObject;
        Character character = collider.GetComponentInParent<Character>();
        return character != null ? character.gameObject : collider.gameObject;
    }
}

/// <summary>An area of effect: on its first frame it goes off (and says so) and hits every
/// character and tree within its radius that ShouldHit lets through, once each.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public float m_radius = 4f;
    public Collider m_useCollider;
    public GameObject m_spawnOnHitTerrain;
    bool done;

    void Start()
    {
        if (done) return;
        done = true;
        GameOutput.Line("[aoe] " + (transform.parent != null ? transform.parent.gameObject : gameObject).name.Replace("(Clone)", "") + " at " + transform.position + ": " + m_damage + " within " + m_radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m");
        var hit = new HashSet<GameObject>();
        bool terrain = false;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius))
        {
            GameObject target = Projectile.FindHitObject(collider);
            if (target == null || target == gameObject || !hit.Add(target)) continue;
            if (collider.GetComponentInParent<Heightmap>() != null) { terrain = true; continue; }
            if (!ShouldHit(collider)) continue;
            var data = new HitData { m_damage = m_damage, m_point = collider.ClosestPointOnBounds(transform.position), m_dir = Vector3.down };
            Character character = target.GetComponent<Character>();
            if (character != null) character.Damage(data);
            else target.GetComponent<TreeBase>()?.Damage(data);
        }
        if (terrain && m_spawnOnHitTerrain != null) Instantiate(m_spawnOnHitTerrain, transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldHit(Collider collider) => collider != null;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    float age;
    void Update()
    {
        age += Time.deltaTime;
        if (age < m_timeout) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || view.IsOwner()) Destroy(gameObject);
    }
}

/// <summary>The game's ember: what burns, and the fires it starts.</summary>
public class Cinder : MonoBehaviour
{
    public GameObject m_firePrefab, m_houseFirePrefab;
    public float m_chanceToIgniteGrass = 0.1f;
    public int m_spread = 4;

    static readonly System.Random Roll = new System.Random();

    /// <summary>Grass (the terrain) catches by chance; wood (trees, logs, pieces) always can.</summary>
    public static bool CanBurn(Collider collider, Vector3 point, out bool isTerrain, float chanceToIgniteGrass = 0.1f)
    {
        isTerrain = collider != null && collider.GetComponentInParent<Heightmap>() != null;
        if (collider == null || EnvMan.IsWet()) return false;
        if (isTerrain) return Roll.NextDouble() < chanceToIgniteGrass;
        return collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null
            || collider.GetComponentInParent<Piece>() != null;
    }
}

public class CinderSpawner : MonoBehaviour
{
    public void Setup(int spread, GameObject attachObj) =>
        GameOutput.Line("[fire] " + gameObject.name.Replace("(Clone)", "") + " burning on " + (attachObj != null ? attachObj.name.Replace("(Clone)", "") : "nothing") + " at " + transform.position);
}

// Stand-in for the game's own classes (global namespace): a plain world with a name, UID, time
// and global keys saved to a file; a biome map in strips; a local player with health and status
// effects; the weather manager choosing an environment each period; the prefabs the plugin looks
// up by name; area effects, wards, bases, pieces and trees as objects with ZDOs in sectors; HUD
// messages and the console printing. Not the game: nothing renders, nothing is simulated beyond
// what the plugin reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and processes (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text ?? "") { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => x + "," + y;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512,
    }
}

/// <summary>The biome map: strips 2000 m wide along x, Meadows at the centre.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public static readonly Heightmap.Biome[] Strips =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };
    public const float StripWidth = 2000f;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // The game derives a biome from the distance to the world centre and from terrain noise.
        // This stub only rounds x to the nearest 2000 m strip and clamps it. For example, x = 2900
        // gives 1.45, which rounds to strip 1, BlackForest. The z coordinate never matters, and
        // points beyond either end are clamped to Meadows or DeepNorth.
        int strip = Mathf.Clamp((int)Math.Round(point.x / StripWidth), 0, Strips.Length - 1);
        return Strips[strip];
    }

    /// <summary>The centre of a biome's strip.</summary>
    public static Vector3 CentreOf(Heightmap.Biome biome) => new Vector3(Array.IndexOf(Strips, biome) * StripWidth, 0f, 0f);
}

/// <summary>A world: its name, UID, time and global keys, kept in one file.</summary>
public class World
{
    public string m_name;
    public long m_uid;
    public double m_time;
    public string m_path;

    public static World Load(string folder, string name)
    {
        var world = new World { m_name = name, m_path = Path.Combine(folder, name + ".world") };
        var keys = new Dictionary<string, string>();
        if (File.Exists(world.m_path))
        {
            foreach (string line in File.ReadAllLines(world.m_path))
            {
                int tab = line.IndexOf('\t');
                if (tab < 0) continue;
                string key = line.Substring(0, tab), value = line.Substring(tab + 1);
                if (key == "uid") world.m_uid = long.Parse(value, CultureInfo.InvariantCulture);
                else if (key == "time") world.m_time = double.Parse(value, CultureInfo.InvariantCulture);
                else if (key.StartsWith("key ")) keys[key.Substring(4)] = Unescape(value);
            }
        }
        else world.m_uid = Math.Abs((long)name.GetStableHashCode() * 7919L + DateTime.UtcNow.Ticks % 100000L);
        world.Keys = keys;
        return world;
    }

    internal Dictionary<string, string> Keys;

    public void Save(double time, IDictionary<string, string> globalKeys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(m_path));
        var lines = new List<string> { "uid\t" + m_uid.ToString(CultureInfo.InvariantCulture), "time\t" + time.ToString("R", CultureInfo.InvariantCulture) };
        lines.AddRange(globalKeys.Select(k => "key " + k.Key + "\t" + Escape(k.Value)));
        File.WriteAllLines(m_path, lines);
    }

    static string Escape(string v) => (v ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t");
    static string Unescape(string v)
    {
        var s = new System.Text.StringBuilder();
        for (int i = 0; i < v.Length; i++)
        {
            if (v[i] != '\\' || i + 1 >= v.Length) { s.Append(v[i]); continue; }
            char n = v[++i];
            s.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
        }
        return s.ToString();
    }
}

public class ZRpc
{
    public long m_uid;
    public bool m_admin;
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public ZRpc m_rpc;
    public string m_playerName = "";
    public bool m_server;
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

/// <summary>The session: a world in single player, or a server or client of one.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; private set; }
    public double m_netTime;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>Opens a world on this machine, as its authority or as a client reading it.</summary>
    public static ZNet Open(World world, bool server, bool dedicated)
    {
        World = world;
        var go = new GameObject("_NetSceneRoot");
        instance = go.AddComponent<ZNet>();
        instance.m_isServer = server;
        instance.m_isDedicated = dedicated;
        instance.m_netTime = world.m_time;
        return instance;
    }

    public double GetTimeSeconds() => m_netTime;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => World != null ? World.m_uid : 0L;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    /// <summary>Time runs on the authority; a client takes the server's.</summary>
    void Update()
    {
        if (m_isServer) m_netTime += Time.deltaTime;
        GameNetwork.Pump();
    }

    /// <summary>Whether a player is named in the server's adminlist.txt, in the game folder.</summary>
    public bool IsAdmin(string playerName)
    {
        string path = Path.Combine(BepInEx.Paths.GameRootPath, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(l => string.Equals(l.Trim(), playerName, StringComparison.OrdinalIgnoreCase));
    }

    public void SaveWorld()
    {
        if (!m_isServer || World == null || ZoneSystem.instance == null) return;
        World.Save(m_netTime, ZoneSystem.instance.m_globalKeys);
        GameOutput.Line("[world] saved " + World.m_name);
    }

    void OnDestroy()
    {
        if (instance == this) { instance = null; World = null; }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>Set by the network on a client when the server's keys arrive.</summary>
    public static Action<string, string> KeySet;

    void Awake()
    {
        instance = this;
        if (ZNet.World?.Keys != null) foreach (var k in ZNet.World.Keys) m_globalKeys[k.Key] = k.Value;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2) / ZoneSize));

    /// <summary>
    /// In this stub the ground is always flat at height 0 everywhere, whereas the game samples the
    /// terrain height at the point.
    /// </summary>
    public float GetGroundHeight(Vector3 point) => 0f;

    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(name, out value);

    public void SetGlobalKey(string name, string value)
    {
        m_globalKeys[name] = value ?? "";
        KeySet?.Invoke(name, value ?? "");
    }

    public void RemoveGlobalKey(string name)
    {
        if (m_globalKeys.Remove(name)) KeySet?.Invoke(name, null);
    }

    /// <summary>Called once the world's locations are placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations() => GameOutput.Line("[world] locations placed");
}

public class RandomEvent
{
    public string m_name;
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    RandomEvent current;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public RandomEvent GetCurrentRandomEvent() => current;
    public RandomEvent GetActiveEvent() => current;
    public void SetRandomEvent(RandomEvent ev)
    {
        current = ev;
        GameOutput.Line(ev == null ? "[raid] ended" : "[raid] " + ev.m_name + " at " + ev.m_pos);
    }
}

// ---- environments ---------------------------------------------------------------------

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight, m_alwaysDark;
    public float m_fogDensityDay = 0.01f, m_fogDensityNight = 0.01f, m_windMin, m_windMax = 0.5f, m_rainCloudAlpha;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
    public GameObject m_envObject;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride, m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>The biome whose weathers are asked for.</summary>
public class BiomeSector
{
    public Heightmap.Biome Biome;
    public BiomeSector(Heightmap.Biome biome) => Biome = biome;
}

/// <summary>The weather: each period the local player's biome picks one of its available
/// environments by weight, unless a forced, debug or overriding environment holds.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public long m_dayLengthSec = 1800;
    public long m_environmentDuration = 666;
    public string m_debugEnv = "";
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;
    public EnvSetup m_nextEnv;
    public long m_environmentPeriod;
    public float m_forceInstantEnvSwitchTimer;
    Heightmap.Biome currentBiome;

    /// <summary>Filled with the game's environments and biome lists before Awake runs.</summary>
    public static Action<EnvMan> Setup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        Setup?.Invoke(this);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (ZNet.instance == null) return;
        m_forceInstantEnvSwitchTimer = Math.Max(0f, m_forceInstantEnvSwitchTimer - Time.deltaTime);
        UpdateEnvironment((long)ZNet.instance.GetTimeSeconds(), Time.deltaTime);
    }

    void UpdateEnvironment(long seconds, float dt)
    {
        Player player = Player.m_localPlayer;
        string wanted = GetEnvironmentOverride();
        if (!string.IsNullOrEmpty(wanted))
        {
            m_environmentPeriod = -1;
            QueueEnvironment(wanted);
        }
        else if (player != null)
        {
            long period = seconds / m_environmentDuration;
            Heightmap.Biome biome = player.GetCurrentBiome();
            if (period != m_environmentPeriod || biome != currentBiome)
            {
                m_environmentPeriod = period;
                currentBiome = biome;
                EnvSetup chosen = Choose(GetAvailableEnvironments(new BiomeSector(biome)), period);
                if (chosen != null) QueueEnvironment(chosen);
            }
        }
        if (m_nextEnv != null)
        {
            EnvSetup next = m_nextEnv;
            m_nextEnv = null;
            SetEnv(next, 1f, 0f, 0f, 0f, dt);
        }
    }

    /// <summary>A weighted pick, the same for the same period.</summary>
    static EnvSetup Choose(List<EnvEntry> entries, long period)
    {
        if (entries == null || entries.Count == 0) return null;
        float total = entries.Sum(e => e.m_weight);
        double roll = new System.Random((int)(period * 7919 % int.MaxValue)).NextDouble() * total;
        foreach (EnvEntry e in entries)
        {
            roll -= e.m_weight;
            if (roll <= 0) return e.m_env ?? instance.GetEnv(e.m_environment);
        }
        EnvEntry last = entries[entries.Count - 1];
        return last.m_env ?? instance.GetEnv(last.m_environment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    string GetEnvironmentOverride()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        if (!string.IsNullOrEmpty(m_forceEnv)) return m_forceEnv;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) => GetBiomeEnvSetup(biome.Biome)?.m_environments;

    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome) => m_biomes.FirstOrDefault(b => b.m_biome == biome);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEnvironment(string name)
    {
        EnvSetup env = GetEnv(name);
        if (env != null) QueueEnvironment(env);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEnvironment(EnvSetup env)
    {
        if (env == null || env == m_currentEnv) return;
        m_nextEnv = env;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForceEnvironment(string env)
    {
        if (m_forceEnv == env) return;
        m_forceEnv = env ?? "";
        GameOutput.Line("[env] forced " + (string.IsNullOrEmpty(m_forceEnv) ? "off" : m_forceEnv));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        // The game uses the four intensities and dt to blend lighting and fog toward the new
        // environment. This stub ignores them and only records the environment and prints its
        // name.
        if (env == null || env == m_currentEnv) return;
        m_currentEnv = env;
        GameOutput.Line("[env] " + env.m_name + (env.m_isFreezing ? " (freezing)" : env.m_isCold ? " (cold)" : "") + (env.m_isWet ? " (wet)" : ""));
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetDefaultEnv() => m_environments.FirstOrDefault(e => e.m_default) ?? m_environments.FirstOrDefault();
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
}

// ---- characters and damage --------------------------------------------------------------

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public override string ToString()
        {
            var parts = new List<string>();
            void Add(string n, float v) { if (v > 0) parts.Add(v.ToString("0.#", CultureInfo.InvariantCulture) + " " + n); }
            Add("blunt", m_blunt); Add("slash", m_slash); Add("pierce", m_pierce); Add("fire", m_fire); Add("frost", m_frost);
            Add("lightning", m_lightning); Add("poison", m_poison); Add("spirit", m_spirit); Add("damage", m_damage);
            return parts.Count == 0 ? "no damage" : string.Join(", ", parts);
        }
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class StatusEffect
{
    public string m_name = "";
    public EffectList m_startEffects = new EffectList();
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    static readonly Dictionary<int, string> Names = new Dictionary<int, string> { { s_statusEffectBurning, "Burning" }, { s_statusEffectLightning, "Lightning" } };
    readonly Character owner;
    readonly List<int> effects = new List<int>();
    public SEMan(Character owner) => this.owner = owner;

    public bool HaveStatusEffect(int nameHash) => effects.Contains(nameHash);

    public void AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long attacker = 0)
    {
        // An effect that is already present is left unchanged here, and resetTime, itemLevel,
        // skillLevel and attacker are ignored. In the game, resetTime restarts the time of an
        // effect that is already present.
        if (effects.Contains(nameHash)) return;
        effects.Add(nameHash);
        GameOutput.Line("[status] " + owner.m_name + " +" + NameOf(nameHash));
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        if (effects.Remove(nameHash)) GameOutput.Line("[status] " + owner.m_name + " -" + NameOf(nameHash));
    }

    public IReadOnlyList<string> Effects => effects.Select(NameOf).ToList();
    static string NameOf(int hash) => Names.TryGetValue(hash, out string n) ? n : hash.ToString(CultureInfo.InvariantCulture);
}

public class Character : MonoBehaviour
{
    public string m_name = "Creature";
    public float m_health = 100f;
    SEMan seman;
    public SEMan GetSEMan() => seman ??= new SEMan(this);
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        // The game scales a hit by the character's resistances and armour before taking health.
        // This stub subtracts the plain sum of every damage type, so a hit of 30 slash and 10 fire
        // on 100 health leaves 60.
        float total = hit.GetTotalDamage();
        m_health = Math.Max(0f, m_health - total);
        GameOutput.Line("[damage] " + m_name + " took " + hit.m_damage + " (health " + m_health.ToString("0.#", CultureInfo.InvariantCulture) + ")" + (IsDead() ? ", dead" : ""));
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_godMode, m_ghostMode;
    public override bool IsPlayer() => true;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    /// <summary>Interiors lie high above the world, as dungeons do.</summary>
    public bool InInterior() => transform.position.y > 4000f;
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

// ---- HUD, console and windows ---------------------------------------------------------------

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The amount, icon, fromServer and localize arguments are ignored, and the text is printed
    /// exactly as given. The game instead shows the message on screen and, with localize set,
    /// translates the tokens in it.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fromServer = false, bool localize = true) =>
        GameOutput.Line((type == MessageType.Center ? "[centre] " : "[message] ") + text);
    public void AddLog(string text) => GameOutput.Line("[hud log] " + text);
}

public class Console : MonoBehaviour
{
    public static Console instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void Print(string text) => GameOutput.Line("[console] " + text);

    /// <summary>Runs a typed console line.</summary>
    public void TryRunCommand(string text)
    {
        GameOutput.Line("[console] > " + text);
        if (!Jotunn.Managers.CommandManager.Instance.TryRun(text)) Print("Unknown command " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public static bool UserHidden;
    void Awake() { instance = this; m_rootObject = new GameObject("hudroot", typeof(RectTransform)); ((RectTransform)m_rootObject.transform).sizeDelta = new Vector2(1920, 1080); }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsUserHidden() => UserHidden;
}

/// <summary>The windows that cover the screen; the host opens one with its window line.</summary>
public static class Windows
{
    public static bool Inventory, Map, Menu, Store, TextInput, TextViewer;
}

public class Minimap : MonoBehaviour { public static bool IsOpen() => Windows.Map; }
public class TextsDialog : MonoBehaviour { }
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TextsDialog m_textsDialog;
    public static bool IsVisible() => Windows.Inventory;
}
public class Menu : MonoBehaviour { public static bool IsVisible() => Windows.Menu; }
public class StoreGui : MonoBehaviour { public static bool IsVisible() => Windows.Store; }
public class TextInput : MonoBehaviour { public static bool IsVisible() => Windows.TextInput; }
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool IsVisible() => Windows.TextViewer;
}

public static class ZCursor
{
    public static CursorLockMode LockState = CursorLockMode.Locked;
    public static bool IsVisible;
}

// ---- effects and sounds ------------------------------------------------------------------------

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public class Thunder : MonoBehaviour { public EffectList m_thunderEffect = new EffectList(); }

/// <summary>A sound: says so when it starts playing, on its first frame unless disabled or
/// stopped by then.</summary>
public class ZSFX : MonoBehaviour
{
    bool stopped;
    void Start() { if (!stopped) GameOutput.Line("[sound] " + gameObject.name.Replace("(Clone)", "") + " at " + transform.position); }
    public void Stop() => stopped = true;
}

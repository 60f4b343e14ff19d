// Stand-in for the game's own classes (Valheim's assembly, global namespace): the members Cairn reads
// and patches, with plain bodies that do what the patched methods are expected to do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }
}

public sealed class AltBiome
{
    public string m_forceEnvironment = "";
}

/// <summary>A biome with the alternate biomes that may force its environment.</summary>
public sealed class BiomeSector
{
    public BiomeSector(Heightmap.Biome biome) => Biome = biome;
    public Heightmap.Biome Biome { get; }
    public List<AltBiome> AltBiomes { get; } = new List<AltBiome>();
}

public static class Skills
{
    public enum SkillType { None = 0 }
}

public class Character : MonoBehaviour
{
    public bool m_interior;
    public bool m_onGround = true;
    public bool m_dead;
    public Vector3 m_velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInterior() => m_interior;
    public bool IsDead() => m_dead;
    public bool IsOnGround() => m_onGround;
    public Vector3 GetVelocity() => m_velocity;
}

public class Humanoid : Character
{
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_name = "";
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public bool m_attachedToShip;
    public bool m_intro;
    public int m_comfortLevel;
    readonly HashSet<Heightmap.Biome> knownBiomes = new HashSet<Heightmap.Biome>();
    readonly SEMan seman = new SEMan();

    /// <summary>The messages shown to this player, in order.</summary>
    public List<string> Messages { get; } = new List<string>();

    void Awake() => s_players.Add(this);
    void OnDestroy() => s_players.Remove(this);

    public string GetPlayerName() => m_name;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public bool IsAttachedToShip() => m_attachedToShip;
    public bool InIntro() => m_intro;
    public int GetComfortLevel() => m_comfortLevel;
    public SEMan GetSEMan() => seman;
    /// <summary>
    /// The stub only adds the text to Messages and ignores the type; nothing reaches MessageHud. In
    /// the game the message is passed on to the message HUD for display.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Messages.Add(msg);

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => p != null && Vector3.Distance(p.transform.position, point) < range));

    /// <summary>
    /// The stub only records the biome's kind, so sectors of the same biome count as one. No
    /// message is shown, even when the biome is new; the game also shows the biome's name the first
    /// time it is found.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector biome) => knownBiomes.Add(biome.Biome);
    public bool IsBiomeKnown(BiomeSector biome) => knownBiomes.Contains(biome.Biome);
}

public sealed class StatusEffect
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public float GetRemaningTime() => m_ttl - m_time;
}

public sealed class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetHashCode();
    readonly Dictionary<int, StatusEffect> effects = new Dictionary<int, StatusEffect>();
    public void AddStatusEffect(int hash, StatusEffect effect) => effects[hash] = effect;
    public StatusEffect GetStatusEffect(int hash) => effects.TryGetValue(hash, out var effect) ? effect : null;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly Dictionary<int, StatusEffect> m_StatusEffects = new Dictionary<int, StatusEffect>();
    void Awake() => instance = this;
    public StatusEffect GetStatusEffect(int hash) => m_StatusEffects.TryGetValue(hash, out var effect) ? effect : null;
}

public sealed class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public sealed class Ship : MonoBehaviour
{
    public static Ship s_localShip;
    public static Ship GetLocalShip() => s_localShip;
}

public sealed class World
{
    public string m_name = "";
    public long m_uid;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world = new World();
    public bool m_isServer = true;
    public int m_players = 1;
    double netTime;

    void Awake() => instance = this;
    void Update() => UpdateNetTime(Time.deltaTime);

    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world.m_uid;
    public bool IsServer() => m_isServer;
    public int GetNrOfPlayers() => m_players;
    public double GetTimeSeconds() => netTime;
    public void SetNetTime(double time) => netTime = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt) => netTime += dt;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    void Awake() => instance = this;
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>Where the world has forest, and how thick it is there (below 1 is thicker).</summary>
    public static Func<Vector3, bool> Forest = _ => false;
    public static Func<Vector3, float> ForestFactor = _ => 1f;
    public Func<Vector3, BiomeSector> Sector = p => new BiomeSector(Heightmap.Biome.Meadows);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InForest(Vector3 pos) => Forest(pos);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetForestFactor(Vector3 pos) => ForestFactor(pos);
    public static bool IsAshlands(float x, float z) => z < -12000f;
    public static bool IsDeepnorth(float x, float z) => z > 12000f;
    public BiomeSector GetBiomeSector(Vector3 point, bool includeAlt) => Sector(point);
}

public sealed class RandEventSystem
{
    public static RandEventSystem instance;
    public string m_envOverride = "";
    public string GetEnvOverride() => m_envOverride;
}

public sealed class PersistentEventSystem
{
    public static PersistentEventSystem instance;
    public string m_envOverride = "";
    public string GetEnvironmentOverride() => m_envOverride;
}

public static class EnvZone
{
    public static string s_environment = "";
    public static string GetEnvironment() => s_environment;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public sealed class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_fogDensityDay;
    public float m_fogDensityNight;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
}

public sealed class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Dictionary<Heightmap.Biome, List<EnvEntry>> m_biomes = new Dictionary<Heightmap.Biome, List<EnvEntry>>();
    public GameObject[] m_currentPSystems;
    public long m_environmentDuration = 666;
    public long m_windPeriodDuration = 500;
    public string m_debugEnv = "";
    public string m_forceEnv = "";
    public string m_introEnvironment = "";
    public int m_day = 1;
    public float m_dayFraction = 0.5f;
    EnvSetup current;

    void Awake() => instance = this;

    /// <summary>
    /// This body is empty, so the stub never picks, changes or advances an environment, and the day
    /// never moves; the game's own update does all of that each frame. An environment here changes
    /// only through SetEnvironment, and the day and time of day only through m_day and
    /// m_dayFraction.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    public EnvSetup GetCurrentEnvironment() => current;
    public int GetCurrentDay() => m_day;
    public float GetDayFraction() => m_dayFraction;
    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
    public BiomeSector GetBiome() => new BiomeSector(Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiome() : Heightmap.Biome.Meadows);
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) => m_biomes.TryGetValue(biome.Biome, out var entries) ? entries : null;

    /// <summary>Switches to an environment as the game does: its particle systems on, then its fog.</summary>
    public void SetEnvironment(EnvSetup env)
    {
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, false);
        current = env;
        m_currentPSystems = env.m_psystems;
        SetParticleArrayEnabled(env.m_psystems, true);
        SetEnv(env, 1f, 0f, 0.5f, 0.5f, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.fogDensity = IsNight() ? env.m_fogDensityNight : env.m_fogDensityDay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject system in psystems) system.SetActive(enabled);
    }
}

public sealed class MistEmitter : MonoBehaviour
{
}

public sealed class DistantFogEmitter : MonoBehaviour
{
    public ParticleSystem[] m_psystems = Array.Empty<ParticleSystem>();
    public bool m_emit = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        SetEmit(true);
    }

    public void SetEmit(bool emit) => m_emit = emit;
}

public sealed class ParticleMist : MonoBehaviour
{
    public ParticleSystem m_ps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_ps != null) m_ps.particleCount++;
    }
}

public sealed class Smoke : MonoBehaviour
{
    public float m_alpha = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAlpha() => m_alpha;
}

public sealed class LocationList : MonoBehaviour
{
    static readonly List<LocationList> lists = new List<LocationList>();
    void Awake() => lists.Add(this);
    void OnDestroy() => lists.Remove(this);
    public static List<LocationList> GetAllLocationLists() => lists.Where(l => l != null).ToList();
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>The messages shown, in order.</summary>
    public readonly List<(MessageType Type, string Text)> m_shown = new List<(MessageType, string)>();
    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_shown.Add((type, text));
}

public static class InventoryGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool IsVisible { get; set; }
}

public static class ZInput
{
    public static Vector3 pointerPosition { get; set; }
    public static bool VirtualKeyboardOpen { get; set; }
    public static bool s_gamepadActive;
    public static Vector2 s_leftStick;
    public static float s_leftTrigger, s_rightTrigger;
    public static bool IsGamepadActive() => s_gamepadActive;
    public static Vector2 GetJoyLeftStick() => s_leftStick;
    public static float GetJoyLTrigger() => s_leftTrigger;
    public static float GetJoyRTrigger() => s_rightTrigger;
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces each $token with its translation; an unknown token stays as written.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_userHidden;
    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 8;

    void Awake() => instance = this;
    void Update() => UpdateStatusEffects(new List<StatusEffect>());
    public static bool IsUserHidden() => s_userHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            int row = i / m_effectsPerRow, col = i % m_effectsPerRow;
            m_statusEffects[i].anchoredPosition = new Vector2(-4f - col * m_statusEffectSpacing, -row * m_statusEffectSpacing);
        }
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>The world's locations by name, where a discovery request finds them.</summary>
    public readonly List<(string Name, Vector3 Position)> m_locations = new List<(string, Vector3)>();
    void Awake() => instance = this;

    /// <summary>
    /// The stub searches only m_locations and answers at once, on the same call, with sender 0. In
    /// the game the request goes to the server, and the response comes back later as a remote call.
    /// A name that matches nothing in the list brings no response, and no pin is added.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        var found = m_locations.Where(l => l.Name == name).OrderBy(l => Vector3.Distance(l.Position, point)).ToList();
        if (found.Count > 0) RPC_DiscoverLocationResponse(0L, pinName, pinType, found[0].Position, showMap);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap)
    {
        Minimap.instance?.DiscoverLocation(pos, (Minimap.PinType)pinType, pinName, showMap);
    }
}

public sealed class Vegvisir : MonoBehaviour
{
    public string m_locationName = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Game.instance.DiscoverClosestLocation(m_locationName, transform.position, m_pinName, (int)m_pinType);
        return true;
    }
}

public sealed class RuneStone : MonoBehaviour
{
    public string m_locationName = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Icon3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_locationName.Length > 0) Game.instance.DiscoverClosestLocation(m_locationName, transform.position, m_pinName, (int)m_pinType);
        return true;
    }
}

public sealed class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3,
    }

    public sealed class PinNameData
    {
        public GameObject PinNameGameObject;
    }

    public sealed class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_checked;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public GameObject m_checkedElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    public int m_textureSize = 512;
    public float m_pixelSize = 12f;
    public float m_pinSizeLarge = 32f;
    public bool m_showSharedMapData = true;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public Texture2D m_mapTexture;
    public Texture2D m_heightTexture;
    public GameObject m_smallRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public List<PinData> m_pins = new List<PinData>();
    public Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    public Color m_meadowsColor = new Color(0.45f, 1f, 0.43f), m_blackforestColor = new Color(0.6f, 0.8f, 0.2f), m_swampColor = new Color(0.6f, 0.5f, 0.5f),
        m_mountainColor = new Color(1f, 1f, 1f), m_heathColor = new Color(1f, 1f, 0.2f), m_mistlandsColor = new Color(0.2f, 0.2f, 0.2f),
        m_ashlandsColor = new Color(1f, 0.2f, 0.2f), m_deepnorthColor = new Color(0.8f, 0.9f, 1f);

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
        if (m_mode == MapMode.Large && m_mapImageLarge != null) UpdatePins();
    }

    /// <summary>Gives each pin its icon, check mark and name on the large map, as the game draws them.</summary>
    void UpdatePins()
    {
        RectTransform map = m_mapImageLarge.rectTransform;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            var icon = new GameObject("pin", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(map, false);
            pin.m_uiElement = (RectTransform)icon.transform;
            pin.m_uiElement.sizeDelta = new Vector2(32f, 32f);
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            pin.m_uiElement.anchoredPosition = new Vector2((mx - 0.5f) * map.sizeDelta.x, (my - 0.5f) * map.sizeDelta.y);
            pin.m_iconElement = icon.GetComponent<Image>();
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_checkedElement = new GameObject("checked", typeof(RectTransform), typeof(Image));
            pin.m_checkedElement.transform.SetParent(icon.transform, false);
            pin.m_checkedElement.SetActive(pin.m_checked);
            var name = new GameObject("name", typeof(RectTransform));
            name.transform.SetParent(icon.transform, false);
            name.SetActive(pin.m_name.Length > 0);
            pin.m_NamePinData = new PinNameData { PinNameGameObject = name };
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        Explore(player.transform.position, m_exploreRadius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int cells = (int)Math.Ceiling(radius / m_pixelSize);
        for (int y = Math.Max(0, cy - cells); y <= Math.Min(m_textureSize - 1, cy + cells); y++)
            for (int x = Math.Max(0, cx - cells); x <= Math.Min(m_textureSize - 1, cx + cells); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= cells * cells) m_explored[y * m_textureSize + x] = true;
    }

    /// <summary>The texel of a world position: the map's centre is the world's origin.</summary>
    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    /// <summary>The position on the map's picture, 0 to 1 on each side.</summary>
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        int half = m_textureSize / 2;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    public Sprite GetSprite(PinType type) => m_icons.TryGetValue(type, out var sprite) ? sprite : null;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_checked = isChecked, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (m_pins.Any(p => p.m_type == type && Vector3.Distance(p.m_pos, pos) < 1f)) return false;
        AddPin(pos, type, name, true, false);
        return true;
    }
}

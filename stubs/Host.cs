// Stand-in for the host program (the game with BepInEx): it lays out the game world as the game has
// it once a character is in a world, loads the framework's plugins and then a plugin type through
// the chainloader, and clears everything again. The example and the tests both start Cairn this way.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

public static class Host
{
    /// <summary>The noon light: a sun of about unit brightness.</summary>
    public static readonly Color NoonLight = new Color(0.6f, 0.58f, 0.55f);

    /// <summary>
    /// The world at start: a local player named Ragna standing at the water level at the map's centre
    /// in the Meadows at noon on day 1 in clear weather, with the game HUD, map, environment, network
    /// (world "Midgard", UID 42, a server with one player) and camera facing north.
    /// </summary>
    public static Player EnterWorld(string configPath)
    {
        Paths.ConfigPath = configPath;
        System.IO.Directory.CreateDirectory(configPath);

        var hud = new GameObject("Hud").AddComponent<Hud>();
        var root = new GameObject("HudRoot", typeof(RectTransform));
        ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
        hud.m_rootObject = root;
        var list = new GameObject("StatusEffects", typeof(RectTransform));
        list.transform.SetParent(root.transform, false);
        hud.m_statusEffectListRoot = (RectTransform)list.transform;
        new GameObject("MessageHud").AddComponent<MessageHud>();

        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.main = camera;
        new GameObject("GameCamera").AddComponent<GameCamera>();

        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        WorldGenerator.instance = new WorldGenerator();
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_world = new World { m_name = "Midgard", m_uid = 42L };
        net.SetNetTime(net.GetTimeSeconds() + 100000d);
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        var table = new GameObject("piece_cartographytable");
        table.AddComponent<Piece>().m_icon = new Sprite { name = "CartographyTable" };
        scene.m_prefabs.Add(table);
        new GameObject("Game").AddComponent<Game>();

        var map = new GameObject("Minimap");
        map.SetActive(true);
        var minimap = map.AddComponent<Minimap>();
        var small = new GameObject("small", typeof(RectTransform));
        small.transform.SetParent(root.transform, false);
        minimap.m_smallRoot = small;
        var large = new GameObject("map_large", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
        large.transform.SetParent(root.transform, false);
        ((RectTransform)large.transform).sizeDelta = new Vector2(1000f, 1000f);
        minimap.m_mapImageLarge = large.GetComponent<UnityEngine.UI.RawImage>();

        var main = new GameObject("_GameMain");
        var environment = new GameObject("_Environment");
        environment.transform.SetParent(main.transform, false);
        var env = environment.AddComponent<EnvMan>();
        env.m_dirLight = new GameObject("Sun").AddComponent<Light>();
        env.m_dirLight.color = NoonLight;
        RenderSettings.ambientLight = new Color(0.3f, 0.3f, 0.3f);
        var clear = new EnvSetup { m_name = "Clear", m_fogDensityDay = 0.002f, m_fogDensityNight = 0.01f, m_windMin = 0.1f, m_windMax = 0.6f };
        env.m_environments.Add(clear);
        env.m_biomes[Heightmap.Biome.Meadows] = new List<EnvEntry> { new EnvEntry { m_environment = "Clear", m_weight = 1f } };
        env.SetEnvironment(clear);

        var player = new GameObject("Player").AddComponent<Player>();
        player.m_name = "Ragna";
        player.transform.position = new Vector3(0f, 30f, 0f);
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>The framework's plugins and Jotunn, loaded as BepInEx loads them before Cairn.</summary>
    public static void LoadFramework()
    {
        Chainloader.Load(typeof(ZalraRia.Cyribex.Crucible.Plugin));
        Chainloader.Load(typeof(CrucibleUiPlugin));
        Chainloader.Load(typeof(Jotunn.Main));
    }

    /// <summary>Runs frames, one Unity frame each.</summary>
    public static void Run(int frames = 1, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Frames.Step(deltaTime);
    }

    /// <summary>The texts under the game HUD's root that are shown.</summary>
    public static IEnumerable<string> HudTexts() =>
        Hud.instance == null ? Enumerable.Empty<string>() :
        Hud.instance.m_rootObject.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Where(t => t.Length > 0);

    /// <summary>Destroys every object, as quitting does, and forgets the loaded plugins and the world.</summary>
    public static void Quit()
    {
        foreach (var go in GameObject.all.ToList()) if (go.transform.parent == null) UnityEngine.Object.Destroy(go);
        Chainloader.PluginInfos.Clear();
        Player.m_localPlayer = null;
        Player.s_players.Clear();
        Minimap.instance = null;
        EnvMan.instance = null;
        ZNet.instance = null;
        ZoneSystem.instance = null;
        Hud.instance = null;
        MessageHud.instance = null;
        ObjectDB.instance = null;
        ZNetScene.instance = null;
        Game.instance = null;
        GameCamera.instance = null;
        Camera.main = null;
        WorldGenerator.instance = null;
        ZalraRia.Cyribex.Crucible.Plugin.Session.Begin(SessionRole.SinglePlayer);
        CyribexAuthority.Server = ServerCrucible.Unknown;
        CyribexAuthority.ServerProducts.Clear();
        CyribexHeadless.AllowsUi = true;
        CyribexInput.Reset();
        KitNotices.Shown.Clear();
        foreach (var product in ZalraRia.Cyribex.Crucible.Plugin.Services.Products.ToList()) product.Dispose();
        InventoryGui.s_visible = Menu.s_visible = StoreGui.s_visible = TextInput.s_visible = Hud.s_userHidden = false;
    }
}

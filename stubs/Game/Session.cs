// Stand-in for the game's start and its main objects: loads the plugins through the loader,
// opens a world (its keys and time from its file), makes the scene, the weather, the HUD, the
// console and the local player, runs frames and quits (saving the world). The example host and
// the tests start the game through this one class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public enum GameRole { SinglePlayer, ListenServer, DedicatedServer, Client }

public static class GameSession
{
    public const float FrameSeconds = 0.1f;
    public static GameRole Role { get; private set; }
    static GameObject main;

    /// <summary>Starts the loader with the given plugins and runs their first frame, as the game
    /// does at its main menu.</summary>
    public static void Load(string gameRoot, IEnumerable<Type> plugins, bool headless = false)
    {
        Directory.CreateDirectory(gameRoot);
        Paths.SetGameRoot(gameRoot);
        Application.isBatchMode = headless;
        Chainloader.Start(plugins);
        Frames.Run(FrameSeconds);
    }

    /// <summary>Opens a world and its objects; the player (if any) stands in Meadows. A server
    /// listens on the port (0: a free one); a client joins the server on that port.</summary>
    public static Player Open(string worldName, GameRole role, int port = 0, string playerName = "Player")
    {
        Role = role;
        bool server = role != GameRole.Client;
        long id = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1;
        World world = server ? World.Load(Path.Combine(Paths.GameRootPath, "worlds"), worldName) : GameNetwork.Connect(port, id, playerName);
        WorldGenerator.instance = new WorldGenerator();
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(id);
        ZNet.Open(world, server, role == GameRole.DedicatedServer);
        EnvMan.Setup ??= GameContent.Environments;
        ZNetScene.Setup ??= GameContent.Prefabs;
        main = new GameObject("_GameMain", typeof(ZoneSystem), typeof(ZNetScene), typeof(EnvMan), typeof(RandEventSystem), typeof(ObjectDB));
        var terrain = new GameObject("Terrain", typeof(Heightmap), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        terrain.GetComponent<BoxCollider>().size = new Vector3(40000f, 2f, 40000f);
        terrain.GetComponent<BoxCollider>().center = new Vector3(8000f, -1f, 0f);
        terrain.transform.SetParent(main.transform);
        ZoneSystem.instance.SetupLocations();
        if (role == GameRole.Client) GameNetwork.Joined();
        else if (role != GameRole.SinglePlayer) GameNetwork.Listen(port);
        GameOutput.Line("[world] " + world.m_name + " (" + role + ", uid " + world.m_uid + ", day " + (long)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) + ")");
        if (role == GameRole.DedicatedServer) return null;
        var ui = new GameObject("_GameUI", typeof(MessageHud), typeof(Hud), typeof(Console));
        ui.transform.SetParent(main.transform);
        var body = new GameObject("Player", typeof(Player), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("character") };
        body.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        body.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
        Player player = body.GetComponent<Player>();
        player.m_name = playerName;
        Player.m_localPlayer = player;
        Frames.Run(FrameSeconds);
        return player;
    }

    /// <summary>Runs frames for this many seconds of game time.</summary>
    public static void Wait(double seconds)
    {
        for (double t = 0; t < seconds - 1e-6; t += FrameSeconds) Frames.Run(FrameSeconds);
    }

    /// <summary>Moves the player to a point (y stays on the ground unless given).</summary>
    public static void MoveTo(Vector3 point)
    {
        if (Player.m_localPlayer == null) return;
        Player.m_localPlayer.transform.position = point;
        GameOutput.Line("[player] at " + point + " in " + Player.m_localPlayer.GetCurrentBiome());
    }

    /// <summary>Places a prefab of the scene at a point; a built piece is marked as the player's.</summary>
    public static GameObject Place(string prefab, Vector3 point)
    {
        GameObject template = ZNetScene.instance?.GetPrefab(prefab);
        if (template == null) return null;
        GameObject made = UnityEngine.Object.Instantiate(template, point, Quaternion.identity);
        ZNetView view = made.GetComponent<ZNetView>();
        if (made.GetComponent<Piece>() != null && view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, ZRoutedRpc.instance.m_id);
        return made;
    }

    /// <summary>Quits: saves the world and destroys every object, the plugins last.</summary>
    public static void Quit()
    {
        ZNet.instance?.SaveWorld();
        GameNetwork.Stop();
        foreach (GameObject go in GameObject.Live.Where(g => g != Chainloader.ManagerObject).ToArray()) UnityEngine.Object.Destroy(go);
        Frames.Quit();
        Chainloader.PluginInfos.Clear();
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        main = null;
    }
}

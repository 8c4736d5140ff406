// Stand-in for the game: the session that boots the stand-in game and runs a world (stand-in only,
// no such class in the game). Boot resets the engine and sets the game's folder; the host then
// loads its plugins; StartWorld hosts a world on this machine (server, scene, local player, map,
// console) and waits until the player has spawned. Each frame runs the engine's frame loop, the
// scene's loading around the local player and the network's deliveries. A guest's machine runs the
// objects in its area that the host's scene doesn't hold, one copy of each in this process.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StandInGame
{
    public const float FrameTime = 0.05f;

    private static readonly Dictionary<string, GuestMachine> s_guests = new Dictionary<string, GuestMachine>(StringComparer.OrdinalIgnoreCase);
    private static int s_readIndex;
    private static string s_gameDir;

    public static bool Running { get; private set; }

    public static void Boot(string gameDir)
    {
        s_gameDir = Path.GetFullPath(gameDir);
        Directory.CreateDirectory(s_gameDir);
        Engine.Reset();
        BepInEx.Paths.SetGameRoot(s_gameDir);
        Terminal.SetCheats(false);
        s_guests.Clear();
        ZNetScene.s_refPos = null;
        Player.m_localPlayer = null;
        Running = false;
        s_readIndex = Terminal.s_lines.Count;
    }

    public static void StartWorld(string worldName, int seed, string playerName = "Player")
    {
        ZNet.StartServer(s_gameDir, worldName, seed, playerName);
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        Game game = new GameObject("_Game").AddComponent<Game>();
        game.m_playerPrefab = ZNetScene.instance.GetPrefab(PrefabCatalogue.PlayerName);
        game.SetPlayerProfile(PlayerProfile.Load(s_gameDir, playerName));
        new GameObject("_Minimap").AddComponent<Minimap>();
        new GameObject("_MessageHud").AddComponent<MessageHud>();
        new GameObject("_Console").AddComponent<Terminal>();
        Terminal.InitTerminal();
        UnityEngine.Object.Instantiate(ZoneSystem.instance.m_zoneCtrlPrefab).SetActive(true);
        Running = true;
        Terminal.Print($"World '{worldName}' (seed {WorldGenerator.instance.GetSeed()}) hosted here; waiting for {playerName} to spawn...");
        game.RequestSpawn(false);
        if (!StepUntil(() => Player.m_localPlayer != null, 60f))
        {
            Terminal.Print("No spawn point could be used yet; the game keeps trying.");
        }
    }

    public static void Step(float seconds)
    {
        int frames = Mathf.RoundToInt(seconds / FrameTime);
        for (int i = 0; i < frames && Running; i++)
        {
            Frame();
        }
    }

    public static bool StepUntil(Func<bool> done, float maxSeconds)
    {
        for (float t = 0f; t < maxSeconds && Running; t += FrameTime)
        {
            if (done())
            {
                return true;
            }
            Frame();
        }
        return done();
    }

    private static void Frame()
    {
        ZNet server = ZNet.GetServer();
        ZNet before = ZNet.instance;
        ZNet.instance = server;
        try
        {
            server?.SetReferencePosition(ZNetScene.ReferencePosition());
            Engine.RunFrame(FrameTime);
            Vector3 hostAt = ZNetScene.ReferencePosition();
            foreach (GuestMachine guest in s_guests.Values)
            {
                ZNetPeer peer = server?.GetPeer(guest.Net.GetUID());
                if (peer != null)
                {
                    Engine.RunIn(guest, () => guest.Scene.UpdateScene(peer.GetRefPos(), hostAt));
                }
            }
            ZNetScene.instance?.UpdateScene();
            ZRpc.Deliver();
        }
        finally
        {
            ZNet.instance = before ?? server;
        }
    }

    // One console line, then a second of play; returns what the console printed since last time.
    public static List<string> Run(string line)
    {
        if (Running)
        {
            Terminal.instance.TryRunCommand(line);
            Step(1f);
        }
        else
        {
            Terminal.Print("The game is not running.");
        }
        return TakeOutput();
    }

    public static List<string> TakeOutput()
    {
        List<string> lines = Terminal.s_lines.GetRange(s_readIndex, Terminal.s_lines.Count - s_readIndex);
        s_readIndex = Terminal.s_lines.Count;
        return lines;
    }

    public static void Save()
    {
        Game.instance.GetPlayerProfile().Save();
        ZNet.GetServer().SaveWorld();
    }

    public static void Quit()
    {
        if (!Running)
        {
            return;
        }
        if (Player.m_localPlayer != null)
        {
            Game.instance.GetPlayerProfile().SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
        Save();
        Running = false;
    }

    public static string Connect(string name, Vector3 pos, bool admin)
    {
        if (s_guests.ContainsKey(name))
        {
            return $"{name} is already connected.";
        }
        pos.y = Mathf.Max(WorldGenerator.instance.GetHeight(pos.x, pos.z), ZoneSystem.instance.m_waterLevel);
        GuestMachine guest = new GuestMachine { Net = ZNet.GetServer().Connect(name, pos, admin) };
        Engine.RunIn(guest, () => guest.Scene = new GameObject("_NetScene " + name).AddComponent<ZNetScene>());
        s_guests[name] = guest;
        return $"{name} joined at ({pos.x:F0}, {pos.z:F0}){(admin ? " as a server admin" : "")}.";
    }

    public static ZNet GetGuest(string name) => s_guests.TryGetValue(name, out GuestMachine guest) ? guest.Net : null;

    // With that player's side as ZNet.instance.
    public static bool RunAs(string name, string line)
    {
        if (!s_guests.TryGetValue(name, out GuestMachine guest))
        {
            return false;
        }
        ZNet before = ZNet.instance;
        ZNet.instance = guest.Net;
        try
        {
            Terminal.instance.TryRunCommand(line);
        }
        finally
        {
            ZNet.instance = before;
        }
        return true;
    }
}

// A guest's machine: its network side and its scene. While its objects run, ZNet.instance and
// ZNetScene.instance are its own and it has no local player here.
internal sealed class GuestMachine : IMachine
{
    internal ZNet Net;
    internal ZNetScene Scene;
    private ZNet m_net;
    private ZNetScene m_scene;
    private Player m_player;

    public void Enter()
    {
        m_net = ZNet.instance;
        m_scene = ZNetScene.instance;
        m_player = Player.m_localPlayer;
        ZNet.instance = Net;
        ZNetScene.instance = Scene;
        Player.m_localPlayer = null;
    }

    public void Leave()
    {
        ZNet.instance = m_net;
        ZNetScene.instance = m_scene;
        Player.m_localPlayer = m_player;
    }
}

// Stand-in for the game: the stand-in game's own console commands, registered by
// Terminal.InitTerminal: devcommands, goto, pos, save, wait, quit, connect, as, build, spawn, use,
// setspawn, die, pins and help.
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class GameCommands
{
    internal static void Register()
    {
        new Terminal.ConsoleCommand("help", "- list the console commands", args =>
        {
            foreach (Terminal.ConsoleCommand c in Terminal.commands.Values.OrderBy(c => c.Command))
            {
                args.Context.AddString($"{c.Command} {c.Description}{(c.IsCheat ? " [cheat]" : "")}");
            }
        });

        new Terminal.ConsoleCommand("devcommands", "- turn cheats on or off", args =>
        {
            Terminal.SetCheats(!Terminal.IsCheatsEnabled());
            args.Context.AddString("Cheats " + (Terminal.IsCheatsEnabled() ? "on" : "off"));
        });

        new Terminal.ConsoleCommand("goto", "<x> <z> - teleport to a spot of the world", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("No player (dead or not spawned yet).");
                return;
            }
            if (args.Length < 3 || !TryFloat(args[1], out float x) || !TryFloat(args[2], out float z))
            {
                args.Context.AddString("Use: goto <x> <z>");
                return;
            }
            float y = Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance.m_waterLevel);
            if (!player.TeleportTo(new Vector3(x, y + 0.5f, z), player.transform.rotation, true))
            {
                args.Context.AddString("Already teleporting.");
                return;
            }
            StandInGame.StepUntil(() => !player.IsTeleporting(), 15f);
            Vector3 at = player.transform.position;
            args.Context.AddString($"You are at ({at.x:F0}, {at.y:F1}, {at.z:F0}).");
        });

        new Terminal.ConsoleCommand("pos", "- where you are and what is around you", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("No player (dead or not spawned yet).");
                return;
            }
            Vector3 p = player.transform.position;
            Vector2i zone = ZoneSystem.GetZone(p);
            Vector3 g = p;
            ZoneSystem.instance.GetGroundData(ref g, out _, out Heightmap.Biome biome, out _, out Heightmap hm);
            Transform on = player.GetStandingOn();
            GameObject hover = player.GetHoverObject();
            args.Context.AddString($"You are at ({p.x:F1}, {p.y:F1}, {p.z:F1}), zone {zone}, biome {biome}, " +
                $"standing on {player.GetStandingOnName()}{(on != null ? $" (moving with {on.name})" : "")}" +
                (hover != null ? $", looking at {hover.name}" : ""));
            string areas = string.Join(", ", new[]
            {
                EffectArea.IsPointPlus025InsideBurningArea(p) ? "burning" : null,
                EffectArea.IsPointInsideNoMonsterArea(p) != null ? "no monsters" : null,
                EffectArea.IsPointCloseToNoMonsterArea(p) != null ? "close to no monsters" : null,
                EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase) != null ? "player base" : null
            }.Where(s => s != null));
            string day = EnvMan.instance != null ? $"day {EnvMan.instance.GetDay()}, {(EnvMan.IsDay() ? "daytime" : "night")}, {EnvMan.instance.GetCurrentEnvironment()}" : "";
            args.Context.AddString((areas.Length > 0 ? "In: " + areas + ". " : "") + day);
        });

        new Terminal.ConsoleCommand("save", "- save the world and your character", args =>
        {
            StandInGame.Save();
            args.Context.AddString("World and character saved.");
        });

        new Terminal.ConsoleCommand("wait", "<seconds> - let that much game time pass", args =>
        {
            if (args.Length < 2 || !TryFloat(args[1], out float s) || s < 0f)
            {
                args.Context.AddString("Use: wait <seconds>");
                return;
            }
            StandInGame.Step(s);
            args.Context.AddString($"{s:0.##} s passed.");
        });

        new Terminal.ConsoleCommand("quit", "- save and end the game", args =>
        {
            args.Context.AddString("Saving and quitting.");
            StandInGame.Quit();
        });

        new Terminal.ConsoleCommand("connect", "<name> <x> <z> [admin] - a second player joins this world", args =>
        {
            if (args.Length < 4 || !TryFloat(args[2], out float x) || !TryFloat(args[3], out float z))
            {
                args.Context.AddString("Use: connect <name> <x> <z> [admin]");
                return;
            }
            bool admin = args.Length > 4 && args[4].ToLowerInvariant() == "admin";
            args.Context.AddString(StandInGame.Connect(args[1], new Vector3(x, 0f, z), admin));
        });

        new Terminal.ConsoleCommand("as", "<name> <command...> - run a console command on that player's side", args =>
        {
            if (args.Length < 3)
            {
                args.Context.AddString("Use: as <name> <command...>");
                return;
            }
            string line = string.Join(" ", args.Args.Skip(2));
            if (!StandInGame.RunAs(args[1], line))
            {
                args.Context.AddString($"No player '{args[1]}' is connected (connect first).");
            }
        });

        new Terminal.ConsoleCommand("build", "<prefab> [tag] - build a piece in front of you, as the hammer does", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length < 2)
            {
                args.Context.AddString(player == null ? "No player (dead or not spawned yet)." : "Use: build <prefab> [tag]");
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (prefab == null)
            {
                args.Context.AddString($"No prefab '{args[1]}'. Pieces: {string.Join(", ", PrefabCatalogue.Pieces())}");
                return;
            }
            GameObject made = player.Build(prefab, out string refused);
            if (made == null)
            {
                args.Context.AddString($"Can't build {args[1]}: {refused}.");
                return;
            }
            TeleportWorld portal = made.GetComponent<TeleportWorld>();
            if (portal != null && args.Length > 2)
            {
                portal.SetText(string.Join(" ", args.Args.Skip(2)));
            }
            Vector3 at = made.transform.position;
            args.Context.AddString($"Built {args[1]}{(portal != null ? $" '{portal.GetText()}'" : "")} at ({at.x:F1}, {at.y:F1}, {at.z:F1}).");
        });

        new Terminal.ConsoleCommand("spawn", "<prefab> - put a boat, an animal or a raven beside you", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length < 2)
            {
                args.Context.AddString(player == null ? "No player (dead or not spawned yet)." : "Use: spawn <prefab>");
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (prefab == null)
            {
                args.Context.AddString($"No prefab '{args[1]}'.");
                return;
            }
            Transform t = player.transform;
            if (prefab.GetComponent<Raven>() != null)
            {
                Raven raven = Game.instance.LandRaven(t.position + t.forward * 3f);
                Vector3 r = raven.transform.position;
                args.Context.AddString($"A raven landed at ({r.x:F1}, {r.y:F1}, {r.z:F1}).");
                return;
            }
            bool boat = prefab.GetComponent<Ship>() != null;
            Vector3 p = t.position + t.right * (boat ? 8f : 3f);
            p.y += boat ? 0f : 1f;
            GameObject go = Object.Instantiate(prefab, p, t.rotation);
            Vector3 at = go.transform.position;
            args.Context.AddString($"Spawned {args[1]} at ({at.x:F1}, {at.y:F1}, {at.z:F1}).");
        });

        new Terminal.ConsoleCommand("use", "<portal tag> - step into that portal", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length < 2)
            {
                args.Context.AddString(player == null ? "No player (dead or not spawned yet)." : "Use: use <portal tag>");
                return;
            }
            string tag = string.Join(" ", args.Args.Skip(1));
            TeleportWorld portal = ZNetScene.instance.LoadedObjects()
                .Select(v => v.GetComponent<TeleportWorld>())
                .Where(tw => tw != null)
                .Where(tw => string.Equals(tw.GetText(), tag, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(tw => Vector3.Distance(tw.transform.position, player.transform.position))
                .FirstOrDefault();
            if (portal == null)
            {
                args.Context.AddString($"No portal '{tag}' is loaded near you.");
                return;
            }
            player.transform.position = portal.transform.position;
            portal.Teleport(player);
            if (!player.IsTeleporting())
            {
                return;
            }
            StandInGame.StepUntil(() => !player.IsTeleporting(), 15f);
            Vector3 at = player.transform.position;
            args.Context.AddString($"You came out at ({at.x:F1}, {at.y:F1}, {at.z:F1}).");
        });

        new Terminal.ConsoleCommand("setspawn", "- build a bed in front of you and sleep there: your spawn point", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("No player (dead or not spawned yet).");
                return;
            }
            GameObject made = player.Build(ZNetScene.instance.GetPrefab(PrefabCatalogue.BedName), out string refused);
            if (made == null)
            {
                args.Context.AddString($"Can't place a bed: {refused}.");
                return;
            }
            Vector3 point = made.GetComponent<Bed>().GetSpawnPoint();
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(point);
            args.Context.AddString($"Spawn point set at the bed ({point.x:F1}, {point.y:F1}, {point.z:F1}).");
        });

        new Terminal.ConsoleCommand("die", "- die and respawn at your spawn point", args =>
        {
            if (Player.m_localPlayer == null)
            {
                args.Context.AddString("You are not alive.");
                return;
            }
            args.Context.AddString("You died.");
            Game.instance.KillLocalPlayer();
            StandInGame.StepUntil(() => Player.m_localPlayer != null, 45f);
            if (Player.m_localPlayer == null)
            {
                args.Context.AddString("Still waiting for a spawn point...");
            }
        });

        new Terminal.ConsoleCommand("pins", "- the pins on your map", args =>
        {
            if (Minimap.instance == null || Minimap.instance.GetPins().Count == 0)
            {
                args.Context.AddString("No pins on the map.");
                return;
            }
            foreach (Minimap.PinData pin in Minimap.instance.GetPins())
            {
                args.Context.AddString($"{(pin.m_name.Length > 0 ? pin.m_name : "(unnamed)")}: {pin.m_type} at ({pin.m_pos.x:F0}, {pin.m_pos.z:F0}), " +
                    $"icon {(pin.m_icon != null ? pin.m_icon.name : "default")}{(pin.m_doubleSize ? ", double size" : "")}");
            }
        });
    }

    private static bool TryFloat(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}

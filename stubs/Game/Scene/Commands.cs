// Stand-in for the game: the stand-in game's own console commands, registered by
// Terminal.InitTerminal: devcommands, goto, pos, save, wait, quit, connect, as, build, spawn, use,
// setspawn, die and pins.
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class GameCommands
{
    internal static void Register()
    {
        new Terminal.ConsoleCommand("devcommands", "- turn cheats on or off", args =>
        {
            Terminal.SetCheats(!Terminal.IsCheatsEnabled());
            args.Context.AddString("Cheats " + (Terminal.IsCheatsEnabled() ? "on" : "off"));
        });

        // This is registered without the cheat flag, so it runs with devcommands off. The game's
        // own goto is a cheat command and works only with cheats on.
        new Terminal.ConsoleCommand("goto", "<x> <z> - teleport to a spot of the world", args =>
        {
            Player player = Me(args, 1, "");
            if (player == null)
            {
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
            Player player = Me(args, 1, "");
            if (player == null)
            {
                return;
            }
            Vector3 p = player.transform.position;
            Vector3 g = p;
            ZoneSystem.instance.GetGroundData(ref g, out _, out Heightmap.Biome biome, out _, out _);
            Transform on = player.GetStandingOn();
            GameObject hover = player.GetHoverObject();
            args.Context.AddString($"You are at {Where(p)}, zone {ZoneSystem.GetZone(p)}, biome {biome}, " +
                $"standing on {player.GetStandingOnName()}{(on != null ? $" (moving with {on.name})" : "")}" +
                (hover != null ? $", looking at {hover.name}" : ""));
            string areas = string.Join(", ", new[]
            {
                EffectArea.IsPointPlus025InsideBurningArea(p) ? "burning" : null,
                EffectArea.IsPointInsideNoMonsterArea(p) != null ? "no monsters" : null,
                EffectArea.IsPointCloseToNoMonsterArea(p) != null ? "close to no monsters" : null,
                EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase) != null ? "player base" : null
            }.Where(s => s != null));
            EnvMan env = EnvMan.instance;
            args.Context.AddString((areas.Length > 0 ? "In: " + areas + ". " : "") +
                $"day {env.GetDay()}, {(EnvMan.IsDay() ? "daytime" : "night")}, {env.GetCurrentEnvironment()}");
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
            }
            else if (!StandInGame.RunAs(args[1], string.Join(" ", args.Args.Skip(2))))
            {
                args.Context.AddString($"No player '{args[1]}' is connected (connect first).");
            }
        });

        new Terminal.ConsoleCommand("build", "<prefab> [tag] - build a piece in front of you, as the hammer does", args =>
        {
            Player player = Me(args, 2, "build <prefab> [tag]");
            GameObject prefab = player != null ? Prefab(args, true) : null;
            if (prefab == null)
            {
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
            args.Context.AddString($"Built {args[1]}{(portal != null ? $" '{portal.GetText()}'" : "")} at {Where(made.transform.position)}.");
        });

        // This spawn makes a single object at a fixed offset beside the player, also without the
        // cheat flag. The game's spawn is a cheat command that takes an amount and a level.
        new Terminal.ConsoleCommand("spawn", "<prefab> - put a boat, an animal or a raven beside you", args =>
        {
            Player player = Me(args, 2, "spawn <prefab>");
            GameObject prefab = player != null ? Prefab(args, false) : null;
            if (prefab == null)
            {
                return;
            }
            Transform t = player.transform;
            if (prefab.GetComponent<Raven>() != null)
            {
                Raven raven = Game.instance.LandRaven(t.position + t.forward * 3f);
                args.Context.AddString($"A raven landed at {Where(raven.transform.position)}.");
                return;
            }
            bool boat = prefab.GetComponent<Ship>() != null;
            Vector3 p = t.position + t.right * (boat ? 8f : 3f) + (boat ? Vector3.zero : Vector3.up);
            GameObject go = Object.Instantiate(prefab, p, t.rotation);
            args.Context.AddString($"Spawned {args[1]} at {Where(go.transform.position)}.");
        });

        new Terminal.ConsoleCommand("use", "<portal tag> - step into that portal", args =>
        {
            Player player = Me(args, 2, "use <portal tag>");
            if (player == null)
            {
                return;
            }
            string tag = string.Join(" ", args.Args.Skip(1));
            TeleportWorld portal = ZNetScene.instance.LoadedObjects()
                .Select(v => v.GetComponent<TeleportWorld>())
                .Where(tw => tw != null && string.Equals(tw.GetText(), tag, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(tw => Vector3.Distance(tw.transform.position, player.transform.position))
                .FirstOrDefault();
            if (portal == null)
            {
                args.Context.AddString($"No portal '{tag}' is loaded near you.");
                return;
            }
            player.transform.position = portal.transform.position;
            portal.Teleport(player);
            if (player.IsTeleporting())
            {
                StandInGame.StepUntil(() => !player.IsTeleporting(), 15f);
                args.Context.AddString($"You came out at {Where(player.transform.position)}.");
            }
        });

        new Terminal.ConsoleCommand("setspawn", "- build a bed in front of you and sleep there: your spawn point", args =>
        {
            Player player = Me(args, 1, "");
            if (player == null)
            {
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
            args.Context.AddString($"Spawn point set at the bed {Where(point)}.");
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
            if (Minimap.instance.GetPins().Count == 0)
            {
                args.Context.AddString("No pins on the map.");
            }
            foreach (Minimap.PinData pin in Minimap.instance.GetPins())
            {
                args.Context.AddString($"{(pin.m_name.Length > 0 ? pin.m_name : "(unnamed)")}: {pin.m_type} at ({pin.m_pos.x:F0}, {pin.m_pos.z:F0}), " +
                    $"icon {(pin.m_icon != null ? pin.m_icon.name : "default")}{(pin.m_doubleSize ? ", double size" : "")}");
            }
        });
    }

    // The local player if the line has minArgs words; else null, after saying why.
    private static Player Me(Terminal.ConsoleEventArgs args, int minArgs, string usage)
    {
        Player player = Player.m_localPlayer;
        if (player == null || args.Length < minArgs)
        {
            args.Context.AddString(player == null ? "No player (dead or not spawned yet)." : "Use: " + usage);
            return null;
        }
        return player;
    }

    private static GameObject Prefab(Terminal.ConsoleEventArgs args, bool listPieces)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
        if (prefab == null)
        {
            args.Context.AddString($"No prefab '{args[1]}'." + (listPieces ? " Pieces: " + string.Join(", ", PrefabCatalogue.Pieces()) : ""));
        }
        return prefab;
    }

    private static string Where(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";

    private static bool TryFloat(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}

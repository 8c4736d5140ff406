// Stand-in for the game: the console (Terminal). A registry of console commands, each a name, a
// description and an action; cheats run only after `devcommands`. InitTerminal registers the
// game's own commands once (mods add theirs from a postfix). Lines the console prints are kept
// for the session to hand out.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static Terminal instance;

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private static bool s_cheat;
    private static bool s_gameCommandsAdded;

    internal static readonly List<string> s_lines = new List<string>();

    internal static bool IsCheatsEnabled() => s_cheat;

    internal static void SetCheats(bool on) => s_cheat = on;

    private void Awake() => instance = this;

    // Once per process; mods add theirs here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (!s_gameCommandsAdded)
        {
            s_gameCommandsAdded = true;
            GameCommands.Register();
        }
    }

    public void AddString(string text) => Print(text);

    internal static void Print(string text) => s_lines.AddRange(text.Split('\n'));

    public void TryRunCommand(string line)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(line, this);
        if (args.Length == 0)
        {
            return;
        }
        string name = args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand cmd))
        {
            AddString($"Unknown command '{name}'");
            return;
        }
        if (cmd.IsCheat && !s_cheat)
        {
            AddString($"'{name}' is a cheat: turn cheats on with devcommands first");
            return;
        }
        try
        {
            cmd.RunAction(args);
        }
        catch (Exception e)
        {
            AddString($"'{name}' failed: {e.Message}");
            Debug.LogError($"Console command '{line}' failed: {e}");
        }
    }
}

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
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static Terminal instance;

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private static bool s_cheat;
    private static bool s_gameCommandsAdded;

    // Every line printed, in order.
    private static readonly List<string> s_lines = new List<string>();

    public static bool IsCheatsEnabled() => s_cheat;

    public static void SetCheats(bool on) => s_cheat = on;

    public static int LineCount => s_lines.Count;

    public static List<string> LinesFrom(int index) => s_lines.GetRange(index, s_lines.Count - index);

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Registers the game's own commands (once per process); mods hook in here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_gameCommandsAdded)
        {
            return;
        }
        s_gameCommandsAdded = true;
        GameCommands.Register();
    }

    public void AddString(string text)
    {
        Print(text);
    }

    public static void Print(string text)
    {
        foreach (string line in (text ?? "").Split('\n'))
        {
            s_lines.Add(line);
        }
    }

    // Runs one console line.
    public void TryRunCommand(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0)
        {
            return;
        }
        ConsoleEventArgs args = new ConsoleEventArgs(line, this);
        string name = args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand cmd))
        {
            AddString($"Unknown command '{name}' (help lists the commands)");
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

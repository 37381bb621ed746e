// Stand-in for the game's console: commands register themselves by name, a typed line runs the
// command its first word names, and what a command prints goes to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    protected virtual void Awake() => InitTerminal();

    /// <summary>
    /// Empty here, so only commands constructed elsewhere are registered, while the game's Terminal
    /// registers its built-in commands in this method.
    /// </summary>
    public virtual void InitTerminal() { }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs the command that the line's first word names.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored and no cheat or admin permission is checked before a command
        // runs, unlike the game, which refuses cheat commands unless cheats are enabled.
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLower(), out ConsoleCommand command)) { Record(command); command.RunAction(new ConsoleEventArgs(text, this)); }
        else if (!silentFail) AddString("Unknown command: " + words[0]);
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool OnlyAdmin;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleEventFailable m_actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>
        /// allowInDevBuild, onlyInWorld, alwaysRefreshTabOptions and remoteCommand are accepted but
        /// dropped in this stub.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyInWorld = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, onlyAdmin, optionsFetcher)
        {
            m_action = action;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, onlyAdmin, optionsFetcher)
        {
            m_actionFailable = action;
        }

        private ConsoleCommand(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool onlyAdmin, ConsoleOptionsFetcher optionsFetcher)
        {
            Command = command.ToLower();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        public object RunAction(ConsoleEventArgs args)
        {
            try
            {
                if (m_action != null) { m_action(args); return true; }
                object result = m_actionFailable(args);
                if (result is string error) args.Context.AddString("Error executing command: " + error);
                return result;
            }
            catch (Exception e)
            {
                args.Context.AddString("Error executing command: " + e.Message);
                Debug.LogException(e);
                return false;
            }
        }
    }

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
        public int TryParameterInt(int parameterIndex, int defaultValue = 1) =>
            Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out int v) ? v : defaultValue;
        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f) =>
            Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    }

    /// <summary>The character remembers each command it used; a cheat marks the character and the world as cheated.</summary>
    private static void Record(ConsoleCommand command)
    {
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return;
        Dictionary<string, float> known = profile.m_playerStats[0].m_knownCommands;
        known[command.Command] = (known.TryGetValue(command.Command, out float times) ? times : 0f) + 1f;
        if (!command.IsCheat) return;
        profile.m_usedCheats = true;
        if (ZNet.instance) ZNet.instance.GetWorld().m_cheated = true;
    }
}

/// <summary>The in-game console window.</summary>
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool IsConsoleEnabled() => true;
    /// <summary>
    /// Always false in this stub, where the game reports whether the console window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

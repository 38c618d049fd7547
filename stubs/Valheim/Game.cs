// Stand-in for the game itself (GameCamera, Terminal, Console, MessageHud, Hud, EnemyHud, InventoryGui, Localization,
// Utils): plain. Messages and console lines go to the log; there is no screen. Boot/Frame in Boot.cs start a local world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum PlayerStatType { Deaths, PortalsUsed, EnemyKills, Jumps, ItemsPickedUp, Builds, Crafts }

public static class Utils
{
    /// <summary>The prefab's name of an object: its name without "(Clone)" and anything after a space or parenthesis.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static float LengthXZ(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    public static Transform FindChild(Transform aParent, string aName) => aParent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == aName);
}

public class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ??= new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();
    public void AddWord(string key, string text) => _words[key] = text;
    /// <summary>Replaces each $token by its text (the token's own name when unknown, as the game shows it).</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            var key = text.Substring(i + 1, j - i - 1);
            sb.Append(_words.TryGetValue(key, out var w) ? w : key);
            i = j - 1;
        }
        return sb.ToString();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showSubtitle = false)
    {
        var line = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_messages.Add(line);
        BepInEx.Logging.Logger.CreateLogSource("Message").LogMessage("[" + type + "] " + line);
    }
    public void MessageAll(MessageType type, string text) => ShowMessage(type, text);
    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    private void Awake() { instance = this; if (m_rootObject == null) { m_rootObject = new GameObject("hudroot"); m_rootObject.transform.SetParent(transform); } }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData { public Character m_character; public GameObject m_gui; public float m_hoverTimer; }
    public static EnemyHud instance;
    public GameObject m_baseHud, m_baseHudBoss, m_baseHudPlayer;
    public float m_maxShowDistance = 10f;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake()
    {
        instance = this;
        if (m_baseHudBoss == null) { m_baseHudBoss = new GameObject("BaseHudBoss", typeof(RectTransform)); m_baseHudBoss.transform.SetParent(transform); }
    }
    /// <summary>The game's bars: each boss gets its bar, the dead and gone lose it.</summary>
    public void UpdateHuds(Player player, Sadle mountSaddle, float dt)
    {
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || !c.IsBoss() || c.IsDead() || m_huds.ContainsKey(c)) continue;
            var gui = Instantiate(m_baseHudBoss, transform);
            gui.SetActive(true);
            m_huds[c] = new HudData { m_character = c, m_gui = gui };
        }
        foreach (var kv in m_huds.ToList())
            if (kv.Key == null || kv.Key.IsDead()) { if (kv.Value.m_gui) Destroy(kv.Value.m_gui); m_huds.Remove(kv.Key); }
    }
    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool _visible;
    public CraftingStation m_currentStation;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance._visible;
    /// <summary>
    /// Show only sets the visible flag in this stub and ignores the container and group. The game
    /// opens the inventory panel and the container's grid.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) { _visible = true; }
    public void Hide() { _visible = false; }
}
public class Container : MonoBehaviour { }

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f, m_maxDistance = 6f;
    private void Awake() { instance = this; }
    /// <summary>The camera follows the local player (no picture is drawn).</summary>
    public void LateUpdate()
    {
        var p = Player.m_localPlayer;
        if (p != null) transform.position = p.transform.position - p.transform.forward * m_distance + Vector3.up * 2f;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public bool TryParameterInt(int parameterIndex, out int value) { value = 0; return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out value); }
    }
    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent _action;
        /// <summary>
        /// The cheat, network, server-only, secret and dev-build flags are ignored in this stub, so
        /// every registered command runs. The game refuses cheat commands unless cheats are
        /// enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant(); Description = description; _action = action;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => _action(args);
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static event Action<string> LineAdded;
    public readonly List<string> m_chatBuffer = new List<string>();

    /// <summary>The game's built-in commands are registered here; mods add theirs after it.</summary>
    public static void InitTerminal()
    {
        if (!commands.ContainsKey("help"))
            new ConsoleCommand("help", "Shows the commands", args => { foreach (var c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description); });
    }
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        LineAdded?.Invoke(text);
    }
    /// <summary>Runs a typed line as the console does: the first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd))
        {
            try { cmd.RunAction(args); }
            catch (Exception e) { AddString("Error: " + e.Message); Debug.LogException(e); }
        }
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    private void Awake() { instance = this; InitTerminal(); }
}

// Stand-in for Valheim's screen and input (Valheim's game code can't be had here). There is no screen: what the game
// would show is printed to standard output - center/top-left messages, NPC speech, console lines. Minimap (pins,
// explored map), Chat, Terminal/Console (typed commands run through the registered console commands), Menu,
// TextInput, InventoryGui (crafting), MessageHud, Localization, ZInput (keys pressed this frame), Hoverable, Interactable.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Keys pressed this frame. The host presses a key with PressKey; it is down during the next frame.</summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_down = new Dictionary<KeyCode, int>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.TryGetValue(key, out int frame) && frame == Time.frameCount;

    /// <summary>Stand-in: the key goes down in the next frame.</summary>
    public static void PressKey(KeyCode key) => s_down[key] = Time.frameCount + 1;
}

/// <summary>Turns $tokens into text: $KEY_x into the bound key, the rest from the word list ("[word]" when unknown).</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["msg_added"] = "Added",
        ["msg_noroom"] = "No room",
        ["msg_missingrequirement"] = "Missing requirements",
        ["msg_crafted"] = "Crafted",
        ["msg_skillup"] = "Skill improved",
        ["msg_skills_lowered"] = "Skills lowered",
        ["msg_pvpon"] = "PvP enabled",
        ["msg_pvpoff"] = "PvP disabled",
    };

    private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string> { ["Use"] = "E" };

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z][A-Za-z0-9_]*)", m =>
        {
            string word = m.Groups[1].Value;
            if (word.StartsWith("KEY_")) return s_keys.TryGetValue(word.Substring(4), out var key) ? key : word.Substring(4);
            return m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]";
        });
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Printed as "[Center] text" (with " xN" for an amount).</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        System.Console.WriteLine("[" + type + "] " + line);
    }
}

/// <summary>The console and the chat window: lines are printed, typed commands run through Terminal.commands.</summary>
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>Every console command, by lowercase name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public List<string> m_chatBuffer = new List<string>();
    /// <summary>Whether the window is open (the host has none open unless it says so).</summary>
    public bool m_visible;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored, so every registered command runs; Valheim checks whether a
        // command is allowed, for example cheat commands without devcommands.
        var args = (text ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else if (!silentFail)
            AddString("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        m_chatBuffer = new List<string>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) => AddString(text);
}

/// <summary>The chat, which also shows what NPCs say: printed as "Name says: text".</summary>
public class Chat : Terminal
{
    private class NpcText
    {
        public GameObject m_talker;
        public string m_text;
        public float m_ttl;
    }

    public static Chat instance;
    private List<NpcText> m_npcTexts;

    private void Awake()
    {
        instance = this;
        m_chatBuffer = new List<string>();
        m_npcTexts = new List<NpcText>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_visible;

    /// <summary>
    /// offset, cullDistance, topic and large are ignored, and ttl only controls when the entry is
    /// dropped. Valheim floats the text above the talker; here it is printed once.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        string line = Localization.instance.Localize(text);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_text = line, m_ttl = ttl });
        var hover = talker.GetComponent<Hoverable>();
        string name = hover != null ? Localization.instance.Localize(hover.GetHoverName()) : Utils.GetPrefabName(talker);
        System.Console.WriteLine(name + " says: " + line);
    }

    public void ClearNpcText(GameObject talker) => m_npcTexts.RemoveAll(t => t.m_talker == talker);

    private void Update()
    {
        foreach (var t in m_npcTexts) t.m_ttl -= Time.deltaTime;
        m_npcTexts.RemoveAll(t => t.m_ttl <= 0f || t.m_talker == null);
    }
}

/// <summary>The game menu: Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        System.Console.WriteLine(m_visible ? "[Menu] The game menu is open." : "[Menu] The game menu is closed.");
    }
}

/// <summary>The text prompt (e.g. naming a sign); the host never opens one.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The inventory and crafting window.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Crafts the selected recipe: takes its resources and adds the item, made by the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || player == null) return;
        if (!player.HaveRequirements(m_craftRecipe, false, 1)) return;
        var inventory = player.GetInventory();
        var prefabName = m_craftRecipe.m_item.gameObject.name;
        var probe = m_craftRecipe.m_item.m_itemData.Clone();
        probe.m_stack = m_craftRecipe.m_amount;
        if (!inventory.CanAddItem(probe))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        inventory.AddItem(prefabName, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + m_craftRecipe.m_item.m_itemData.m_shared.m_name, m_craftRecipe.m_amount);
    }
}

/// <summary>The map: pins, and which parts the local player has seen.</summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public bool[] m_explored;
    public List<PinData> m_pins;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_pins = new List<PinData>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    /// <summary>Marks the map cells within the radius as seen.</summary>
    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize) + m_textureSize / 2, cy = Mathf.FloorToInt(p.z / m_pixelSize) + m_textureSize / 2;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                var center = new Vector3((x - m_textureSize / 2 + 0.5f) * m_pixelSize, p.y, (y - m_textureSize / 2 + 0.5f) * m_pixelSize);
                if (Vector3.Distance(center, p) <= radius) m_explored[y * m_textureSize + x] = true;
            }
    }
}

// Stand-in for the game's classes: the console, the HUD parts (hotbar, build tooltip, messages,
// map pins), menus, crafting, the language table and Game. What they would show is written
// to standard output.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string ArgsAll, FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ');
            int i = line.IndexOf(' ');
            ArgsAll = i < 0 ? "" : line.Substring(i + 1);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public bool IsCheat;
        readonly ConsoleEvent m_action;

        // Registers itself, as the game's commands do.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyInGame = false)
        {
            // Keeps only the command, the cheat flag and the action, and drops the description,
            // options fetcher and other flags, which the game's ConsoleCommand stores.
            Command = command.ToLowerInvariant();
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        // Only sets the flag and registers no built-in commands, unlike the game, whose
        // InitTerminal creates its console commands.
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        // Runs a cheat command even while cheats are off, unlike the game, which refuses cheat
        // commands until cheats are enabled.
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;
    static bool m_consoleEnabled;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // True when the game was started with -console.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsConsoleEnabled() => m_consoleEnabled;
    public static void SetConsoleEnabled(bool enabled) => m_consoleEnabled = enabled;

    // A line typed into the console, which opens only while it is enabled.
    public void InputText(string text)
    {
        if (!IsConsoleEnabled()) AddString("(the console is disabled: start the game with -console)");
        else TryRunCommand(text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_lastMessage = "";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Writes the message at once to standard output, where the game queues it for display on
        // the HUD.
        m_lastMessage = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        System.Console.WriteLine($"[{type}] {m_lastMessage}");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public string m_pieceInfo = "";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    // The build tooltip: name, description, station and cost lines with what the player has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        // Builds the tooltip as one text in m_pieceInfo, where the game fills the tooltip's
        // separate UI elements.
        var loc = Localization.instance;
        var inv = Player.m_localPlayer.GetInventory();
        var text = new StringBuilder(loc.Localize(piece.m_name)).Append('\n').Append(loc.Localize(piece.m_description));
        if (piece.m_craftingStation != null) text.Append("\n  requires ").Append(loc.Localize(piece.m_craftingStation.m_name));
        foreach (var req in piece.m_resources.Where(r => r.m_resItem != null))
        {
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            text.Append($"\n  {loc.Localize(name)} {req.m_amount} (have {inv.CountItems(name)})");
        }
        m_pieceInfo = text.ToString();
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData { public GameObject m_go, m_equiped; }

    readonly List<ElementData> m_elements = new List<ElementData>();

    void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    // One element per slot of the inventory's first row; the marker shows while the item is equipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateIcons(Player player)
    {
        var inv = player.GetInventory();
        for (int i = m_elements.Count; i < inv.m_width; i++)
        {
            var go = new GameObject("slot" + (i + 1));
            go.transform.SetParent(transform, false);
            var marker = new GameObject("equiped");
            marker.transform.SetParent(go.transform, false);
            marker.SetActive(false);
            m_elements.Add(new ElementData { m_go = go, m_equiped = marker });
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            var item = inv.GetItemAt(i, 0);
            m_elements[i].m_equiped.SetActive(item != null && item.m_equipped);
        }
    }

    public bool IsMarked(int slot) => slot < m_elements.Count && m_elements[slot].m_equiped.activeSelf;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Boss = 9 }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; }

    public static Minimap instance;
    public bool m_largeMapOpen;
    public readonly List<PinData> m_pins = new List<PinData>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;

    public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (!m_pins.Exists(p => p.m_type == type && Vector3.Distance(p.m_pos, pos) < 1f))
        {
            m_pins.Add(new PinData { m_name = name, m_type = type, m_pos = pos });
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"$msg_pin_added: {name}");
        }
        if (showMap) m_largeMapOpen = true;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_open;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_open;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_open;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_open;

    // Crafts the recipe's item, or raises upgradeItem's quality by one, at a station in range.
    public bool DoCrafting(Player player, Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        if (recipe.m_craftingStation != null)
        {
            var station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position);
            if (station == null || station.GetLevel() < recipe.m_minStationLevel)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
        }
        int quality = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
        if (upgradeItem != null && quality > upgradeItem.m_shared.m_maxQuality)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_maxquality");
            return false;
        }
        if (!player.HaveRequirements(recipe, false, quality, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        player.ConsumeResources(recipe.m_resources, quality);
        if (upgradeItem != null) upgradeItem.m_quality = quality;
        else if (!player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount)) return false;
        player.Message(MessageHud.MessageType.TopLeft, $"$msg_crafted {recipe.m_item.m_itemData.m_shared.m_name} ({quality})");
        return true;
    }
}

public class Localization
{
    public static Localization instance;
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // English: the words this world shows.
    const string English =
        "msg_missingrequirement=Missing requirements|msg_missingstation=Requires a crafting station in range|" +
        "msg_wrongbiome=Can't build that in this biome|msg_cantuse=Can't use that|msg_maxquality=Already at its highest quality|" +
        "msg_pin_added=Location added to the map|msg_crafted=Crafted|msg_added=Picked up|" +
        "piece_workbench=Workbench|piece_workbench_description=A place to craft and build|piece_guardstone=Ward|" +
        "item_wishbone=Wishbone|item_hammer=Hammer|item_wood=Wood|item_stone=Stone|" +
        "item_roundlog=Core wood|item_surtlingcore=Surtling core|item_elderbark=Ancient bark|item_ironscrap=Scrap iron|" +
        "item_obsidian=Obsidian|item_crystal=Crystal|item_tar=Tar|item_blackmetalscrap=Black metal scrap|" +
        "item_blackmarble=Black marble|item_yggdrasilwood=Yggdrasil wood|item_grausten=Grausten|" +
        "item_flametalorenew=Flametal ore|item_frostwood=Frostwood|item_frostcore=Frost core|item_bronze=Bronze|" +
        "item_finewood=Fine wood|item_flint=Flint|item_resin=Resin|item_iron=Iron|item_silver=Silver|" +
        "item_blackmetal=Black metal|item_sap=Sap|item_flametal=Flametal";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // The language argument is ignored and the English words are always loaded, unlike the
        // game, which loads the words of the named language.
        m_translations.Clear();
        foreach (var pair in English.Split('|').Select(w => w.Split('=')))
            AddWord(pair[0], pair[1]);
        return true;
    }

    void AddWord(string key, string value) => m_translations[key] = value;

    // Replaces each $token by its word; unknown tokens stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // What reading a vegvisir asks for: the closest location of a kind, shown as a pin.
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = false)
    {
        // Searches the zones here and calls the response directly with sender 0, where the game
        // sends the request to the server and gets the response back by RPC.
        if (ZoneSystem.instance.FindClosestLocation(name, point, out var location))
            RPC_DiscoverLocationResponse(0L, pinName, pinType, location.m_position, showMap);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap)
    {
        Minimap.instance.DiscoverLocation(pos, (Minimap.PinType)pinType, pinName, showMap);
    }
}

// The example host: it plays the game with BepInEx for FoodTweaks, and nothing more. It loads ModHub and
// FoodTweaks as plug-ins, makes a few foods and meads, the item database, the network and the local player,
// runs frames, and reads commands from standard input, printing the screen after each.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using FoodTweaks;
using ModHub;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Every member is static, so the host holds a single world: Start fills Db and Player, and
/// Command, Find and the printing helpers read them from that point on.
/// </summary>
public static class Host
{
    /// <summary>
    /// Filled in Start with three foods and three meads; Find and Items look items up in its
    /// m_items, and tests may add more items to that list.
    /// </summary>
    public static ObjectDB Db;
    public static Player Player;

    public static void Main(string[] args)
    {
        // Start must run before the first Command, because commands read Db and Player; the config
        // folder is BepInEx/config under the working directory.
        Start(Path.GetFullPath(Path.Combine("BepInEx", "config")), args);
        // Standard input is read on a background thread, so the main thread can keep running
        // frames while no line is waiting; CompleteAdding at end of input lets IsCompleted turn
        // true once the queue is drained, which ends the loop.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Console.WriteLine(Command("show"));
        while (!lines.IsCompleted)
        {
            // Waits at most 16 ms for a line and otherwise runs an empty frame, so the game keeps
            // ticking, up to about 62 frames a second, while idle.
            if (!lines.TryTake(out var line, 16)) { Engine.Frame(); continue; }
            // quit is handled only here, so Command itself would treat "quit" as unknown and print
            // the help line.
            if (line.Trim() == "quit") break;
            Console.WriteLine(Command(line));
        }
    }

    /// <summary>
    /// Alone, as a server (--server PORT --admins NAME,...) or as a client (--connect HOST:PORT --name NAME).
    /// </summary>
    public static void Start(string configDir, string[] args)
    {
        // Returns the word after the first occurrence of name, or null when name is absent or is
        // the last word; for "--server 2456 --admins Anna", Arg("--admins") is "Anna".
        string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        Directory.CreateDirectory(configDir);
        Paths.ConfigPath = configDir;
        var plugins = new GameObject("BepInEx_Manager");
        plugins.AddComponent<ModHubPlugin>();
        plugins.AddComponent<FoodTweaksPlugin>();

        var items = new GameObject("_GameMain");
        // The object stays inactive while the list is filled; under Unity's rules the ObjectDB's
        // Awake waits until SetActive(true), so it sees all six items.
        items.SetActive(false);
        Db = items.AddComponent<ObjectDB>();
        // The healing and stamina meads carry SE_Stats, while the frost mead's plain StatusEffect
        // has only m_ttl.
        Db.m_items.AddRange(new[]
        {
            Item("CookedMeat", "Жареное мясо", sh => { sh.m_food = 30; sh.m_foodStamina = 10; sh.m_foodBurnTime = 1200; sh.m_foodRegen = 2; }),
            Item("Bread", "Хлеб", sh => { sh.m_food = 23; sh.m_foodStamina = 70; sh.m_foodBurnTime = 1800; sh.m_foodRegen = 3; }),
            Item("EitrSoup", "Суп с эйтром", sh => { sh.m_food = 12; sh.m_foodStamina = 25; sh.m_foodEitr = 60; sh.m_foodBurnTime = 1800; sh.m_foodRegen = 2; }),
            Item("MeadHealing", "Медовуха здоровья", sh => sh.m_consumeStatusEffect = new SE_Stats { m_ttl = 10, m_healthUpFront = 25, m_healthOverTime = 50 }),
            Item("MeadStamina", "Медовуха бодрости", sh => sh.m_consumeStatusEffect = new SE_Stats { m_ttl = 300, m_staminaRegenMultiplier = 1.5f }),
            Item("MeadFrostResist", "Медовуха от холода", sh => sh.m_consumeStatusEffect = new StatusEffect { m_ttl = 600 }),
        });
        items.SetActive(true);

        // With no --connect the host is a server, and this includes running alone.
        ZNet.m_isServer = Arg("--connect") == null;
        ZNet.m_port = int.Parse(Arg("--server") ?? Arg("--connect")?.Split(':')[1] ?? "0");
        ZNet.m_host = Arg("--connect")?.Split(':')[0] ?? ZNet.m_host;
        ZNet.m_playerName = Arg("--name") ?? ZNet.m_playerName;
        // Names are split on commas and empty entries are dropped, so "Anna,,Bob" gives [Anna,
        // Bob] and a missing --admins gives an empty list.
        ZNet.m_adminList = (Arg("--admins") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        // ZNet is created only after its static settings above are filled in.
        new GameObject("_NetworkManager").AddComponent<ZNet>();

        Player = new GameObject("Player").AddComponent<Player>();
        // m_localPlayer is set before OnSpawned, so code run while spawning can already reach the
        // local player.
        Player.m_localPlayer = Player;
        Player.OnSpawned();
    }

    /// <summary>
    /// Builds a consumable prefab with m_name "$item_" plus the lowercased prefab; the translation
    /// key drops the "$", so "CookedMeat" maps "item_cookedmeat" to its display name. set runs last
    /// and can override either field.
    /// </summary>
    public static GameObject Item(string prefab, string displayName, Action<ItemDrop.ItemData.SharedData> set)
    {
        var go = new GameObject(prefab);
        var sh = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        sh.m_name = "$item_" + prefab.ToLowerInvariant();
        sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        Localization.instance.m_translations[sh.m_name.Substring(1)] = displayName;
        set(sh);
        return go;
    }

    /// <summary>
    /// An unknown prefab makes List.Find return null, so the GetComponent call throws
    /// NullReferenceException.
    /// </summary>
    public static ItemDrop Find(string prefab) => Db.m_items.Find(go => go.name == prefab).GetComponent<ItemDrop>();

    /// <summary>Runs the command, then a frame, and gives what it printed and the screen.</summary>
    public static string Command(string line)
    {
        // Splits into at most two parts, so "type a b" keeps "a b" as the argument; with no
        // argument, arg is "".
        var words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1] : "", said = "";
        switch (words[0])
        {
            case "click":
                var xy = arg.Split(' ');
                // Invariant culture makes "12.5" parse the same whatever the machine's locale is.
                Engine.Frame(new Event { click = true, mouse = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture)) });
                break;
            case "type": Engine.Frame(new Event { text = arg }); break;
            // The key name is matched case-insensitively, so "escape" gives KeyCode.Escape.
            case "key": Engine.Frame(new Event { keyCode = Enum.Parse<KeyCode>(arg, true) }); break;
            // eat and wait call the player directly instead of going through a frame event, then
            // print the food totals.
            case "eat": Player.EatFood(Find(arg).m_itemData); said = Foods(); break;
            case "wait": Player.UpdateFood(float.Parse(arg, CultureInfo.InvariantCulture)); said = Foods(); break;
            case "items": said = Items(); break;
            // Destroying the network object is what a client treats as leaving the server.
            case "leave": if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject); break;
            case "show": break;
            default: said = "commands: click X Y, type TEXT, key NAME, eat PREFAB, wait SECONDS, items, leave, show, quit\n"; break;
        }
        // One more frame always runs, so the screen shows the command's result; a click or key has
        // already had a frame of its own.
        Engine.Frame();
        return said + Screen();
    }

    private static string Foods()
    {
        Player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        // "0.#" keeps at most one decimal, so 7.5 prints "7.5" and 30 prints "30".
        var sb = new StringBuilder($"food total: health {hp:0.#}, stamina {stamina:0.#}, eitr {eitr:0.#}\n");
        foreach (var f in Player.GetFoods())
            sb.Append($"  {Localization.instance.Localize(f.m_item.m_shared.m_name)}: {f.m_time:0} s left, health {f.m_health:0.#}, stamina {f.m_stamina:0.#}, eitr {f.m_eitr:0.#}\n");
        return sb.ToString();
    }

    private static string Items()
    {
        var sb = new StringBuilder();
        foreach (var go in Db.m_items)
        {
            var sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            var se = sh.m_consumeStatusEffect;
            sb.Append($"{go.name}: ");
            // An item with no consume effect is printed as a food; a mead instead lists every
            // public field of its effect through reflection, so the effect's type decides which
            // fields appear.
            if (se == null) sb.Append($"health {sh.m_food:0.##}, stamina {sh.m_foodStamina:0.##}, eitr {sh.m_foodEitr:0.##}, duration {sh.m_foodBurnTime:0.##}, regen {sh.m_foodRegen:0.##}\n");
            else sb.AppendLine(string.Join(", ", se.GetType().GetFields().Select(f => $"{f.Name} {f.GetValue(se):0.##}")));
        }
        return sb.ToString();
    }

    /// <summary>Every control the last frame drew, with the point to click, and a status line.</summary>
    public static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var c in GUI.drawn)
            sb.Append($"{c.Kind,-7} \"{c.Text.Replace("\n", " ")}\" @ {c.Rect.x + c.Rect.width / 2:0} {c.Rect.y + c.Rect.height / 2:0}{(c.Disabled ? " (disabled)" : "")}\n");
        sb.Append($"status: hub {(ModHubAPI.IsHubOpen ? "open" : "closed")}, menu {(FoodMenu.IsOpen ? "open" : "closed")}, " +
                  $"input blocked {ModHubAPI.InputBlocks.Count > 0}, TextInput.IsVisible {TextInput.IsVisible()}, " +
                  $"server data {FoodTweaksPlugin.HasServerData}, admin {FoodTweaksPlugin.IsAdminOnServer} (F1 opens the hub)\n");
        return sb.ToString();
    }
}

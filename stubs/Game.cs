// Stand-in for the game itself (global namespace): plain versions of the items, recipes, inventory,
// characters, world and networking that the plug-in reads and patches. There is no real world,
// network or renderer: the host sets up what a session needs.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Shoulder,
            Utility,
            Tool,
            TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxQuality = 1;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, bool appending = false)
        {
            // The game builds a full tooltip text; this stub returns only the localized item name
            // and ignores the level and flags.
            return Localization.instance.Localize(item.m_shared.m_name);
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public bool m_upgraderResource;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => items;

    // Each ItemData is one unit here, so any amount removes the item.
    public bool RemoveItem(ItemDrop.ItemData item, int amount) => amount > 0 && items.Remove(item);

    // Adds one of the prefab's item at the given level, starting with a copy of the custom data.
    public ItemDrop.ItemData AddItem(GameObject prefab, int quality = 1, Dictionary<string, string> customData = null)
    {
        var item = new ItemDrop.ItemData
        {
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
            m_quality = quality,
            m_dropPrefab = prefab,
            m_customData = customData != null ? new Dictionary<string, string>(customData) : new Dictionary<string, string>()
        };
        items.Add(item);
        return item;
    }
}

public class Character : MonoBehaviour
{
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    private int m_level = 1;

    public bool IsBoss() => m_boss;

    public int GetLevel() => m_level;

    public void SetLevel(int level) => m_level = level;

    // The host's way to kill a character.
    public void ApplyDamage() => OnDeath();

    protected virtual void OnDeath()
    {
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey))
            ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Inventory m_inventory = new Inventory();
    private readonly HashSet<string> m_knownStations = new HashSet<string>();
    private CraftingStation m_currentStation;

    // The last message shown to the player.
    public string LastMessage { get; private set; }

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg) => LastMessage = msg;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // Stands the player at the station (null to walk away), which makes it known.
    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
        if (station != null) m_knownStations.Add(station.m_name);
    }

    /// <summary>
    /// Only levels up to 1 count here, while the game compares the level with the station level the
    /// player has learned.
    /// </summary>
    public bool KnowStationLevel(string name, int level) => level <= 1 && m_knownStations.Contains(name);

    /// <summary>
    /// The body is empty here, while the game does the player's spawn set-up in this method.
    /// </summary>
    public void OnSpawned()
    {
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.Find(item => item.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    // The world is flat ground at this height.
    public float m_groundHeight;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    // The ground under p, found only within heightMargin of p's own height.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = m_groundHeight;
        return Math.Abs(p.y - m_groundHeight) <= heightMargin;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public string m_worldName = "";

    private void Awake() => instance = this;

    public string GetWorldName() => m_worldName;
}

// Routed calls are delivered to the handlers registered in this process; there is no network.
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // The target peer is ignored and every handler sees Everybody (0) as its sender, while the
        // game routes by peer and passes the real sender.
        if (m_functions.TryGetValue(methodName, out var function)) function(Everybody, parameters);
    }
}

public class Game : MonoBehaviour
{
    private void Start()
    {
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class Localization
{
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Made on first use, in English.
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    /// <summary>
    /// The language argument is ignored and only these three words are defined, while the game
    /// loads the language's full translation table.
    /// </summary>
    public void SetupLanguage(string language)
    {
        m_translations.Clear();
        AddWord("inventory_upgraderwarning", "Warning: upgrader items can lose upgrades");
        AddWord("msg_upgrader_success", "Upgrade succeeded");
        AddWord("msg_upgrader_failed", "$1 upgrade failed");
    }

    private void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        match => m_translations.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++)
            text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

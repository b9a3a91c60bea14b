// The host's part for the tests: the plug-in loaded once as BepInEx loads it, and a small world of
// the stand-in game that every test plays in, one test at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using ForgeOfPotentialRedux;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using static ForgeOfPotentialRedux.Tests.World;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeOfPotentialRedux.Tests;

/// <summary>
/// Holds the shared world that is built once per test run: the plug-in, the prefabs, the recipes
/// and the inventory panel that every test reads.
/// </summary>
public static class World
{
    /// <summary>
    /// Receives everything written to the console, so TakeLog can return the plug-in's and the
    /// game's log lines.
    /// </summary>
    private static readonly StringWriter Output = new StringWriter();
    private static readonly List<GameObject> Prefabs = new List<GameObject>();

    public static readonly Plugin LoadedPlugin;
    public static readonly string AwakeLog;
    public static readonly CraftingStation Forge, Workbench;
    public static readonly GameObject Sword, Helmet, Club, Mead, Bronze, Iron, Wood, Idol, Idol3;
    public static readonly GameObject TrophyBoar, TrophyDeer, TrophyEikthyr, TrophyTheElder;
    public static readonly GameObject Eikthyr, Fimbulbringer;
    public static readonly Recipe SwordCraft, SwordUpgrade, MeadUpgrade;
    public static readonly InventoryGui Gui;

    static World()
    {
        // The console is redirected before the plug-in's Awake runs, so AwakeLog holds what Awake
        // printed.
        Console.SetOut(Output);
        LoadedPlugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Unity(LoadedPlugin, "Awake");
        AwakeLog = TakeLog();

        // These creatures are not bosses; Greydwarf is the enemy that appears when no boss-biome
        // list applies.
        foreach (string name in new[] { "Greydwarf", "Boar", "Neck" }) Creature(name);
        // Bosses carry the global key their defeat sets, and the tests read that key back.
        Eikthyr = Creature("Eikthyr", "defeated_eikthyr");
        Fimbulbringer = Creature("Fimbulbringer", "defeated_fimbulbringer");
        // Only the forge is an upgrader; the workbench is the plain station the gear filter leaves
        // alone.
        Forge = Station("$piece_forge", true);
        Workbench = Station("$piece_workbench", false);
        Sword = Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon);
        Helmet = Item("HelmetDrake", "Drake helmet", ItemType.Helmet);
        Club = Item("Club", "Club", ItemType.OneHandedWeapon);
        Mead = Item("MeadHealthMinor", "Minor healing mead", ItemType.Consumable);
        Bronze = Item("Bronze", "Bronze", ItemType.Material);
        Iron = Item("Iron", "Iron", ItemType.Material);
        Wood = Item("Wood", "Wood", ItemType.Material);
        Idol = Item("Upgrader1", "Idol of the Forest", ItemType.Material);
        Idol3 = Item("Upgrader3", "Idol of the Mountain", ItemType.Material);
        TrophyBoar = Item("TrophyBoar", "Boar trophy", ItemType.Trophy);
        TrophyDeer = Item("TrophyDeer", "Deer trophy", ItemType.Trophy);
        TrophyEikthyr = Item("TrophyEikthyr", "Eikthyr trophy", ItemType.Trophy);
        TrophyTheElder = Item("TrophyTheElder", "The Elder trophy", ItemType.Trophy);

        ObjectDB objectDB = new GameObject("_GameMain").AddComponent<ObjectDB>();
        Unity(objectDB, "Awake");
        // Only prefabs with an ItemDrop become items; creatures and stations stay out of the item
        // list.
        objectDB.m_items.AddRange(Prefabs.FindAll(prefab => prefab.GetComponent<ItemDrop>() != null));
        SwordCraft = Recipe(Sword, Workbench, Bronze);
        SwordUpgrade = Recipe(Sword, Forge, Idol);
        MeadUpgrade = Recipe(Mead, Forge, Idol3);
        // The helmet and the club get recipes at both stations, so the forge scan finds four
        // items: sword, club, helmet and mead.
        objectDB.m_recipes.AddRange(new[]
        {
            SwordCraft, SwordUpgrade, MeadUpgrade, Recipe(Helmet, Workbench, Iron), Recipe(Helmet, Forge, Iron),
            Recipe(Club, Workbench, Wood), Recipe(Club, Forge, Wood)
        });

        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        // The prefabs are listed before the scene's Awake runs, so the scene's Awake sees the full
        // list, bosses included.
        scene.m_prefabs.AddRange(Prefabs);
        Unity(scene, "Awake");
        new ZRoutedRpc();
        Unity(new GameObject("_Game").AddComponent<Game>(), "Start");
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
    }

    // Unity runs Awake and Start itself, private or not; so does the game its own methods.
    public static void Unity(object component, string method, params object[] arguments) =>
        component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Invoke(component, arguments);

    // BepInEx loads the plug-in again: its patches removed, then Awake run once more.
    public static void Reload()
    {
        // Removing the plug-in's patches before Awake runs again keeps them from being applied
        // twice.
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        Unity(LoadedPlugin, "Awake");
    }

    // What the plug-in and the game wrote to the log since the last call.
    public static string TakeLog()
    {
        string text = Output.ToString();
        // The buffer is cleared after it is read, so each call returns only the text written since
        // the previous call.
        Output.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>
    /// Bind hands back the entry the plug-in already bound under this section and key, so the
    /// default and the empty description matter only for a key that is not bound yet.
    /// </summary>
    public static ConfigEntry<T> Setting<T>(string section, string key) => LoadedPlugin.Config.Bind(section, key, default(T), "");

    private static GameObject Creature(string name, string bossKey = null)
    {
        GameObject prefab = new GameObject(name);
        Character character = prefab.AddComponent<Character>();
        // A creature is a boss exactly when a key is given; other creatures get an empty key.
        character.m_boss = bossKey != null;
        character.m_defeatSetGlobalKey = bossKey ?? "";
        Prefabs.Add(prefab);
        return prefab;
    }

    private static CraftingStation Station(string name, bool upgrader)
    {
        GameObject prefab = new GameObject(name);
        CraftingStation station = prefab.AddComponent<CraftingStation>();
        station.m_name = name;
        station.m_upgrader = upgrader;
        Prefabs.Add(prefab);
        return station;
    }

    private static GameObject Item(string prefabName, string name, ItemType type)
    {
        GameObject prefab = new GameObject(prefabName);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        Prefabs.Add(prefab);
        return prefab;
    }

    private static Recipe Recipe(GameObject item, CraftingStation station, GameObject resource) => new Recipe
    {
        m_item = item.GetComponent<ItemDrop>(),
        m_craftingStation = station,
        m_resources = new[]
        {
            new Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_upgraderResource = resource.name.StartsWith("Upgrader") }
        }
    };
}

// Each test starts with a new player standing at the forge of a new world with no boss defeated,
// and gets back the settings it changed.
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// Undo actions for the settings this test changed, run at Dispose.
    /// </summary>
    private readonly List<Action> restore = new List<Action>();
    protected readonly Player player;

    protected WorldTest()
    {
        // A new zone system and ZNet for each test clear the global keys; the world name is the
        // one boss records carry.
        Unity(new GameObject("_ZoneSystem").AddComponent<ZoneSystem>(), "Awake");
        ZNet zNet = new GameObject("_ZNet").AddComponent<ZNet>();
        zNet.m_worldName = "TestWorld";
        Unity(zNet, "Awake");
        player = NewPlayer();
        player.SetCraftingStation(World.Forge);
        // The idol prefab is shared by every test, so its chances are reset to a certain upgrade
        // and no breakage.
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 1f;
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 0f;
        // Discards the log from setup, so a test sees only its own lines.
        TakeLog();
    }

    public void Dispose()
    {
        // Reversed so a key set twice ends at its first old value, for example 0, then 1, then 2
        // restores 1 and then 0.
        restore.Reverse();
        restore.ForEach(action => action());
    }

    protected static Player NewPlayer()
    {
        // Replaces the local player; the player field still points at the one made in the
        // constructor.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        return Player.m_localPlayer;
    }

    protected void Set<T>(string section, string key, T value)
    {
        ConfigEntry<T> entry = Setting<T>(section, key);
        T old = entry.Value;
        // The old value is captured before the change, so Dispose can put it back.
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected ItemDrop.ItemData Give(GameObject prefab, int level = 1) => player.GetInventory().AddItem(prefab, level);

    /// <summary>
    /// Finds the first item from that prefab, or null when none is carried.
    /// </summary>
    protected ItemDrop.ItemData Carried(GameObject prefab) =>
        player.GetInventory().GetAllItems().Find(item => item.m_dropPrefab == prefab);

    protected static void Select(Recipe recipe, ItemDrop.ItemData item)
    {
        Gui.m_selectedRecipe.Recipe = recipe;
        Gui.m_selectedRecipe.ItemData = item;
    }

    // Presses craft on the recipe and item; returns the message the player sees.
    protected string Press(Recipe recipe, ItemDrop.ItemData item)
    {
        Select(recipe, item);
        Gui.OnCraftPressed();
        // The result is whatever was last shown to the player, which may be an earlier message if
        // the press showed nothing.
        return player.LastMessage;
    }

    // The panel's warning for the recipe and item, past the plug-in's quarter-second text cache.
    protected static string Panel(Recipe recipe, ItemDrop.ItemData item)
    {
        // Waits 300 ms, longer than the 250 ms cache, so the warning is rebuilt for this recipe
        // and item.
        System.Threading.Thread.Sleep(300);
        Select(recipe, item);
        Gui.UpdateRecipe(Player.m_localPlayer, 0f);
        return Gui.m_recipeWarning;
    }

    /// <summary>
    /// Lists every live Character; FailAnUpgrade counts on new ones coming after the existing ones.
    /// </summary>
    protected static Character[] Characters() => UnityEngine.Object.FindObjectsOfType<Character>();
}

// The host's part: loads the plug-in as BepInEx does, sets up a small world through the stand-ins
// and plays one short session at the Forge of Potential, printing what the player sees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ForgeOfPotentialRedux;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

internal static class Program
{
    /// <summary>
    /// Every prefab the host makes, creatures and the forge included; ZNetScene gets all of them,
    /// while ObjectDB gets only those with an ItemDrop.
    /// </summary>
    private static readonly List<GameObject> Prefabs = new List<GameObject>();

    private static void Main()
    {
        // The game's Localization exists before BepInEx loads plug-ins.
        _ = Localization.instance;

        GameObject manager = new GameObject("BepInEx_Manager");
        Plugin plugin = manager.AddComponent<Plugin>();
        // Awake is private, so it goes through the reflection helper below; it binds the plug-in's
        // settings, which is why the Bind calls that follow find those entries and return them
        // instead of making new ones.
        Unity(plugin, "Awake");

        // The player's config file.
        plugin.Config.Bind("Trophy Boost", "Trophy bonuses", "", "").Value = "TrophyBoar=50";
        // Setting Value on a returned entry changes the object the plug-in already holds, so these
        // lines act as the player's edited config file; the defaults passed here are unused.
        plugin.Config.Bind("Success Penalty", "Enabled", false, "").Value = true;
        plugin.Config.Bind("Success Penalty", "Penalty per success (%)", 0f, "").Value = 50f;
        plugin.Config.Bind("Level Cap", "Base level cap", 0, "").Value = 2;

        // The world.
        foreach (string name in new[] { "Boar", "Neck", "Greyling" }) Creature(name);
        foreach (string name in new[] { "Greydwarf", "Skeleton" }) Creature(name);
        GameObject eikthyr = Creature("Eikthyr");
        // A boss with a defeat key: when a copy of it dies, Character.OnDeath stores this key
        // through ZoneSystem.instance.
        eikthyr.GetComponent<Character>().m_boss = true;
        eikthyr.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
        GameObject fimbulbringer = Creature("Fimbulbringer");
        fimbulbringer.GetComponent<Character>().m_boss = true;
        fimbulbringer.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_fimbulbringer";
        GameObject forgeObject = new GameObject("forge_potential");
        CraftingStation forge = forgeObject.AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge_potential";
        forge.m_upgrader = true;
        Prefabs.Add(forgeObject);

        GameObject sword = Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon);
        // Shared data lives on the prefab, and every ItemData that Inventory.AddItem makes from it
        // points at this same SharedData object.
        sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 1;
        GameObject mead = Item("MeadHealthMinor", "Minor healing mead", ItemType.Consumable);
        GameObject bronze = Item("Bronze", "Bronze", ItemType.Material);
        GameObject wood = Item("Wood", "Wood", ItemType.Material);
        GameObject idol = Item("Upgrader1", "Idol of the Forest", ItemType.Material);
        // With these values, DoCrafting loses the idol when Random.value < 0.25; otherwise it
        // upgrades when its roll is below 0.5.
        idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.5f;
        idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 0.25f;
        // This idol keeps the SharedData defaults: upgrade chance 1 and break chance 0.
        GameObject idolOfTheMountain = Item("Upgrader3", "Idol of the Mountain", ItemType.Material);
        GameObject trophyBoar = Item("TrophyBoar", "Boar trophy", ItemType.Trophy);
        GameObject trophyTheElder = Item("TrophyTheElder", "The Elder trophy", ItemType.Trophy);

        ObjectDB objectDB = new GameObject("_GameMain").AddComponent<ObjectDB>();
        Unity(objectDB, "Awake");
        // Filtering on ItemDrop keeps creatures and the forge out of the list that GetItemPrefab
        // searches.
        objectDB.m_items.AddRange(Prefabs.Where(prefab => prefab.GetComponent<ItemDrop>() != null));
        // swordCraft has no station, so the recipe list prints it without "(upgrade)". The two
        // forge recipes mark their idol as an upgrader resource, which is what makes UpdateRecipe
        // show the warning and DoCrafting roll.
        Recipe swordCraft = Recipe(sword, null, Need(bronze), Need(wood));
        Recipe swordUpgrade = Recipe(sword, forge, Need(idol, true));
        Recipe meadUpgrade = Recipe(mead, forge, Need(idolOfTheMountain, true));
        objectDB.m_recipes.AddRange(new[] { swordCraft, swordUpgrade, meadUpgrade });

        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs);
        Unity(scene, "Awake");
        // ZoneSystem.Awake sets its instance; without it, OnDeath's null-conditional call would
        // skip the global key without any error.
        Unity(new GameObject("_ZoneSystem").AddComponent<ZoneSystem>(), "Awake");
        ZNet zNet = new GameObject("_ZNet").AddComponent<ZNet>();
        zNet.m_worldName = "Dedicated";
        Unity(zNet, "Awake");
        // The constructor alone stores the instance, so the new object needs no variable.
        new ZRoutedRpc();
        Unity(new GameObject("_Game").AddComponent<Game>(), "Start");

        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned();
        // Besides standing the player at the forge, this adds the forge's name to the known
        // stations.
        player.SetCraftingStation(forge);
        Inventory inventory = player.GetInventory();
        inventory.AddItem(idol);
        // This is the ItemData the presses upgrade; a finished craft replaces it with a new
        // object.
        ItemDrop.ItemData item = inventory.AddItem(sword);

        // The session.
        Console.WriteLine("Tooltip: " + ItemDrop.ItemData.GetTooltip(inventory.AddItem(trophyBoar), 1, false));

        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.UpdateRecipeList(objectDB.m_recipes);
        Console.WriteLine("Recipes at the forge: " + string.Join(", ", gui.m_availableRecipes.Select(recipe =>
            recipe.m_item.m_itemData.m_shared.m_name + (recipe.m_craftingStation != null ? " (upgrade)" : ""))));

        for (int press = 1; press <= 5; press++)
        {
            // On the third press the Elder trophy goes in twice: once through the tooltip call,
            // whose AddItem also stores it, and once on the line after.
            if (press == 3)
            {
                Console.WriteLine();
                Console.WriteLine("Tooltip: " + ItemDrop.ItemData.GetTooltip(inventory.AddItem(trophyTheElder), 1, false));
                inventory.AddItem(trophyTheElder);
            }
            // The recipe and item are reselected every press because a finished upgrade removes
            // the old ItemData and adds a new one.
            gui.m_selectedRecipe.Recipe = swordUpgrade;
            gui.m_selectedRecipe.ItemData = item;
            gui.UpdateRecipe(player, 0f);
            Console.WriteLine();
            Console.WriteLine($"Panel: {gui.m_recipeWarning}");
            // Counting first lets the loop below print only the characters created during this
            // press, since the stub lists components in creation order.
            int charactersBefore = UnityEngine.Object.FindObjectsOfType<Character>().Length;
            gui.OnCraftPressed();
            // The sword is found again by drop prefab. Whether the roll succeeded, failed or the
            // idol broke, the stub's DoCrafting leaves exactly one sword carried.
            item = inventory.GetAllItems().Find(carried => carried.m_dropPrefab == sword);
            Console.WriteLine($"Press {press}: {player.LastMessage}");
            Console.WriteLine($"{item.m_shared.m_name} is level {item.m_quality}");
            foreach (Character enemy in UnityEngine.Object.FindObjectsOfType<Character>().Skip(charactersBefore))
                Console.WriteLine($"Spawned {enemy.gameObject.name} level {enemy.GetLevel()} at {enemy.transform.position}");
        }

        Console.WriteLine();
        // The clone copies the prefab's Character, so it keeps m_boss and the defeat key; it
        // stands at (20, 0, 0).
        GameObject boss = UnityEngine.Object.Instantiate(eikthyr, new Vector3(20f, 0f, 0f), Quaternion.identity);
        boss.GetComponent<Character>().ApplyDamage();
        // The dictionary indexer throws KeyNotFoundException if nothing stored this key on the
        // player when the boss died.
        Console.WriteLine("Eikthyr is dead; the last boss biome is " + player.m_customData["FoP_LastBossBiome"]);
        // Time.unscaledTime is a real stopwatch in the stub, so the pause moves it on by about 0.3
        // s before the panel is rebuilt.
        System.Threading.Thread.Sleep(300);
        gui.UpdateRecipe(player, 0f);
        Console.WriteLine($"Panel: {gui.m_recipeWarning}");
    }

    private static GameObject Creature(string name)
    {
        // A bare prefab carrying one level-1 Character, recorded in Prefabs so that ZNetScene can
        // find it by name.
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<Character>();
        Prefabs.Add(prefab);
        return prefab;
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

    private static Piece.Requirement Need(GameObject prefab, bool upgrader = false)
    {
        // The upgrader flag defaults to false for ordinary materials; only flagged requirements
        // count as the idol in UpdateRecipe and DoCrafting.
        return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_upgraderResource = upgrader };
    }

    private static Recipe Recipe(GameObject item, CraftingStation station, params Piece.Requirement[] resources)
    {
        return new Recipe { m_item = item.GetComponent<ItemDrop>(), m_craftingStation = station, m_resources = resources };
    }

    // Unity runs Awake and Start itself, private or not.
    private static void Unity(object component, string method)
    {
        // The binding flags let GetMethod find private methods too; a missing method gives null,
        // and the Invoke then throws NullReferenceException.
        component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Invoke(component, null);
    }
}

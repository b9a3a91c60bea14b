using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ForgeOfPotentialRedux;

// Boss trophy tiers and the forge tier of each upgradeable item.
// A trophy matches an item only when both have the same tier.
public static class BossTrophy
{
    // Tiers by unlock progression, easiest first
    private static readonly Heightmap.Biome[] Progression =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    // Item types the forge can upgrade.
    private static readonly HashSet<ItemDrop.ItemData.ItemType> GearTypes = new HashSet<ItemDrop.ItemData.ItemType>
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
        ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder,
        ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch,
    };
    public static bool IsGear(ItemDrop.ItemData item) => item?.m_shared != null && GearTypes.Contains(item.m_shared.m_itemType);

    // Parse "Prefab=Tier, Prefab=Tier" into a lookup, whose tier values must be one of the eight biome names
    private static Dictionary<string, Heightmap.Biome> ParseBiomeMap(string raw, string settingName)
    {
        var table = new Dictionary<string, Heightmap.Biome>();
        if (string.IsNullOrEmpty(raw)) return table;
        foreach (var entry in raw.Split(','))
        {
            var trimmed = entry.Trim();
            if (trimmed.Length == 0) continue;
            var parts = trimmed.Split('=');
            // Names that parse as a Biome but aren't in Progression, such as combined flags or
            // None, are rejected so later Progression lookups stay valid.
            if (parts.Length != 2 || !Enum.TryParse(parts[1].Trim(), ignoreCase: true, out Heightmap.Biome tier) ||
                Array.IndexOf(Progression, tier) < 0)
            {
                // Each bad entry warns once per setting, not on every reparse.
                if (warned.Add(settingName + ":" + trimmed))
                    Plugin.Log.LogWarning($"Ignoring invalid '{settingName}' entry '{trimmed}'; expected 'Prefab=Biome'.");
                continue;
            }
            // A duplicate prefab keeps its last tier.
            table[parts[0].Trim()] = tier;
        }
        return table;
    }

    private static Dictionary<string, Heightmap.Biome> GetTrophyTable()
    {
        var raw = Plugin.BossTrophyTiers.Value;
        // Compared by reference or value against the last raw string, so a changed setting is
        // reparsed on the next lookup.
        if (raw != trophiesParsedFrom)
        {
            trophyTable = ParseBiomeMap(raw, "Boss trophy tiers");
            trophiesParsedFrom = raw;
        }
        return trophyTable;
    }

    // A forge recipe is made at an upgrader station or needs an upgrader resource
    private static bool IsForgeRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_resources == null) return false;
        if (recipe.m_craftingStation != null && recipe.m_craftingStation.m_upgrader) return true;
        foreach (var req in recipe.m_resources)
            if (req != null && req.m_upgraderResource) return true;
        return false;
    }

    // Scan the recipe db for forge items and their craft materials. Return true if there is at least 1 forge item found.
    private static bool EnsureForgeScan()
    {
        var recipes = ObjectDB.instance != null ? ObjectDB.instance.m_recipes : null;
        if (recipes == null || recipes.Count == 0) return false;        // too early to scan; try again later
        // Recipe count is the only change signal; a swapped recipe that keeps the count is not
        // rescanned.
        if (recipes.Count == scannedRecipeCount) return forgeItems.Count > 0; // recipe db unchanged since last scan
        scannedRecipeCount = recipes.Count;
        forgeItems.Clear();
        forgeMaterials.Clear();
        forgeIdolTiers.Clear();
        // Cached tiers depend on the scan, so they're dropped, and materialsParsedFrom is reset to
        // force the material table to refilter.
        tierCache.Clear();
        materialsParsedFrom = null;
        foreach (var recipe in recipes)
        {
            var item = recipe?.m_item?.m_itemData;
            if (item?.m_shared == null || !IsForgeRecipe(recipe)) continue;
            RecordIdolTier(item.m_shared.m_name, recipe);
            // Several forge recipes for one item all add idol tiers, but materials are gathered
            // only once per item.
            if (!forgeItems.Add(item.m_shared.m_name)) continue;

            var craftRecipe = FindCraftRecipe(item);
            if (craftRecipe == null) continue;
            foreach (var req in craftRecipe.m_resources)
                if (req?.m_resItem != null && !req.m_upgraderResource)
                    forgeMaterials.Add(Utils.GetPrefabName(req.m_resItem.gameObject));
        }
        return forgeItems.Count > 0;
    }

    // Remember the highest idol tier a forge recipe requires.
    private static void RecordIdolTier(string sharedName, Recipe forgeRecipe)
    {
        foreach (var req in forgeRecipe.m_resources)
        {
            if (req?.m_resItem == null || !req.m_upgraderResource) continue;
            var tier = IdolTier(Utils.GetPrefabName(req.m_resItem.gameObject));
            if (tier < 0) continue;
            // For example, recipes needing Upgrader1 and Upgrader3 give tier 3.
            if (!forgeIdolTiers.TryGetValue(sharedName, out var best) || tier > best)
                forgeIdolTiers[sharedName] = tier;
        }
    }

    // Prefab -> tier map used for tier, with keys kept only from recipe scan results
    private static Dictionary<string, Heightmap.Biome> GetMaterialTable()
    {
        var scanned = EnsureForgeScan();
        var raw = Plugin.TierMaterials.Value;
        if (raw != materialsParsedFrom)
        {
            var parsed = ParseBiomeMap(raw, "Tier materials");
            // Filtering applies only when the scan found forge items; otherwise the whole
            // configured table is used.
            if (scanned)
            {
                var filtered = new Dictionary<string, Heightmap.Biome>();
                foreach (var kv in parsed)
                    if (forgeMaterials.Contains(kv.Key)) filtered[kv.Key] = kv.Value;
                parsed = filtered;
            }
            materialTable = parsed;
            materialsParsedFrom = raw;
            // A changed material table changes tiers, so the cache is cleared.
            tierCache.Clear();
        }
        return materialTable;
    }

    // Log forge recipes found and unknown materials user may care about
    public static void ReportForgeScan()
    {
        if (!EnsureForgeScan())
        {
            // Recipes are loaded but none is a forge recipe; warn once per recipe count
            if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null && ObjectDB.instance.m_recipes.Count > 0
                && reportedRecipeCount != ObjectDB.instance.m_recipes.Count)
            {
                reportedRecipeCount = ObjectDB.instance.m_recipes.Count;
                Plugin.Log.LogWarning("No Forge of Potential recipes found; 'Tier materials' is used unfiltered.");
            }
            return;
        }
        // Logs once per scanned recipe count, so repeat spawns stay quiet.
        if (reportedRecipeCount == scannedRecipeCount) return;
        reportedRecipeCount = scannedRecipeCount;

        // localized display names, sorted
        var itemNames = new List<string>();
        foreach (var shared in forgeItems)
            itemNames.Add(Localization.instance != null ? Localization.instance.Localize(shared) : shared);
        itemNames.Sort();

        // Parsed unfiltered, so configured materials no recipe uses can be listed below.
        var configured = ParseBiomeMap(Plugin.TierMaterials.Value, "Tier materials");
        var usedMaterials = new List<string>();
        var unknownMaterials = new List<string>();
        foreach (var prefab in forgeMaterials)
        {
            if (configured.TryGetValue(prefab, out var tier)) usedMaterials.Add(prefab + "=" + tier);
            else unknownMaterials.Add(prefab);
        }
        usedMaterials.Sort();
        unknownMaterials.Sort();

        // Configured materials that no forge recipe uses, sorted.
        var unusedMaterials = new List<string>();
        foreach (var prefab in configured.Keys)
            if (!forgeMaterials.Contains(prefab)) unusedMaterials.Add(prefab);
        unusedMaterials.Sort();

        Plugin.Log.LogInfo($"Forge of Potential can upgrade {itemNames.Count} items: " + string.Join(", ", itemNames));
        Plugin.Log.LogInfo("Tier materials used by forge items: " + string.Join(",", usedMaterials));
        if (unusedMaterials.Count > 0)
            Plugin.Log.LogInfo("Tier materials ignored (no forge item uses them): " + string.Join(", ", unusedMaterials));
        if (unknownMaterials.Count > 0)
            Plugin.Log.LogInfo("Forge item materials with no tier (count as Meadows): " + string.Join(", ", unknownMaterials));
    }

    // Boss trophies are the prefabs listed in 'Boss trophy tiers'; unlisted prefabs are not boss trophies.
    public static bool IsBossTrophy(string prefabName) => prefabName != null && GetTrophyTable().ContainsKey(prefabName);
    public static bool TryGetTrophyBiome(string prefabName, out Heightmap.Biome biome)
    {
        biome = default;
        return prefabName != null && GetTrophyTable().TryGetValue(prefabName, out biome);
    }

    // Friendlier names for biomes whose enum names read poorly
    public static string BiomeDisplayName(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.BlackForest => "Black Forest",
        Heightmap.Biome.AshLands => "Ashlands",
        Heightmap.Biome.DeepNorth => "Deep North",
        _ => biome.ToString(),
    };

    // Find the item's regular craft recipe: the first one without an upgrader resource, else the first
    // idol-gated one that also has materials.
    private static Recipe FindCraftRecipe(ItemDrop.ItemData item)
    {
        if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return null;
        var shared = item.m_shared.m_name;
        Recipe fallback = null;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || recipe.m_resources == null) continue;
            if (recipe.m_item.m_itemData?.m_shared?.m_name != shared) continue;
            // Forge recipes are skipped; only the regular craft recipe provides tier materials.
            if (recipe.m_craftingStation != null && recipe.m_craftingStation.m_upgrader) continue;
            var needsIdol = false;
            var hasMaterial = false;
            foreach (var req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                if (req.m_upgraderResource) needsIdol = true;
                else hasMaterial = true;
            }
            // A plain recipe wins at once, even after an idol-gated fallback was found.
            if (!needsIdol) return recipe; // plain craft recipe
            if (hasMaterial && fallback == null) fallback = recipe; // Candidate fallback
        }
        return fallback;
    }

    // Highest material-quality biome among items craftable.
    public static Heightmap.Biome? GetItemTier(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || !GearTypes.Contains(item.m_shared.m_itemType)) return null;

        var table = GetMaterialTable(); // also runs the forge scan

        var shared = item.m_shared.m_name;
        // Once forge items exist, gear outside them has no tier; before any scan every gear item
        // is considered.
        if (EnsureForgeScan() && !forgeItems.Contains(shared)) return null;
        if (tierCache.TryGetValue(shared, out var cached)) return cached;

        // Idol-gated items take the idol's tier
        if (forgeIdolTiers.TryGetValue(shared, out var idolTier))
        {
            // The idol tier takes priority over materials, for example Upgrader4 gives Plains.
            var tier = Progression[idolTier];
            tierCache[shared] = tier;
            return tier;
        }

        var recipe = FindCraftRecipe(item);
        Heightmap.Biome? result = null;
        if (recipe != null)
        {
            // Starts at 0, so a recipe with no tiered material counts as Meadows.
            var best = 0;
            foreach (var req in recipe.m_resources)
            {
                if (req?.m_resItem == null) continue;
                var prefab = Utils.GetPrefabName(req.m_resItem.gameObject);
                // IdolTier returns -1 for non-idols, which Max ignores.
                best = Math.Max(best, IdolTier(prefab));
                if (!req.m_upgraderResource && table.TryGetValue(prefab, out var tier))
                    best = Math.Max(best, Array.IndexOf(Progression, tier));
            }
            // With no craft recipe the result is null, and null is cached too once recipes are
            // loaded.
            result = Progression[best];
        }

        // Don't cache while the recipe db isn't loaded.
        if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null && ObjectDB.instance.m_recipes.Count > 0)
            tierCache[shared] = result;
        return result;
    }

    // Tier a fabricator idol unlocks, or -1 for a non-idol name.
    private static int IdolTier(string prefabName)
    {
        if (prefabName == null || !prefabName.StartsWith(IdolPrefix, StringComparison.Ordinal)) return NoIdolTier;
        var start = IdolPrefix.Length;
        var end = start;
        while (end < prefabName.Length && char.IsDigit(prefabName[end])) end++;
        // Reads only the leading digits, so "Upgrader2b" gives 2; values at or beyond
        // Progression.Length return -1 to keep indexes in range.
        return end > start && int.TryParse(prefabName.Substring(start, end - start), out var tier) && tier < Progression.Length
            ? tier
            : NoIdolTier;
    }

    // First inventory trophy whose tier matches the item's tier
    public static ItemDrop.ItemData FindMatchingTrophy(Inventory inventory, ItemDrop.ItemData item)
    {
        if (inventory == null || item == null) return null;
        var tier = GetItemTier(item);
        if (tier == null) return null;
        foreach (var candidate in inventory.GetAllItems())
        {
            // Returns the first match in inventory order, not the best one.
            if (candidate != null && TryGetTrophyBiome(TrophyBoost.GetPrefabName(candidate), out var b) && b == tier.Value) return candidate;
        }
        return null;
    }

    private static Dictionary<string, Heightmap.Biome> trophyTable = new Dictionary<string, Heightmap.Biome>();
    private static string trophiesParsedFrom;        // raw string last parsed into trophyTable
    private static readonly HashSet<string> warned = new HashSet<string>();
    private static Dictionary<string, Heightmap.Biome> materialTable = new Dictionary<string, Heightmap.Biome>();
    private static string materialsParsedFrom;       // raw string last parsed into materialTable
    private static readonly Dictionary<string, Heightmap.Biome?> tierCache = new Dictionary<string, Heightmap.Biome?>();
    private static readonly HashSet<string> forgeItems = new HashSet<string>();
    private static readonly HashSet<string> forgeMaterials = new HashSet<string>();
    private static readonly Dictionary<string, int> forgeIdolTiers = new Dictionary<string, int>();
    private static int scannedRecipeCount = -1;
    private static int reportedRecipeCount = -1;


    // Fabricator idols that gate upgrading forge items: prefab name "Upgrader<tier>".
    private const string IdolPrefix = "Upgrader";
    private const int NoIdolTier = -1;
}

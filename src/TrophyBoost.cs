using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRedux;

// Flat upgrade chance bonus from carrying a configured (non-boss) trophy.
public static class TrophyBoost
{
    private static Dictionary<string, float> bonusTable = new Dictionary<string, float>();
    private static string parsedFrom;
    private static readonly HashSet<string> warned = new HashSet<string>();

    // Reparse from whenever the setting changes, then return the table.
    public static Dictionary<string, float> GetBonusTable()
    {
        var raw = Plugin.TrophyBonuses.Value;
        // parsedFrom starts null, so the first call always parses.
        if (raw == parsedFrom) return bonusTable;

        var table = new Dictionary<string, float>();
        foreach (var entry in raw.Split(','))
        {
            var trimmed = entry.Trim();
            if (trimmed.Length == 0) continue;
            var parts = trimmed.Split('=');
            // Percent is parsed with the invariant culture, so "2.5" means 2.5 on every locale;
            // zero or negative values are rejected.
            if (parts.Length != 2 || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
                                  || percent <= 0f)
            {
                if (warned.Add("bad:" + trimmed))
                    Plugin.Log.LogWarning($"Ignoring invalid trophy bonus entry '{trimmed}'; expected 'TrophyPrefab=percent'.");
                continue;
            }
            table[parts[0].Trim()] = percent;
        }

        // GetItemPrefab is a dict lookup - warn once for a misspelled prefab.
        if (ObjectDB.instance != null)
        {
            foreach (var prefab in table.Keys)
                if (ObjectDB.instance.GetItemPrefab(prefab) == null && warned.Add("missing:" + prefab))
                    Plugin.Log.LogWarning($"Trophy prefab '{prefab}' not found; it will have no effect.");
        }

        bonusTable = table;
        parsedFrom = raw;
        return table;
    }

    // Prefab name of the item, falling back to the ObjectDB prefab if the item has no drop prefab.
    internal static string GetPrefabName(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        var prefab = item.m_dropPrefab;
        // Falls back to the shared-data lookup for items without a drop prefab.
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
        return prefab != null ? Utils.GetPrefabName(prefab) : null;
    }

    // Highest-value trophy in the inventory. The bonus is picked by the trophy, not by the item being upgraded.
    public static float GetBestTrophy(Inventory inventory, out ItemDrop.ItemData bestItem)
    {
        bestItem = null;
        float best = 0f;
        var table = GetBonusTable();
        foreach (var item in inventory.GetAllItems())
        {
            var prefab = GetPrefabName(item);
            // Boss trophies are used for tier matching and never give a flat bonus.
            if (prefab == null || BossTrophy.IsBossTrophy(prefab)) continue;
            // Strictly greater, so on a tie the first trophy in inventory is kept.
            if (table.TryGetValue(prefab, out var percent) && percent > best)
            {
                bestItem = item;
                best = percent;
            }
        }
        return best;
    }

    public static float ApplyBoost(float roll)
    {
        // 'roll' is a 0-1 fraction, not 0 - 100; the bonus percent is subtracted from it.
        try
        {
            if (!Plugin.TrophyBoostEnabled.Value) return roll;
            var inventory = Player.m_localPlayer?.GetInventory();
            if (inventory == null) return roll;
            var percent = GetBestTrophy(inventory, out var trophy);
            // A trophy is found only when some percent is above 0, because non-positive entries
            // are never parsed.
            if (trophy == null) return roll;
            var name = Localization.instance.Localize(trophy.m_shared.m_name);
            // Removal happens before the roll is returned, so a consumed trophy is lost whatever
            // the roll gives.
            if (Plugin.TrophyConsumed.Value)
                inventory.RemoveItem(trophy, UpgradeOdds.TrophiesUsedPerUpgrade);
            UpgradeOdds.QueueNotice($"{name}: +{percent:0.#}% upgrade chance");
            // For example, roll 0.30 with a 10% trophy gives 0.20; the result is clamped at 0 and
            // never goes below it.
            return Math.Max(0f, roll - percent / UpgradeOdds.Percent);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Trophy boost check failed: " + ex.Message); return roll; }
    }
}

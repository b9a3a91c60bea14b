using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRedux;

// Decides whether the player has found the forge, which gates trophy bonus info
public static class ForgeDiscovery
{
    // CraftingStation.m_name of every upgrader station
    private static readonly List<string> UpgraderStationNames = new List<string>();
    
    // Player.KnowStationLevel(string station name, int level) -> bool, looked up by reflection
    private static readonly MethodInfo KnowStationLevelMethod = AccessTools.Method(typeof(Player), "KnowStationLevel", new[] { typeof(string), typeof(int) });

    private static bool warnedNoStation;
    private static bool warnedNoMethod;

    // Find the forge by scanning the ZNetScene prefab list for the CraftingStation component with Upgrader = true.
    public static void DetectUpgraderStations(IEnumerable<GameObject> prefabs)
    {
        if (prefabs == null) return;
        // Cleared on each ZNetScene Awake so a reloaded scene doesn't keep stale names.
        UpgraderStationNames.Clear();
        foreach (var prefab in prefabs)
        {
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station != null && station.m_upgrader && !string.IsNullOrEmpty(station.m_name) && !UpgraderStationNames.Contains(station.m_name)) UpgraderStationNames.Add(station.m_name);
        }
    }

    // True when the player has discovered at least one upgrader station
    public static bool HasFoundForge()
    {
        var player = Player.m_localPlayer;
        if (player == null) return false;
        // With no station known there is nothing to check against, so the info is shown rather
        // than hidden.
        if (UpgraderStationNames.Count == 0)
        {
            if (!warnedNoStation) { warnedNoStation = true; Plugin.Log.LogWarning("No Forge of Potential station found; trophy bonuses will always show in tooltips."); }
            return true; // nothing to gate on
        }
        if (KnowStationLevelMethod == null)
        {
            if (!warnedNoMethod) { warnedNoMethod = true; Plugin.Log.LogWarning("Player.KnowStationLevel not found; trophy bonuses will always show in tooltips."); }
            return true;
        }
        foreach (var name in UpgraderStationNames)
        {
            // Level 1 means the player has seen the station at its base level.
            if ((bool)KnowStationLevelMethod.Invoke(player, new object[] { name, 1 }))
                return true;
        }
        return false;
    }
}

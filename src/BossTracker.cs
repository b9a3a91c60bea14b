using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRedux
{
    // Tracks boss kills: the world's boss defeat keys and the last boss biome each player was present for.
    public static class BossTracker
    {
        // Player.m_customData key holding the biome of the most recently killed boss.
        internal const string CustomDataKey = "FoP_LastBossBiome";

        // Routed-RPC method the server calls on every client when a boss dies.
        private const string BossKilledRpc = "FoP_BossKilled";

        // Players within this distance of a dying boss record the kill.
        private const float RecordRange = 100f;

        // Vanilla boss defeat keys paired with the forge tier each one unlocks. The Deep North's key isn't a vanilla name,
        // so its entry is overwritten by whatever key the scanned prefabs report (see DetectDeepNorthBossKey).
        private static readonly (string key, Heightmap.Biome tier)[] Bosses =
        {
            ("defeated_eikthyr", Heightmap.Biome.Meadows),
            ("defeated_gdking", Heightmap.Biome.BlackForest),
            ("defeated_bonemass", Heightmap.Biome.Swamp),
            ("defeated_dragon", Heightmap.Biome.Mountain),
            ("defeated_goblinking", Heightmap.Biome.Plains),
            ("defeated_queen", Heightmap.Biome.Mistlands),
            ("defeated_fader", Heightmap.Biome.AshLands),
            ("defeated_frozenking", Heightmap.Biome.DeepNorth),
        };

        // Finds the Deep North boss's defeat key: the one boss key that isn't among the other known bosses.
        public static void DetectDeepNorthBossKey(IEnumerable<GameObject> prefabs)
        {
            if (prefabs == null) return;
            var deepNorthKeys = new HashSet<string>();

            // Scan real Character prefabs instead of hardcoding a key.
            foreach (var prefab in prefabs)
            {
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null || !character.m_boss || string.IsNullOrEmpty(character.m_defeatSetGlobalKey)) continue;

                var key = character.m_defeatSetGlobalKey.ToLowerInvariant();
                var isVanillaKey = false;

                // The last entry is skipped because its key is the one being detected; only the
                // seven vanilla keys are compared.
                for (int i = 0; i < Bosses.Length - 1; i++)
                {
                    if (Bosses[i].key == key)
                        isVanillaKey = true;
                }

                // Every boss key outside the vanilla seven lands here, so modded bosses also count
                // toward the set.
                if (!isVanillaKey)
                    deepNorthKeys.Add(key);
            }

            // The Deep North entry must stay last in Bosses, since both this index and the skip
            // above depend on that.
            int deepNorthIndex = Bosses.Length - 1;

            // With exactly one found new key, apply it.
            if (deepNorthKeys.Count == 1)
            {
                foreach (var key in deepNorthKeys)
                    Bosses[deepNorthIndex].key = key;
            }
        }

        // Registers the boss kill RPC.
        public static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return; // No networking layer yet
            ZRoutedRpc.instance.Register<string, Vector3>(BossKilledRpc, OnBossKilled);
        }

        public static void BroadcastBossKill(Character boss)
        {
            var key = boss.m_defeatSetGlobalKey;
            if (string.IsNullOrEmpty(key) || ZRoutedRpc.instance == null) return;

            // Server -> all clients
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, BossKilledRpc, key, boss.transform.position);
        }

        private static void OnBossKilled(long sender, string globalKey, Vector3 position)
        {
            try
            {
                var me = Player.m_localPlayer;
                // Only players within RecordRange of the boss's death position record the kill;
                // everyone else ignores the broadcast.
                if (me == null || Vector3.Distance(me.transform.position, position) > RecordRange) return;
                foreach (var (key, biome) in Bosses)
                {
                    // Defeat keys are compared case-insensitively because detection lowercases the
                    // detected key while the incoming key keeps its case.
                    if (!string.Equals(key, globalKey, StringComparison.OrdinalIgnoreCase)) continue;
                    RecordBossKill(me, biome);
                    return;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to record boss kill: {ex.Message}"); }
        }

        // Highest biome tier among bosses defeated in this world.
        public static Heightmap.Biome? GetLastDefeatedBiome()
        {
            if (ZoneSystem.instance == null) return null;
            // Walks from the last entry, so the later entry wins when several keys are set; with
            // Bosses in progression order that is the highest tier.
            for (int i = Bosses.Length - 1; i >= 0; i--)
                if (ZoneSystem.instance.GetGlobalKey(Bosses[i].key)) return Bosses[i].tier;
            return null;
        }

        // How many bosses have been defeated in this world.
        public static int CountDefeatedBosses()
        {
            if (ZoneSystem.instance == null) return 0; // no world loaded
            int n = 0;
            foreach (var (key, _) in Bosses)
                if (ZoneSystem.instance.GetGlobalKey(key)) n++;
            return n;
        }

        // Name of the current world, used to tag per-world custom data.
        private static string CurrentWorldName()
        {
            // An empty name stands for "no world", so values recorded before networking existed
            // still compare equal to each other.
            return ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : "";
        }

        // Remember that you killed this boss biome
        public static void RecordBossKill(Player player, Heightmap.Biome biome)
        {
            // Stored as "Biome|World", for example "Swamp|MyWorld"; a later kill overwrites the
            // earlier one, so only the latest boss is kept.
            player.m_customData[CustomDataKey] = biome + "|" + CurrentWorldName();
        }

        // Determines the last defeated boss
        public static Heightmap.Biome? GetLastBossBiome()
        {
            var player = Player.m_localPlayer;
            if (player != null && player.m_customData.TryGetValue(CustomDataKey, out var raw))
            {
                // Stored as "Biome|World"; a value without a world part counts for any world
                var parts = raw.Split(new[] { '|' }, 2);
                // A kill recorded in another world is ignored and falls through to that world's
                // global keys.
                if ((parts.Length < 2 || parts[1] == CurrentWorldName()) && Enum.TryParse(parts[0], out Heightmap.Biome b))
                    return b;
            }

            // No stored boss kill for this world; use the world's defeat keys.
            return GetLastDefeatedBiome();
        }

        // Comma "a,b,c" list of prefab names that corresponds to the
        // player's last boss biome
        public static string GetBossBiomePrefabList()
        {
            if (!Plugin.UseLastBossBiome.Value) return null;
            var biome = GetLastBossBiome();
            if (biome.HasValue && Plugin.BiomeCreatures.TryGetValue(biome.Value, out var entry))
            {
                // A blank or whitespace-only list is treated the same as no list.
                if (!string.IsNullOrEmpty(entry.Value?.Trim()))
                    return entry.Value;
            }

            // No list for this biome.
            return null;
        }
    }

    // Once ZNetScene has its prefabs, detect the Deep North boss key and the forge stations.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class BossKeyDetectPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Each detection has its own try block, so a failure in one still lets the other run.
            try { BossTracker.DetectDeepNorthBossKey(__instance.m_prefabs); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not detect the Deep North boss: {ex.Message}"); }
            try { ForgeDiscovery.DetectUpgraderStations(__instance.m_prefabs); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not detect the Forge of Potential station: {ex.Message}"); }
        }
    }

    // Logs the forge recipe scan when the local player spawns.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class ForgeScanReportPatch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == Player.m_localPlayer && Plugin.LogForgeScan.Value)
                    BossTrophy.ReportForgeScan();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not scan Forge of Potential recipes: {ex.Message}"); }
        }
    }

    // Hook for BossTracker.BroadcastBossKill. This method is a protected virtual method in Character
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossDeathPatch
    {
        private static void Postfix(Character __instance)
        {
            try
            {
                // Patched on every Character death, so the boss check keeps ordinary deaths from
                // broadcasting.
                if (__instance != null && __instance.IsBoss())
                    BossTracker.BroadcastBossKill(__instance);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to announce boss kill: {ex.Message}"); }
        }
    }

    // Registers the boss kill RPC once the game starts.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class BossRpcRegisterPatch
    {
        private static void Postfix()
        {
            try { BossTracker.RegisterRpc(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to register boss kill RPC: {ex.Message}"); }
        }
    }
}

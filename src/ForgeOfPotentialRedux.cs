/*
 * Changes how gear upgrades at the upgrader crafting station work, through Harmony patches and
 * helper classes. UpgradeOdds builds a success rate from three parts: the upgrader resource's
 * upgrade chance, a streak penalty stored in each item's custom data, and trophy bonuses. A
 * matching boss trophy overrides all of these with a certain upgrade. A transpiler on
 * InventoryGui.UpdateRecipe injects a call to AppendRate, so the rate shows under the localized
 * upgrader warning. AdjustRoll clears and refills a shared notice queue that AppendNotices later
 * drains, and OnUpgradeSucceeded and OnUpgradeFailed raise or reset the streak. LevelCap,
 * GearFilter and FailSpawner block capped upgrades, hide non-gear recipes and spawn enemies after
 * a failure, while the localization patch rewrites two texts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRedux
{
    /// <summary>
    /// Trophy tooltips show "Forge Success added: 2.5%", or for a boss trophy "Forge Success: 100% on Plains gear".
    /// </summary>
    [HarmonyPatch]
    internal static class TrophyTooltipPatch
    {
        /// <summary>
        /// Position of a bool parameter named "appending" in the patched GetTooltip overload, or -1
        /// when it has none. Prepare sets it before patching and Postfix reads it.
        /// </summary>
        private static int appendingIndex = -1;

        /// <summary>
        /// Harmony calls this to pick the method to patch. It returns the first declared static
        /// GetTooltip that returns string and takes an ItemData first; when none matches it returns
        /// null, and Prepare then turns the patch off.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (method.Name != "GetTooltip" || !method.IsStatic || method.ReturnType != typeof(string))
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(ItemDrop.ItemData))
                {
                    continue;
                }
                return method;
            }
            return null;
        }

        private static bool Prepare()
        {
            // Prepare runs before TargetMethod is used for patching, so it repeats the search to
            // decide whether the patch applies at all.
            MethodBase target = TargetMethod();
            if (target == null)
            {
                Plugin.Log.LogWarning(
                    "ItemData.GetTooltip not found; trophy tooltips will not show their upgrade bonus.");
                return false;
            }
            foreach (ParameterInfo parameter in target.GetParameters())
            {
                // Matching on both name and bool type keeps the Postfix from reading an unrelated
                // argument as the flag.
                if (parameter.Name == "appending" && parameter.ParameterType == typeof(bool))
                {
                    appendingIndex = parameter.Position;
                }
            }
            return true;
        }

        /// <summary>
        /// Reading __args instead of named parameters lets one Postfix fit whichever overload
        /// TargetMethod found; index 0 is always the ItemData, as TargetMethod checked.
        /// </summary>
        private static void Postfix(object[] __args, ref string __result)
        {
            try
            {
                if (!Plugin.TrophyBoostEnabled.Value || __args == null || __args.Length == 0)
                {
                    return;
                }

                bool appending = false;
                // If the overload has no appending flag, or the boxed value is not a bool, the
                // call counts as not appending.
                if (appendingIndex >= 0 && appendingIndex < __args.Length && __args[appendingIndex] is bool flag)
                {
                    appending = flag;
                }
                // Calls with appending set return here, so the bonus line is added only on calls
                // where the flag is false or absent.
                if (appending)
                {
                    return;
                }

                string prefabName = TrophyBoost.GetPrefabName(__args[0] as ItemDrop.ItemData);
                if (prefabName == null)
                {
                    return;
                }

                string label;
                // The boss check comes first, so a prefab listed both as a boss trophy and in the
                // bonus table shows the guaranteed text.
                if (BossTrophy.TryGetTrophyBiome(prefabName, out Heightmap.Biome biome))
                {
                    label = "Forge Success: 100% on " + BossTrophy.BiomeDisplayName(biome) + " gear";
                }
                else if (TrophyBoost.GetBonusTable().TryGetValue(prefabName, out float bonusPercent))
                {
                    // The "0.#" format drops a trailing zero: 2.5 becomes "2.5%" and 3.0 becomes
                    // "3%".
                    label = string.Format("Forge Success added: {0:0.#}%", bonusPercent);
                }
                else
                {
                    return;
                }

                // Nothing is added until the player has found the station, even when the trophy
                // has a bonus.
                if (!ForgeDiscovery.HasFoundForge())
                {
                    return;
                }

                string suffix = Plugin.TrophyConsumed.Value ? " <size=80%>(used up per attempt)</size>" : "";
                // The append is the last step, so an exception earlier in the block leaves the
                // tooltip exactly as the game built it.
                __result += "\n\n<color=yellow>" + label + "</color>" + suffix;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not add trophy bonus to tooltip: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Baseline upgrade odds, minus a per-success streak penalty, plus a boss trophy bonus.
    /// </summary>
    public static class UpgradeOdds
    {
        /// <summary>
        /// Converts between roll fractions (0..1) and the percentages shown to the player.
        /// </summary>
        internal const float Percent = 100f;
        /// <summary>
        /// How long, in unscaled seconds, a built rate line is reused for the same item and recipe.
        /// </summary>
        private const float RateTextRefreshSeconds = 0.25f;
        /// <summary>
        /// Returned by AdjustRoll for a guaranteed upgrade. The penalty step raises rolls to lower
        /// the odds, so a negative roll sits below any chance between 0 and 1.
        /// </summary>
        private const float GuaranteedRoll = -0.5f;
        /// <summary>
        /// Ceiling on the adjusted roll after penalty and boost have been added.
        /// </summary>
        private const float HighestRoll = 1.5f;
        internal const int TrophiesUsedPerUpgrade = 1;
        /// <summary>
        /// Custom-data key holding the number of successful upgrades in a row, stored as a decimal
        /// string.
        /// </summary>
        private const string StreakKey = "FoP_UpgradeStreak";

        /// <summary>
        /// Private InventoryGui fields read by reflection. Either is null if the field cannot be
        /// found, and every read goes through ?. so the features just fall back.
        /// </summary>
        private static readonly FieldInfo UpgradeItemField =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo SelectedRecipeField =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        /// <summary>
        /// Keeps the missing-recipe warning to one log line per session.
        /// </summary>
        private static bool warnedNoRecipe;

        /// <summary>
        /// Rate-line cache, keyed on the item and recipe references plus the time it was built;
        /// UpdateRecipe can run often, and this keeps inventory scans to at most one per refresh
        /// window.
        /// </summary>
        private static string cachedRateText = "";
        private static float cachedAt = -1f;
        private static ItemDrop.ItemData cachedItem;
        private static Recipe cachedRecipe;

        /// <summary>
        /// Shared between AdjustRoll, QueueNotice and AppendNotices; AdjustRoll clears it at the
        /// start of each attempt, so it holds notices for one outcome only.
        /// </summary>
        private static readonly List<string> PendingNotices = new List<string>();

        /// <summary>
        /// A null item, missing key or unparsable value all give 0, and a stored negative number is
        /// clamped to 0.
        /// </summary>
        private static int GetStreak(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null
                && item.m_customData.TryGetValue(StreakKey, out string raw)
                && int.TryParse(raw, out int value))
            {
                return Math.Max(0, value);
            }
            return 0;
        }

        /// <summary>
        /// The penalty is streak times the per-success penalty, capped at the maximum. For example,
        /// a streak of 3 at 5 points each against a cap of 12 gives min(15, 12) = 12. When the
        /// penalty is off, streak stays 0.
        /// </summary>
        private static float GetPenaltyPercent(ItemDrop.ItemData item, out int streak)
        {
            streak = 0;
            if (!Plugin.PenaltyEnabled.Value)
            {
                return 0f;
            }
            streak = GetStreak(item);
            return Math.Min(streak * Plugin.PenaltyPerSuccess.Value, Plugin.PenaltyMax.Value);
        }


        /// <summary>
        /// Only the first requirement flagged as an upgrader resource is used, and its shared
        /// m_upgradeChance is the base chance as a fraction. A recipe with no such resource, or
        /// whose resource has no shared data, is not treated as an upgrader recipe.
        /// </summary>
        private static bool TryGetBaseChance(Recipe recipe, out float chance)
        {
            chance = 0f;
            if (recipe?.m_resources == null)
            {
                return false;
            }
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement == null || !requirement.m_upgraderResource)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = requirement.m_resItem?.m_itemData?.m_shared;
                if (shared == null)
                {
                    return false;
                }
                chance = shared.m_upgradeChance;
                return true;
            }
            return false;
        }

        /// <summary>
        /// m_selectedRecipe holds an object whose Recipe and ItemData may be properties or fields,
        /// so a property is tried first. The field is read only when the property is missing or
        /// returns null. Lookups are redone on each call.
        /// </summary>
        private static object GetSelectedMember(InventoryGui gui, string memberName)
        {
            object state = SelectedRecipeField?.GetValue(gui);
            if (state == null)
            {
                return null;
            }
            Type stateType = state.GetType();
            PropertyInfo property = AccessTools.Property(stateType, memberName);
            object value = property?.GetValue(state, null);
            if (value != null)
            {
                return value;
            }
            FieldInfo field = AccessTools.Field(stateType, memberName);
            return field == null ? null : field.GetValue(state);
        }

        internal static Recipe GetSelectedRecipe(InventoryGui gui)
        {
            return GetSelectedMember(gui, "Recipe") as Recipe;
        }

        internal static ItemDrop.ItemData GetSelectedItem(InventoryGui gui)
        {
            return GetSelectedMember(gui, "ItemData") as ItemDrop.ItemData;
        }

        /// <summary>
        /// A recipe counts as an upgrader recipe exactly when a base chance can be read from it.
        /// </summary>
        internal static bool IsForgeRecipe(Recipe recipe)
        {
            return TryGetBaseChance(recipe, out _);
        }

        /// <summary>
        /// Single source of truth for the success rate shown in game.
        /// A matching boss trophy overrides everything else.
        /// </summary>
        /// <param name="basePercent">The base odds, before penalty or trophy.</param>
        /// <param name="penalty">The streak penalty, in percentage points.</param>
        /// <param name="streak">The number of successful upgrades feeding that penalty.</param>
        /// <param name="trophy">The trophy's entry in <see cref="TrophyBoost.GetBonusTable"/>.</param>
        /// <param name="bossTrophyName">
        /// The boss trophy's name when its rate applies, otherwise <c>null</c>.
        /// </param>
        /// <returns>The success rate as a percentage, or -1 when it cannot be read.</returns>
        private static float ComputeRate(
            Recipe recipe, ItemDrop.ItemData item,
            out float basePercent, out float penalty, out int streak,
            out float trophy, out string bossTrophyName)
        {
            basePercent = 0f;
            penalty = 0f;
            streak = 0;
            trophy = 0f;
            bossTrophyName = null;

            // -1 tells BuildRateText that nothing can be shown for this recipe.
            if (!TryGetBaseChance(recipe, out float chance))
            {
                return -1f;
            }

            // A base chance of 0.6 gives 60.
            basePercent = chance * Percent;

            if (Plugin.TrophyBoostEnabled.Value)
            {
                ItemDrop.ItemData bossTrophy = BossTrophy.FindMatchingTrophy(
                    Player.m_localPlayer?.GetInventory(), item);
                // The early return leaves penalty, streak and trophy at 0, so the display shows
                // only the trophy name, not a breakdown.
                if (bossTrophy != null)
                {
                    bossTrophyName = Localization.instance.Localize(bossTrophy.m_shared.m_name);
                    return Percent;
                }
            }

            penalty = GetPenaltyPercent(item, out streak);

            if (Plugin.TrophyBoostEnabled.Value)
            {
                Inventory inventory = Player.m_localPlayer?.GetInventory();
                if (inventory != null)
                {
                    // The best trophy bonus in the inventory, in percentage points.
                    trophy = TrophyBoost.GetBestTrophy(inventory, out _);
                }
            }

            // The result is clamped to 0..100. Base 60, penalty 12 and trophy 2.5 give 50.5; base
            // 10 with penalty 15 gives 0, not -5.
            return Math.Max(0f, Math.Min(Percent, basePercent - penalty + trophy));
        }

        /// <summary>
        /// The in-game rate indicator. Returns an empty string when the recipe is not readable.
        /// </summary>
        private static string BuildRateText(InventoryGui gui, ItemDrop.ItemData item)
        {
            Recipe recipe = GetSelectedRecipe(gui);
            // Unscaled time keeps the refresh window running while game time is slowed or paused.
            if (item == cachedItem && recipe == cachedRecipe
                && Time.unscaledTime - cachedAt < RateTextRefreshSeconds)
            {
                return cachedRateText;
            }

            // The cache keys are set before computing, so an unreadable recipe is also cached as
            // an empty string for the refresh window.
            cachedItem = item;
            cachedRecipe = recipe;
            cachedAt = Time.unscaledTime;
            cachedRateText = "";

            if (recipe == null && !warnedNoRecipe)
            {
                warnedNoRecipe = true;
                Plugin.Log.LogWarning(
                    "Could not read the selected recipe; the success rate will not be shown.");
            }

            float rate = ComputeRate(
                recipe, item,
                out float basePercent, out float penalty, out int streak,
                out float trophy, out string bossTrophyName);
            // An unreadable recipe adds nothing to the warning text.
            if (rate < 0f)
            {
                return cachedRateText;
            }

            string sizeTag = "<size=" + LocalizationTweaks.TextSize + ">";
            // At or above the cap, the red cap message replaces the rate line entirely, since an
            // upgrade press would be blocked anyway.
            if (Plugin.LevelCapEnabled.Value && item != null)
            {
                int itemCap = LevelCap.GetCap(item);
                if (item.m_quality >= itemCap)
                {
                    cachedRateText = "\n" + sizeTag
                        + "<color=red>" + LevelCap.BlockedMessage(itemCap) + "</color></size>";
                    return cachedRateText;
                }
            }

            cachedRateText = "\n" + sizeTag + string.Format("<color=yellow>Success rate: {0:0.#}%</color></size>", rate);

            if (bossTrophyName != null)
            {
                cachedRateText += " <size=80%>(" + bossTrophyName + ")</size>";
            }
            else if (penalty > 0f || trophy > 0f)
            {
                string detail = string.Format("base {0:0.#}%", basePercent);
                if (penalty > 0f)
                {
                    detail += string.Format(", {0} in a row -{1:0.#}%", streak, penalty);
                }
                if (trophy > 0f)
                {
                    detail += string.Format(", trophy +{0:0.#}%", trophy);
                }
                cachedRateText += " <size=80%>(" + detail + ")</size>";
            }

            // The cap is recomputed here, since it depends on the current count of defeated
            // bosses.
            if (Plugin.LevelCapEnabled.Value && item != null)
            {
                cachedRateText += string.Format(
                    "\n<size=80%>Level cap: {0}</size>", LevelCap.GetCap(item));
            }

            return cachedRateText;
        }

        /// <summary>Appends the success rate to a message; returns it unchanged on any failure.</summary>
        public static string AppendRate(string warningText, InventoryGui gui, ItemDrop.ItemData item)
        {
            try
            {
                // The injected IL calls this with the localized warning on the stack, and the
                // returned string takes its place, so the game continues with the longer text.
                return warningText + BuildRateText(gui, item);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not build the success rate text: " + exception.Message);
                return warningText;
            }
        }

        /// <summary>Queues a notice for the next upgrade outcome dialog.</summary>
        public static void QueueNotice(string notice)
        {
            PendingNotices.Add(notice);
        }

        /// <summary>
        /// Appends queued notices to the upgrade outcome dialog and clears the queue.
        /// Returns the message unchanged on any failure.
        /// </summary>
        public static string AppendNotices(string message)
        {
            try
            {
                // The queue is cleared only after joining, so each notice is shown on exactly one
                // outcome dialog. The failure path clears it too, so stale notices don't carry
                // over.
                if (PendingNotices.Count == 0)
                {
                    return message;
                }
                string combined = message + "\n" + string.Join("\n", PendingNotices.ToArray());
                PendingNotices.Clear();
                return combined;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not append upgrade notices: " + exception.Message);
                PendingNotices.Clear();
                return message;
            }
        }

        /// <summary>
        /// Applies the streak penalty (and a matching boss trophy bonus) to the upgrade roll.
        /// Returns the adjusted value; any failure falls back to the unchanged roll.
        /// </summary>
        public static float AdjustRoll(InventoryGui gui, float roll)
        {
            try
            {
                float adjusted = roll;
                // Clearing first drops notices left by an earlier attempt that never reached the
                // outcome dialog.
                PendingNotices.Clear();
                // The item being upgraded comes from InventoryGui's m_craftUpgradeItem field; if
                // the field is missing, item is null.
                ItemDrop.ItemData item = UpgradeItemField?.GetValue(gui) as ItemDrop.ItemData;

                if (Plugin.TrophyBoostEnabled.Value)
                {
                    Inventory inventory = Player.m_localPlayer?.GetInventory();
                    ItemDrop.ItemData bossTrophy = BossTrophy.FindMatchingTrophy(inventory, item);
                    if (bossTrophy != null)
                    {
                        string bossTrophyName = Localization.instance.Localize(bossTrophy.m_shared.m_name);
                        if (Plugin.TrophyConsumed.Value)
                        {
                            // The trophy is removed only when consumption is on, and only after a
                            // match was found.
                            inventory.RemoveItem(bossTrophy, TrophiesUsedPerUpgrade);
                        }

                        QueueNotice(bossTrophyName + ": guaranteed upgrade");

                        // A guaranteed upgrade skips both the streak penalty and the trophy boost.
                        return GuaranteedRoll;
                    }
                }

                if (Plugin.PenaltyEnabled.Value)
                {
                    float penalty = GetPenaltyPercent(item, out int streak);
                    if (penalty > 0f)
                    {
                        // The penalty in points becomes a roll shift: 12 points adds 0.12 to the
                        // roll.
                        adjusted += penalty / Percent;
                        QueueNotice(string.Format("{0} successful upgrades in a row: -{1:0.#}% success chance", streak, penalty));
                    }
                }

                // TrophyBoost.ApplyBoost receives the roll after the penalty shift.
                adjusted = TrophyBoost.ApplyBoost(adjusted);

                return Math.Min(adjusted, HighestRoll);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Upgrade odds adjustment failed: " + exception.Message);
                // On any exception the caller gets the raw roll, as if this mod changed nothing.
                return roll;
            }
        }

        /// <summary>
        /// The streak is read from the pre-upgrade item in m_craftUpgradeItem and written onto the
        /// new item plus one: a source holding "2" makes the new item hold "3". The rate cache is
        /// not reset here, so the shown rate updates after the refresh window.
        /// </summary>
        public static void OnUpgradeSucceeded(InventoryGui gui, ItemDrop.ItemData newItem)
        {
            try
            {
                if (!Plugin.PenaltyEnabled.Value || newItem == null || newItem.m_customData == null)
                {
                    return;
                }
                ItemDrop.ItemData source = UpgradeItemField?.GetValue(gui) as ItemDrop.ItemData;
                int streak = GetStreak(source);
                newItem.m_customData[StreakKey] = (streak + 1).ToString();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not record upgrade streak: " + exception.Message);
            }
        }

        public static void OnUpgradeFailed(InventoryGui gui)
        {
            try
            {
                ItemDrop.ItemData item = UpgradeItemField?.GetValue(gui) as ItemDrop.ItemData;
                // Removing the key resets the streak to 0; only when a key was actually removed is
                // the cache invalidated.
                if (item?.m_customData != null && item.m_customData.Remove(StreakKey))
                {
                    // Setting cachedAt to -1 puts the cache outside the refresh window, so the
                    // next BuildRateText recomputes.
                    cachedAt = -1f; // the streak changed, so drop the rate cache
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not reset upgrade streak: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// The item level cap is the item's max quality plus configured extra levels, raised for each defeated boss.
    /// The committed "Upgrade" press is blocked at the cap, and the rate line shows when it's reached.
    /// </summary>
    public static class LevelCap
    {
        public static int GetExtraLevels()
        {
            // For example, a base of 2 plus 1 per boss with 3 bosses defeated gives 5 extra
            // levels.
            return Plugin.LevelCapBase.Value + Plugin.LevelCapPerBoss.Value * BossTracker.CountDefeatedBosses();
        }

        public static int GetCap(ItemDrop.ItemData item)
        {
            // Max quality counts as at least 1, and a null item or missing shared data uses 1. Max
            // quality 4 with 5 extra levels gives a cap of 9.
            int baseMax = item?.m_shared != null ? Math.Max(1, item.m_shared.m_maxQuality) : 1;
            return baseMax + GetExtraLevels();
        }

        public static bool IsBlocked(Recipe recipe, ItemDrop.ItemData item, out int cap)
        {
            cap = 0;
            // Only upgrader recipes with a selected item can be blocked; cap stays 0 when this
            // returns false.
            if (!Plugin.LevelCapEnabled.Value || item == null || !UpgradeOdds.IsForgeRecipe(recipe))
            {
                return false;
            }
            cap = GetCap(item);
            return item.m_quality >= cap;
        }

        public static string BlockedMessage(int cap)
        {
            // The boss hint is left out when defeating bosses raises nothing.
            string hint = Plugin.LevelCapPerBoss.Value > 0
                ? string.Format(" Defeat a boss to raise it by {0}.", Plugin.LevelCapPerBoss.Value)
                : "";
            return string.Format("Level cap reached ({0}).{1}", cap, hint);
        }

        public static void Notify(int cap)
        {
            // Shows the message in the screen centre for the local player; does nothing when there
            // is none.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, BlockedMessage(cap));
        }
    }

    /// <summary>
    /// Restricts the Forge of Potential to upgradable gear, so food/potions/materials
    /// and buildable pieces are not wasted on it.
    /// </summary>
    public static class GearFilter
    {
        public const string BlockedMessage = "The Forge of Potential only upgrades weapons, armor and tools.";

        public static bool AtForge()
        {
            CraftingStation station = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation()
                : null;
            // True only while the local player uses a crafting station whose m_upgrader flag is
            // set.
            return station != null && station.m_upgrader;
        }

        public static bool IsBlocked(Recipe recipe, ItemDrop.ItemData item)
        {
            if (!Plugin.GearOnly.Value || recipe == null || !UpgradeOdds.IsForgeRecipe(recipe) || !AtForge())
            {
                return false;
            }
            // With no selected item, the recipe's output item is checked instead.
            ItemDrop.ItemData candidate = item ?? recipe.m_item?.m_itemData;
            return !BossTrophy.IsGear(candidate);
        }
    }

    /// <summary>
    /// Hides non-gear recipes from the recipe list while at the Forge.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class ForgeGearListPatch
    {
        /// <summary>
        /// Removes non-gear recipes in place from the list passed to UpdateRecipeList, before the
        /// original builds the list UI; null entries are kept.
        /// </summary>
        private static void Prefix(List<Recipe> recipes)
        {
            try
            {
                if (!Plugin.GearOnly.Value || recipes == null || !GearFilter.AtForge())
                {
                    return;
                }
                recipes.RemoveAll(recipe => recipe != null && !BossTrophy.IsGear(recipe.m_item?.m_itemData));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not filter the Forge of Potential list: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Blocks the committed upgrade when the selected item is at or beyond the level cap.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class CraftPressedCapPatch
    {
        /// <summary>
        /// Returning false skips the original OnCraftPressed, so the press does nothing beyond the
        /// cap notice. On an exception the press goes ahead.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            try
            {
                Recipe recipe = UpgradeOdds.GetSelectedRecipe(__instance);
                ItemDrop.ItemData item = UpgradeOdds.GetSelectedItem(__instance);
                if (LevelCap.IsBlocked(recipe, item, out int cap))
                {
                    LevelCap.Notify(cap);
                    return false;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Level cap check failed: " + exception.Message);
            }
            return true;
        }
    }

    /// <summary>
    /// Appends the success rate to the existing "upgrader items lose upgrades" warning.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class UpdateRecipePatch
    {
        private static readonly MethodInfo AppendRateMethod =
            AccessTools.Method(typeof(UpgradeOdds), nameof(UpgradeOdds.AppendRate));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> originalInstructions)
        {
            List<CodeInstruction> instructions = new List<CodeInstruction>(originalInstructions);

            // The warning is loaded by key before a Localize call; both must match for the
            // insertion point to be right.
            int warningIndex = instructions.FindIndex(instruction =>
                instruction.opcode == OpCodes.Ldstr && instruction.operand as string == "$inventory_upgraderwarning");

            // The local that holds the selected item is found from the first get_ItemData call, or
            // ItemData field load, that is stored straight into a local.
            int itemDataLocal = -1;
            for (int index = 0; index < instructions.Count - 1; index++)
            {
                bool loadsItemData =
                    (instructions[index].operand is MethodBase method && method.Name == "get_ItemData")
                    || (instructions[index].operand is FieldInfo field && field.Name == "ItemData");
                if (loadsItemData && instructions[index + 1].IsStloc())
                {
                    itemDataLocal = IlHelpers.LocalIndex(instructions[index + 1]);
                    break;
                }
            }

            bool valid = warningIndex >= 0
                && warningIndex + 1 < instructions.Count
                && instructions[warningIndex + 1].operand is MethodBase localize
                && localize.Name == "Localize"
                && itemDataLocal >= 0;

            // On any mismatch the method is returned unchanged, so only the rate display is lost.
            if (!valid)
            {
                Plugin.Log.LogWarning(
                    "Could not find the upgrader warning in UpdateRecipe; the success rate will not be shown.");
                return instructions;
            }

            // Inserted just after the Localize call: the localized string stays on the stack,
            // ldarg.0 adds the InventoryGui instance and then the item local is loaded. AppendRate
            // consumes all three and leaves its longer string in place of the original.
            instructions.InsertRange(warningIndex + 2, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                IlHelpers.LoadLocal(itemDataLocal),
                new CodeInstruction(OpCodes.Call, AppendRateMethod)
            });

            return instructions;
        }
    }

    /// <summary>
    /// Spawns punishment enemies around the player after a failed Forge of Potential upgrade.
    /// </summary>
    public static class FailSpawner
    {
        /// <summary>
        /// Passed to ZoneSystem.GetSolidHeight when looking for ground at the spawn point.
        /// </summary>
        private const int GroundHeightMargin = 3;
        /// <summary>
        /// Ground is accepted only from 3 below to 1.5 above the player's height.
        /// </summary>
        private const float LowestGroundBelowPlayer = 3f;
        private const float HighestGroundAbovePlayer = 1.5f;
        private const float SpawnLift = 0.5f;
        /// <summary>
        /// One shared generator, so picks and angles don't repeat from equal seeds on quick calls.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        // Each bad config value warns once, not on every failed upgrade.
        private static readonly HashSet<string> warnedPrefabs = new HashSet<string>();

        private static void WarnOnce(string key, string message)
        {
            if (warnedPrefabs.Add(key))
            {
                Plugin.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// Names are trimmed and compared without case, so " Boar" and "boar" exclude the same
        /// creature.
        /// </summary>
        private static HashSet<string> GetExcludedNames()
        {
            HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string raw = Plugin.ExcludedCreatures?.Value;
            if (string.IsNullOrEmpty(raw))
            {
                return excluded;
            }
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0)
                {
                    excluded.Add(name);
                }
            }
            return excluded;
        }

        /// <summary>
        /// Turns a comma-separated prefab name list into GameObjects, skipping excluded names.
        /// Bad entries are warned about once, so the log is not flooded on every failure.
        /// </summary>
        private static List<GameObject> ResolvePrefabs(string nameList, HashSet<string> excluded)
        {
            List<GameObject> result = new List<GameObject>();
            if (string.IsNullOrEmpty(nameList))
            {
                return result;
            }

            // Duplicate names are kept, so they weight the random pick: "A,A,B" picks A two times
            // in three.
            foreach (string entry in nameList.Split(','))
            {
                string prefabName = entry.Trim();
                if (prefabName.Length == 0 || excluded.Contains(prefabName))
                {
                    continue;
                }
                // Relies on ZNetScene.instance being set; SpawnPunishmentEnemies checks this
                // before calling.
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    WarnOnce("missing:" + prefabName, "Creature '" + prefabName + "' not found; skipping it.");
                    continue;
                }
                if (prefab.GetComponent<Character>() == null)
                {
                    WarnOnce("notcreature:" + prefabName, "'" + prefabName + "' is not a creature; skipping it.");
                    continue;
                }
                result.Add(prefab);
            }
            return result;
        }

        public static void SpawnPunishmentEnemies()
        {
            try
            {
                if (!Plugin.SpawnEnemyOnFail.Value)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null)
                {
                    return;
                }

                HashSet<string> excluded = GetExcludedNames();

                // The pool is the biome list of the most recently defeated boss, when there is one.
                // Falls back to the configured list.
                List<GameObject> spawnList = null;
                // A null result means no boss biome list, which goes straight to the configured
                // list.
                string bossBiomeList = BossTracker.GetBossBiomePrefabList();
                if (bossBiomeList != null)
                {
                    spawnList = ResolvePrefabs(bossBiomeList, excluded);
                    if (spawnList.Count == 0)
                    {
                        // The warning is keyed on the whole list string, so each distinct list
                        // warns once.
                        WarnOnce("emptybiome:" + bossBiomeList,
                            "No spawnable creatures left in the last boss biome list after exclusions; " +
                            "using 'Enemy prefabs' instead.");
                    }
                }
                if (spawnList == null || spawnList.Count == 0)
                {
                    spawnList = ResolvePrefabs(Plugin.EnemyPrefabNames.Value, excluded);
                }
                if (spawnList.Count == 0)
                {
                    Plugin.Log.LogWarning("No valid enemy prefabs configured; nothing spawned.");
                    return;
                }

                // Each enemy gets its own prefab pick and angle; a count of zero or less spawns
                // nothing.
                for (int i = 0; i < Plugin.EnemyCount.Value; i++)
                {
                    GameObject prefab = spawnList[random.Next(spawnList.Count)];

                    // The angle is uniform around the player, at a fixed horizontal distance.
                    float angle = (float)(random.NextDouble() * Math.PI * 2.0);
                    float distance = Plugin.SpawnDistance.Value;
                    Vector3 position = player.transform.position + new Vector3(
                        Mathf.Cos(angle) * distance,
                        0f,
                        Mathf.Sin(angle) * distance
                    );

                    // Anchor to the ground, but never far below or above the player: over water or a cliff,
                    // placing the creature at the ground height would drown or drop it.
                    float playerY = player.transform.position.y;
                    // With the player at y 30, ground at 28 is used and the creature spawns at
                    // 28.5. Ground at 20 is too far down, so the creature spawns at 30.5.
                    if (ZoneSystem.instance != null
                        && ZoneSystem.instance.GetSolidHeight(position, out float groundY, GroundHeightMargin)
                        && groundY >= playerY - LowestGroundBelowPlayer
                        && groundY <= playerY + HighestGroundAbovePlayer)
                    {
                        position.y = groundY + SpawnLift;
                    }
                    else
                    {
                        position.y = playerY + SpawnLift;
                    }

                    // Instantiated with default rotation at the chosen point.
                    GameObject spawnedInstance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                    Character creature = spawnedInstance.GetComponent<Character>();
                    if (creature != null)
                    {
                        // SetLevel expects 1 (normal), 2 (star 1), 3 (star 2)
                        creature.SetLevel(Plugin.EnemyStars.Value + 1);
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Failed to spawn punishment enemy: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Adds the longer warning and fail-notification text the player sees when upgrading at a Forge.
    /// </summary>
    public static class LocalizationTweaks
    {
        /// <summary>
        /// Shared with the rate line, so both texts use the same size.
        /// </summary>
        internal const string TextSize = "100%";

        /// <summary>
        /// Keys have no leading "$", while the transpiler searches for
        /// "$inventory_upgraderwarning"; "$1" in the fail text is left in place for the game to
        /// fill.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "inventory_upgraderwarning", "<size=" + TextSize + ">Warning - Item could lose upgrades.</size>" },
            { "msg_upgrader_failed",       "<size=" + TextSize + ">$1 level was reduced!</size>" }
        };

        /// <summary>
        /// Reached by reflection, and null if no AddWord(string, string) exists.
        /// </summary>
        private static readonly MethodInfo AddWordMethod =
            AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
        private static readonly FieldInfo CacheField = AccessTools.Field(typeof(Localization), "m_cache");

        private static bool hasWarnedAboutMissingMethod;

        /// <summary>
        /// Adds or replaces both words, then calls EvictAll on the localization cache so strings
        /// cached before the change are not reused. The missing-method warning is logged once only.
        /// </summary>
        public static void Apply(Localization localization)
        {
            if (localization == null)
            {
                return;
            }
            if (AddWordMethod == null)
            {
                if (!hasWarnedAboutMissingMethod)
                {
                    hasWarnedAboutMissingMethod = true;
                    Plugin.Log.LogWarning("Localization.AddWord(string, string) not found; the crafting panel text was not changed.");
                }
                return;
            }
            try
            {
                foreach (KeyValuePair<string, string> translation in Translations)
                {
                    AddWordMethod.Invoke(localization, new object[] { translation.Key, translation.Value });
                }
                object cache = CacheField?.GetValue(localization);
                if (cache != null)
                {
                    AccessTools.Method(cache.GetType(), "EvictAll")?.Invoke(cache, null);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not add custom translations: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Reapplies the custom texts after every Localization.SetupLanguage call; Prepare turns the
    /// patch off when that method cannot be found.
    /// </summary>
    [HarmonyPatch]
    internal static class SetupLanguagePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Localization), "SetupLanguage");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(Localization __instance)
        {
            LocalizationTweaks.Apply(__instance);
        }
    }

}

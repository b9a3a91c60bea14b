/*
 * Patches the game's crafting routine with a Harmony prefix and a transpiler to change how item
 * upgrades are allowed, rolled and punished. The prefix runs on every call. It refuses blocked
 * upgrades through the gear filter and level cap, then clears the break chance of upgrader
 * materials. The transpiler rewrites the routine's IL once, when the patch is applied. It locates
 * the failure path by its "FAILED" string, swaps the level loss for GetLevelAfterFailure, and
 * inserts failure and enemy-spawn calls before that string. It then hooks the upgrade roll, the
 * success-path AddItem result and the localized messages, logging each hook it cannot match.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ForgeOfPotentialRedux
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        /// <summary>
        /// The field handles are read through ?., so a failed lookup makes Prefix see a null recipe
        /// or item instead of throwing.
        /// </summary>
        private static readonly FieldInfo CraftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        /// <summary>
        /// These method handles become call operands in the IL the transpiler emits.
        /// </summary>
        private static readonly MethodInfo LevelAfterFailureMethod = AccessTools.Method(typeof(DoCraftingPatch), nameof(GetLevelAfterFailure));
        private static readonly MethodInfo SpawnEnemiesMethod = AccessTools.Method(typeof(FailSpawner), nameof(FailSpawner.SpawnPunishmentEnemies));
        private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly MethodInfo AdjustRollMethod = AccessTools.Method(typeof(UpgradeOdds), nameof(UpgradeOdds.AdjustRoll));
        private static readonly MethodInfo SuccessMethod = AccessTools.Method(typeof(UpgradeOdds), nameof(UpgradeOdds.OnUpgradeSucceeded));
        private static readonly MethodInfo FailureMethod = AccessTools.Method(typeof(UpgradeOdds), nameof(UpgradeOdds.OnUpgradeFailed));
        private static readonly MethodInfo AppendNoticesMethod = AccessTools.Method(typeof(UpgradeOdds), nameof(UpgradeOdds.AppendNotices));

        /// <summary>
        /// Replaces the original `level - 2` on the failure path, receiving the local value that
        /// was being subtracted from, and never returns below 1.
        /// </summary>
        public static int GetLevelAfterFailure(int attemptedLevel)
        {
            if (Plugin.ResetToLevelOne.Value)
            {
                return 1;
            }

            // Example: attempted 5 with LevelsLostOnFail 1 gives max(1, 5-1-1) = 3, the same as
            // the original subtraction; attempted 2 with 3 lost gives max(1, -2) = 1.
            return Math.Max(1, attemptedLevel - 1 - Plugin.LevelsLostOnFail.Value);
        }

        // Refuses upgrades of the wrong gear type or past the level cap before the original runs.
        private static bool Prefix(InventoryGui __instance)
        {
            Recipe recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
            // Without a recipe or resource list the original runs untouched, and ApplyNoBreak is
            // skipped because it iterates m_resources.
            if (recipe == null || recipe.m_resources == null)
            {
                return true;
            }

            try
            {
                ItemDrop.ItemData upgradeItem = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
                if (GearFilter.IsBlocked(recipe, upgradeItem))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, GearFilter.BlockedMessage);
                    // Returning false skips the original DoCrafting entirely for this call.
                    return false;
                }

                // The cap is checked after the type filter, so the wrong item type never
                // prints a cap notice on top of its own refusal.
                if (LevelCap.IsBlocked(recipe, upgradeItem, out int maxLevel))
                {
                    // maxLevel comes from the out parameter of IsBlocked and is only meaningful
                    // when it returned true.
                    LevelCap.Notify(maxLevel);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Fail open: an error here must not lock the player out of upgrading.
                Plugin.Log.LogWarning($"Level cap check failed: {e.Message}");
            }

            // Also reached when the checks above threw, since the catch falls through to here.
            ApplyNoBreak(recipe);

            return true;
        }

        // Ensure there is no chance for the upgrading to break the material instead of level it up.
        private static void ApplyNoBreak(Recipe recipe)
        {
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement is null)
                    continue;

                if (requirement.m_upgraderResource)
                {
                    ItemDrop drop = requirement.m_resItem;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        // The value is written into the resource item's shared data and is not
                        // restored after the upgrade.
                        drop.m_itemData.m_shared.m_breakChance = -1;
                    }

                }
            }
        }

        // The upgrade roll is recognised either by the player's upgrade chance call
        // or by a float Random.Range call.
        private static bool IsUpgradeRoll(MethodBase method)
        {
            if (method == null)
            {
                return false;
            }

            if (method.Name == "GetItemUpgradeChance" && method.DeclaringType == typeof(Player))
            {
                return true;
            }

            // Only the two-argument float overload counts, so the int overload of Random.Range is
            // ignored.
            return method.Name == "Range" && method.DeclaringType == typeof(UnityEngine.Random)
                && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(float);
        }

        // Routes the computed upgrade chance through the configured modifiers.
        private static bool InsertBoostHook(List<CodeInstruction> instructions)
        {
            // The bound keeps i + 2 valid, because the hook is inserted before that instruction
            // and takes its labels.
            for (int i = 0; i < instructions.Count - 2; i++)
            {
                if (!(instructions[i].operand is MethodBase rollMethod) || !IsUpgradeRoll(rollMethod))
                {
                    continue;
                }

                // The roll result must be stored straight into a local, which the hook then reads
                // and overwrites.
                if (!instructions[i + 1].IsStloc())
                {
                    continue;
                }

                int chanceLocal = IlHelpers.LocalIndex(instructions[i + 1]);
                CodeInstruction loadInstance = new CodeInstruction(OpCodes.Ldarg_0);
                // Moving the labels makes branches that targeted the instruction after the store
                // land on ldarg.0, so the adjustment runs on every path that reaches that point.
                loadInstance.labels.AddRange(instructions[i + 2].labels);
                instructions[i + 2].labels.Clear();

                // Stack: the InventoryGui instance and the stored chance go into AdjustRoll, and
                // its result replaces the chance. Only the first matching roll is patched.
                instructions.InsertRange(i + 2, new[]
                {
                    loadInstance,
                    IlHelpers.LoadLocal(chanceLocal),
                    new CodeInstruction(OpCodes.Call, AdjustRollMethod),
                    IlHelpers.StoreLocal(chanceLocal)
                });
                return true;
            }

            return false;
        }

        // AddItem's result on the success path is the upgraded item, so the streak is written to it there.
        private static bool InsertSuccessHook(List<CodeInstruction> instructions)
        {
            // The match is a case-sensitive substring search, and the scan for AddItem starts at
            // the first such string.
            int successIndex = instructions.FindIndex(instruction => instruction.opcode == OpCodes.Ldstr
                                                                     && instruction.operand is string s && s.Contains("succeeded"));
            if (successIndex < 0)
            {
                return false;
            }

            // The add can sit past the success logging, so nothing is keyed to a fixed gap.
            for (int i = successIndex; i < instructions.Count - 1; i++)
            {
                if (!(instructions[i].operand is MethodBase addMethod) || addMethod.Name != "AddItem")
                {
                    continue;
                }

                if (!instructions[i + 1].IsStloc())
                {
                    continue;
                }

                int resultLocal = IlHelpers.LocalIndex(instructions[i + 1]);
                // The call consumes both values it pushes, leaving the stack as it was after the
                // store.
                instructions.InsertRange(i + 2, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    IlHelpers.LoadLocal(resultLocal),
                    new CodeInstruction(OpCodes.Call, SuccessMethod)
                });
                return true;
            }

            return false;
        }

        // Appends the mod's notices to the localized upgrade success and failure messages.
        private static int InsertNoticeHooks(List<CodeInstruction> instructions)
        {
            int inserted = 0;
            for (int i = 0; i < instructions.Count; i++)
            {
                if (instructions[i].opcode != OpCodes.Ldstr
                    || !(instructions[i].operand is string message)
                    || (message != "$msg_upgrader_success" && message != "$msg_upgrader_failed"))
                {
                    continue;
                }

                // The first Localize call after the key is hooked. AppendNotices then takes the
                // localized string from the stack and must leave a string in its place.
                for (int j = i + 1; j < instructions.Count; j++)
                {
                    if (!(instructions[j].operand is MethodBase method) || method.Name != "Localize")
                    {
                        continue;
                    }

                    instructions.Insert(j + 1, new CodeInstruction(OpCodes.Call, AppendNoticesMethod));
                    inserted++;
                    // Resuming past the inserted call stops the same Localize call from being
                    // matched twice.
                    i = j + 1;
                    break;
                }
            }

            return inserted;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> originalInstructions)
        {
            // Copied into a list so instructions can be inserted, removed and edited by index.
            List<CodeInstruction> instructions = new List<CodeInstruction>(originalInstructions);

            int failIndex = instructions.FindIndex(instruction => instruction.opcode == OpCodes.Ldstr
                                                                  && instruction.operand is string s && s.Contains("FAILED"));
            // When the failure string is missing, the IL is returned unchanged, so none of the
            // other hooks are applied either.
            if (failIndex < 0)
            {
                Plugin.Log.LogError("Game build differs from the one the mod was written for; transpiler skipped.");
                return instructions;
            }

            int patchedLevelLosses = 0;

            // Walk forward to the failure-path AddItem call.
            for (int i = failIndex; i < instructions.Count - 2; i++)
            {
                // The level-loss pattern is only searched between the failure string and the first
                // AddItem after it.
                if (instructions[i].operand is MethodBase method && method.Name == "AddItem")
                {
                    break;
                }

                // Look for the sequence that lowers the level:
                //   ldloc.* <levelLocal> ; ldc.i4.2 ; sub
                // and replace the subtraction with a call that computes the level after failure.
                if (instructions[i].IsLdloc() &&
                    instructions[i + 1].opcode == OpCodes.Ldc_I4_2 &&
                    instructions[i + 2].opcode == OpCodes.Sub)
                {
                    // Reusing the ldc.i4.2 object keeps any labels on it. The loaded local becomes
                    // the call's argument, and the int result takes the place of the sub. After
                    // RemoveAt the loop continues on the shifted list.
                    instructions[i + 1].opcode = OpCodes.Call;
                    instructions[i + 1].operand = LevelAfterFailureMethod;
                    instructions.RemoveAt(i + 2);
                    patchedLevelLosses++;
                }
            }

            if (patchedLevelLosses == 0)
            {
                Plugin.Log.LogWarning("Could not find the level loss in DoCrafting; failed upgrades will use the vanilla level loss.");
            }

            // Before the failure message, record the failure and spawn the punishment enemies.
            CodeInstruction loadInstance = new CodeInstruction(OpCodes.Ldarg_0);
            // Moving the labels lets branches into the failure message run these calls first. The
            // calls must leave the stack as they found it before the ldstr.
            loadInstance.labels.AddRange(instructions[failIndex].labels);
            instructions[failIndex].labels.Clear();
            // This insertion shifts every later index, which is why the following hooks search by
            // content rather than by saved positions.
            instructions.InsertRange(failIndex, new[]
            {
                loadInstance,
                new CodeInstruction(OpCodes.Call, FailureMethod),
                new CodeInstruction(OpCodes.Call, SpawnEnemiesMethod)
            });

            // Each remaining hook searches the list afresh, and a failed match only logs a
            // warning, leaving the rest of the patch in place.
            if (!InsertBoostHook(instructions))
            {
                Plugin.Log.LogWarning("Could not find the upgrade roll in DoCrafting; trophy boosts and the success penalty will not apply.");
            }

            if (!InsertSuccessHook(instructions))
            {
                Plugin.Log.LogWarning("Could not find the upgrade success in DoCrafting; success streaks will not be recorded.");
            }

            if (InsertNoticeHooks(instructions) == 0)
            {
                Plugin.Log.LogWarning("Could not find the upgrade messages in DoCrafting; trophy and streak notices will not be shown.");
            }

            return instructions;
        }
    }
}

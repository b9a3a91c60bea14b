/*
 * Turns Harmony `CodeInstruction`s into local-variable slot numbers and back, so a transpiler can
 * read which local an existing load or store uses and emit a matching load or store for that slot.
 * `LocalIndex` reads every encoding that `LoadLocal` and `StoreLocal` produce: the operandless
 * forms for slots 0 to 3, the `_S` forms with a byte operand, and the long forms with a 16-bit
 * operand.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRedux;

// IL helpers shared by the transpilers: read an instruction's local index and
// build load/store instructions for any local index.
internal static class IlHelpers
{
    /// <summary>
    /// The four short forms are recognised by opcode; for any other instruction only the operand
    /// decides, so the caller must pass a local load or store. A `LocalBuilder` operand gives its
    /// own index, and numeric operands of any width are widened to int, e.g. `Ldloc_S` with byte 7
    /// returns 7.
    /// </summary>
    public static int LocalIndex(this CodeInstruction instruction)
    {
        if (instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Stloc_0)
            return 0;
        if (instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Stloc_1)
            return 1;
        if (instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Stloc_2)
            return 2;
        if (instruction.opcode == OpCodes.Ldloc_3 || instruction.opcode == OpCodes.Stloc_3)
            return 3;
        return instruction.operand switch
        {
            LocalBuilder localBuilder => localBuilder.LocalIndex,
            byte b => b,
            sbyte sb => sb,
            short s => s,
            ushort us => us,
            int i => i,
            _ => throw new ArgumentException("Instruction does not reference a local variable: " + instruction),
        };
    }

    /// <summary>
    /// Picks the smallest encoding. For example, index 2 gives `Ldloc_2`, index 12 gives `Ldloc_S`
    /// 12, and index 300 gives `Ldloc` with a short operand of 300.
    /// </summary>
    public static CodeInstruction LoadLocal(int index) => index switch
    {
        0 => new CodeInstruction(OpCodes.Ldloc_0),
        1 => new CodeInstruction(OpCodes.Ldloc_1),
        2 => new CodeInstruction(OpCodes.Ldloc_2),
        3 => new CodeInstruction(OpCodes.Ldloc_3),
        _ when index <= byte.MaxValue => new CodeInstruction(OpCodes.Ldloc_S, (byte)index),
        _ => new CodeInstruction(OpCodes.Ldloc, (short)index),
    };

    /// <summary>
    /// Uses the same encoding choice as `LoadLocal`, so a value stored here and loaded there uses
    /// the same slot.
    /// </summary>
    public static CodeInstruction StoreLocal(int index) => index switch
    {
        0 => new CodeInstruction(OpCodes.Stloc_0),
        1 => new CodeInstruction(OpCodes.Stloc_1),
        2 => new CodeInstruction(OpCodes.Stloc_2),
        3 => new CodeInstruction(OpCodes.Stloc_3),
        _ when index <= byte.MaxValue => new CodeInstruction(OpCodes.Stloc_S, (byte)index),
        _ => new CodeInstruction(OpCodes.Stloc, (short)index),
    };
}

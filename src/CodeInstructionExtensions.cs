using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MinoNex;

internal static class CodeInstructionExtensions
{
    /// <summary>
    /// Turns the instruction into a call of the method, and returns the load that must come before
    /// it. The load takes over the instruction's labels and blocks, so branches into the
    /// instruction run both.
    /// </summary>
    internal static CodeInstruction ReplaceWithCall(this CodeInstruction instruction, OpCode load, MethodInfo method)
    {
        CodeInstruction loader = new CodeInstruction(load).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
        instruction.opcode = OpCodes.Call;
        instruction.operand = method;
        return loader;
    }
}

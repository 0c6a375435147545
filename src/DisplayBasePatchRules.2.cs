/*
 * Finds and rewrites one array store in a converter body that Mono.Cecil reads: the store of local
 * 11 into element 0 of local 10's baseSkins. FindStore first checks the method's shape and the
 * types of five locals. On any mismatch it throws and lists every local, so a body of another
 * shape is never patched. Rewrite then pushes locals 5, 7 and 9 and turns that stelem.ref into a
 * call. The helper gets the array, the slot, the value and those three locals, and it chooses what
 * to store.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Linq;

namespace SkinCloneCompatibility;

public static class DisplayBasePatchRules
{
    /// <summary>
    /// Only ldloc.s and ldloc are checked, because the indices looked up here are above 3 and so
    /// can never use the one-byte ldloc.0 to ldloc.3 forms.
    /// </summary>
    private static bool LoadLocal(Instruction instruction, int index)
        => instruction is not null
        && (instruction.OpCode == OpCodes.Ldloc_S || instruction.OpCode == OpCodes.Ldloc)
        && instruction.Operand is VariableDefinition variable
        && variable.Index == index;

    public static Instruction FindStore(MethodDefinition method)
    {
        if (!method.HasBody || method.Parameters.Count != 0
            || method.ReturnType.FullName != "System.Void"
            || method.Body.Variables.Count <= 11
            || method.Body.Variables[5].VariableType.FullName != "RoR2.ModelSkinController"
            || method.Body.Variables[7].VariableType.FullName != "RoR2.ModelSkinController"
            || method.Body.Variables[9].VariableType.FullName != "System.Int32"
            || method.Body.Variables[10].VariableType.FullName != "RoR2.SkinDef"
            || method.Body.Variables[11].VariableType.FullName != "RoR2.SkinDef")
            throw new InvalidOperationException("Unexpected display converter signature or locals: name="
                + method.Name + " parameters=" + method.Parameters.Count
                + " locals=" + (method.HasBody
                    ? string.Join(";", method.Body.Variables.Select(v => v.Index + ":" + v.VariableType.FullName))
                    : "<no body>"));

        // Reads backwards from each store and matches ldloc 10, ldfld baseSkins, ldc.i4.0, ldloc
        // 11, stelem.ref. The null-conditional steps stop safely at the first instructions of the
        // body.
        var sites = method.Body.Instructions.Where(i =>
            i.OpCode == OpCodes.Stelem_Ref && LoadLocal(i.Previous, 11)
            && i.Previous.Previous?.OpCode == OpCodes.Ldc_I4_0
            && i.Previous.Previous.Previous?.OpCode == OpCodes.Ldfld
            && i.Previous.Previous.Previous.Operand is FieldReference field
            && field.FullName == "RoR2.SkinDef[] RoR2.SkinDef::baseSkins"
            && LoadLocal(i.Previous.Previous.Previous.Previous, 10)).ToArray();
        if (sites.Length != 1) throw new InvalidOperationException("Expected exactly one audited base-skin store");
        var site = sites[0];
        // Rewrite inserts its loads before the store without moving branch targets, so a branch or
        // switch landing on the store would skip those loads and reach the call three arguments
        // short.
        if (method.Body.Instructions.Any(i => ReferenceEquals(i.Operand, site)
            || (i.Operand is Instruction[] targets && targets.Contains(site))))
            throw new InvalidOperationException("Unexpected branch target at store");
        return site;
    }

    public static void Rewrite(MethodDefinition method, MethodReference helper)
    {
        var site = FindStore(method);
        var il = method.Body.GetILProcessor();
        il.InsertBefore(site, Instruction.Create(OpCodes.Ldloc, method.Body.Variables[5]));
        il.InsertBefore(site, Instruction.Create(OpCodes.Ldloc, method.Body.Variables[7]));
        il.InsertBefore(site, Instruction.Create(OpCodes.Ldloc, method.Body.Variables[9]));
        // The instruction is changed in place, so its identity stays the same. The stack now holds
        // array, slot, value, local 5, local 7 and local 9, in the order of the helper's six
        // parameters.
        site.OpCode = OpCodes.Call;
        site.Operand = helper;
        // Six values sit on the stack at the call, so the limit is raised to at least 6.
        method.Body.MaxStackSize = Math.Max(method.Body.MaxStackSize, 6);
    }
}

/*
 * Rewrites one checked IL store in a parameterless display converter into a call to a supplied
 * helper. FindStore verifies the method's shape and finds exactly one store of local 11 into local
 * 10's baseSkins[0]. Rewrite then passes the helper the array, index and value already on the
 * stack, plus three more locals.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;

namespace SkinCloneCompatibility;

/// <summary>Cecil-level display-converter rewrite.</summary>
public static class DisplayBasePatchRules
{
    /// <summary>
    /// Only the ldloc and ldloc.s forms are matched; locals 10 and 11 have no one-byte ldloc form
    /// anyway.
    /// </summary>
    private static bool LoadLocal(Instruction instruction, int index)
        => instruction != null && (instruction.OpCode == OpCodes.Ldloc_S || instruction.OpCode == OpCodes.Ldloc)
            && instruction.Operand is VariableDefinition v && v.Index == index;
    public static Instruction FindStore(Mono.Cecil.MethodDefinition method)
    {
        if (!method.HasBody || method.Parameters.Count != 0 || method.ReturnType.FullName != "System.Void" || method.Body.Variables.Count <= 11
            || method.Body.Variables[5].VariableType.FullName != "RoR2.ModelSkinController" || method.Body.Variables[7].VariableType.FullName != "RoR2.ModelSkinController"
            || method.Body.Variables[9].VariableType.FullName != "System.Int32" || method.Body.Variables[10].VariableType.FullName != "RoR2.SkinDef"
            || method.Body.Variables[11].VariableType.FullName != "RoR2.SkinDef")
            throw new InvalidOperationException("Unexpected display converter signature or locals: name=" + method.Name
                + " parameters=" + method.Parameters.Count + " locals=" + (method.HasBody ? string.Join(";", method.Body.Variables.Select(v => v.Index + ":" + v.VariableType.FullName)) : "<no body>"));
        // Walks back from each stelem.ref, expecting ldloc 10, ldfld baseSkins, ldc.i4.0 and ldloc
        // 11 in that order.
        var stores = method.Body.Instructions.Where(i => i.OpCode == OpCodes.Stelem_Ref && LoadLocal(i.Previous, 11)
            && i.Previous.Previous?.OpCode == OpCodes.Ldc_I4_0 && i.Previous.Previous.Previous?.OpCode == OpCodes.Ldfld
            && i.Previous.Previous.Previous.Operand is Mono.Cecil.FieldReference f && f.FullName == "RoR2.SkinDef[] RoR2.SkinDef::baseSkins"
            && LoadLocal(i.Previous.Previous.Previous.Previous, 10)).ToArray();
        if (stores.Length != 1) throw new InvalidOperationException("Expected exactly one audited base-skin store");
        var site = stores[0];
        // A branch or switch that lands on the store would skip the loads Rewrite inserts before
        // it, so such layouts are refused.
        if (method.Body.Instructions.Any(i => ReferenceEquals(i.Operand, site) || (i.Operand is Instruction[] many && many.Contains(site))))
            throw new InvalidOperationException("Unexpected branch target at store");
        return site;
    }
    public static void Rewrite(Mono.Cecil.MethodDefinition method, Mono.Cecil.MethodReference helper)
    {
        var store = FindStore(method); var il = method.Body.GetILProcessor();
        il.InsertBefore(store, Instruction.Create(OpCodes.Ldloc, method.Body.Variables[5]));
        il.InsertBefore(store, Instruction.Create(OpCodes.Ldloc, method.Body.Variables[7]));
        il.InsertBefore(store, Instruction.Create(OpCodes.Ldloc, method.Body.Variables[9]));
        // The helper receives six stack values: the array, index 0, the skin, locals 5 and 7, then
        // local 9. It must return nothing so the stack ends as stelem.ref left it.
        store.OpCode = OpCodes.Call; store.Operand = helper; method.Body.MaxStackSize = Math.Max(method.Body.MaxStackSize, 6);
    }
}

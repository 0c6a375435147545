/*
 * Finds the UnityEngine.Object inequality calls in a skin-apply callback that the plugin
 * redirects, after checking the callback's shape. The caller gives the expected count, so one more
 * or one fewer comparison throws. Every failed check throws, and the plugin's hook then installs
 * nothing for that callback.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Linq;

namespace SkinCloneCompatibility;

public static class PatchRules
{
    private const string Inequality =
        "System.Boolean UnityEngine.Object::op_Inequality(UnityEngine.Object,UnityEngine.Object)";

    public static Instruction[] FindSites(MethodDefinition method, string owner, int expected)
    {
        // Only parameters 1 and 2 are checked, so parameter 0 may be of any type.
        if (!method.HasBody || method.ReturnType.FullName != "System.Void"
            || method.Parameters.Count != 3
            || method.Parameters[1].ParameterType.FullName != "RoR2.SkinDef"
            || method.Parameters[2].ParameterType.FullName != "UnityEngine.GameObject")
            throw new InvalidOperationException("Callback signature does not match audited target");

        var sites = method.Body.Instructions.Where(i =>
            i.OpCode == OpCodes.Call
            && i.Operand is MethodReference called
            && called.FullName == Inequality).ToArray();
        if (sites.Length != expected)
            throw new InvalidOperationException("Unexpected identity comparison count: " + sites.Length);
        foreach (var site in sites)
        {
            // The right operand of each comparison must come from a static, parameterless getter
            // on owner whose name is get_SkinDef plus an integer of at least 1. For get_SkinDef3,
            // the text after the 11-character prefix parses to 3 and passes. A bare get_SkinDef
            // fails to parse, and get_SkinDef0 gives 0, so both throw.
            if (site.Previous?.OpCode != OpCodes.Call
                || site.Previous.Operand is not MethodReference getter
                || getter.DeclaringType.FullName != owner
                || getter.ReturnType.FullName != "RoR2.SkinDef"
                || getter.HasThis || getter.Parameters.Count != 0
                || !getter.Name.StartsWith("get_SkinDef", StringComparison.Ordinal)
                || !int.TryParse(getter.Name.Substring(11), out var slot)
                || slot < 1)
                throw new InvalidOperationException("Unexpected registered-skin getter");
        }
        return sites;
    }
}

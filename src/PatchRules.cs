/*
 * Checks a void callback whose second and third parameters are a SkinDef and a GameObject. It must
 * call UnityEngine.Object inequality exactly the expected number of times, each call directly
 * after a numbered static SkinDef getter on the given owner type. It returns those comparison
 * calls or throws InvalidOperationException.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace SkinCloneCompatibility
{
    /// <summary>
    /// Finds the identity comparisons in a callback that test against the
    /// registered SkinDef getters.
    /// </summary>
    public static class PatchRules
    {
        private const string Inequality =
            "System.Boolean UnityEngine.Object::op_Inequality(UnityEngine.Object,UnityEngine.Object)";

        public static Instruction[] FindSites(MethodDefinition method, string owner, int expected)
        {
            // The first parameter's type is left unchecked.
            if (!method.HasBody ||
                method.ReturnType.FullName != "System.Void" ||
                method.Parameters.Count != 3 ||
                method.Parameters[1].ParameterType.FullName != "RoR2.SkinDef" ||
                method.Parameters[2].ParameterType.FullName != "UnityEngine.GameObject")
                throw new InvalidOperationException("Callback signature does not match audited target");

            var found = method.Body.Instructions.Where(i => {
                if (i.OpCode != OpCodes.Call) return false;
                var m = i.Operand as MethodReference;
                return m != null && m.FullName == Inequality;
            }).ToArray();

            // Any other count aborts, so an extra or missing comparison is never silently
            // accepted.
            if (found.Length != expected)
                throw new InvalidOperationException("Unexpected identity comparison count: " + found.Length);

            foreach (var i in found)
            {
                // The getter call pushes last, so its result is the comparison's second operand.
                var m = i.Previous?.Operand as MethodReference;
                int index;
                // Substring(11) drops the 11-character get_SkinDef prefix, so get_SkinDef3 gives
                // 3; a bare get_SkinDef fails to parse and get_SkinDef0 fails the index check.
                if (i.Previous?.OpCode != OpCodes.Call ||
                    m == null ||
                    m.DeclaringType.FullName != owner ||
                    m.ReturnType.FullName != "RoR2.SkinDef" ||
                    m.HasThis || m.Parameters.Count != 0 ||
                    !m.Name.StartsWith("get_SkinDef", StringComparison.Ordinal) ||
                    !int.TryParse(m.Name.Substring(11), out index) ||
                    index < 1)
                    throw new InvalidOperationException("Unexpected registered-skin getter");
            }

            // Returned in instruction order.
            return found;
        }
    }
}

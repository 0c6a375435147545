/*
 * Calls the plug-in's rules directly on fixtures and hand-built IL. PatchRules.FindSites must find
 * the four comparisons against registered-skin getters in the fixture callback, and reject altered
 * getters or signatures. CloneRule and BaseSkinRule decide when a skin is the clone of a
 * registered skin or of an intended base. DisplayBasePatchRules must find the single base-skin
 * store in the 1.4.11 converter shape and turn it into a StoreDisplayBase call.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using Xunit;
using static SkinCloneCompatibility.Tests.Host;

namespace SkinCloneCompatibility.Tests;

/// <summary>
/// The rules the plug-in rests on, called directly.
/// </summary>
public class RuleTests
{
    private const string Owner = "FemmeBandit12G.FemmeBandit12GPlugin";

    /// <summary>
    /// Reads the fixture module again on every call, so each case can alter its own copy without
    /// affecting the others.
    /// </summary>
    private static MethodDefinition Callback()
        => ModuleDefinition.ReadModule(Path("FemmeBandit12G")).GetType(Owner).Methods.Single(m => m.Name == "SkinDefApply");

    [Fact]
    public void FindSitesAcceptsOnlyComparisonsAgainstSkinGettersInTheAuditedSignature()
    {
        // Sites come back in getter order, get_SkinDef1 to get_SkinDef4, and each site is the
        // instruction right after its getter.
        var sites = FindSites(Callback());
        Assert.Equal(new[] { "get_SkinDef1", "get_SkinDef2", "get_SkinDef3", "get_SkinDef4" },
            sites.Select(s => ((MethodReference)s.Previous.Operand).Name));

        var zero = Callback();
        var getter = (MethodReference)FindSites(zero)[0].Previous.Operand;
        // Renaming the first getter to get_SkinDef0 must be rejected, as must replacing the getter
        // instruction's opcode with ldnull.
        FindSites(zero)[0].Previous.Operand = new MethodReference("get_SkinDef0", getter.ReturnType, getter.DeclaringType);
        Assert.Equal("Unexpected registered-skin getter", Assert.Throws<InvalidOperationException>(() => FindSites(zero)).Message);

        var loaded = Callback();
        FindSites(loaded)[0].Previous.OpCode = OpCodes.Ldnull;
        Assert.Equal("Unexpected registered-skin getter", Assert.Throws<InvalidOperationException>(() => FindSites(loaded)).Message);

        var signature = Callback();
        // Changing the third parameter's type to object breaks the audited signature, and
        // FindSites refuses it.
        signature.Parameters[2].ParameterType = signature.Module.TypeSystem.Object;
        Assert.Equal("Callback signature does not match audited target", Assert.Throws<InvalidOperationException>(() => FindSites(signature)).Message);
    }

    /// <summary>
    /// Every FindSites case expects the owner type above and exactly four sites.
    /// </summary>
    private static Instruction[] FindSites(MethodDefinition method) => PatchRules.FindSites(method, Owner, 4);

    /// <summary>
    /// A negative index, empty tokens or a candidate without the (Clone) suffix fails. Index 0 with
    /// equal tokens and one suffix matches.
    /// </summary>
    [Theory]
    [InlineData(-1, -1, "TOKEN", "TOKEN", "A(Clone)", "A", false)]
    [InlineData(1, 1, "", "", "A(Clone)", "A", false)]
    [InlineData(1, 1, "TOKEN", "TOKEN", "A", "A", false)]
    [InlineData(0, 0, "TOKEN", "TOKEN", "A(Clone)", "A", true)]
    public void CloneRuleNeedsIndexTokenAndCloneSuffix(int candidateIndex, int registeredIndex, string candidateToken,
        string registeredToken, string candidateName, string registeredName, bool matches)
        => Assert.Equal(matches, CloneRule.Matches(candidateIndex, registeredIndex, candidateToken, registeredToken, candidateName, registeredName));

    /// <summary>
    /// The display name must be the source name plus exactly one (Clone). A doubled suffix, an
    /// empty name or token, or a token mismatch fails.
    /// </summary>
    [Theory]
    [InlineData("A", "TOKEN", "A(Clone)", "TOKEN", true)]
    [InlineData("A", "TOKEN", "A(Clone)(Clone)", "TOKEN", false)]
    [InlineData("", "", "(Clone)", "", false)]
    [InlineData("A", "", "A", "", false)]
    [InlineData("A", "TOKEN", "A", "OTHER", false)]
    public void BaseSkinRuleTakesOneCloneSuffixAndNoEmptyNameOrToken(string sourceName, string sourceToken,
        string displayName, string displayToken, bool matches)
        => Assert.Equal(matches, BaseSkinRule.Matches(sourceName, sourceToken, displayName, displayToken));

    /// <summary>
    /// The 1.4.11 converter's locals, with the store "local10.baseSkins[0] = local11".
    /// </summary>
    private static MethodDefinition Converter1411(Type local9 = null, int stores = 1)
    {
        var o = typeof(object);
        // Twelve locals, of which only 5, 7, 9, 10 and 11 are typed. local9 can be swapped to
        // break the locals check, and stores can be repeated to break the one-store rule.
        var method = Method(o, o, o, o, o, typeof(ModelSkinController), o, typeof(ModelSkinController), o, local9 ?? typeof(int), typeof(SkinDef), typeof(SkinDef));
        var il = method.Body.GetILProcessor();
        for (int i = 0; i < stores; i++)
        {
            // One store is "load 10, ldfld baseSkins, ldc.i4.0, load 11, stelem.ref", so with a
            // single store the stelem sits at index 4.
            il.Append(Load(method, 10));
            il.Append(Instruction.Create(OpCodes.Ldfld, Field<SkinDef>(method, "baseSkins")));
            il.Append(Instruction.Create(OpCodes.Ldc_I4_0));
            il.Append(Load(method, 11));
            il.Append(Instruction.Create(OpCodes.Stelem_Ref));
        }
        il.Append(Instruction.Create(OpCodes.Ret));
        return method;
    }

    [Fact]
    public void DisplayBaseRewriteTurnsTheOneStoreIntoTheHelperCall()
    {
        var method = Converter1411();
        var store = method.Body.Instructions[4];
        // The stelem is edited in place into the call, and three loads are inserted before it.
        // Indices 3 to 6 then hold locals 11, 5, 7 and 9: fallback, body, display and index for
        // StoreDisplayBase.
        DisplayBasePatchRules.Rewrite(method, Helper(method, "StoreDisplayBase"));
        Assert.Equal(OpCodes.Call, store.OpCode);
        Assert.Equal("StoreDisplayBase", ((MethodReference)store.Operand).Name);
        Assert.Equal(new[] { 11, 5, 7, 9 }, method.Body.Instructions.Skip(3).Take(4).Select(i => ((VariableDefinition)i.Operand).Index));

        Assert.StartsWith("Unexpected display converter signature or locals",
            Assert.Throws<InvalidOperationException>(() => DisplayBasePatchRules.FindStore(Converter1411(typeof(object)))).Message);
        Assert.Equal("Expected exactly one audited base-skin store",
            Assert.Throws<InvalidOperationException>(() => DisplayBasePatchRules.FindStore(Converter1411(stores: 2))).Message);
        var branched = Converter1411();
        // A branch that lands on the store is refused, because it would jump past the loads
        // inserted before it and the call would find too few arguments.
        branched.Body.GetILProcessor().InsertBefore(branched.Body.Instructions[0], Instruction.Create(OpCodes.Brfalse, branched.Body.Instructions[4]));
        Assert.Equal("Unexpected branch target at store", Assert.Throws<InvalidOperationException>(() => DisplayBasePatchRules.FindStore(branched)).Message);
    }
}

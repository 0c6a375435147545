/*
 * Checks the plug-in's handling of the R2API.Skins 1.4.14 converter, from adapter selection to the
 * final base links. ColorAdapterSelector must pick an adapter only for an exact name, version and
 * hash pair. DisplayBasePatchRules1414.Rewrite must turn a hand-built converter body into calls to
 * the capture and finalize helpers. DeferredBaseMapping, fed by CaptureDisplayBase and resolved by
 * FinalizeDisplayBase or Complete, must point each clone's base at the clone of its intended base,
 * or keep the converter's fallback and give a reason. Tests that log start the plug-in with Awake
 * and stop it with OnDestroy.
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
/// The R2API.Skins 1.4.14 display base-skin fix: the adapter choice, the converter rewrite, the
/// helpers it calls and the mapping they drive.
/// </summary>
public class DisplayBase1414Tests
{
    /// <summary>
    /// SHA-256 strings that the selector pairs with versions 1.4.11 and 1.4.14. They are compared
    /// exactly as written, so a lowercase copy is rejected.
    /// </summary>
    private const string Hash1411 = "9A67B1D407604A5AA3D710DEA3DF248152B62E7D5CA029F80127F96937F47C08";
    private const string Hash1414 = "D47FD41D65319D07EDA4D7173AF4016783D691F153C44342E6425828406C6B1B";

    /// <summary>
    /// Changing the version, hash or assembly name throws instead of falling back to another
    /// adapter.
    /// </summary>
    [Fact]
    public void OnlyTheAuditedVersionAndHashPairsSelectAnAdapter()
    {
        Assert.Equal(ColorAdapter.Skins1411, ColorAdapterSelector.Select("R2API.Skins", new Version(1, 4, 11, 0), Hash1411));
        Assert.Equal(ColorAdapter.Skins1414, ColorAdapterSelector.Select("R2API.Skins", new Version(1, 4, 14, 0), Hash1414));
        Assert.Throws<InvalidOperationException>(() => ColorAdapterSelector.Select("R2API.Skins", new Version(1, 4, 14, 0), Hash1411));
        Assert.Throws<InvalidOperationException>(() => ColorAdapterSelector.Select("R2API.Skins", new Version(1, 4, 14, 0), Hash1414.ToLowerInvariant()));
        Assert.Throws<InvalidOperationException>(() => ColorAdapterSelector.Select("R2API.Colors", new Version(1, 4, 14, 0), Hash1414));
    }

    /// <summary>
    /// The 1.4.14 converter's shape for one body: allocate ordered, clone, store the fallback base,
    /// place the clone and publish ordered to the display controller.
    /// </summary>
    private static MethodDefinition Converter1414()
    {
        // These are the method's locals in order, as the loads below and the helper arguments in
        // the later tests show: 0 body controller, 1 display controller, 2 ordered array, 3 index,
        // 4 clone, 5 fallback base.
        var method = Method(typeof(ModelSkinController), typeof(ModelSkinController), typeof(SkinDef[]), typeof(int), typeof(SkinDef), typeof(SkinDef));
        var skins = Field<ModelSkinController>(method, "skins");
        var skinDef = method.Module.ImportReference(typeof(SkinDef));
        var instantiate = method.Module.ImportReference(typeof(UnityEngine.Object).GetMethod("Instantiate").MakeGenericMethod(typeof(SkinDef)));
        var il = method.Body.GetILProcessor();
        // Positions matter to the rewrite test: the baseSkins store (stelem.ref after ldc.i4.0 and
        // local 5) lands at index 16, and the stfld that publishes local 2 into local 1 lands at
        // index 23.
        foreach (var instruction in new[]
        {
            Load(method, 0), Instruction.Create(OpCodes.Ldfld, skins), Instruction.Create(OpCodes.Ldlen), Instruction.Create(OpCodes.Conv_I4),
            Instruction.Create(OpCodes.Newarr, skinDef), Instruction.Create(OpCodes.Stloc, method.Body.Variables[2]),
            Load(method, 0), Instruction.Create(OpCodes.Ldfld, skins), Load(method, 3), Instruction.Create(OpCodes.Ldelem_Ref),
            Instruction.Create(OpCodes.Call, instantiate), Instruction.Create(OpCodes.Stloc, method.Body.Variables[4]),
            Load(method, 4), Instruction.Create(OpCodes.Ldfld, Field<SkinDef>(method, "baseSkins")), Instruction.Create(OpCodes.Ldc_I4_0),
            Load(method, 5), Instruction.Create(OpCodes.Stelem_Ref),
            Load(method, 2), Load(method, 3), Load(method, 4), Instruction.Create(OpCodes.Stelem_Ref),
            Load(method, 1), Load(method, 2), Instruction.Create(OpCodes.Stfld, skins),
            Instruction.Create(OpCodes.Ret),
        }) il.Append(instruction);
        return method;
    }

    [Fact]
    public void RewriteCapturesTheStoreAndFinalizesBeforePublication()
    {
        var method = Converter1414();
        // The test keeps the instruction objects themselves, so after the rewrite it can check
        // that the store was edited in place into the call, and find the finalize call relative to
        // publication.
        var store = method.Body.Instructions[16];
        var publish = method.Body.Instructions[23];
        DisplayBasePatchRules1414.Rewrite(method, Helper(method, "CaptureDisplayBase"), Helper(method, "FinalizeDisplayBase"));

        var list = method.Body.Instructions;
        Assert.Equal(OpCodes.Call, store.OpCode);
        Assert.Equal("CaptureDisplayBase", ((MethodReference)store.Operand).Name);
        // The four loads before the capture call push body, ordered, index and clone (locals 0, 2,
        // 3 and 4). They follow the bases array, slot and fallback already on the stack, in
        // CaptureDisplayBase's argument order.
        Assert.Equal(new[] { 0, 2, 3, 4 }, list.Skip(list.IndexOf(store) - 4).Take(4).Select(i => ((VariableDefinition)i.Operand).Index));
        var finalize = list[list.IndexOf(publish) - 3];
        Assert.Equal("FinalizeDisplayBase", ((MethodReference)finalize.Operand).Name);
        // Finalize sits between "ldloc 0; ldloc 2" and the "ldloc 1; ldloc 2" that feed the stfld,
        // so the mapping completes before the display controller receives the ordered array.
        Assert.Equal(new[] { 0, 2, 1, 2 }, new[] { finalize.Previous.Previous, finalize.Previous, finalize.Next, finalize.Next.Next }
            .Select(i => ((VariableDefinition)i.Operand).Index));

        // A fresh converter is needed because the first one is already rewritten. StoreDisplayBase
        // has the wrong signature for the capture role and must be refused.
        var other = Converter1414();
        Assert.Equal("Unexpected color helper signature", Assert.Throws<InvalidOperationException>(() =>
            DisplayBasePatchRules1414.Rewrite(other, Helper(other, "StoreDisplayBase"), Helper(other, "FinalizeDisplayBase"))).Message);
    }

    [Fact]
    public void CapturedCloneInheritsTheCloneOfItsIntendedBase()
    {
        var first = Skin("First");
        var second = Skin("Second", "TOKEN", 2, first);
        var body = new ModelSkinController { skins = new[] { first, second } };
        var display = new ModelSkinController();
        var ordered = new SkinDef[body.skins.Length];
        var plugin = new Plugin();
        Capture(() => Send(plugin, "Awake"));

        // Repeats the converter by hand: clone each body skin, capture the base store only when
        // the clone has a base slot, place the clone, then finalize before publishing.
        var log = Capture(() =>
        {
            for (int index = 0; index < body.skins.Length; index++)
            {
                var clone = UnityEngine.Object.Instantiate(body.skins[index]);
                if (clone.baseSkins.Length > 0) Plugin.CaptureDisplayBase(clone.baseSkins, 0, first, body, ordered, index, clone);
                ordered[index] = clone;
            }
            Plugin.FinalizeDisplayBase(body, ordered);
            display.skins = ordered;
        });
        Send(plugin, "OnDestroy");

        // The clone of second now inherits from the clone of first, while the body skin second
        // still names first as its base.
        Assert.Same(ordered[0], ordered[1].baseSkins[0]);
        Assert.Same(first, second.baseSkins[0]);
        Assert.Contains("BASE INHERIT skin=Second intended=First fallback=First mapped=First(Clone)", log);
    }

    /// <summary>
    /// Skins serve as their own keys, a candidate matches an intended base by BaseSkinRule on name
    /// and token, and bases are read and written through baseSkins.
    /// </summary>
    private static DeferredBaseMapping<SkinDef> Mapping(SkinDef[] body, SkinDef[] ordered)
        => new(body, ordered, skin => skin,
            (intended, candidate) => BaseSkinRule.Matches(intended.name, intended.nameToken, candidate.name, candidate.nameToken),
            skin => skin.baseSkins, (skin, bases) => skin.baseSkins = bases);

    [Fact]
    public void MappingKeepsTheFallbackWhenTheTargetIsAmbiguousOrTheGraphCycles()
    {
        var fallback = Skin("Fallback");
        var first = Skin("First");
        var second = Skin("Second", "TOKEN", 2, first);
        // The ordered array has a null slot and two entries with the same clone name, so the
        // intended base First has two candidates and stays unresolved.
        var ambiguous = new[] { null, UnityEngine.Object.Instantiate(second), Skin("First(Clone)"), Skin("First(Clone)") };
        var mapping = Mapping(new[] { first, second, Skin("Third"), Skin("Fourth") }, ambiguous);
        mapping.Capture(1, ambiguous[1], ambiguous[1].baseSkins, 0, fallback);
        var outcome = Assert.Single(mapping.Complete());
        Assert.False(outcome.Applied);
        Assert.Equal("unmapped-dependency:ambiguous-target", outcome.Reason);
        Assert.Same(fallback, ambiguous[1].baseSkins[0]);

        // a and b name each other as bases, so every outcome is an unapplied inheritance-cycle
        // whose mapped value is the fallback.
        var a = Skin("A", "TOKEN_A");
        var b = Skin("B", "TOKEN_B", 2, a);
        a.baseSkins = new[] { b };
        var cycle = new[] { UnityEngine.Object.Instantiate(a), UnityEngine.Object.Instantiate(b) };
        mapping = Mapping(new[] { a, b }, cycle);
        for (int i = 0; i < 2; i++) mapping.Capture(i, cycle[i], cycle[i].baseSkins, 0, fallback);
        Assert.All(mapping.Complete(), o => Assert.Equal(("inheritance-cycle", false, fallback), (o.Reason, o.Applied, o.Mapped)));
    }

    [Fact]
    public void MappingReportsNoDeclaredBaseAndRefusesLateOrBodyCaptures()
    {
        var fallback = Skin("Fallback");
        var bare = Skin("Bare");
        // The body skin has no baseSkins array, so the outcome is no-declared-base even though its
        // clone holds a one-slot array.
        bare.baseSkins = null;
        var clone = UnityEngine.Object.Instantiate(bare);
        clone.baseSkins = new SkinDef[1];
        var mapping = Mapping(new[] { bare }, new[] { clone });
        // Passing a body skin where the clone belongs throws, so the mapping never writes into
        // registered skins.
        Assert.Equal("Refusing to mutate a body skin", Assert.Throws<InvalidOperationException>(() =>
            mapping.Capture(0, bare, new SkinDef[1], 0, fallback)).Message);
        mapping.Capture(0, clone, clone.baseSkins, 0, fallback);

        var outcome = Assert.Single(mapping.Complete());
        Assert.Equal(("no-declared-base", false, fallback), (outcome.Reason, outcome.Applied, outcome.Mapped));
        // After Complete, a capture at the same index with a new instance is refused.
        Assert.Equal("Invalid/duplicate clone capture", Assert.Throws<InvalidOperationException>(() =>
            mapping.Capture(0, UnityEngine.Object.Instantiate(clone), clone.baseSkins, 0, fallback)).Message);
    }
}

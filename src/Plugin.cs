/*
 * Installs IL hooks in memory for each assembly the domain already holds or loads later. One hook
 * goes on the skins library's main-menu converter, so each display skin's base skins point to the
 * display skins at the matching body indices. Other hooks go on listed skin-apply callbacks, so a
 * "(Clone)" copy counts as the registered skin. The load event queues assemblies, and Awake and
 * each Update drain the queue. A listed callback is patched only when its file's SHA256 equals the
 * listed value. The public static helpers are the call targets that the rewritten IL uses, and
 * they log through the static instance.
 */
using BepInEx;
using Mono.Cecil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace SkinCloneCompatibility;

[BepInPlugin("local.skin.clonecompatibility", "Skin Clone Compatibility", "0.2.1")]
[BepInDependency("Jallanor.DynamicSkinsFix", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The static helpers that patched IL calls have no plugin reference, so they read this field.
    /// It is null before Awake and after OnDestroy, and the helpers then skip logging.
    /// </summary>
    private static Plugin instance;
    /// <summary>
    /// The AssemblyLoad handler fills this queue on whatever thread loads an assembly, which is why
    /// it is concurrent. Only Drain empties it.
    /// </summary>
    private readonly ConcurrentQueue<Assembly> pending = new();
    /// <summary>
    /// An assembly can be queued twice, once from the listing in Awake and once from the load
    /// event; this set makes sure it is handled only once.
    /// </summary>
    private readonly HashSet<Assembly> inspected = new();
    /// <summary>
    /// Holds every installed hook so that OnDestroy can dispose them and remove the patches.
    /// </summary>
    private readonly List<ILHook> hooks = new();
    /// <summary>
    /// Holds the token and index keys that AreDifferentSkins has already logged, so a repeated
    /// clone match does not log again.
    /// </summary>
    private readonly HashSet<string> accepted = new();

    private void Awake()
    {
        instance = this;
        // The handler is subscribed before the assemblies are listed, so an assembly that loads in
        // between is queued at least once. Duplicates are dropped in Drain.
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) pending.Enqueue(assembly);
        Drain();
        Logger.LogInfo("Ready. Original files unchanged; audited clone comparisons and display base-skin conversion are patched in memory. Runtime visuals still require verification.");
    }
    private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e) => pending.Enqueue(e.LoadedAssembly);
    /// <summary>
    /// Assemblies loaded since the last frame are processed here.
    /// </summary>
    private void Update() => Drain();
    private void Drain()
    {
        while (pending.TryDequeue(out var assembly))
        {
            // Dynamic assemblies have no file on disk to hash, so they are skipped.
            if (!inspected.Add(assembly) || assembly.IsDynamic) continue;
            // The skins library gets its own patch whether or not it has entries in Targets. That
            // call catches its own errors.
            if (assembly.GetName().Name == "R2API.Skins") InstallDisplayBaseFix(assembly);
            // One assembly can have several entries, for example eight callbacks that share one
            // file hash.
            var targets = Targets.All.Where(t => t.Assembly == assembly.GetName().Name).ToArray();
            if (targets.Length == 0) continue;
            // An error while reading the file is logged for this assembly only, and the loop goes
            // on to the next one in the queue.
            try
            {
                string hash;
                // BitConverter.ToString gives uppercase hex pairs joined by dashes. Removing the
                // dashes gives the 64-character uppercase form that the entries use for ordinal
                // comparison.
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(assembly.Location))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                // If any entry's hash differs from the computed one, no callback of this assembly
                // is patched.
                if (targets.Any(t => t.Sha256 != hash)) { Logger.LogWarning("SKIP " + assembly.GetName().Name + " SHA256=" + hash + "; this build has not been audited. Do not combine with the earlier replacement Commando DLL."); continue; }
                foreach (var target in targets) Install(assembly, target);
            }
            catch (Exception error) { Logger.LogError("Could not inspect " + assembly.GetName().Name + ": " + error); }
        }
    }

    private void InstallDisplayBaseFix(Assembly assembly)
    {
        // Declared outside the try so that a hook created before a failure can be disposed in the
        // catch.
        ILHook hook = null;
        try
        {
            // A version/hash pair other than the audited 1.4.11 and 1.4.14 builds throws, and the
            // catch below only logs, leaving the menu converter unpatched.
            string hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(assembly.Location)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            var adapter = ColorAdapterSelector.Select(assembly.GetName().Name, assembly.GetName().Version, hash);
            // Passing true makes GetType throw when the type is missing, and the catch below
            // handles that.
            var type = assembly.GetType("R2API.Skins", true);
            var method = type.GetMethod("OnMainMenuInitialized", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException("R2API.Skins.OnMainMenuInitialized");
            hook = new ILHook(method, il =>
            {
                // Imports a public static method of this class into the patched module, so the
                // rewritten instructions can call it.
                MethodReference Helper(string name) => il.Method.Module.ImportReference(
                    typeof(Plugin).GetMethod(name, BindingFlags.Public | BindingFlags.Static));
                // The Skins1411 adapter gets the single-call rewrite into StoreDisplayBase. Any
                // other adapter gets the capture and finalize pair.
                if (adapter == ColorAdapter.Skins1411) DisplayBasePatchRules.Rewrite(il.Method, Helper("StoreDisplayBase"));
                else DisplayBasePatchRules1414.Rewrite(il.Method, Helper("CaptureDisplayBase"), Helper("FinalizeDisplayBase"));
            });
            hooks.Add(hook);
            Logger.LogInfo("PATCH R2API.Skins::OnMainMenuInitialized preserve original base-skin mapping (1 store, " + adapter + ")");
        }
        catch (Exception error) { hook?.Dispose(); Logger.LogError("SKIP display base-skin fix: " + error); }
    }

    /// <summary>
    /// Its parameters follow the stack that the rewritten store leaves: array, slot (pushed as 0),
    /// the converter's value, then locals 5, 7 and 9 as body, display and source index. Each call
    /// writes the slot once, with either a mapped display skin or the fallback.
    /// </summary>
    public static void StoreDisplayBase(SkinDef[] bases, int slot, SkinDef fallback,
        ModelSkinController body, ModelSkinController display, int sourceIndex)
    {
        var result = fallback;
        SkinDef source = null;
        SkinDef intended = null;
        // Unity's bool conversion is also false for destroyed objects. If any check fails, result
        // stays as the fallback.
        if (body && display && body.skins != null && display.skins != null
            && sourceIndex >= 0 && sourceIndex < body.skins.Length)
        {
            source = body.skins[sourceIndex];
            if (source && source.baseSkins != null && slot >= 0 && slot < source.baseSkins.Length)
            {
                intended = source.baseSkins[slot];
                // The intended base is found by its position among the body skins, and the display
                // skin at that same index is taken as its counterpart.
                int intendedIndex = intended ? Array.IndexOf(body.skins, intended) : -1;
                if (intendedIndex >= 0 && intendedIndex < display.skins.Length)
                {
                    var mapped = display.skins[intendedIndex];
                    // For example, take intended "Default" at body index 1 and display.skins[1]
                    // named "Default(Clone)" with the same token. BaseSkinRule accepts the pair,
                    // so that clone is stored instead of the fallback.
                    if (mapped && (mapped == intended || BaseSkinRule.Matches(
                        intended.name, intended.nameToken, mapped.name, mapped.nameToken))) result = mapped;
                }
            }
        }
        // The slot is written here on every path, just as the replaced store wrote it.
        bases[slot] = result;
        // A changed value is logged as inherited. A warning appears only when an intended base
        // differs from the fallback and the fallback does not match it under BaseSkinRule.
        var self = instance;
        // When result differs from fallback, both source and intended were set on the path
        // that assigned it.
        if (self != null && result != fallback)
            self.Logger.LogInfo("BASE INHERIT skin=" + source.name
                + " intended=" + intended.name + " fallback=" + (fallback ? fallback.name : "<null>")
                + " mapped=" + result.name);
        else if (self != null && intended && intended != fallback)
            if (!BaseSkinRule.Matches(intended.name, intended.nameToken, fallback ? fallback.name : null,
                fallback ? fallback.nameToken : null))
                self.Logger.LogWarning("BASE MAP SKIP skin=" + source.name
                    + " intended=" + intended.name + "; keeping converter fallback");
    }

    /// <summary>
    /// The 1.4.14 converter's mapping for each ordered array, made at its first capture and
    /// forgotten when finalized.
    /// </summary>
    private static readonly Dictionary<SkinDef[], DeferredBaseMapping<SkinDef>> mappings = new();

    /// <summary>
    /// Replaces the 1.4.14 converter's stelem.ref; when the capture throws, the slot gets the
    /// fallback, the value the converter would have stored.
    /// </summary>
    public static void CaptureDisplayBase(SkinDef[] bases, int slot, SkinDef fallback,
        ModelSkinController body, SkinDef[] ordered, int sourceIndex, SkinDef clone)
    {
        try
        {
            // Arrays are keyed by reference, so each ordered array instance has its own mapping.
            // The first capture builds the mapping from the body's skins, with BaseSkinRule as the
            // match test and accessors that read and replace baseSkins. Later captures for the
            // same array reuse it.
            if (!mappings.TryGetValue(ordered, out var mapping))
                mappings.Add(ordered, mapping = new DeferredBaseMapping<SkinDef>(body.skins, ordered, skin => skin,
                    (intended, candidate) => BaseSkinRule.Matches(intended.name, intended.nameToken, candidate.name, candidate.nameToken),
                    skin => skin.baseSkins, (skin, skinBases) => skin.baseSkins = skinBases));
            mapping.Capture(sourceIndex, clone, bases, slot, fallback);
        }
        catch (Exception error)
        {
            bases[slot] = fallback;
            instance?.Logger.LogWarning("BASE CAPTURE SKIP skin=" + (clone ? clone.name : "<null>") + ": " + error.Message
                + "; keeping converter fallback");
        }
    }

    /// <summary>
    /// Called just before display.skins = ordered: maps each captured clone's base, once all clones
    /// of that body exist.
    /// </summary>
    public static void FinalizeDisplayBase(ModelSkinController body, SkinDef[] ordered)
    {
        // An array with no captures has no mapping. Remove also drops the entry, so the dictionary
        // no longer holds the array.
        if (!mappings.Remove(ordered, out var mapping)) return;
        var self = instance;
        // Outcomes that were not applied and have no intended base are not logged.
        foreach (var outcome in mapping.Complete())
        {
            if (self != null && outcome.Applied)
                self.Logger.LogInfo("BASE INHERIT skin=" + outcome.Source.name + " intended=" + outcome.Intended.name
                    + " fallback=" + (outcome.Fallback ? outcome.Fallback.name : "<null>") + " mapped=" + outcome.Mapped.name);
            else if (self != null && outcome.Intended)
                self.Logger.LogWarning("BASE MAP SKIP skin=" + outcome.Source.name + " intended=" + outcome.Intended.name
                    + " reason=" + outcome.Reason + "; keeping converter fallback");
        }
    }

    /// <summary>
    /// Patches one listed callback. Inside the hook, each validated inequality call is pointed at
    /// AreDifferentSkins, which takes the same two Object arguments and returns bool, so the stack
    /// stays balanced.
    /// </summary>
    private void Install(Assembly assembly, Target target)
    {
        ILHook hook = null;
        try
        {
            // Single throws if no method, or more than one, has this name and three parameters,
            // and the catch then skips this target.
            var method = assembly.GetType(target.Type, true).GetMethods(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                .Single(m => m.Name == target.Method && m.GetParameters().Length == 3);
            hook = new ILHook(method, il =>
            {
                // target.Type is the type the getters must be declared on, and target.Count is the
                // exact number of comparisons required.
                var sites = PatchRules.FindSites(il.Method, target.Type, target.Count);
                var helper = il.Method.Module.ImportReference(
                    typeof(Plugin).GetMethod("AreDifferentSkins", BindingFlags.Static | BindingFlags.Public));
                foreach (var site in sites) site.Operand = helper;
            });
            hooks.Add(hook);
            Logger.LogInfo("PATCH " + target.Type + "::" + target.Method + " comparisons=" + target.Count);
        }
        catch (Exception error) { hook?.Dispose(); Logger.LogError("SKIP " + target.Type + "::" + target.Method + ": " + error); }
    }

    /// <summary>
    /// Matches Unity's inequality except for clones: identical objects and a SkinDef that passes
    /// CloneRule against the registered SkinDef count as the same skin. For example, registered
    /// "Skin" and candidate "Skin(Clone)", both with index 2 and token T, give false.
    /// </summary>
    public static bool AreDifferentSkins(UnityEngine.Object candidate, UnityEngine.Object registered)
    {
        // Unity's equality treats two null or destroyed objects as equal.
        if (candidate == registered) return false;
        // Exactly one of the two is missing or destroyed, so they differ.
        if (!candidate || !registered) return true;
        var source = candidate as SkinDef;
        var target = registered as SkinDef;
        // The (object) casts check for a real reference and bypass Unity's overload. An Object
        // that is not a SkinDef counts as different.
        if ((object)source == null || (object)target == null
            || !CloneRule.Matches((int)source.skinIndex, (int)target.skinIndex, source.nameToken,
                target.nameToken, source.name, target.name)) return true;

        var self = instance;
        // HashSet.Add returns false for a key it has seen, so each token and index pair is logged
        // once per plugin instance.
        if (self != null && self.accepted.Add(target.nameToken + "|" + (int)target.skinIndex))
            self.Logger.LogInfo("CLONE MATCH index=" + (int)target.skinIndex + " registered=" + target.name
                + " candidate=" + source.name + " token=" + target.nameToken);
        return false;
    }

    /// <summary>
    /// Unsubscribes first so that no more assemblies are queued, then disposes every hook. The
    /// instance is cleared only if it still points to this plugin.
    /// </summary>
    private void OnDestroy()
    {
        AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        foreach (var hook in hooks) hook.Dispose();
        hooks.Clear();
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

/// <summary>
/// Describes one patchable callback: the assembly's simple name, the declaring type, the method
/// name, the exact comparison count for FindSites, and the required file hash.
/// </summary>
public sealed class Target
{
    public readonly string Assembly, Type, Method, Sha256; public readonly int Count;
    public Target(string assembly, string type, string method, int count, string sha256)
    {
        Assembly = assembly; Type = type; Method = method; Count = count; Sha256 = sha256;
    }
}
/// <summary>
/// Drain picks entries by assembly name. Entries that share an assembly must carry the same hash,
/// because one mismatch skips them all.
/// </summary>
internal static class Targets
{
    internal static readonly Target[] All = new[]
    {
        new Target("FemmeBandit12G", "FemmeBandit12G.FemmeBandit12GPlugin", "SkinDefApply", 4,
            "826FE2BEF819E7875F3F2AB63DAFA4B85FEB5C7E97F85E68F645BEF2705E578D"),
        new Target("RisqueFemmeBandit12G", "RisqueFemmeBandit12G.RisqueFemmeBandit12GPlugin", "SkinDefApply", 1,
            "2BE48FF084699FE71E6C80A0B842FE47422A975831538F65332B54F988364E26"),
        new Target("RisqueFemCaptain12G", "RisqueFemCaptain12G.RisqueFemCaptain12GPlugin", "SkinDefApply", 2,
            "76264ED38A24D4AEE018AB86A526C71D1B166B3B50B72D801D1EC4DCA34B9BB2"),
        new Target("RisqueFemCommando12G", "RisqueFemCommando12G.RisqueFemCommando12GPlugin", "SkinDefApply", 10,
            "47AC0CD310E381FEEA3BA2F63DF6C83F0A2B24D5AAEFF7208B7DD1A44E38E480"),
        new Target("RisqueFemMerc12G", "RisqueFemMerc12G.RisqueFemMerc12GPlugin", "SkinDefApply", 12,
            "FC767B33193E12F74A934115ECADEAB0CB1D2E45E10F58A3ECE46D5B418100A7"),
        new Target("RisqueHuntress12G", "RisqueHuntress12G.RisqueHuntress12GPlugin", "SkinDefApply", 4,
            "5A7B624518CB713B24A78DCC92F10F4D3F6965C6DC45AA1CE10A509FA1788E95"),
        new Target("RisqueRailgunner12G", "RisqueRailgunner12G.RisqueRailgunner12GPlugin", "SkinDefApply", 2,
            "FED86B990F0767C717056BECBED61879EF656B9F19D40641190538B4B129EC58"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply1", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply2", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply3", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply4", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply5", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply6", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply7", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("ThiccArti12G", "ThiccArti12G.ThiccArti12GPlugin", "SkinDefApply8", 8,
            "70A2382B49F32DC21FBE8C5E9FA17DD288BCA0E98EBD2BFE25BE9F595D6F5686"),
        new Target("NSFWHuntress", "NSFWHuntress.NSFWHuntressPlugin", "SkinDefApply", 2,
            "FF87DCC0432D75A88F403CCB14CC3F51274C05D29826418B2EA553494CA1B949"),
    };
}

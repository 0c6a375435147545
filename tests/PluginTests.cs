/*
 * Drives Plugin the way the host does, through Awake, Update and OnDestroy, with fixture
 * assemblies loaded partway through, and reads its log. The tests check that unaudited builds are
 * skipped on Update and that Install patches only when the expected number of identity comparisons
 * is found. They also check that a registered skin and its clone compare as the same skin, that
 * StoreDisplayBase picks the intended base's display clone or keeps the fallback, and that nothing
 * is logged once OnDestroy has run.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using Xunit;
using static SkinCloneCompatibility.Tests.Host;

namespace SkinCloneCompatibility.Tests;

/// <summary>
/// What the plug-in does, driven as the host drives it.
/// </summary>
public class PluginTests
{
    [Fact]
    public void UnauditedModLoadedAfterAwakeIsSkippedOnUpdate()
    {
        var plugin = new Plugin();
        Assert.Contains("Ready.", Capture(() => Send(plugin, "Awake")));
        // Because this loads after Awake, only the scan on Update picks it up; that scan logs SKIP
        // with the assembly's hash and patches nothing.
        Load("FemmeBandit12G");
        var log = Capture(() => Send(plugin, "Update"));
        Send(plugin, "OnDestroy");

        Assert.Contains("SKIP FemmeBandit12G SHA256=" + Sha256("FemmeBandit12G") + "; this build has not been audited", log);
        Assert.DoesNotContain("PATCH", log);
    }

    [Fact]
    public void InstallPatchesOnlyTheExpectedComparisonCount()
    {
        var plugin = new Plugin();
        var mod = Load("FemmeBandit12G");
        // Install is private, so it is reached by reflection with a Target that names the type,
        // the callback and the comparison count the caller expects.
        string Install(int count) => Capture(() => typeof(Plugin).GetMethod("Install", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(plugin, new object[] { mod, new Target("FemmeBandit12G", "FemmeBandit12G.FemmeBandit12GPlugin", "SkinDefApply", count, "") }));

        Assert.Contains("PATCH FemmeBandit12G.FemmeBandit12GPlugin::SkinDefApply comparisons=4", Install(4));
        // With 3 expected but 4 comparisons found, Install skips the method and reports the count
        // it found.
        var skipped = Install(3);
        Assert.Contains("SKIP FemmeBandit12G.FemmeBandit12GPlugin::SkinDefApply", skipped);
        Assert.Contains("Unexpected identity comparison count: 4", skipped);
        Send(plugin, "OnDestroy");
    }

    [Fact]
    public void RegisteredSkinAndItsCloneAreTheSameSkin()
    {
        var registered = Skin("Bandit", "BANDIT_SKIN", 3);
        var clone = UnityEngine.Object.Instantiate(registered);
        var plugin = new Plugin();
        Capture(() => Send(plugin, "Awake"));
        var log = Capture(() =>
        {
            Assert.False(Plugin.AreDifferentSkins(registered, registered));
            // This repeats the previous call with the same clone, yet the regex below expects one
            // CLONE MATCH line, so a repeated match is logged only once.
            Assert.False(Plugin.AreDifferentSkins(clone, registered));
            Assert.False(Plugin.AreDifferentSkins(clone, registered));
        });
        Send(plugin, "OnDestroy");

        Assert.Single(Regex.Matches(log, "CLONE MATCH index=3 registered=Bandit candidate=Bandit\\(Clone\\)"));
        // Each case changes one of index, token or clone name, or passes null, and each makes the
        // skins different.
        Assert.True(Plugin.AreDifferentSkins(Skin("Bandit(Clone)", "BANDIT_SKIN", 4), registered));
        Assert.True(Plugin.AreDifferentSkins(Skin("Bandit(Clone)", "OTHER", 3), registered));
        Assert.True(Plugin.AreDifferentSkins(Skin("Other(Clone)", "BANDIT_SKIN", 3), registered));
        Assert.True(Plugin.AreDifferentSkins(null, registered));
        Assert.True(Plugin.AreDifferentSkins(clone, null));
    }

    [Fact]
    public void StoreDisplayBaseStoresTheIntendedBasesDisplaySkinOnlyWhenItMatches()
    {
        var first = Skin("First");
        var second = Skin("Second", "TOKEN", 2, first);
        var body = new ModelSkinController { skins = new[] { first, second } };
        var display = new ModelSkinController { skins = new[] { UnityEngine.Object.Instantiate(first), Skin("Second(Clone)") } };
        var fallback = Skin("Fallback");
        var bases = new SkinDef[1];
        var plugin = new Plugin();
        Capture(() => Send(plugin, "Awake"));

        // Index 1 is second, whose intended base is first; display slot 0 is a clone of first, so
        // the bases slot receives that display skin.
        var log = Capture(() => Plugin.StoreDisplayBase(bases, 0, fallback, body, display, 1));
        Assert.Same(display.skins[0], bases[0]);
        Assert.Contains("BASE INHERIT skin=Second intended=First fallback=Fallback mapped=First(Clone)", log);

        // Once the display skin no longer carries first's clone name, the same call writes the
        // fallback back into the slot.
        display.skins[0] = Skin("Renamed");
        log = Capture(() => Plugin.StoreDisplayBase(bases, 0, fallback, body, display, 1));
        Send(plugin, "OnDestroy");
        Assert.Same(fallback, bases[0]);
        Assert.Contains("BASE MAP SKIP skin=Second intended=First; keeping converter fallback", log);
    }

    [Fact]
    public void UnauditedR2ApiSkinsGetsNoDisplayFix()
    {
        var plugin = new Plugin();
        Capture(() => Send(plugin, "Awake"));
        Load("R2API.Skins");
        var log = Capture(() => Send(plugin, "Update"));
        Send(plugin, "OnDestroy");

        Assert.Contains("SKIP display base-skin fix: System.InvalidOperationException: Unaudited R2API.Skins version/hash: version=1.4.14.0 SHA256="
            + Sha256("R2API.Skins"), log);
        Assert.DoesNotContain("PATCH", log);
    }

    [Fact]
    public void AfterOnDestroyNothingIsTakenUp()
    {
        var registered = Skin("Bandit");
        var plugin = new Plugin();
        Capture(() => Send(plugin, "Awake"));
        var log = Capture(() =>
        {
            // After OnDestroy, Update ignores the newly loaded assembly, and a clone comparison
            // still returns "same skin" but logs nothing.
            Send(plugin, "OnDestroy");
            Load("FemmeBandit12G");
            Send(plugin, "Update");
            Assert.False(Plugin.AreDifferentSkins(UnityEngine.Object.Instantiate(registered), registered));
        });
        Assert.Empty(log);
    }
}

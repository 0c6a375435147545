// Test input: a stand-in skin mod whose callback compares the applied skin with its registered
// skins, as the audited mods do; it is not the audited build, so its hash differs.
using System;
using RoR2;
using UnityEngine;

namespace FemmeBandit12G;

public class FemmeBandit12GPlugin
{
    public static SkinDef SkinDef1 { get; set; }
    public static SkinDef SkinDef2 { get; set; }
    public static SkinDef SkinDef3 { get; set; }
    public static SkinDef SkinDef4 { get; set; }

    private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject model)
    {
        orig(self, model);
        if (self != SkinDef1 && self != SkinDef2 && self != SkinDef3 && self != SkinDef4) return;
        model.name = self.name;
    }
}

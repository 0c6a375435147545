/*
 * Maps an R2API.Skins assembly to a ColorAdapter only when both its version and its SHA-256 match
 * one of two audited builds. Any other name, version or hash throws.
 */
using System;

namespace SkinCloneCompatibility;

public static class ColorAdapterSelector
{
    public static ColorAdapter Select(string name, Version version, string sha256)
    {
        if (name != "R2API.Skins") throw new InvalidOperationException("Unexpected color target assembly: " + name);
        if (version == new Version(1, 4, 11, 0) && sha256 == "9A67B1D407604A5AA3D710DEA3DF248152B62E7D5CA029F80127F96937F47C08")
            return ColorAdapter.Skins1411;
        if (version == new Version(1, 4, 14, 0) && sha256 == "D47FD41D65319D07EDA4D7173AF4016783D691F153C44342E6425828406C6B1B")
            return ColorAdapter.Skins1414;
        // A known version with a different hash also ends up here, so a rebuilt assembly is
        // refused.
        throw new InvalidOperationException("Unaudited R2API.Skins version/hash: version=" + version + " SHA256=" + sha256);
    }
}

/// <summary>
/// The display base-skin fix that fits an audited R2API.Skins build.
/// </summary>
public enum ColorAdapter { Skins1411, Skins1414 }

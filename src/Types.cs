using UnityEngine;

namespace SkinRecolor {

/// <summary>How a per-part hue value is applied.</summary>
internal enum HueMode {
    /// <summary>
    /// Shift is value zero, so an unset HueMode field reads as Shift.
    /// </summary>
    Shift,
    Override,
    Color
}

/// <summary>One texture-swap palette rule as read from config.</summary>
internal struct PaletteConfigEntry {
    public string Texture;
    public Color32 Source;
    public Color32 Target;
}

/// <summary>One texture-swap palette rule (parsed from config).</summary>
internal struct PaletteEntry {
    public uint Scope;
    public Color32 Source;
    public Color32 Target;
}

/// <summary>
/// Backed by a byte, so each stored kind takes one byte.
/// </summary>
internal enum ShaderValueKind : byte { Float, Color, Vector, Int }

internal struct SpoofPair {
    public float Rolled;
    public float Exact;
}

internal enum PropKind : byte {
    /// <summary>
    /// Ignore is value zero, so a default PropKind means Ignore.
    /// </summary>
    Ignore,
    Run,
    Skip,
    HatMaterials,
    CrabMaterials,
    RandomSize,
    GunCrabList,
    Unsupported,
}

internal struct SandboxResult {
    public float Hue;
    public float PreHue;
    public int MaterialsBeforeHue;
    public int MaterialCount;
}

}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace SkinRecolor;

/// <summary>
/// The Color hue mode: picks which of an item's colored regions serves
/// as the rotation reference, and computes the hue rotation that carries that
/// reference onto a target color.
///
/// The reference is the item's most colorful region — or, when the player has
/// chosen one, the region of the chosen name whose center lies closest to
/// the chosen color, serialized as "TextureName|RRGGBB".
/// </summary>
internal static class HueMatch
{
    /// <summary>
    /// A region counts as "a hue" only when it is at least this saturated AND
    /// this bright.
    /// </summary>
    public const float MinSaturation = 0.15f;
    public const float MinBrightness = 0.1f;
    /// <summary>
    /// A chosen reference color only names a region when it lands within this
    /// distance of that region's center.
    /// </summary>
    public const float ChoiceTolerance = 0.25f;

    /// <summary>
    /// One of a slot's visible hues: a region per color with the area it
    /// covers, scoped by the hash of its texture name.
    /// </summary>
    public struct Candidate
    {
        /// <summary>
        /// Scope as produced by PaletteMath.ScopeOf. Pick only matches a choice against candidates
        /// of the same scope.
        /// </summary>
        public uint Scope;
        public Color32 Center;
        public float Weight;
    }

    /// <summary>
    /// Pick the candidate to rotate by: the one closest to the player's pick,
    /// otherwise the most colorful, largest region.
    /// </summary>
    public static int Pick(List<Candidate> candidates, bool hasChoice, uint choiceScope, Color32 choiceColor)
    {
        if (hasChoice)
        {
            int match = -1;
            // Starting at the tolerance means nothing farther than 0.25 can match. With <=, a
            // later candidate at equal distance replaces an earlier one.
            float matchDistance = ChoiceTolerance;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Scope != choiceScope) continue;
                float d = PaletteMath.Distance(candidates[i].Center, choiceColor);
                if (d <= matchDistance)
                {
                    match = i;
                    matchDistance = d;
                }
            }
            // A choice that matches nothing falls through to the most colorful pick rather than
            // failing.
            if (match >= 0) return match;
        }
        int best = -1;
        float bestScore = 0f;
        for (int i = 0; i < candidates.Count; i++)
        {
            Color32 c = candidates[i].Center;
            if (!IsColorful(c)) continue;
            // Chroma is the max minus the min channel, over 255: (255,0,0) gives 1, and
            // (200,150,150) gives 50/255, about 0.196.
            float chroma = (Math.Max(c.r, Math.Max(c.g, c.b)) - Math.Min(c.r, Math.Min(c.g, c.b))) / 255f;
            float score = candidates[i].Weight * chroma;
            // Strict > keeps the first of equal scores. The result is -1 when the list is empty or
            // nothing passes IsColorful.
            if (best < 0 || score > bestScore)
            {
                best = i;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>A reference color a player can pick for a shared slot: the slot's texture name plus an exact visible color, serialized as "TextureName|RRGGBB".</summary>
    public static string FormatChoice(string texture, Color32 center) =>
        PaletteMath.CleanName(texture) + "|" + PaletteMath.Hex(center);

    /// <summary>Parse a chosen reference color; false for anything that is not one.</summary>
    public static bool TryParseChoice(string text, out uint scope, out Color32 color)
    {
        scope = 0;
        color = new Color32(0, 0, 0, 255);
        if (string.IsNullOrWhiteSpace(text)) return false;
        int sep = text.LastIndexOf('|');
        // No bar, or a bar at the very start (an empty name), is not a choice.
        if (sep <= 0) return false;
        // The scope of a name is its cleaned form, so clean before hashing.
        scope = PaletteMath.ScopeOf(PaletteMath.CleanName(text.Substring(0, sep)));
        // A name that cleans to the wildcard "*" hashes to scope 0 and is rejected, so a choice
        // always names a specific texture.
        return scope != 0 && PaletteMath.TryParseHex(text.Substring(sep + 1), out color);
    }

    /// <summary>A hue strong enough to rotate by — see MinSaturation/MinBrightness for what it rules out.</summary>
    public static bool IsColorful(Color32 c)
    {
        Color.RGBToHSV(c, out _, out float s, out float v);
        return s >= MinSaturation && v >= MinBrightness;
    }

    /// <summary>
    /// Whether a color carries enough hue to serve as a rotation reference: a
    /// hueless reference would leave the target unchanged.
    /// </summary>
    public static bool HasHue(Color c)
    {
        Color.RGBToHSV(c, out _, out float s, out float v);
        // Looser than IsColorful: this only rules out a reference whose hue carries no meaning.
        return s >= 0.04f && v >= 0.02f;
    }

    /// <summary>Hue rotation (0..1) carrying <paramref name="reference"/> onto <paramref name="target"/> in HSV hue space.</summary>
    public static float RotationFor(Color reference, Color target)
    {
        // Hues come from the linear values. Repeat wraps the result into [0,1): a reference hue of
        // 0.9 and a target of 0.1 give 0.2.
        Color.RGBToHSV(reference.linear, out float a, out _, out _);
        Color.RGBToHSV(target.linear, out float b, out _, out _);
        return Mathf.Repeat(b - a, 1f);
    }
}

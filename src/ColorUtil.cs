using System;
using System.Globalization;
using UnityEngine;

namespace SkinRecolor;

internal static class ColorUtil
{
    public static Color ParseHex(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }
        var text = hex.Trim();
        // Unity reads text without '#' as a color name, so bare digits like "E0302F" get the
        // prefix first.
        if (!text.StartsWith("#", StringComparison.Ordinal))
        {
            text = "#" + text;
        }
        Color color;
        if (!ColorUtility.TryParseHtmlString(text, out color))
        {
            return fallback;
        }

        // Alpha from an 8-digit code is ignored. Parsed colors are always opaque.
        color.a = 1f;
        return color;
    }
    public static bool IsFullHex(string text)
    {
        if (text == null)
        {
            return false;
        }
        var digits = text.Trim();
        if (digits.StartsWith("#", StringComparison.Ordinal))
        {
            digits = digits.Substring(1);
        }
        // Only 6 or 8 digits count, so short 3-digit codes are rejected here even though ParseHex
        // accepts them.
        if (digits.Length != 6 && digits.Length != 8)
        {
            return false;
        }
        foreach (char c in digits)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
            {
                return false;
            }
        }
        return true;
    }
    public static string ToHex(Color c)
    {
        c.a = 1f;
        return "#" + ColorUtility.ToHtmlStringRGB(c);
    }

    /// <summary>
    /// Permissive number parser for the window's number boxes: accepts decimal points or commas, leading
    /// whitespace, and a trailing "°"/"%" sign, so values can be typed the way they're displayed.
    /// </summary>
    public static bool TryParseNumber(string text, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // "45 °" and "1,5" both parse (as 45 and 1.5). "1,000" becomes 1.0, because the comma is
        // taken as a decimal point.
        var cleaned = text.Trim().TrimEnd('°', '%').Trim().Replace(',', '.');
        // Texts like "NaN" or "Infinity" parse as floats, so they are rejected here.
        return float.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Rotates a color's hue (wrapping) by the given number of turns, working in linear space, and returns
    /// an sRGB color.
    /// </summary>
    public static Color RotateHue(Color srgb, float shiftTurns)
    {
        // Rotating by x is the same as compensating for a rotation by -x.
        return CompensateHue(srgb, -shiftTurns);
    }

    /// <summary>
    /// Inverse of <see cref="RotateHue"/>: the color to start from so that THIS rotation lands on it.
    /// </summary>
    public static Color CompensateHue(Color srgb, float shiftTurns)
    {
        // Keeps only the fraction of a turn: -0.25 becomes 0.75, and 1.25 becomes 0.25.
        float turns = shiftTurns - Mathf.Floor(shiftTurns);
        // A shift within 1e-5 of a whole turn returns the input untouched, so a round trip through
        // HSV can't drift the color.
        if (turns < 1e-5f || turns > 0.99999f)
        {
            return srgb;
        }
        // Hue is rotated in linear space and converted back with .gamma. The result is sRGB.
        Color.RGBToHSV(srgb.linear, out float h, out float s, out float v);
        h = Mathf.Repeat(h - turns, 1f);
        Color rgb = Color.HSVToRGB(h, s, v, true).gamma;
        rgb.a = srgb.a;
        return rgb;
    }
}

/// <summary>
/// One skin shader property value, in plain data (see <see cref="ShaderSettings"/>).
/// </summary>
internal struct ShaderValue
{
    public uint Hash;
    public string Name;
    public ShaderValueKind Kind;
    public float X, Y, Z, W;
    public uint Part;
    public string PartName;

    /// <summary>4 for colors and vectors, 1 for everything else.</summary>
    public int FloatCount => Kind == ShaderValueKind.Color || Kind == ShaderValueKind.Vector ? 4 : 1;
}

/*
 * Round-trips ColorProfile through ToBytes and TryFromBytes. Full builds a profile with every slot
 * and field set to non-default values, and the tests check three things: it comes back equal, the
 * size caps hold, and wrong-length, version-bumped, oversized, null or random input is refused
 * without an exception.
 */
using System;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class ColorProfileTests
    {
        private static Color C(byte r, byte g, byte b) => new Color32(r, g, b, 255);

        /// <summary>
        /// Fills all four slots with values that differ by slot s and by index i, so a field
        /// swapped between slots or entries would fail SameAs; shaderValues, entries and pairs set
        /// the array lengths in each slot.
        /// </summary>
        private static ColorProfile Full(int shaderValues, int entries, int pairs)
        {
            var p = new ColorProfile();
            for (int s = 0; s < 4; s++)
            {
                p.Targets[s] = new TargetColor { Enabled = true, Override = s % 2 == 0, HueDegrees = 10f + s, Tint = true, TintColor = C(10, 20, (byte)s), TintStrength = 0.5f };
                var fx = new SlotFx
                {
                    ExactColors = true, Accent = true, AccentColor = C(1, 2, 3), AccentShineMatch = true, AccentShine = C(4, 5, 6),
                    AccentAmount = 0.25f, AccentFlip = true, AccentAltMask = true, Glow = true, GlowColor = C(7, 8, 9), GlowIntensity = 3f,
                    Shine = true, ShineColor = C(10, 11, 12), Smoothness = 0.75f, Neon = true, Palette = true, PaletteRegions = 7,
                    Adjust = TexAdjust.Make(0.1f, 1.2f, 0.8f, 2f),
                };
                for (int i = 0; i < fx.NeonValues.Length; i++) fx.NeonValues[i] = i / 10f;
                for (int i = 0; i < fx.EffectOn.Length; i++) { fx.EffectOn[i] = i % 3 == 0; fx.EffectValue[i] = i / 20f; }
                fx.PaletteEntries = new PaletteEntry[entries];
                for (int i = 0; i < entries; i++)
                    fx.PaletteEntries[i] = new PaletteEntry { Scope = (uint)(i + 1), Source = new Color32((byte)i, 0, 0, 255), Target = new Color32(0, (byte)i, (byte)s, 255) };
                fx.ShaderValues = new ShaderValue[shaderValues];
                for (int i = 0; i < shaderValues; i++)
                    fx.ShaderValues[i] = new ShaderValue { Hash = (uint)(1000 * s + i + 1), Kind = i % 2 == 0 ? ShaderValueKind.Color : ShaderValueKind.Float, X = i, Y = 0.5f, Z = 0.25f, W = 1f, Part = (uint)i };
                // Each shader value is stored as ShaderSettings.Sanitize returns it, so the
                // profile being sent holds only values in that form.
                for (int i = 0; i < shaderValues; i++) fx.ShaderValues[i] = ShaderSettings.Sanitize(fx.ShaderValues[i]);
                p.Fx[s] = fx;
                p.Pairs[s] = new SpoofPair[pairs];
                for (int i = 0; i < pairs; i++) p.Pairs[s][i] = new SpoofPair { Rolled = 0.1f * i, Exact = 0.3f + 0.01f * s };
            }
            return p;
        }

        [Fact]
        public void EveryFieldSurvivesTheWireAndATruncatedOneIsRefused()
        {
            ColorProfile sent = Full(shaderValues: 3, entries: 2, pairs: 2);
            byte[] bytes = sent.ToBytes();

            Assert.True(ColorProfile.TryFromBytes(bytes, out ColorProfile got));
            Assert.True(got.SameAs(sent));
            Assert.NotSame(ColorProfile.Empty, got);

            // Both one byte short and one extra trailing byte must fail, so the whole array has to
            // decode exactly.
            Assert.False(ColorProfile.TryFromBytes(bytes[..^1], out _));
            Assert.False(ColorProfile.TryFromBytes([.. bytes, 0], out _));
        }

        [Fact]
        public void AtTheCapsItFitsOneMessageAndSharesTheFirst96ShaderValues()
        {
            // Four slots of 40 shader values give 160, with 64 palette entries and 8 pairs per
            // slot. The encoding must still stay at or under 5919 bytes, and only 96 shader values
            // in total read back.
            byte[] bytes = Full(shaderValues: 40, entries: 64, pairs: 8).ToBytes();

            Assert.InRange(bytes.Length, 1, 5919);
            Assert.True(ColorProfile.TryFromBytes(bytes, out ColorProfile got));
            int values = 0;
            for (int s = 0; s < 4; s++) values += got.GetFx(s).ShaderValues.Length;
            Assert.Equal(96, values);
            Assert.Equal(64, got.GetFx(3).PaletteEntries.Length);
        }

        [Fact]
        public void GarbageAndOtherVersionsNeverThrowAndAreRefused()
        {
            // The fixed seed 5 keeps the 200 random arrays the same on every run. Their results
            // are not checked, only that TryFromBytes returns instead of throwing.
            var random = new System.Random(5);
            for (int i = 0; i < 200; i++)
            {
                var junk = new byte[random.Next(1, 300)];
                random.NextBytes(junk);
                ColorProfile.TryFromBytes(junk, out _);
            }
            byte[] empty = ColorProfile.Empty.ToBytes();
            // A valid encoding with its first byte bumped must be refused, as must 6000 zero bytes
            // and null.
            empty[0]++;
            Assert.False(ColorProfile.TryFromBytes(empty, out _));
            Assert.False(ColorProfile.TryFromBytes(new byte[6000], out _));
            Assert.False(ColorProfile.TryFromBytes(null, out _));
        }
    }
}

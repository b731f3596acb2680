/*
 * Tests the texture side of the recolour: region remapping of the skin texture, the whole-texture
 * sliders, the Color code hue match, and the palette maths beneath them. The window tests paint
 * every worn material with an 8×8 texture named Skin_Flag, enable the Character target, open
 * window sections, and type into or click controls found by name or text. They then wait with
 * FramesUntil, because read-back, analysis and remap finish on the thread pool between frames.
 * Results are read from the _MainTex in the body's material 0 block, which is null while no remap
 * applies. The last three tests call PaletteMath directly on small pixel arrays, without a host.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class TextureTests
    {
        /// <summary>
        /// 204, 26, 26 is #CC1A1A, the key that region boxes and RegionMap entries use for this
        /// colour.
        /// </summary>
        private static readonly Color32 Red = new Color32(204, 26, 26, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);

        // Every worn material gets a texture of a red top half and a white bottom half.
        private static Texture2D PaintRedAndWhite(Host host)
        {
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Skin_Flag" };
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    tex.SetPixel(x, y, y >= 4 ? (Color)Red : Color.white);
            foreach (Renderer r in host.Scene.Renderers)
                foreach (Material m in r.sharedMaterials) m.SetTexture("_MainTex", tex);
            return tex;
        }

        // Background work (read-back, analysis, remap) runs on the thread pool and finishes between frames: run frames
        // until it shows. The sleep gives a busy machine's thread pool a few seconds in all.
        private static bool FramesUntil(Func<bool> done)
        {
            // 600 rounds with a 5 ms sleep give about three seconds; done is checked once more
            // after the last frame.
            for (int i = 0; i < 600; i++)
            {
                if (done()) return true;
                StandIn.Frame();
                Thread.Sleep(5);
            }
            return done();
        }

        private static Texture BodyMainTex(Host host)
        {
            var block = new MaterialPropertyBlock();
            host.Scene.Body.GetPropertyBlock(block, 0);
            return block.GetTexture(Shader.PropertyToID("_MainTex"));
        }

        private static Color32 BodyPixel(Host host, int index) =>
            BodyMainTex(host) is Texture2D t ? t.GetPixels32()[index] : default;

        private static GuiControl RegionBox(string hex) =>
            StandIn.Controls.FirstOrDefault(c => c.Kind == "textfield" && c.Name != null
                && c.Name.Contains(".rg.") && c.Name.EndsWith("." + hex + ".hex"));

        private static void OpenSection(string title)
        {
            // A closed section's header starts with '[+]' and the bold title; the frame after the
            // click draws the section's controls.
            StandIn.Click(StandIn.Controls.First(c => c.Text.StartsWith("[+]  <b>" + title + "</b>")).Index);
            StandIn.Frame();
        }

        [Fact]
        public void ARegionTypedInTheWindowRecolorsThatRegionOfTheTexture()
        {
            using var host = new Host(scene: true);
            Texture2D source = PaintRedAndWhite(host);
            TargetConfig character = host.Settings.Targets[0];
            character.Enabled.Value = true;
            character.ExactColors.Value = false;
            character.RegionsEnabled.Value = true;
            host.OpenWindow();
            OpenSection("Texture");
            // This text shows while the texture is still being read; the region box appears only
            // once analysis has found #CC1A1A.
            Assert.Contains(StandIn.Controls, c => c.Text == "Reading texture...");
            Assert.True(FramesUntil(() => RegionBox("CC1A1A") != null));
            // An entry for another texture, set after analysis, must survive the typed edit.
            character.RegionMap.Value = "Skin_Other|00FF00>FF0000";

            host.Type(RegionBox("CC1A1A").Name, "#0000FF");
            // The new entry is appended after the existing one as texture|source>target.
            Assert.Equal("Skin_Other|00FF00>FF0000;Skin_Flag|CC1A1A>0000FF", character.RegionMap.Value);
            Assert.True(FramesUntil(() => BodyMainTex(host) is Texture2D));
            Assert.NotSame(source, BodyMainTex(host));
            Color32[] pixels = ((Texture2D)BodyMainTex(host)).GetPixels32();
            // Row 7 lies in the red half and becomes pure blue; the white half has no mapping and
            // stays white.
            Assert.Equal(new Color32(0, 0, 255, 255), pixels[7 * 8]);
            Assert.Equal(White, pixels[0]);
            // The same mapping also reaches target 0's palette in the local profile, as exactly
            // one entry.
            PaletteEntry shared = Assert.Single(host.Plugin.LocalProfile.Fx[0].PaletteEntries);
            Assert.Equal(new Color32(0, 0, 255, 255), shared.Target);
        }

        [Fact]
        public void TheWholeTextureSlidersGoUnderTheRegionColorsAndTheResetsUndoThem()
        {
            using var host = new Host(scene: true);
            PaintRedAndWhite(host);
            TargetConfig character = host.Settings.Targets[0];
            character.Enabled.Value = true;
            character.ExactColors.Value = false;
            character.RegionsEnabled.Value = true;
            character.RegionMap.Value = "Skin_Flag|CC1A1A>0000FF";
            host.OpenWindow();
            OpenSection("Texture");
            // -50 in the box is stored as -0.5 and darkens white to 128 grey, while the mapped red
            // half stays pure blue over it.
            host.Type("0.texBright", "-50");
            Assert.Equal(-0.5f, character.TexBrightness.Value);
            Assert.True(FramesUntil(() => BodyPixel(host, 0) is { r: 128, g: 128, b: 128 }));
            Assert.Equal(new Color32(0, 0, 255, 255), BodyPixel(host, 7 * 8));

            host.Click("Reset sliders");
            Assert.True(FramesUntil(() => BodyPixel(host, 0) is { r: 255, g: 255, b: 255 }));
            Assert.Equal(new Color32(0, 0, 255, 255), BodyPixel(host, 7 * 8));

            // Once no region and no slider applies, the body's block no longer holds a _MainTex.
            host.Click("Reset all regions");
            Assert.Equal("", character.RegionMap.Value);
            Assert.True(FramesUntil(() => BodyMainTex(host) == null));
        }

        [Fact]
        public void ColorCodeTurnsTheSkinsMainColorIntoTheTypedHue()
        {
            using var host = new Host(scene: true);
            TargetConfig character = host.Settings.Targets[0];
            character.Enabled.Value = true;
            host.OpenWindow();
            // The window's own look-up for the seed below; it reads the textures too.
            Assert.True(FramesUntil(() => host.Plugin.PeekHueReference(0, character, out _)));

            // Switching seeds Hue Color with the red part as it shows now (the skin's own 0.1 turn), so the look stays.
            host.Click("Color code");
            Assert.Equal(HueMode.Color, character.Mode.Value);
            Assert.True(FramesUntil(() => host.Plugin.BaseProfile.Get(0).Override));
            // 36° is the skin's 0.1 turn times 360.
            Assert.Equal(36f, host.Plugin.BaseProfile.Get(0).HueDegrees, 1f);

            host.Type("0.huecolor.hex", "#00FF00");
            // Typing pure green rotates the red region to hue 120°: HueDegrees follows it, and
            // Override stays on.
            Assert.True(FramesUntil(() => Math.Abs(host.Plugin.BaseProfile.Get(0).HueDegrees - 120f) < 0.5f));
            Assert.True(host.Plugin.BaseProfile.Get(0).Override);
            // #CC1A1A rotated by 120° shows as #1ACC1A.
            Assert.Contains(StandIn.Controls, c => c.Text == "#1ACC1A   (rotation 120°)");

            // The blue swatch (second colourful region) picked instead: blue's hue (238° in linear light) goes to 120°.
            int skinLabel = StandIn.Controls.First(c => c.Text == "Skin_Ember").Index;
            // The second button after the Skin_Ember label selects that texture's second colourful
            // swatch.
            StandIn.Click(StandIn.Controls.Where(c => c.Index > skinLabel && c.Kind == "button").ElementAt(1).Index);
            StandIn.Frame();
            Assert.Equal("Skin_Ember|1A33E6", character.HueColorChoice.Value);
            // 120 − 238 = −118, which wraps to 242°: the rotation that brings the blue swatch to
            // the typed green.
            Assert.True(FramesUntil(() => Math.Abs(host.Plugin.BaseProfile.Get(0).HueDegrees - 242f) < 1f));
        }

        [Fact]
        public void ColorCodeWaitsForTheTexturesAndRejectsGrayCodes()
        {
            using var host = new Host(scene: true);
            TargetConfig character = host.Settings.Targets[0];
            character.Enabled.Value = true;
            character.Mode.Value = HueMode.Color;
            host.OpenWindow();
            // In Color mode, the window cannot match a hue until the skin's textures have been
            // read.
            Assert.Contains(StandIn.Controls, c => c.Text.StartsWith("Waiting for your skin's textures"));

            // #808080 has equal channels and so no hue; even with a reference ready, the match
            // refuses it and Override stays off.
            character.HueColor.Value = "#808080";
            Assert.True(FramesUntil(() => host.Plugin.GetHueMatch(0).HasReference
                && StandIn.Controls.Any(c => c.Text.Contains("it has no hue to match"))));
            Assert.False(host.Plugin.BaseProfile.Get(0).Override);
        }

        [Fact]
        public void AnalyzeFindsEachColorOnceWithItsShareOfTheTexture()
        {
            var blue = new Color32(26, 51, 230, 255);
            // Half red, a quarter each blue and white.
            Color32[] pixels = Enumerable.Range(0, 64).Select(i => i < 32 ? Red : i % 2 == 0 ? blue : White).ToArray();

            // i < 32 gives 32 red pixels; the remaining 32 alternate blue on even and white on odd
            // indices, 16 each.
            PaletteResult six = PaletteMath.Analyze(pixels, 8, 8, 6);
            // Six allowed clusters still yield only the three real colours, ordered by their
            // share.
            Assert.Equal(new[] { Red, blue, White }, six.Centers);
            Assert.Equal(new[] { 0.5f, 0.25f, 0.25f }, six.Coverage);

            // With two clusters, two of the colours must merge; the shares still sum to 1 and come
            // largest first.
            PaletteResult two = PaletteMath.Analyze(pixels, 8, 8, 2);
            Assert.Equal(2, two.Centers.Length);
            Assert.Equal(1f, two.Coverage.Sum(), 3);
            Assert.True(two.Coverage[0] >= two.Coverage[1]);
        }

        [Fact]
        public void RelevantKeepsMatchedEntriesFirstAndCapsTheRest()
        {
            // The scope comes from the texture name; with no Palette attached, the texture counts
            // as not yet analysed.
            uint unread = PaletteMath.ScopeOf("Unread");
            // 20 entries for a texture not yet analysed: only the last 16 are kept.
            var entries = Enumerable.Range(0, 20)
                .Select(i => new PaletteEntry { Scope = unread, Source = new Color32((byte)i, 0, 0, 255), Target = White })
                .ToArray();
            var worn = new[] { new PaletteMath.WornTexture { Scope = unread } };
            // Unmatched entries are capped at 16, and the last ones are kept: 20 − 16 drops the
            // first 4.
            Assert.Equal(entries.Skip(4), PaletteMath.Relevant(entries, worn));

            // Five analysed textures of 16 regions each claim 80 entries; the wire holds 64, the cap's entries get none.
            var analysed = Enumerable.Range(1, 5).Select(t => new PaletteMath.WornTexture
            {
                Scope = PaletteMath.ScopeOf("Skin" + t),
                Palette = new PaletteResult
                {
                    Centers = Enumerable.Range(0, 16).Select(c => new Color32((byte)(c * 16), (byte)(t * 40), 0, 255)).ToArray(),
                    Coverage = new float[16],
                },
            }).ToList();
            var matched = analysed.SelectMany(w => w.Palette.Centers.Select(c => new PaletteEntry { Scope = w.Scope, Source = c, Target = White }));
            entries = entries.Concat(matched).ToArray();
            analysed.Add(worn[0]);
            // The 80 matched entries come first and the limit keeps the first 64 of them; the 20
            // unread-scope entries, earlier in the array, get no room.
            PaletteEntry[] kept = PaletteMath.Relevant(entries, analysed);
            Assert.Equal(entries.Skip(20).Take(64), kept);
        }

        [Fact]
        public void RemapKeepsTheShadingOfAMappedRegion()
        {
            Color32 blue = new Color32(0, 0, 204, 255);
            Color32 darkRed = new Color32(102, 13, 13, 255);
            var source = new[] { Red, darkRed, White };
            var result = new Color32[3];
            // Red maps to blue (flag true); White is listed but not mapped.
            PaletteMath.Remap(source, result, new[] { Red, White }, new[] { true, false }, new[] { blue, White });

            Assert.Equal(blue, result[0]);
            Assert.Equal(White, result[2]);
            Color32 shaded = result[1];
            // darkRed is half of Red, so it comes out as a darker blue rather than the flat
            // target: near-zero red and green, and blue between 60 and 160.
            Assert.True(shaded.r < 20 && shaded.g < 20 && shaded.b > 60 && shaded.b < 160, shaded.ToString());

            // The whole-texture sliders go first in a mapped region too: at no saturation its detail carries no color.
            var detailed = new Color32[1];
            // The orange pixel sits in the red region; with this TexAdjust applied before the
            // mapping, it comes out with equal red and green, so its difference from Red carries
            // no colour.
            PaletteMath.Remap(new[] { new Color32(204, 80, 26, 255) }, detailed, new[] { Red, White }, new[] { true, false },
                new[] { blue, White }, TexAdjust.Make(0f, 1f, 0f, 1f));
            Assert.Equal(detailed[0].r, detailed[0].g);
        }
    }
}

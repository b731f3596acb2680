/*
 * Drives the engine through Host frames against the example scene and reads the property blocks it
 * leaves on each renderer, both the whole-renderer block and the per-material ones. Hues are set
 * in degrees and written as turns: 90° is 0.25, which Shift mode adds to the material's own hue
 * and Override uses as it is. Each test enables a target and runs two frames before its first
 * check and one frame after each settings change. It then asserts on the blocks, the log, the
 * Harmony patches or the saved config.
 */
using System.IO;
using HarmonyLib;
using SkinRecolor.Example;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    // Issue 6: the engine's scan and pass recolour the local player's body and gear through property blocks.
    public class RecolorTests
    {
        private static readonly int HueShift = Shader.PropertyToID("_HueShift");
        /// <summary>
        /// The scene materials' own hue; in Shift mode, values are expected at Base plus the
        /// target's turns.
        /// </summary>
        private const float Base = Scene.BodyHue;

        /// <summary>
        /// A negative material index reads the whole-renderer block; any other value reads the
        /// block of that material index.
        /// </summary>
        private static MaterialPropertyBlock Block(Renderer r, int material = -1)
        {
            var b = new MaterialPropertyBlock();
            if (material < 0) r.GetPropertyBlock(b);
            else r.GetPropertyBlock(b, material);
            return b;
        }

        /// <summary>
        /// Compares channel by channel to four decimals, because the pre-rotated colours come out
        /// of floating-point hue maths.
        /// </summary>
        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 4);
            Assert.Equal(expected.g, actual.g, 4);
            Assert.Equal(expected.b, actual.b, 4);
            Assert.Equal(expected.a, actual.a, 4);
        }

        /// <summary>
        /// Sets Mode and Hue before Enabled; the caller still has to run frames before any block
        /// changes.
        /// </summary>
        private static void Enable(TargetConfig target, float hue, HueMode mode = HueMode.Shift)
        {
            target.Mode.Value = mode;
            target.Hue.Value = hue;
            target.Enabled.Value = true;
        }

        [Fact]
        public void Shift90RecolorsBodyAndGearTintMultipliesOffClearsAndQuitRestores()
        {
            using var host = new Host(scene: true);
            TargetConfig character = host.Settings.Targets[0];
            Enable(character, 90f);
            host.Frames(2);
            foreach (Renderer r in host.Scene.Renderers)
                Assert.Equal(Base + 0.25f, Block(r).GetFloat(HueShift), 5);
            // The skin shader's property list is logged with each property's type once the shader
            // is seen.
            Assert.Contains("Skin shader 'Mycopunk/Skin' properties: _HueShift (Float), _MainTex (Texture), _Color (Color)", host.Log);

            // Tint: the per-material _Color and _ShadowColor multiplied, pre-rotated by the shift (Exact Color Codes).
            character.TintColor.Value = "#FF0000";
            character.TintEnabled.Value = true;
            host.Frames(1);
            float turns = Base + 0.25f;
            // Expected colours are the tint pre-rotated by the same Base + 0.25 turns the shader
            // shifts by. The head's tint sits in its material index 1 block.
            AssertColor(ColorUtil.CompensateHue(new Color(1f, 0f, 0f, 1f), turns), Block(host.Scene.Head, 1).GetColor(Shader.PropertyToID("_Color")));
            AssertColor(ColorUtil.CompensateHue(new Color(0.5f, 0f, 0f, 1f), turns), Block(host.Scene.Gun2.SkinRenderers[0], 0).GetColor(Shader.PropertyToID("_ShadowColor")));

            // Recolor off: every block the plug-in wrote is cleared.
            character.Enabled.Value = false;
            host.Frames(1);
            foreach (Renderer r in host.Scene.Renderers)
            {
                // Both checks are needed: HasPropertyBlock covers the whole-renderer block and
                // Block(r, 0) the per-material one.
                Assert.False(r.HasPropertyBlock());
                Assert.True(Block(r, 0).isEmpty);
            }

            // Quit: every renderer restored, the hooks gone and the config saved.
            character.Enabled.Value = true;
            host.Frames(1);
            Assert.True(host.Scene.Body.HasPropertyBlock());
            // Quit runs with the recolour on and blocks present, so the restore has something to
            // remove.
            StandIn.Quit();
            foreach (Renderer r in host.Scene.Renderers)
            {
                Assert.False(r.HasPropertyBlock());
                Assert.True(Block(r, 0).isEmpty);
            }
            Assert.False(Harmony.HasAnyPatches(SkinRecolorPlugin.PluginGuid));
            // The config file on disk stores the hue in degrees, as it was set.
            Assert.Contains("Hue Degrees = 90", File.ReadAllText(host.ConfigFile));
        }

        [Fact]
        public void OverrideUsesTheTargetHueAsItIs()
        {
            using var host = new Host(scene: true);
            Enable(host.Settings.Targets[0], 90f, HueMode.Override);
            host.Frames(2);
            foreach (Renderer r in host.Scene.Renderers)
                Assert.Equal(0.25f, Block(r).GetFloat(HueShift), 5);
        }

        [Fact]
        public void EffectsGoWhereTheMaterialHasThemPreRotatedOnlyWithExactColorCodes()
        {
            using var host = new Host(scene: true);
            Renderer plain = host.Scene.Grapple.SkinRenderers[0];
            // A shader with only _HueShift, so none of the effect properties can be written to
            // this renderer's material block.
            plain.sharedMaterials = new[] { new Material(new Shader("Plain", new Shader.Property("_HueShift", UnityEngine.Rendering.ShaderPropertyType.Float))) };
            TargetConfig character = host.Settings.Targets[0];
            character.GlowEnabled.Value = true;
            character.EffectOn[0].Value = true;       // Desaturate
            character.EffectValue[0].Value = 0.2f;
            Enable(character, 90f);
            host.Frames(2);

            int emission = Shader.PropertyToID("_EmissionColor");
            Color glow = ColorUtil.ParseHex(character.GlowColor.Value, Color.white);
            MaterialPropertyBlock body = Block(host.Scene.Body, 0);
            // The glow is pre-rotated by 0.35 turns, the same Base + 0.25 the shader shifts by,
            // because Exact Color Codes is on by default here.
            AssertColor(ColorUtil.CompensateHue(glow, 0.35f), body.GetColor(emission));
            // Turning glow on also sets _EnableEmission to 1 on a material that has it.
            Assert.Equal(1f, body.GetFloat(Shader.PropertyToID("_EnableEmission")));
            Assert.Equal(0.2f, body.GetFloat(Shader.PropertyToID("_Desaturate")));
            Assert.True(Block(plain, 0).isEmpty);   // its shader has none of them

            character.ExactColors.Value = false;
            host.Frames(1);
            // Without Exact Color Codes, the glow is written exactly as parsed from its hex.
            AssertColor(glow, Block(host.Scene.Body, 0).GetColor(emission));
        }

        [Fact]
        public void AGameOwnedBlockIsShiftedFromTheGameHueAndNeutralisedNotCleared()
        {
            using var host = new Host(scene: true);
            int seed = Shader.PropertyToID("_Seed");
            var game = new MaterialPropertyBlock();
            game.SetFloat(HueShift, 0.3f);
            game.SetFloat(seed, 5f);
            // The game's block is set before the first frame, so the engine finds it already
            // present.
            host.Scene.Body.SetPropertyBlock(game);

            Enable(host.Settings.Targets[0], 90f);
            host.Frames(2);
            // 0.55 is the game's 0.3 plus 0.25 for 90°: the shift adds to the block's hue, not to
            // Base.
            Assert.Equal(0.55f, Block(host.Scene.Body).GetFloat(HueShift), 5);

            host.Settings.Targets[0].Enabled.Value = false;
            host.Frames(1);
            MaterialPropertyBlock after = Block(host.Scene.Body);
            // Turning off puts back the game's 0.3 and keeps _Seed instead of removing the block.
            Assert.True(host.Scene.Body.HasPropertyBlock());
            Assert.Equal(0.3f, after.GetFloat(HueShift), 5);
            Assert.Equal(5f, after.GetFloat(seed));
        }

        [Fact]
        public void WithoutApplyToAllEachGearUsesItsOwnTargetAlsoWhenOnlyTheLateUpdateFallbackRuns()
        {
            using var host = new Host(scene: true);
            // Turning RenderPipelineActive off before any frame leaves only the fallback path to
            // write the blocks.
            StandIn.RenderPipelineActive = false;
            host.Settings.UseCharacterForAll.Value = false;
            Enable(host.Settings.Targets[0], 90f);
            Enable(host.Settings.Targets[1], 180f);
            // Targets[2], Weapon 2, stays off, so its renderer gets no block while Targets[3]
            // drives the grapple at +0.75.
            Enable(host.Settings.Targets[3], 270f);
            host.Frames(2);
            Scene s = host.Scene;
            Assert.Equal(Base + 0.25f, Block(s.Body).GetFloat(HueShift), 5);
            Assert.Equal(Base + 0.5f, Block(s.Gun1.SkinRenderers[0]).GetFloat(HueShift), 5);
            Assert.False(s.Gun2.SkinRenderers[0].HasPropertyBlock());   // Weapon 2 is off
            Assert.Equal(Base + 0.75f, Block(s.Grapple.SkinRenderers[0]).GetFloat(HueShift), 5);
        }
    }
}

/*
 * Tests the per-target shader settings string. Its entries read name, an optional @part, '=', a
 * type letter and a value, joined by ';'. A part reads tp<renderer>#<material number>: the blocks
 * checked here show that tp0#1 is the body's material index 0 and tp1#2 the head's index 1. The
 * window tests open the Character target's shader section, tick and type values, then read the
 * saved string and the per-material blocks. The other tests set the string directly or call Parse
 * and Format.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class ShaderSettingsTests
    {
        private static void OpenShaderSection(Host host)
        {
            host.OpenWindow();
            host.Click("Recolor Character");
            // The section toggle is found by its text and clicked by index; the frame after lets
            // the section list its properties.
            StandIn.Click(StandIn.Controls.First(c => c.Kind == "button" && c.Text.Contains("Shader settings")).Index);
            host.Frames(1);
        }

        private static MaterialPropertyBlock Block(Renderer renderer, int material)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, material);
            return block;
        }

        [Fact]
        public void TickingAFloatWithTheBodyPartSelectedWritesItIntoThatPartOnly()
        {
            using var host = new Host(scene: true);
            // Ticking a property copies the material's current value, so 0.25 is what the string
            // first records.
            host.Scene.Body.sharedMaterials[0].SetFloat("_InvertTrim", 0.25f);
            host.Frames(5);
            OpenShaderSection(host);
            host.Click("Body, material 1: Body Skin 1");
            host.Click("_InvertTrim");
            Assert.Equal("_InvertTrim@tp0#1=f:0.25", host.Settings.Targets[0].ShaderValues.Value);

            // Control names join the target index, 'sp', the part key, the property and a field:
            // .x here, .i for a colour's intensity below.
            host.Type("0.sp." + ShaderSettings.PartKey("tp0#1") + "._InvertTrim.x", "0.5");
            host.Frames(5);
            Assert.Equal("_InvertTrim@tp0#1=f:0.5", host.Settings.Targets[0].ShaderValues.Value);
            int id = Shader.PropertyToID("_InvertTrim");
            Assert.Equal(0.5f, Block(host.Scene.Body, 0).GetFloat(id));
            // Neither head material gains the value: a part entry is written only to its own
            // material.
            Assert.False(Block(host.Scene.Head, 0).HasFloat(id));
            Assert.False(Block(host.Scene.Head, 1).HasFloat(id));

            host.Click("Reset all shader settings");
            host.Frames(5);
            // The reset empties the string, and the following frames remove the float from the
            // body's block.
            Assert.Equal("", host.Settings.Targets[0].ShaderValues.Value);
            Assert.False(Block(host.Scene.Body, 0).HasFloat(id));
        }

        [Fact]
        public void TheListLeavesOutTexturesAndHueShiftAndShowsHiddenOnesOnlyWhenAsked()
        {
            using var host = new Host(scene: true);
            host.Frames(5);
            OpenShaderSection(host);
            // _Color is listed under a readable name, with its property name greyed after it.
            Assert.Contains(StandIn.Controls, c => c.Text == " Base color  <color=#9a9a9a>_Color</color>");
            // Textures and _HueShift never appear in the list, and _Seed stays hidden until asked
            // for.
            Assert.DoesNotContain(StandIn.Controls, c => c.Text.Contains("_MainTex") || c.Text.Contains("_HueShift") || c.Text.Contains("_Seed"));
            host.Click("Show hidden properties");
            Assert.Contains(StandIn.Controls, c => c.Text == " _Seed");
        }

        [Fact]
        public void AllPartValuesGoFirstAndAPartsOwnValueWins()
        {
            using var host = new Host(scene: true);
            host.Settings.Targets[0].Enabled.Value = true;
            // The part entry comes first in the text, yet it still wins. Values without a part are
            // applied first, then a part's own value overwrites them on its material. Body
            // material 0 (tp0#1) gets 0.9; the head has no part entry and gets 0.1.
            host.Settings.Targets[0].ShaderValues.Value = "_InvertTrim@tp0#1=f:0.9;_InvertTrim=f:0.1";
            host.Frames(5);
            int id = Shader.PropertyToID("_InvertTrim");
            Assert.Equal(0.9f, Block(host.Scene.Body, 0).GetFloat(id));
            Assert.Equal(0.1f, Block(host.Scene.Head, 0).GetFloat(id));
        }

        [Fact]
        public void AnHdrColorKeepsItsHueWhenItsIntensityIsTyped()
        {
            using var host = new Host(scene: true);
            host.Scene.Body.sharedMaterials[0].SetColor("_EmissionColor", new Color(2f, 1f, 0.5f, 1f));
            host.Frames(5);
            OpenShaderSection(host);
            host.Click("Body, material 1: Body Skin 1");
            host.Click("_EmissionColor");
            // Intensity 4 scales (2, 1, 0.5) so that its largest channel becomes 4, giving (4, 2,
            // 1): the 4:2:1 ratio, and so the hue, is kept.
            host.Type("0.sp." + ShaderSettings.PartKey("tp0#1") + "._EmissionColor.i", "4");
            Assert.Equal("_EmissionColor@tp0#1=c:4,2,1,1", host.Settings.Targets[0].ShaderValues.Value);
        }

        [Fact]
        public void LegacyPartNumbersAreMigratedToTheFaceLightPartAndBodyParts()
        {
            using var host = new Host(scene: true);
            host.Settings.Targets[0].Enabled.Value = true;
            // Bare old numbers: 2 becomes tp1#2, the head's second material, and 1 becomes tp0#1.
            // An entry without a part stays as it is.
            host.Settings.Targets[0].ShaderValues.Value = "_InvertTrim@2=f:1;_Trim@1=f:0.5;_Chroma=f:0.25";
            host.Frames(70);
            Assert.Equal("_InvertTrim@tp1#2=f:1;_Trim@tp0#1=f:0.5;_Chroma=f:0.25", host.Settings.Targets[0].ShaderValues.Value);
            Assert.Contains("Shader settings: 2.6.0 part numbers updated to model parts (tp1#2 = face light).", host.Log);
            // The migrated face-light value reaches head material index 1.
            Assert.Equal(1f, Block(host.Scene.Head, 1).GetFloat(Shader.PropertyToID("_InvertTrim")));
        }

        [Fact]
        public void ParseKeepsTheLastOfEachNameAndPartAndSkipsInvalidItems()
        {
            string text = "_A=f:1;_A=f:2;_B@tp0#1=c:0.1,0.2,0.3,1;_B@tp1#2=v:1,2,3,4;" +
                          "_C=c:1,2,3;_D=x:1;_E=f:abc;bad name=f:1;_F@0=f:1;_G@=f:1;_H@3=i:2.6";
            // _A keeps its last value, 2, and both _B parts survive. Dropped: _C, a colour with
            // three numbers; _D, an unknown type; _E, a non-number; 'bad name', which has a space;
            // _F, part 0; and _G, an empty part. _H's bare 3 becomes tp0#3, and its int 2.6 rounds
            // to 3.
            Assert.Equal("_A=f:2;_B@tp0#1=c:0.1,0.2,0.3,1;_B@tp1#2=v:1,2,3,4;_H@tp0#3=i:3",
                ShaderSettings.Format(ShaderSettings.Parse(text)));
        }
    }
}

/*
 * Checks that menu previews of gear and of the menu rig carry the recolour. Each test builds a
 * scene Host and sets target hues. It then creates preview objects through Preview<T>, runs
 * frames, and reads the property block passed to the single draw that LastDraw records. A 90° hue
 * is a quarter turn, so a shifted draw carries Scene.BodyHue + 0.25. Settings are changed before
 * the frame that LastDraw runs, because that frame is where the draw is made.
 */
using System.Reflection;
using Pigeon.Movement;
using SkinRecolor.Example;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    // Issue 13: the menus' gear and hat previews (Graphics.RenderMesh draws) are drawn with the recolour.
    public class PreviewTests
    {
        private static readonly int HueShift = Shader.PropertyToID("_HueShift");

        // A menu object with one skin renderer of the scene's shader under it.
        private static T Preview<T>(Host host, string name) where T : Component
        {
            // The renderer sits on a child object, so the returned component is on the parent and
            // tests reach the renderer through GetComponentInChildren.
            var go = new GameObject(name);
            var model = new GameObject(name + " Model");
            model.transform.SetParent(go.transform);
            var material = new Material(host.Scene.Shader) { name = name + " Skin" };
            // The material starts at the scene's own hue, which Shift mode adds the target's turns
            // to.
            material.SetFloat("_HueShift", Scene.BodyHue);
            model.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { material };
            return go.AddComponent<T>();
        }

        private static StandIn.Draw LastDraw(Host host)
        {
            // Clearing first means Assert.Single sees only this frame's draws; it fails if the
            // frame drew none or more than one.
            StandIn.Draws.Clear();
            host.Frames(1);
            return Assert.Single(StandIn.Draws);
        }

        [Fact]
        public void TheMenuRigDrawsWithTheCharacterShiftAndANewRigIsScannedAtOnce()
        {
            using var host = new Host(scene: true);
            host.Settings.Targets[0].Hue.Value = 90f;
            host.Settings.Targets[0].Enabled.Value = true;
            host.Frames(2);
            // The rig is created after the two warm-up frames, so the scan those frames ran did
            // not see it.
            MenuRig rig = Preview<MenuRig>(host, "Menu Rig");
            // The plug-in logs its first swap once per process: forget earlier tests' swaps.
            typeof(PreviewHooks).GetField("loggedFirst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

            Assert.Equal(Scene.BodyHue + 0.25f, LastDraw(host).MatProps.GetFloat(HueShift), 5);
            Assert.Contains("Menu preview recolor active (gear / hat previews drawn with your colors).", host.Log);

            // The rig the last scan missed is scanned next frame and its renderer recoloured as a local preview.
            host.Frames(1);
            var block = new MaterialPropertyBlock();
            rig.GetComponentInChildren<Renderer>().GetPropertyBlock(block);
            Assert.Equal(Scene.BodyHue + 0.25f, block.GetFloat(HueShift), 5);
        }

        [Fact]
        public void AGearDetailsDrawOfALocalGearPrefabUsesThatGearsSlotWithoutApplyToAll()
        {
            using var host = new Host(scene: true);
            // With apply-to-all off, the slot follows the prefab's Info: Gun1's picks Targets[1]
            // (180°, +0.5) and Gun2's picks Targets[2] (270°, +0.75).
            host.Settings.UseCharacterForAll.Value = false;
            foreach (var (slot, hue) in new[] { (0, 90f), (1, 180f), (2, 270f) })
            {
                host.Settings.Targets[slot].Hue.Value = hue;
                host.Settings.Targets[slot].Enabled.Value = true;
            }
            Gun prefab = Preview<Gun>(host, "Gun Prefab");
            prefab.Info = host.Scene.Gun1.Info;
            Preview<GearDetailsWindow>(host, "Gear Details").UpgradablePrefab = prefab;
            host.Frames(1);

            Assert.Equal(Scene.BodyHue + 0.5f, LastDraw(host).MatProps.GetFloat(HueShift), 5);   // Weapon 1
            // Only the one frame inside LastDraw runs after Info changes, and that draw already
            // uses Weapon 2's hue.
            prefab.Info = host.Scene.Gun2.Info;
            Assert.Equal(Scene.BodyHue + 0.75f, LastDraw(host).MatProps.GetFloat(HueShift), 5);  // Weapon 2
        }

        [Fact]
        public void SomeoneElsesBlockPassesUntouchedAndThePluginsOwnIsDroppedWhenNothingIsRecoloured()
        {
            using var host = new Host(scene: true);
            host.Settings.Targets[0].Hue.Value = 90f;
            host.Settings.Targets[0].Enabled.Value = true;
            GearDetailsWindow window = Preview<GearDetailsWindow>(host, "Gear Details");
            Character prefab = Preview<Character>(host, "Character Prefab");
            window.UpgradablePrefab = prefab;
            // A block the plug-in did not make, holding 0.7, must reach the draw unchanged even
            // though the Character target is on.
            window.PreviewProps = new MaterialPropertyBlock();
            window.PreviewProps.SetFloat(HueShift, 0.7f);
            host.Frames(1);
            Assert.Equal(0.7f, LastDraw(host).MatProps.GetFloat(HueShift));

            Material material = prefab.GetComponentInChildren<Renderer>().sharedMaterial;
            // PreviewBlock hands back the plug-in's own block for this material and slot 0; once
            // slot 0 is off, the draw gets no block at all.
            window.PreviewProps = host.Plugin.Engine.PreviewBlock(material, 0);
            host.Settings.Targets[0].Enabled.Value = false;
            Assert.Null(LastDraw(host).MatProps);
        }
    }
}

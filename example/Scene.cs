// The scene the example builds in place of the game's: a local player wearing a skin, with a third-person rig and
// three pieces of gear, every renderer drawn with one skin shader. It stands in for the game, which can't be had here.
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkinRecolor.Example
{
    // The third gear item: any gear the game has beside guns.
    public sealed class Grapple : MonoBehaviour, IGear
    {
        /// <summary>
        /// Build sets this to an Object named after the item, just as AddGun does for each gun.
        /// </summary>
        public Object Info { get; set; }
        /// <summary>
        /// Build fills this with one MeshRenderer, Grapple Hook, which carries a single skin
        /// material.
        /// </summary>
        public Renderer[] SkinRenderers;
    }

    /// <summary>
    /// Only Build returns a filled scene; the default constructor leaves every reference but
    /// Renderers null. AddGun reads Player, and AddRenderer reads Shader and Texture, so Build
    /// assigns those before calling either.
    /// </summary>
    public sealed class Scene
    {
        /// <summary>
        /// Written as _HueShift into every material AddRenderer makes, so each renderer starts from
        /// the same hue value.
        /// </summary>
        public const float BodyHue = 0.1f;
        /// <summary>
        /// Used both as the skin's ID and as the upgradeID of every SkinInstance that Build and
        /// AddGun create, which ties the player's instance and both guns' instances to the one
        /// skin.
        /// </summary>
        public const int SkinId = 7;

        public Shader Shader;
        public Texture2D Texture;
        public Player Player;
        public SkinnedMeshRenderer Body, Head;
        public Gun Gun1, Gun2;
        public Grapple Grapple;
        public SkinUpgrade Skin;
        /// <summary>
        /// Every renderer AddRenderer made, in creation order: Body, Head, Gun 1 Barrel, Gun 2
        /// Barrel, Grapple Hook, five in all.
        /// </summary>
        public readonly List<Renderer> Renderers = new List<Renderer>();

        /// <summary>
        /// Eighteen names, each added by Build as a Range property with a maximum of 1, after the
        /// fixed properties.
        /// </summary>
        private static readonly string[] Effects =
        {
            "_Desaturate", "_Contrast", "_Negative", "_CycledColors", "_TossedColors", "_Chroma", "_Spectral",
            "_Coppertone", "_Bloodmetal", "_Infection", "_Pixelate",
            "_NeonRed", "_NeonGreen", "_NeonBlue", "_NeonYellow", "_NeonMagenta", "_Trim", "_Smoothness",
        };

        public static Scene Build()
        {
            var scene = new Scene();
            var props = new List<Shader.Property>
            {
                new Shader.Property("_HueShift", ShaderPropertyType.Float),
                new Shader.Property("_MainTex", ShaderPropertyType.Texture),
                new Shader.Property("_Color", ShaderPropertyType.Color, new Vector4(1f, 1f, 1f, 1f), description: "Base color"),
                new Shader.Property("_ShadowColor", ShaderPropertyType.Color, new Vector4(0.5f, 0.5f, 0.5f, 1f)),
                new Shader.Property("_TrimColor", ShaderPropertyType.Color, new Vector4(1f, 1f, 1f, 1f)),
                new Shader.Property("_TrimSpecular", ShaderPropertyType.Color, new Vector4(1f, 1f, 1f, 1f)),
                new Shader.Property("_InvertTrim", ShaderPropertyType.Float),
                new Shader.Property("_AlphaTrim", ShaderPropertyType.Float),
                new Shader.Property("_EnableEmission", ShaderPropertyType.Float),
                new Shader.Property("_EmissionColor", ShaderPropertyType.Color, new Vector4(0f, 0f, 0f, 1f), ShaderPropertyFlags.HDR),
                new Shader.Property("_SpecularColor", ShaderPropertyType.Color, new Vector4(1f, 1f, 1f, 1f)),
                new Shader.Property("_Tiling", ShaderPropertyType.Vector, new Vector4(1f, 1f, 0f, 0f)),
                new Shader.Property("_Seed", ShaderPropertyType.Float, flags: ShaderPropertyFlags.HideInInspector),
            };
            foreach (string name in Effects) props.Add(new Shader.Property(name, ShaderPropertyType.Range, rangeMax: 1f));
            // AddRenderer builds every material from this shader, so it has to exist before the
            // first renderer is added.
            scene.Shader = new Shader("Mycopunk/Skin", props.ToArray());

            // Flat colour regions: red top half, blue and white bottom quarters.
            scene.Texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Skin_Ember" };
            // Rows 4 to 7 are red. In rows 0 to 3, columns 0 to 3 are blue and the rest white, so
            // pixel (5, 1) comes out white.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    scene.Texture.SetPixel(x, y, y >= 4 ? new Color(0.8f, 0.1f, 0.1f) : x < 4 ? new Color(0.1f, 0.2f, 0.9f) : Color.white);
            // Apply uploads the SetPixel changes; without it the texture on the GPU keeps its
            // former pixels.
            scene.Texture.Apply();

            var player = new GameObject("Player");
            scene.Player = player.AddComponent<Player>();
            scene.Player.Name = "Landa";
            scene.Player.UserID = 76561198000000001UL;
            scene.Player.OwnerClientId = 0;
            scene.Player.IsOwner = true;
            scene.Player.IsSpawned = true;
            scene.Player.PlayerLook = player.AddComponent<PlayerLook>();
            scene.Player.Character = player.AddComponent<Character>();
            scene.Player.Character.Info = new Object { name = "Character" };
            Player.LocalPlayer = scene.Player;

            // The rig sits on a Rig child; Body gets one material and Head gets two.
            var rig = Child(player, "Rig").AddComponent<ThirdPersonRig>();
            scene.Body = scene.AddRenderer<SkinnedMeshRenderer>(rig.gameObject, "Body", 1);
            scene.Head = scene.AddRenderer<SkinnedMeshRenderer>(rig.gameObject, "Head", 2);
            rig.SkinRenderers = new Renderer[] { scene.Body, scene.Head };
            // LightRendererIndex 1 points at the second of Head's two materials; Head is the only
            // renderer here with more than one.
            rig.LightRenderer = scene.Head;
            rig.LightRendererIndex = 1;

            // AddGun copies the Player field into each gun, so the guns must be built after the
            // player is assigned above.
            scene.Gun1 = scene.AddGun(player, "Gun 1");
            scene.Gun2 = scene.AddGun(player, "Gun 2");
            scene.Grapple = Child(player, "Grapple").AddComponent<Grapple>();
            scene.Grapple.Info = new Object { name = "Grapple" };
            scene.Grapple.SkinRenderers = new Renderer[] { scene.AddRenderer<MeshRenderer>(scene.Grapple.gameObject, "Grapple Hook", 1) };
            // The gear order is Gun 1, Gun 2, Grapple; the grapple holds no skin instance of its
            // own.
            scene.Player.Gear = new IGear[] { scene.Gun1, scene.Gun2, scene.Grapple };

            // The worn skin: a Texture modifier lays its materials, then its Hue modifier always rolls, anywhere on the wheel.
            scene.Skin = new SkinUpgrade { name = "Ember", Name = "Ember", ID = SkinId };
            scene.Skin.Properties.Add(new SkinUpgradeProperty_Texture());
            scene.Skin.Properties.Add(new SkinUpgradeProperty_Hue { chance = 1f, curve = AnimationCurve.Linear(0f, 0f, 1f, 1f) });
            // The player's instance uses seed 12345 and the guns' instances use 999, so the body
            // and the guns roll the same skin from different seeds.
            scene.Player.EquippedSkins.Add(new SkinInstance { seed = 12345, upgradeID = SkinId, instanceID = 1 });
            return scene;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }

        /// <summary>
        /// Builds one gun under the player, with a one-material barrel renderer and an active skin
        /// instance. That instance has seed 999, the shared skin id, and an instanceID derived from
        /// the gun's name.
        /// </summary>
        private Gun AddGun(GameObject player, string name)
        {
            var gun = Child(player, name).AddComponent<Gun>();
            gun.Info = new Object { name = name };
            gun.Player = Player;
            gun.IsOwner = true;
            gun.IsSpawned = true;
            gun.SkinRenderers = new Renderer[] { AddRenderer<MeshRenderer>(gun.gameObject, name + " Barrel", 1) };
            gun.ActiveSkins.Add(new SkinInstance { seed = 999, upgradeID = SkinId, instanceID = name.GetHashCode() });
            return gun;
        }

        /// <summary>
        /// Adds a renderer of type T on a new child and gives it the requested number of fresh
        /// materials. Each material uses Shader, with _HueShift at BodyHue and _MainTex set to
        /// Texture; Head's second material is named Head Skin 2. Shader and Texture must be set
        /// first.
        /// </summary>
        private T AddRenderer<T>(GameObject parent, string name, int materials) where T : Renderer
        {
            var renderer = Child(parent, name).AddComponent<T>();
            var list = new Material[materials];
            for (int i = 0; i < materials; i++)
            {
                list[i] = new Material(Shader) { name = name + " Skin " + (i + 1) };
                list[i].SetFloat("_HueShift", BodyHue);
                list[i].SetTexture("_MainTex", Texture);
            }
            renderer.sharedMaterials = list;
            Renderers.Add(renderer);
            return renderer;
        }
    }
}

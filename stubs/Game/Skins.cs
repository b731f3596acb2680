// Stand-in for the game's skins (Upgrade, SkinUpgrade, SkinInstance, SkinOverrideMaterial and the
// SkinUpgradeProperty_* modifiers): plain replacements so the plug-in's skin sandbox runs outside the game.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Upgrade : Object
{
    // stand-in only: every upgrade by ID, so SkinInstance.Upgrade can find it.
    internal static readonly Dictionary<int, Upgrade> Registry = new Dictionary<int, Upgrade>();

    private int id;

    public string Name;

    // stand-in only: the setter, which registers the upgrade under its ID.
    public int ID
    {
        get => id;
        set
        {
            if (Registry.TryGetValue(id, out Upgrade old) && ReferenceEquals(old, this)) Registry.Remove(id);
            id = value;
            Registry[value] = this;
        }
    }

    // The seed a skin's property at propertyIndex rolls with.
    public static int ModifyPropertySeed(int seed, int propertyIndex)
    {
        uint h = unchecked((uint)seed ^ ((uint)propertyIndex * 0x9E3779B9u));
        h = unchecked((h ^ (h >> 15)) * 0x85EBCA6Bu);
        h ^= h >> 13;
        return unchecked((int)h);
    }
}

public class SkinUpgrade : Upgrade
{
    public static int _HueShift = Shader.PropertyToID("_HueShift");

    // stand-in only: the skin's modifiers, in order.
    public List<SkinUpgradeProperty> Properties = new List<SkinUpgradeProperty>();

    public IEnumerator GetProperties() => Properties.GetEnumerator();

    public static Material GetMaterial(Shader shader) => new Material(shader);

    public static void ReleaseMaterial(Material material) => Destroy(material);
}

public struct SkinInstance
{
    public int seed;
    public int upgradeID;
    public int instanceID;

    public Upgrade Upgrade => Upgrade.Registry.TryGetValue(upgradeID, out Upgrade u) ? u : null;
}

public class SkinOverrideMaterial
{
    public SkinOverrideMaterial(Material copy, Material source)
    {
        Material = copy;
        Source = source;
    }

    public Material Material { get; }
    public Material Source { get; }
}

public abstract class SkinUpgradeProperty
{
    public static int addChance;

    // The stand-in's modifiers keep no values between applies.
    public static void ResetTempApplyValues() { }

    // Fills materials, while still empty, with copies of the gear's skin materials (those with _HueShift).
    public virtual bool Apply(IUpgradable gear, SkinUpgrade skin, int seed, ref Pigeon.Math.Random rng,
                              Pigeon.Movement.Player owner, ref bool changedSize, List<SkinOverrideMaterial> materials)
    {
        if (materials.Count > 0 || !(gear is Component c) || c == null) return true;
        var renderers = new List<Renderer>();
        var shared = new List<Material>();
        c.GetComponentsInChildren(true, renderers);
        foreach (Renderer r in renderers)
        {
            shared.Clear();
            r.GetSharedMaterials(shared);
            foreach (Material m in shared)
            {
                if (m == null || !m.HasProperty(SkinUpgrade._HueShift)) continue;
                Material copy = SkinUpgrade.GetMaterial(m.shader);
                copy.CopyPropertiesFromMaterial(m);
                materials.Add(new SkinOverrideMaterial(copy, m));
            }
        }
        return true;
    }
}

public class SkinUpgradeProperty_Hue : SkinUpgradeProperty
{
    public float chance;
    public AnimationCurve curve;

    public override bool Apply(IUpgradable gear, SkinUpgrade skin, int seed, ref Pigeon.Math.Random rng,
                               Pigeon.Movement.Player owner, ref bool changedSize, List<SkinOverrideMaterial> materials)
    {
        base.Apply(gear, skin, seed, ref rng, owner, ref changedSize, materials);
        if (rng.NextFloat() <= chance)
        {
            float hue = curve.Evaluate(rng.NextFloat());
            foreach (SkinOverrideMaterial m in materials)
                if (m.Material != null && m.Material.HasProperty(SkinUpgrade._HueShift))
                    m.Material.SetFloat(SkinUpgrade._HueShift, hue);
        }
        return true;
    }
}

public class SkinPropertyPreset
{
    public List<SkinUpgradeProperty> Properties = new List<SkinUpgradeProperty>();
}

// Applies the preset's modifiers in turn.
public class SkinUpgradeProperty_Preset : SkinUpgradeProperty
{
    public SkinPropertyPreset preset;

    public override bool Apply(IUpgradable gear, SkinUpgrade skin, int seed, ref Pigeon.Math.Random rng,
                               Pigeon.Movement.Player owner, ref bool changedSize, List<SkinOverrideMaterial> materials)
    {
        base.Apply(gear, skin, seed, ref rng, owner, ref changedSize, materials);
        if (preset != null)
            foreach (SkinUpgradeProperty p in preset.Properties)
                p?.Apply(gear, skin, seed, ref rng, owner, ref changedSize, materials);
        return true;
    }
}

public class SkinUpgradeProperty_RandomSize : SkinUpgradeProperty
{
    public float min = 0.8f;
    public float max = 1.2f;

    public void GetValue(ref Pigeon.Math.Random rng, ref float value) => value = min + (max - min) * rng.NextFloat();
}

public class SkinUpgradeProperty_Hat : SkinUpgradeProperty
{
    public List<Material> defaultMaterials;
    public GameObject hatPrefab;
}

public class SkinUpgradeProperty_MultiHat : SkinUpgradeProperty_Hat { }

public class SkinUpgradeProperty_GunCrab : SkinUpgradeProperty
{
    public GameObject crab;
}

public class SkinUpgradeProperty_VFXCrab : SkinUpgradeProperty_GunCrab { }

public class SkinUpgradeProperty_GunCrab_List : SkinUpgradeProperty_GunCrab
{
    public Mesh[] meshes;
}

// Modifiers the plug-in only names by type.
public class SkinUpgradeProperty_Bloodmetal : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Chaos : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Chroma : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Color : SkinUpgradeProperty { }
public class SkinUpgradeProperty_ColorCycling : SkinUpgradeProperty { }
public class SkinUpgradeProperty_ColorTossing : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Contrast : SkinUpgradeProperty { }
public class SkinUpgradeProperty_ContrastRange : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Coppertone : SkinUpgradeProperty { }
public class SkinUpgradeProperty_DesktopScreen : SkinUpgradeProperty { }
public class SkinUpgradeProperty_DevGild : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Emissive : SkinUpgradeProperty { }
public class SkinUpgradeProperty_FlipTrim : SkinUpgradeProperty { }
public class SkinUpgradeProperty_FlipTrimIfSpecTrim : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Infection : SkinUpgradeProperty { }
public class SkinUpgradeProperty_JammingText : SkinUpgradeProperty { }
public class SkinUpgradeProperty_LuminanceBalance : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Negative : SkinUpgradeProperty { }
public class SkinUpgradeProperty_NegativeRange : SkinUpgradeProperty { }
public class SkinUpgradeProperty_NegativeSpecularColor : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Neon : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Overlay : SkinUpgradeProperty { }
public class SkinUpgradeProperty_OverlayMat : SkinUpgradeProperty { }
public class SkinUpgradeProperty_OverlayMultiple : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Pixelated : SkinUpgradeProperty { }
public class SkinUpgradeProperty_PoolParty : SkinUpgradeProperty { }
public class SkinUpgradeProperty_RarityColoring : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Saturation : SkinUpgradeProperty { }
public class SkinUpgradeProperty_SequentialOverlayMats : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Singularity : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Spectral : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Specular : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Texture : SkinUpgradeProperty { }
public class SkinUpgradeProperty_TextureMultiple : SkinUpgradeProperty { }
public class SkinUpgradeProperty_TrickOrTreat : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Trim : SkinUpgradeProperty { }
public class SkinUpgradeProperty_TrimTexture : SkinUpgradeProperty { }
public class SkinUpgradeProperty_CharacterModel : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Glider_CharacterModel : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Entombed : SkinUpgradeProperty { }
public class SkinUpgradeProperty_VFXCustomProp : SkinUpgradeProperty { }
public class SkinUpgradeProperty_Reload : SkinUpgradeProperty { }
public class SkinUpgradeProperty_SwarmGun_Reload : SkinUpgradeProperty { }

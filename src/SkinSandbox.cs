/*
 * Decides once per skin whether its modifiers can be replayed offline, then replays them for a
 * given seed against scratch material copies and reduces the outcome to a hue value plus a
 * fingerprint that can be compared with a tolerance. GetPlan caches a SkinPlan built by walking
 * the skin's properties through Classify, which also descends into presets. Run walks the same
 * properties in the same order and uses the plan's Kinds by position, so both walks must see an
 * identical sequence. The plan and shader caches and the scratch material lists are static and
 * shared, so calls to Run must not overlap. FastHue is a shortcut for plans with exactly one
 * top-level Hue modifier.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Pigeon.Movement;
using Pigeon.Math;

namespace SkinRecolor
{
    /// <summary>
    /// Cached verdict for one skin; when Supported is false, Reason holds the first reason found,
    /// to show as text.
    /// </summary>
    internal sealed class SkinPlan
    {
        public SkinUpgrade Skin;
        public bool Supported;
        public string Reason;
        /// <summary>
        /// Run fails if the skin yields more properties than this array holds.
        /// </summary>
        public PropKind[] Kinds = new PropKind[0];   // Kinds[i] = kind of direct property i (0-based)
        public int HueCount;                         // direct Hue modifiers found (recursively)
        /// <summary>
        /// Stays -1 when the only Hue sits inside a preset, because BuildPlan sets fastProp only
        /// for top-level properties; FastHue must not be called then.
        /// </summary>
        public int FastHueIndex = -1;                // 1-based property index when HueCount == 1
        public SkinUpgradeProperty_Hue FastHue;      // the direct Hue modifier when HueCount == 1
        /// <summary>
        /// Includes Hue modifiers found inside presets, so BuildPlan can check every one for a
        /// missing curve.
        /// </summary>
        public readonly List<SkinUpgradeProperty_Hue> HueProps = new List<SkinUpgradeProperty_Hue>();
    }

    /// <summary>
    /// Growable float and int record of one run; Clear keeps the arrays so a reused instance does
    /// not allocate again.
    /// </summary>
    internal sealed class Fingerprint
    {
        private float[] floats = new float[256];
        private int[] ints = new int[32];
        public int FloatCount { get; private set; }
        public int IntCount { get; private set; }

        public void Clear() { FloatCount = 0; IntCount = 0; }
        /// <summary>
        /// Doubles the capacity when full, e.g. the 257th float grows the array from 256 to 512.
        /// </summary>
        public void AddFloat(float v) { if (FloatCount == floats.Length) Array.Resize(ref floats, floats.Length * 2); floats[FloatCount++] = v; }
        public void AddInt(int v) { if (IntCount == ints.Length) Array.Resize(ref ints, ints.Length * 2); ints[IntCount++] = v; }

        /// <summary>
        /// The copy's arrays are trimmed to the used counts but kept at least one long, because
        /// doubling a zero length would stay zero and a later Add on the clone would then overrun.
        /// </summary>
        public Fingerprint Clone()
        {
            var f = new Fingerprint
            {
                floats = new float[Math.Max(1, FloatCount)],
                ints = new int[Math.Max(1, IntCount)],
                FloatCount = FloatCount,
                IntCount = IntCount
            };
            Array.Copy(floats, f.floats, FloatCount);
            Array.Copy(ints, f.ints, IntCount);
            return f;
        }

        /// <summary>
        /// Ints must be identical, while floats may differ by 0.005 plus 2% of the larger
        /// magnitude; counts must match first, so a different material or property layout never
        /// matches.
        /// </summary>
        public bool Matches(Fingerprint other)
        {
            if (other == null || FloatCount != other.FloatCount || IntCount != other.IntCount) return false;
            for (int i = 0; i < IntCount; i++) if (ints[i] != other.ints[i]) return false;
            for (int i = 0; i < FloatCount; i++)
            {
                float a = floats[i], b = other.floats[i];
                // Exact equality also covers equal infinities, whose difference would be NaN.
                if (a == b) continue;
                bool nanA = float.IsNaN(a), nanB = float.IsNaN(b);
                // A NaN matches only another NaN.
                if (nanA || nanB) { if (!(nanA && nanB)) return false; continue; }
                // Example: 1.0 against 1.02 gives tol 0.0254 and passes; 0 against 0.006 gives tol
                // 0.00512 and fails.
                float tol = 0.005f + 0.02f * Math.Max(Math.Abs(a), Math.Abs(b));
                if (Math.Abs(a - b) > tol) return false;
            }
            return true;
        }
    }

    internal static class SkinSandbox
    {
        /// <summary>
        /// Modifier types replayed by calling their own Apply; matching is by exact type, so a
        /// subclass not listed here is unsupported.
        /// </summary>
        private static readonly HashSet<Type> runTypes = new HashSet<Type>
        {
            typeof(SkinUpgradeProperty_Bloodmetal), typeof(SkinUpgradeProperty_Chaos),
            typeof(SkinUpgradeProperty_Chroma), typeof(SkinUpgradeProperty_Color),
            typeof(SkinUpgradeProperty_ColorCycling), typeof(SkinUpgradeProperty_ColorTossing),
            typeof(SkinUpgradeProperty_Contrast), typeof(SkinUpgradeProperty_ContrastRange),
            typeof(SkinUpgradeProperty_Coppertone), typeof(SkinUpgradeProperty_DesktopScreen),
            typeof(SkinUpgradeProperty_DevGild), typeof(SkinUpgradeProperty_Emissive),
            typeof(SkinUpgradeProperty_FlipTrim), typeof(SkinUpgradeProperty_FlipTrimIfSpecTrim),
            typeof(SkinUpgradeProperty_Hue), typeof(SkinUpgradeProperty_Infection),
            typeof(SkinUpgradeProperty_JammingText), typeof(SkinUpgradeProperty_LuminanceBalance),
            typeof(SkinUpgradeProperty_Negative), typeof(SkinUpgradeProperty_NegativeRange),
            typeof(SkinUpgradeProperty_NegativeSpecularColor), typeof(SkinUpgradeProperty_Neon),
            typeof(SkinUpgradeProperty_Overlay), typeof(SkinUpgradeProperty_OverlayMat),
            typeof(SkinUpgradeProperty_OverlayMultiple), typeof(SkinUpgradeProperty_Pixelated),
            typeof(SkinUpgradeProperty_PoolParty), typeof(SkinUpgradeProperty_RarityColoring),
            typeof(SkinUpgradeProperty_Saturation), typeof(SkinUpgradeProperty_SequentialOverlayMats),
            typeof(SkinUpgradeProperty_Singularity), typeof(SkinUpgradeProperty_Spectral),
            typeof(SkinUpgradeProperty_Specular), typeof(SkinUpgradeProperty_Texture),
            typeof(SkinUpgradeProperty_TextureMultiple), typeof(SkinUpgradeProperty_TrickOrTreat),
            typeof(SkinUpgradeProperty_Trim), typeof(SkinUpgradeProperty_TrimTexture)
        };

        /// <summary>
        /// Ignored, but only at the top level; inside a preset they make the skin unsupported.
        /// </summary>
        private static readonly HashSet<Type> skipTypes = new HashSet<Type>
        {
            typeof(SkinUpgradeProperty_CharacterModel), typeof(SkinUpgradeProperty_Glider_CharacterModel),
            typeof(SkinUpgradeProperty_Entombed), typeof(SkinUpgradeProperty_VFXCustomProp),
            typeof(SkinUpgradeProperty_Reload), typeof(SkinUpgradeProperty_SwarmGun_Reload)
        };

        /// <summary>
        /// Holds unsupported plans too, so a failing skin is classified only once.
        /// </summary>
        private static readonly Dictionary<SkinUpgrade, SkinPlan> plans = new Dictionary<SkinUpgrade, SkinPlan>();
        /// <summary>
        /// Keyed by shader instance id; holds the property layout read once by BuildShaderInfo.
        /// </summary>
        private static readonly Dictionary<int, ShaderInfo> shaders = new Dictionary<int, ShaderInfo>();
        private static readonly List<SkinOverrideMaterial> materials = new List<SkinOverrideMaterial>(8);
        private static readonly List<Material> sourceBuffer = new List<Material>(8);

        private sealed class ShaderInfo
        {
            public int[] Ids;
            public ShaderPropertyType[] Types;
        }

        private static int hueId;
        private static bool hueIdReady;

        /// <summary>
        /// Read from SkinUpgrade._HueShift on first access and reused afterwards.
        /// </summary>
        public static int HueId
        {
            get
            {
                if (!hueIdReady) { hueIdReady = true; hueId = SkinUpgrade._HueShift; }
                return hueId;
            }
        }

        public static SkinPlan GetPlan(SkinUpgrade skin)
        {
            SkinPlan plan;
            if (plans.TryGetValue(skin, out plan)) return plan;
            plan = BuildPlan(skin);
            plans[skin] = plan;
            return plan;
        }

        /// <summary>
        /// Properties are numbered from 1 in enumeration order, the same numbering Run and FastHue
        /// pass to ModifyPropertySeed.
        /// </summary>
        private static SkinPlan BuildPlan(SkinUpgrade skin)
        {
            var plan = new SkinPlan { Skin = skin, Supported = true };
            var kinds = new List<PropKind>();
            int fastIndex = -1;
            SkinUpgradeProperty_Hue fastProp = null;
            try
            {
                int index = 0;
                var en = skin.GetProperties();
                while (en.MoveNext())
                {
                    index++;
                    var p = en.Current as SkinUpgradeProperty;
                    // Entries that aren't modifiers still take a slot, so Kinds stays aligned with
                    // the enumeration.
                    if (p == null) { kinds.Add(PropKind.Ignore); continue; }
                    int hueBefore = plan.HueCount;
                    string reason;
                    PropKind kind = Classify(p, 0, plan, out reason);
                    kinds.Add(kind);
                    // Only the first reason is kept; later unsupported properties are still
                    // classified so Kinds stays complete.
                    if (kind == PropKind.Unsupported && plan.Supported) { plan.Supported = false; plan.Reason = reason; }
                    var hue = p as SkinUpgradeProperty_Hue;
                    // Remembers the position of a top-level Hue; it is used only if the final
                    // count is exactly one.
                    if (hue != null && p.GetType() == typeof(SkinUpgradeProperty_Hue) && plan.HueCount == hueBefore + 1)
                    {
                        fastIndex = index;
                        fastProp = hue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Kinds still receives the entries classified before the failure, but Supported
                // false keeps the plan from being used.
                plan.Supported = false;
                plan.Reason = "couldn't read this skin's modifiers (" + ex.Message + ")";
            }

            plan.Kinds = kinds.ToArray();

            // A null curve on any Hue, nested ones included, rejects the skin before the other
            // checks.
            if (plan.Supported)
            {
                foreach (var h in plan.HueProps)
                    if (h.curve == null)
                    {
                        plan.Supported = false;
                        plan.Reason = "this skin's Hue roll is broken (no curve)";
                        break;
                    }
            }
            if (plan.Supported && plan.HueCount == 0)
            {
                plan.Supported = false;   // unusable on purpose here - it would change nothing for anyone without the mod
                plan.Reason = "this skin has no Hue roll, so players without the mod can't see a hue change on it";
            }
            // A single Hue that came from a preset leaves fastProp null, so FastHueIndex stays -1.
            if (plan.Supported && plan.HueCount == 1 && fastProp != null)
            {
                plan.FastHueIndex = fastIndex;
                plan.FastHue = fastProp;
            }
            return plan;
        }

        /// <summary>
        /// Returns Run for modifiers that can be replayed, a special kind for top-level types Run
        /// handles by hand, or Unsupported with a reason; Hue modifiers are counted into the plan
        /// as a side effect.
        /// </summary>
        private static PropKind Classify(SkinUpgradeProperty p, int depth, SkinPlan plan, out string reason)
        {
            reason = null;
            var t = p.GetType();
            if (t == typeof(SkinUpgradeProperty_Hue))
            {
                plan.HueCount++;
                plan.HueProps.Add((SkinUpgradeProperty_Hue)p);
                return PropKind.Run;
            }
            if (runTypes.Contains(t)) return PropKind.Run;
            if (t == typeof(SkinUpgradeProperty_Preset))
            {
                var pre = (SkinUpgradeProperty_Preset)p;
                // A preset with no data is treated as replayable rather than rejected.
                if (pre.preset == null) return PropKind.Run;
                // Presets are expanded at depths 0 through 3; one met at depth 4 rejects the skin.
                if (depth >= 4) { reason = "this skin nests modifier presets too deeply to check"; return PropKind.Unsupported; }
                var inner = pre.preset.Properties;
                for (int i = 0; i < inner.Count; i++)
                {
                    var ip = inner[i] as SkinUpgradeProperty;
                    if (ip == null) continue;
                    string innerReason;
                    // Any non-Run result inside a preset, including the top-level-only kinds,
                    // rejects the whole preset; the inner reason wins when there is one.
                    if (Classify(ip, depth + 1, plan, out innerReason) != PropKind.Run)
                    {
                        reason = innerReason ?? ("this skin has a modifier preset containing " + ShortName(ip.GetType()) +
                                                 ", which can't be simulated");
                        return PropKind.Unsupported;
                    }
                }
                return PropKind.Run;
            }
            // The special kinds exist only for top-level properties, because Run handles them by
            // position in the top-level list.
            if (depth == 0)
            {
                if (skipTypes.Contains(t)) return PropKind.Skip;
                if (t == typeof(SkinUpgradeProperty_Hat) || t == typeof(SkinUpgradeProperty_MultiHat)) return PropKind.HatMaterials;
                if (t == typeof(SkinUpgradeProperty_GunCrab) || t == typeof(SkinUpgradeProperty_VFXCrab)) return PropKind.CrabMaterials;
                if (t == typeof(SkinUpgradeProperty_RandomSize)) return PropKind.RandomSize;
                if (t == typeof(SkinUpgradeProperty_GunCrab_List)) return PropKind.GunCrabList;
            }
            else if (t == typeof(SkinUpgradeProperty_Hat) || t == typeof(SkinUpgradeProperty_MultiHat))
            {
                reason = "this skin rolls a random hat, which can't be compared safely";
                return PropKind.Unsupported;
            }
            reason = "this skin uses the " + ShortName(t) + " modifier, which can't be simulated safely";
            return PropKind.Unsupported;
        }

        /// <summary>
        /// Strips the common type prefix for messages, e.g. SkinUpgradeProperty_Hat becomes Hat.
        /// </summary>
        private static string ShortName(Type t)
        {
            string n = t.Name;
            const string prefix = "SkinUpgradeProperty_";
            return n.StartsWith(prefix, StringComparison.Ordinal) ? n.Substring(prefix.Length) : n;
        }

        /// <summary>
        /// Seeds the generator exactly as Run does for the Hue's position, draws one float against
        /// chance and, if it passes, maps a second draw through the curve; otherwise returns
        /// defaultHue.
        /// </summary>
        public static float FastHue(SkinPlan plan, int seed, float defaultHue)
        {
            var rng = new Pigeon.Math.Random(Upgrade.ModifyPropertySeed(seed, plan.FastHueIndex));
            var h = plan.FastHue;
            if (rng.NextFloat() <= h.chance)
                return h.curve.Evaluate(rng.NextFloat());
            return defaultHue;
        }

        /// <summary>
        /// Returns false with an error on an unsupported kind, an exception or a skin that grew; on
        /// success, result holds the first hue found on the scratch materials and print holds every
        /// other material value. Shared state is restored whatever the outcome.
        /// </summary>
        public static bool Run(SkinPlan plan, int seed, IUpgradable gear, Pigeon.Movement.Player owner,
                               Fingerprint print, out SandboxResult result, out string error)
        {
            // NaN marks a hue that was never found.
            result = new SandboxResult { Hue = float.NaN, PreHue = float.NaN };
            error = null;
            print.Clear();
            materials.Clear();

            // Save and restore shared state touched by the modifiers. Plans are separate data.
            int hue = HueId;
            int savedChance = SkinUpgradeProperty.addChance;
            // Kept at zero while replaying and restored in finally, together with the temporary
            // apply values.
            SkinUpgradeProperty.addChance = 0;
            SkinUpgradeProperty.ResetTempApplyValues();

            float throwaway = 0f;
            try
            {
                bool changedSize = false;
                int index = 0;
                var en = plan.Skin.GetProperties();
                while (en.MoveNext())
                {
                    index++;
                    // Guards the Kinds lookup when the skin now has more properties than when its
                    // plan was built.
                    if (index > plan.Kinds.Length) { error = "skin changed while checking it"; return false; }
                    var p = en.Current as SkinUpgradeProperty;
                    PropKind kind = plan.Kinds[index - 1];
                    if (p == null || kind == PropKind.Ignore || kind == PropKind.Skip) continue;

                    // Each property draws from its own stream seeded by position, so skipped
                    // properties don't shift the draws of later ones.
                    var rng = new Pigeon.Math.Random(Upgrade.ModifyPropertySeed(seed, index));
                    switch (kind)
                    {
                        case PropKind.Run:
                            if (index == plan.FastHueIndex)
                            {
                                // Records the state just before the single Hue applies, for
                                // comparison with the final hue.
                                result.MaterialsBeforeHue = materials.Count;
                                if (materials.Count > 0 && materials[0].Material != null && materials[0].Material.HasProperty(hue))
                                    result.PreHue = materials[0].Material.GetFloat(hue);
                            }
                            p.Apply(gear, plan.Skin, seed, ref rng, owner, ref changedSize, materials);
                            break;
                        // Only the value is drawn and recorded; no size is changed.
                        case PropKind.RandomSize:
                            ((SkinUpgradeProperty_RandomSize)p).GetValue(ref rng, ref throwaway);
                            print.AddFloat(throwaway);
                            break;
                        case PropKind.HatMaterials:
                            AddHatMaterials((SkinUpgradeProperty_Hat)p);
                            break;
                        case PropKind.CrabMaterials:
                            AddCrabMaterials((SkinUpgradeProperty_GunCrab)p);
                            break;
                        case PropKind.GunCrabList:
                            AddCrabMaterials((SkinUpgradeProperty_GunCrab)p);
                            var meshes = ((SkinUpgradeProperty_GunCrab_List)p).meshes;
                            if (meshes != null && meshes.Length > 0) print.AddInt(rng.Next(meshes.Length));
                            break;
                        // Reached for Unsupported kinds, since Run does not check plan.Supported
                        // itself.
                        default:
                            error = "unsupported modifier"; return false;
                    }
                }

                result.MaterialCount = materials.Count;
                // The fingerprint starts with the material count, then one block per material in
                // list order.
                print.AddInt(materials.Count);
                for (int i = 0; i < materials.Count; i++)
                {
                    Material m = materials[i].Material;
                    if (m == null) { print.AddInt(0); continue; }
                    // The first material carrying the hue property supplies result.Hue.
                    if (float.IsNaN(result.Hue) && m.HasProperty(hue)) result.Hue = m.GetFloat(hue);
                    AddMaterial(m, print, hue);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                // Every scratch copy is released, including on an early return or an exception.
                for (int i = materials.Count - 1; i >= 0; i--)
                    if (materials[i].Material != null) SkinUpgrade.ReleaseMaterial(materials[i].Material);
                materials.Clear();
                SkinUpgradeProperty.addChance = savedChance;
                SkinUpgradeProperty.ResetTempApplyValues();
            }
        }

        /// <summary>
        /// Uses the hat's default materials when present, otherwise the shared materials of the
        /// first MeshRenderer in the prefab.
        /// </summary>
        private static void AddHatMaterials(SkinUpgradeProperty_Hat hat)
        {
            sourceBuffer.Clear();
            if (hat.defaultMaterials != null && hat.defaultMaterials.Count > 0)
                sourceBuffer.AddRange(hat.defaultMaterials);
            else if (hat.hatPrefab != null)
            {
                var renderer = hat.hatPrefab.GetComponentInChildren<MeshRenderer>();
                if (renderer != null) renderer.GetSharedMaterials(sourceBuffer);
            }
            AddCopies();
        }

        private static void AddCrabMaterials(SkinUpgradeProperty_GunCrab crab)
        {
            sourceBuffer.Clear();
            if (crab.crab != null)
            {
                var renderer = crab.crab.GetComponentInChildren<MeshRenderer>();
                if (renderer != null) renderer.GetSharedMaterials(sourceBuffer);
            }
            AddCopies();
        }

        /// <summary>
        /// Each non-null source gets a fresh material with the source's properties copied, paired
        /// with its source; Run's finally releases these copies.
        /// </summary>
        private static void AddCopies()
        {
            for (int i = 0; i < sourceBuffer.Count; i++)
            {
                Material source = sourceBuffer[i];
                if (source == null) continue;
                Material copy = SkinUpgrade.GetMaterial(source.shader);
                copy.CopyPropertiesFromMaterial(source);
                materials.Add(new SkinOverrideMaterial(copy, source));
            }
            sourceBuffer.Clear();
        }

        /// <summary>
        /// Writes -1 for a missing shader, else the shader id followed by each cached property in
        /// shader order: four floats for Color and Vector, one for Float and Range, the texture
        /// instance id or 0 for Texture, and the value for Int.
        /// </summary>
        private static void AddMaterial(Material m, Fingerprint print, int hue)
        {
            Shader shader = m.shader;
            if (shader == null) { print.AddInt(-1); return; }
            int shaderId = shader.GetInstanceID();
            print.AddInt(shaderId);
            ShaderInfo info;
            if (!shaders.TryGetValue(shaderId, out info))
            {
                info = BuildShaderInfo(shader, hue);
                shaders[shaderId] = info;
            }
            for (int i = 0; i < info.Ids.Length; i++)
            {
                int id = info.Ids[i];
                switch (info.Types[i])
                {
                    case ShaderPropertyType.Color:
                    {
                        Color c = m.GetColor(id); print.AddFloat(c.r); print.AddFloat(c.g); print.AddFloat(c.b); print.AddFloat(c.a);
                        break;
                    }
                    case ShaderPropertyType.Vector:
                    {
                        Vector4 v = m.GetVector(id); print.AddFloat(v.x); print.AddFloat(v.y); print.AddFloat(v.z); print.AddFloat(v.w);
                        break;
                    }
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        print.AddFloat(m.GetFloat(id)); break;
                    case ShaderPropertyType.Texture:
                    {
                        Texture tex = m.GetTexture(id); print.AddInt(tex != null ? tex.GetInstanceID() : 0); break;
                    }
                    case ShaderPropertyType.Int:
                        print.AddInt(m.GetInteger(id)); break;
                }
            }
        }

        /// <summary>
        /// Built once per shader and reused for every later material with that shader.
        /// </summary>
        private static ShaderInfo BuildShaderInfo(Shader shader, int hue)
        {
            var ids = new List<int>();
            var types = new List<ShaderPropertyType>();
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                int id = shader.GetPropertyNameId(i);
                if (id == hue) continue;   // hue is reported separately in the result
                ids.Add(id);
                types.Add(shader.GetPropertyType(i));
            }
            return new ShaderInfo { Ids = ids.ToArray(), Types = types.ToArray() };
        }
    }
}

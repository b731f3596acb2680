// Stand-in for Unity's rendering objects (UnityEngine.Renderer family, Material, Shader, MaterialPropertyBlock,
// Graphics, RenderParams, Mesh; UnityEngine.Rendering shader property enums): plain data holders so the plug-in's
// material and property-block work runs outside Unity. Graphics.RenderMesh records each draw in StandIn.Draws.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock rendererBlock;          // null = none set
        private readonly Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            m.Clear();
            m.AddRange(materials);
        }

        // The renderer keeps a copy of the block's values; null clears it.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            rendererBlock = properties == null ? null : properties.Copy();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) slotBlocks.Remove(materialIndex);
            else slotBlocks[materialIndex] = properties.Copy();
        }

        // Clears dest, then copies the stored values into it.
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (rendererBlock != null) dest.CopyFrom(rendererBlock);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (slotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored)) dest.CopyFrom(stored);
        }

        public bool HasPropertyBlock() => rendererBlock != null;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Mesh : Object { }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();   // colours and vectors
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public bool HasProperty(int nameID) => shader != null && shader.IndexOfId(nameID) >= 0;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        // A value set on the material, else the shader's default.
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float v) ? v : Default(nameID).x;
        public int GetInteger(int nameID) => ints.TryGetValue(nameID, out int v) ? v : (int)Default(nameID).x;
        public Color GetColor(int nameID) => ToColor(GetVector(nameID));
        public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out Vector4 v) ? v : Default(nameID);
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => ints[nameID] = value;
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        // Replaces this material's values with a copy of mat's.
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            if (mat == this) return;
            Copy(mat.floats, floats);
            Copy(mat.ints, ints);
            Copy(mat.vectors, vectors);
            Copy(mat.textures, textures);
        }

        private static void Copy<T>(Dictionary<int, T> from, Dictionary<int, T> to)
        {
            to.Clear();
            foreach (KeyValuePair<int, T> kv in from) to[kv.Key] = kv.Value;
        }

        private Vector4 Default(int nameID)
        {
            int i = shader != null ? shader.IndexOfId(nameID) : -1;
            return i >= 0 ? shader.GetDefault(i) : default;
        }

        private static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private readonly Property[] properties;

        // Same id for the same name for the whole process.
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }

        // stand-in only: a shader with the given properties, in order.
        public Shader(string name, params Property[] properties)
        {
            this.name = name;
            this.properties = properties == null ? new Property[0] : (Property[])properties.Clone();
        }

        // stand-in only: one shader property as a host declares it.
        public struct Property
        {
            public readonly string Name;
            public readonly int NameId;
            public readonly ShaderPropertyType Type;
            public readonly Vector4 DefaultValue;   // x for Float/Range/Int; rgba for Color; unused for Texture
            public readonly ShaderPropertyFlags Flags;
            public readonly string Description;
            public readonly float RangeMin, RangeMax;

            public Property(string name, ShaderPropertyType type, Vector4 defaultValue = default,
                ShaderPropertyFlags flags = 0, string description = null, float rangeMin = 0f, float rangeMax = 1f)
            {
                Name = name ?? throw new ArgumentNullException(nameof(name));
                NameId = PropertyToID(name);
                Type = type;
                DefaultValue = defaultValue;
                Flags = flags;
                Description = description ?? name;
                RangeMin = rangeMin;
                RangeMax = rangeMax;
            }
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].Name;
        public int GetPropertyNameId(int propertyIndex) => properties[propertyIndex].NameId;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].Type;
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => properties[propertyIndex].Flags;
        public string GetPropertyDescription(int propertyIndex) => properties[propertyIndex].Description;

        public Vector2 GetPropertyRangeLimits(int propertyIndex)
        {
            Property p = properties[propertyIndex];
            if (p.Type != ShaderPropertyType.Range) throw new ArgumentException("Property '" + p.Name + "' is not a Range.");
            return new Vector2(p.RangeMin, p.RangeMax);
        }

        public float GetPropertyDefaultFloatValue(int propertyIndex)
        {
            Property p = properties[propertyIndex];
            if (p.Type != ShaderPropertyType.Float && p.Type != ShaderPropertyType.Range)
                throw new ArgumentException("Property '" + p.Name + "' is not a Float or Range.");
            return p.DefaultValue.x;
        }

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < properties.Length; i++)
                if (properties[i].Name == propertyName) return i;
            return -1;
        }

        internal int IndexOfId(int nameID)
        {
            for (int i = 0; i < properties.Length; i++)
                if (properties[i].NameId == nameID) return i;
            return -1;
        }

        internal Vector4 GetDefault(int propertyIndex) => properties[propertyIndex].DefaultValue;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public bool isEmpty => floats.Count + ints.Count + colors.Count + vectors.Count + textures.Count == 0;

        public void Clear()
        {
            floats.Clear(); ints.Clear(); colors.Clear(); vectors.Clear(); textures.Clear();
        }

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetInteger(int nameID, int value) => ints[nameID] = value;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;

        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float v) ? v : 0f;
        public int GetInteger(int nameID) => ints.TryGetValue(nameID, out int v) ? v : 0;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color v) ? v : default;
        public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out Vector4 v) ? v : default;
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture v) ? v : null;

        public bool HasFloat(int nameID) => floats.ContainsKey(nameID);
        public bool HasInteger(int nameID) => ints.ContainsKey(nameID);
        public bool HasColor(int nameID) => colors.ContainsKey(nameID);
        public bool HasVector(int nameID) => vectors.ContainsKey(nameID);
        public bool HasTexture(int nameID) => textures.ContainsKey(nameID);

        // Adds (overwrites) other's values into this block.
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, float> kv in other.floats) floats[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, int> kv in other.ints) ints[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Color> kv in other.colors) colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Vector4> kv in other.vectors) vectors[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Texture> kv in other.textures) textures[kv.Key] = kv.Value;
        }

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) { material = mat; matProps = null; }

        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    public static class Graphics
    {
        static Graphics() { StandIn.ResetHooks += () => StandIn.Draws.Clear(); }

        // Copies source's pixels into dest, nearest-neighbour when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Unity uses the screen as the destination when dest is null. This stub has no screen
            // and throws instead.
            if (dest == null) throw new ArgumentNullException(nameof(dest), "the stand-in has no screen to blit to");
            Color32[] src = source.pixels, dst = dest.pixels;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = Math.Min(source.height - 1, (int)((y + 0.5) * source.height / dest.height));
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((x + 0.5) * source.width / dest.width));
                    dst[y * dest.width + x] = src[sy * source.width + sx];
                }
            }
        }

        // Records the draw (material and a copy of the block's values at draw time) in StandIn.Draws.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld,
            Matrix4x4? prevObjectToWorld = null)
        {
            // Nothing is drawn here, and the mesh, submesh index and matrices are ignored, unlike
            // Unity, which renders the mesh. Only the material and a copy of the block are kept,
            // for the host to inspect.
            StandIn.Draws.Add(new StandIn.Draw
            {
                Material = rparams.material,
                MatProps = rparams.matProps?.Copy()
            });
        }
    }

    public static partial class StandIn
    {
        // stand-in only: one Graphics.RenderMesh call as drawn.
        public sealed class Draw
        {
            public Material Material;
            public MaterialPropertyBlock MatProps;   // copy of the draw's block, null when it had none
        }

        // stand-in only: every Graphics.RenderMesh call since the last Reset, in order.
        public static readonly List<Draw> Draws = new List<Draw>();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, HDR = 16 }
}

// Stand-in for Unity's textures (UnityEngine.Texture, Texture2D, RenderTexture and their format enums): CPU pixel
// arrays (8-bit RGBA, row 0 at the bottom) so the plug-in's texture read-back and upload run outside Unity.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color32[] pixels;   // width * height, row-major from the bottom row
        private int w, h;

        protected Texture() { }

        internal Texture(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
            w = width;
            h = height;
            pixels = new Color32[width * height];
        }

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : base(width, height) { }

        // Out-of-range writes are ignored.
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: array size must be width * height.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // Copies the source rectangle of RenderTexture.active to (destX, destY); parts outside either texture are skipped.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels: no RenderTexture.active (the stand-in has no screen).");
            int sx0 = (int)source.x, sy0 = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
            {
                int sy = sy0 + j, dy = destY + j;
                if (sy < 0 || sy >= rt.height || dy < 0 || dy >= height) continue;
                for (int i = 0; i < sw; i++)
                {
                    int sx = sx0 + i, dx = destX + i;
                    if (sx < 0 || sx >= rt.width || dx < 0 || dx >= width) continue;
                    pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
            }
        }

        // Nothing to upload; the pixels stay readable so a host can inspect them.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture current;

        static RenderTexture() { StandIn.ResetHooks += () => current = null; }

        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active
        {
            get => current;
            set => current = value;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        // The texture is finished with; it is destroyed.
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) Destroy(temp);
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum FilterMode { Point = 0, Bilinear = 1 }
}

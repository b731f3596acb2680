using System;

namespace SkinRecolor
{
    /// <summary>
    /// <para>A bundle of per-channel tweaks that you can apply to any already-recolored texture
    /// to change how it <i>looks</i> without recoloring it.</para>
    ///
    /// <para><see cref="None"/> leaves every channel untouched.</para>
    /// </summary>
    internal struct TexAdjust
    {
        public const float MinBrightness = -1f;
        public const float MaxBrightness = 1f;

        public const float MinContrast = 0f;
        public const float MaxContrast = 2f;

        public const float MinSaturation = 0f;
        public const float MaxSaturation = 2f;

        public const float MinMidtones = 0.2f;
        public const float MaxMidtones = 5f;

        public float Brightness;
        public float Contrast;
        public float Saturation;
        public float Midtones;

        /// <summary>True when no channel would change a pixel.</summary>
        public bool IsNone
        {
            // Uses a small tolerance around neutral, while Same compares exactly.
            get { return Math.Abs(Brightness) < 0.0001f && Math.Abs(Contrast - 1f) < 0.0001f && Math.Abs(Saturation - 1f) < 0.0001f && Math.Abs(Midtones - 1f) < 0.0001f; }
        }

        public bool Same(TexAdjust o)
        {
            return Brightness == o.Brightness && Contrast == o.Contrast && Saturation == o.Saturation && Midtones == o.Midtones;
        }

        /// <summary>Combines the channel values into a hash for cache keys.</summary>
        public int Hash()
        {
            return ((Brightness.GetHashCode() * 31 + Contrast.GetHashCode()) * 31 + Saturation.GetHashCode()) * 31 + Midtones.GetHashCode();
        }

        /// <summary>Builds an adjustment with each channel in range.</summary>
        public static TexAdjust Make(float brightness, float contrast, float saturation, float midtones)
        {
            // Only Make clamps. Fields set directly keep whatever value they are given.
            return new TexAdjust
            {
                Brightness = Clean(brightness, MinBrightness, MaxBrightness, 0f),
                Contrast = Clean(contrast, MinContrast, MaxContrast, 1f),
                Saturation = Clean(saturation, MinSaturation, MaxSaturation, 1f),
                Midtones = Clean(midtones, MinMidtones, MaxMidtones, 1f)
            };
        }

        private static float Clean(float v, float min, float max, float fallback)
        {
            // NaN and infinities fall back to the neutral value, not to a bound.
            if (float.IsNaN(v) || float.IsInfinity(v)) return fallback;
            if (v < min) return min;
            return v > max ? max : v;
        }

        /// <summary>The value that leaves a texture untouched.</summary>
        public static readonly TexAdjust None = new TexAdjust { Brightness = 0f, Contrast = 1f, Saturation = 1f, Midtones = 1f };
    }
}

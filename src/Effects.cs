/*
 * Names the skin-shader effects offered beside hue and tint, and turns them into shader property
 * ids. Effects holds the neon channel names and the slider definitions. Their order sets the index
 * of each value in SlotFx and FxIds. FxIds.Ensure looks up every id once, and it must run before
 * any of its fields are read, because they stay 0 until then.
 */
using UnityEngine;

namespace SkinRecolor
{
    /// <summary>
    /// The game's skin-shader effects the window offers beside hue and tint: the Neon channels and the effect
    /// sliders, each named after the skin modifier that drives it in the game.
    /// </summary>
    internal static class Effects
    {
        /// <summary>One effect slider: config key stem, window label, setting description and shader property.</summary>
        public sealed class Def
        {
            public readonly string Key;
            public readonly string Label;
            public readonly string Help;
            /// <summary>
            /// The shader property name that Ensure passes to Shader.PropertyToID for this slider.
            /// </summary>
            public readonly string Property;

            public Def(string key, string label, string help, string property)
            {
                Key = key;
                Label = label;
                Help = help;
                Property = property;
            }
        }

        /// <summary>Neon channels, in <see cref="FxIds.Neon"/> order.</summary>
        public static readonly string[] NeonNames = { "Red", "Green", "Blue", "Yellow", "Magenta" };

        /// <summary>The effect sliders, in <see cref="FxIds.Sliders"/> order. The first one's help is also the note under the list.</summary>
        public static readonly Def[] Sliders =
        {
            new Def("Desaturate", "Desaturate",
                "An effect that is on uses your amount instead of the value the skin rolled; off keeps the game's own value.",
                "_Desaturate"),
            new Def("Contrast", "Contrast", "The game's Contrast modifier: how strongly light and dark parts differ.", "_Contrast"),
            new Def("Negative", "Negative", "The game's Negative modifier: inverts the skin's colors.", "_Negative"),
            new Def("Color Cycling", "Color cycling", "The game's Color Cycling modifier: the colors cycle over time.", "_CycledColors"),
            new Def("Color Tossing", "Color tossing", "The game's Color Tossing modifier: the colors are shuffled around.", "_TossedColors"),
            new Def("Chroma", "Chroma", "The game's Chroma modifier: a rainbow sheen over the skin.", "_Chroma"),
            new Def("Spectral", "Spectral", "The game's Spectral modifier: a ghostly see-through look.", "_Spectral"),
            new Def("Coppertone", "Coppertone", "The game's Coppertone modifier: a copper metal finish.", "_Coppertone"),
            new Def("Bloodmetal", "Bloodmetal", "The game's Bloodmetal modifier: a dark red metal finish.", "_Bloodmetal"),
            new Def("Infection", "Infection", "The game's Infection modifier: an infected, overgrown pattern.", "_Infection"),
            new Def("Pixelate", "Pixelate", "The game's Pixelated modifier: the texture turns blocky.", "_Pixelate"),
        };
    }

    /// <summary>Shader property ids of the skin effects, looked up once.</summary>
    internal static class FxIds
    {
        /// <summary>
        /// Each of these stays 0 until Ensure runs.
        /// </summary>
        public static int MainTex;
        public static int Trim;
        public static int TrimColor;
        public static int TrimSpecular;
        public static int InvertTrim;
        public static int AlphaTrim;
        public static int EnableEmission;
        public static int EmissionColor;
        public static int SpecularColor;
        public static int Smoothness;
        /// <summary>
        /// Sized by the Effects lists, so index i holds the id for NeonNames[i] or Sliders[i].
        /// </summary>
        public static readonly int[] Neon = new int[Effects.NeonNames.Length];
        public static readonly int[] Sliders = new int[Effects.Sliders.Length];

        /// <summary>
        /// Set last in Ensure, after every id has been filled.
        /// </summary>
        private static bool ready;

        public static void Ensure()
        {
            // Later calls return at once, so repeated calls cost only this check.
            if (ready) return;
            MainTex = Shader.PropertyToID("_MainTex");
            Trim = Shader.PropertyToID("_Trim");
            TrimColor = Shader.PropertyToID("_TrimColor");
            TrimSpecular = Shader.PropertyToID("_TrimSpecular");
            InvertTrim = Shader.PropertyToID("_InvertTrim");
            AlphaTrim = Shader.PropertyToID("_AlphaTrim");
            EnableEmission = Shader.PropertyToID("_EnableEmission");
            EmissionColor = Shader.PropertyToID("_EmissionColor");
            SpecularColor = Shader.PropertyToID("_SpecularColor");
            Smoothness = Shader.PropertyToID("_Smoothness");
            // Each property name is built from the channel name: Red gives _NeonRed, matching the
            // neon properties the example scene's shader declares.
            for (int i = 0; i < Neon.Length; i++) Neon[i] = Shader.PropertyToID("_Neon" + Effects.NeonNames[i]);
            // Slider ids come from each Def's Property, not from its Key or Label.
            for (int i = 0; i < Sliders.Length; i++) Sliders[i] = Shader.PropertyToID(Effects.Sliders[i].Property);
            ready = true;
        }
    }
}

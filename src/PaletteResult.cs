using UnityEngine;

namespace SkinRecolor
{
    /// <summary>
    /// <para>The palette found for one texture: its centre colours and the share of pixels each
    /// one covers.</para>
    /// </summary>
    internal sealed class PaletteResult
    {
        /// <summary>The palette's centre colours.</summary>
        public Color32[] Centers = new Color32[0];

        /// <summary>Each centre's coverage, in centre order.</summary>
        public float[] Coverage = new float[0];
    }
}

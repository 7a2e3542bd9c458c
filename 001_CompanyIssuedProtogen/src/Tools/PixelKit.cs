using UnityEngine;

namespace CompanyIssuedProtogen.Tools
{
    /// <summary>
    /// Per-pixel blends for layering fur masks onto a texture.
    /// </summary>
    internal static class PixelKit
    {
        /// <summary>
        /// Blends the tint in where the mask is dark: mask red 0 gives full tint, red 1 none.
        /// </summary>
        public static Color Lerp_Mask(Color color, Color mask, Color tint)
        {
            return Color.Lerp(color, tint, 1 - mask.r);
        }

        /// <summary>
        /// Blends the overlay in by its own alpha.
        /// </summary>
        public static Color Lerp_Alpha(Color color, Color over)
        {
            return Color.Lerp(color, over, over.a);
        }
    }
}

/*
 * Builds and caches one map icon sprite per biome by shifting the reddish parts of one embedded
 * PNG toward that biome's icon color; None gets the PNG unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StarNav
{
    internal static class VitiIcons
    {
        private static readonly Dictionary<Heightmap.Biome, Sprite> s_icons = new Dictionary<Heightmap.Biome, Sprite>();
        private static Texture2D s_source;

        internal static Sprite Get(Heightmap.Biome biome)
        {
            // Each biome is built once; a failed PNG load caches nothing, so the next call tries
            // again.
            if (s_icons.TryGetValue(biome, out var cached)) return cached;

            if (s_source == null)
                s_source = CompassItem.LoadPng("StarNav.viti_icon.png");
            if (s_source == null) return null;

            Texture2D source = s_source;
            if (biome != Heightmap.Biome.None)
            {
                Color.RGBToHSV(IconColor(biome), out float targetHue, out float targetSat, out _);
                var pixels = s_source.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // Fully transparent pixels are left as they are.
                    if (c.a == 0f) continue;
                    Color.RGBToHSV(c, out _, out float sat, out float value);
                    // The weight selects reddish, saturated pixels: r 0.8 and b 0.2 with
                    // saturation above 0.2 give weight 1, r − b of 0.05 gives 0.35, and near-grey
                    // pixels get 0.
                    float red = Mathf.Clamp01((c.r - c.b) * 7f)
                              * Mathf.InverseLerp(0.04f, 0.20f, sat);
                    // Hue comes from the target and brightness from the pixel; saturation rises
                    // from 0.28 toward the target's as the pixel's own saturation nears 0.77.
                    float iconSat = Mathf.Lerp(0.28f, targetSat, Mathf.Clamp01(sat * 1.3f));
                    Color tinted = Color.HSVToRGB(targetHue, iconSat, value);
                    Color blended = Color.Lerp(c, tinted, red);
                    blended.a = c.a;
                    pixels[i] = blended;
                }
                source = new Texture2D(s_source.width, s_source.height, TextureFormat.RGBA32, false)
                {
                    name = "Viti icon texture " + biome,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                source.SetPixels32(pixels);
                // Passing true frees the CPU-side pixel copy once the texture is uploaded.
                source.Apply(false, true);
            }

            var sprite = Sprite.Create(source,
                new Rect(0f, 0f, source.width, source.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "Viti icon " + biome;
            s_icons[biome] = sprite;
            return sprite;
        }

        /// <summary>Bright map color per biome; other biomes fall back to the beam color.</summary>
        private static Color IconColor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new Color(1.00f, 0.80f, 0.24f);
                case Heightmap.Biome.BlackForest: return new Color(0.39f, 1.00f, 0.43f);
                case Heightmap.Biome.Swamp: return new Color(0.72f, 0.95f, 0.24f);
                case Heightmap.Biome.Mountain: return new Color(0.33f, 0.68f, 1.00f);
                case Heightmap.Biome.Plains: return new Color(1.00f, 0.57f, 0.21f);
                case Heightmap.Biome.Mistlands: return new Color(0.74f, 0.47f, 1.00f);
                case Heightmap.Biome.AshLands: return new Color(1.00f, 0.30f, 0.18f);
                case Heightmap.Biome.DeepNorth: return new Color(0.35f, 0.98f, 0.93f);
                default: return VitiBeams.BiomeColor(biome);
            }
        }
    }
}

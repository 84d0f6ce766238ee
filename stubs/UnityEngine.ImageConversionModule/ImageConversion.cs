// Stand-in for the Unity engine's image loading (UnityEngine.ImageConversionModule): decodes PNG and the like with StbImageSharp.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // Resizes tex to the image and fills it; false when the data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            byte[] d = img.Data;
            // The image's first row is its top; Unity's row 0 is the bottom.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}

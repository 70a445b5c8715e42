// Stand-in for UnityEngine's textures, render textures, Graphics.Blit and Sprite (the engine can't be had here): every texture keeps its pixels; PNGs are really decoded and encoded.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        // Row 0 is the bottom row, as in the engine.
        internal Color32[] pixels = new Color32[0];
        internal int w, h;

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int width, int height)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            pixels = new Color32[w * h];
        }

        // Nearest-pixel copy of the whole of source onto the whole of this texture.
        internal void CopyScaled(Texture source)
        {
            if (source.w == 0 || source.h == 0) return;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = source.pixels[(y * source.h / h) * source.w + x * source.w / w];
        }
    }

    public enum FilterMode { Bilinear = 1 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 }

    public sealed class Texture2D : Texture
    {
        // RGB24 keeps no alpha: its pixels read back opaque.
        private bool opaque;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            opaque = textureFormat == TextureFormat.RGB24;
            Resize(width, height);
            if (opaque) for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = Store(color);
        }

        public Color[] GetPixels()
        {
            var result = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i]);
        }

        // The pixels are kept on this side; there is no GPU copy to upload to.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Decodes a PNG and takes its size; false, with the texture unchanged, when the data isn't a PNG read here.</summary>
        public bool LoadImage(byte[] data)
        {
            if (!Png.TryDecode(data, out int width, out int height, out Color32[] decoded)) return false;
            w = width;
            h = height;
            pixels = decoded;
            opaque = false;
            return true;
        }

        public byte[] EncodeToPNG() => Png.Encode(w, h, pixels);

        /// <summary>Copies a block of the active render texture (blank when none is active) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    Color32 c = from && fx >= 0 && fy >= 0 && fx < from.w && fy < from.h ? from.pixels[fy * from.w + fx] : default;
                    if (opaque) c.a = 255;
                    pixels[ty * w + tx] = c;
                }
        }

        private Color32 Store(Color color)
        {
            Color32 c = color;
            if (opaque) c.a = 255;
            return c;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>Blank (transparent black) until a camera renders or Graphics.Blit writes to it.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { if (temp) Destroy(temp); }

        // Frees GPU memory in the engine; the pixels here go with the object.
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Copies source onto dest, scaled to dest's size (no shader runs).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source && dest) dest.CopyScaled(source);
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
    }
}

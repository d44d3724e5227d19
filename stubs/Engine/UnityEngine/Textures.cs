// Stand-in for Unity's Texture, Texture2D, RenderTexture, Graphics and their enums (UnityEngine): 8-bit RGBA pixels
// on the CPU in Unity's row order (row 0 is the bottom), PNG/JPEG decoding through StbImageSharp, PNG encoding
// through StbImageWriteSharp, and Graphics.Blit as a bilinear resample.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class Texture : Object
    {
        // Rows bottom first, as Unity stores them.
        internal Color32[] px;

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal Texture(int w, int h)
        {
            width = w;
            height = h;
            px = new Color32[w * h];
        }

        // Bilinear sample at pixel coordinates, clamped at the edges.
        internal Color32 Sample(float sx, float sy)
        {
            sx = Mathf.Clamp(sx, 0f, width - 1); sy = Mathf.Clamp(sy, 0f, height - 1);
            int x0 = (int)sx, y0 = (int)sy, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            Color top = Color.Lerp(px[y1 * width + x0], px[y1 * width + x1], sx - x0);
            return Color.Lerp(Color.Lerp(px[y0 * width + x0], px[y0 * width + x1], sx - x0), top, sy - y0);
        }
    }

    public sealed class Texture2D : Texture
    {
        // Apply(_, true) frees the CPU copy in Unity; the stand-in keeps it for Blit but refuses script access.
        bool readable = true;

        // Format, mipmaps and colour space only matter to a GPU.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
        }

        public Color32[] GetPixels32()
        {
            Readable();
            return (Color32[])px.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, px, px.Length);
        }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            px[y * width + x] = color;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Reads from RenderTexture.active; rect and destination count from the bottom-left, as Unity's do.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels: no active render target (the stand-in has no screen)");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    px[ty * width + tx] = rt.px[fy * rt.width + fx];
                }
        }

        // PNG or JPEG only, as Unity; the texture takes the image's size. False, and the texture unchanged, on other data.
        public bool LoadImage(byte[] data)
        {
            bool png = data != null && data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpeg = data != null && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            width = img.Width;
            height = img.Height;
            px = new Color32[width * height];
            // The file's rows run top first.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    px[y * width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            readable = true;
            return true;
        }

        public byte[] EncodeToPNG()
        {
            Readable();
            byte[] raw = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = px[y * width + x];
                    int i = ((height - 1 - y) * width + x) * 4;
                    raw[i] = c.r; raw[i + 1] = c.g; raw[i + 2] = c.b; raw[i + 3] = c.a;
                }
            using (MemoryStream ms = new MemoryStream())
            {
                new ImageWriter().WritePng(raw, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        void Readable()
        {
            if (!readable) throw new ArgumentException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int w, int h) : base(w, h)
        {
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        // Draws the whole source over the whole target, sampling bilinearly at each target pixel's centre.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.px[y * dest.width + x] = source.Sample((x + 0.5f) * source.width / dest.width - 0.5f,
                                                                (y + 0.5f) * source.height / dest.height - 0.5f);
        }
    }
}

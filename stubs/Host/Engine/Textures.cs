/*
 * Stand-in for the Unity engine's textures, headless: every texture keeps its pixels on the CPU
 * as Color32 rows from the bottom up (Unity's order). ImageConversion decodes PNG and JPEG for
 * real (StbImageSharp) and encodes JPEG (StbImageWriteSharp); a RenderTexture with Graphics.Blit
 * and ReadPixels is a bilinear CPU resize. WebCamTexture finds no camera on this computer.
 */
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>Pixel layouts of a Texture2D (pixels are kept as RGBA either way).</summary>
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    /// <summary>How texture coordinates outside [0, 1] are drawn.</summary>
    public enum TextureWrapMode
    {
        Clamp = 1
    }

    /// <summary>How a texture is sampled when drawn.</summary>
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    /// <summary>How an image fits its box.</summary>
    public enum ScaleMode
    {
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    /// <summary>Pixel layouts of a RenderTexture.</summary>
    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    /// <summary>A picture: its size and its pixels, bottom row first.</summary>
    public class Texture : Object
    {
        /// <summary>The pixels, row by row from the bottom.</summary>
        internal Color32[] pixels = new Color32[0];

        /// <summary>Width in pixels.</summary>
        public virtual int width { get; internal set; }

        /// <summary>Height in pixels.</summary>
        public virtual int height { get; internal set; }

        /// <summary>Sampling when drawn; recorded only.</summary>
        public FilterMode filterMode { get; set; }

        /// <summary>Wrapping when drawn; recorded only.</summary>
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Sets the size and clears the pixels.</summary>
        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    /// <summary>A texture made or decoded at run time.</summary>
    public class Texture2D : Texture
    {
        /// <summary>Makes a texture of the given size, all pixels clear.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        /// <summary>Sets every pixel, bottom row first.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>Uploads the pixels; nothing is drawn, so nothing to do.</summary>
        public void Apply()
        {
        }

        /// <summary>Uploads the pixels; nothing is drawn, so nothing to do.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Copies <paramref name="source"/> of the active RenderTexture into this texture
        /// at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = from.pixels[fy * from.width + fx];
                }
        }
    }

    /// <summary>A render target; here a CPU pixel buffer.</summary>
    public class RenderTexture : Texture
    {
        RenderTexture(int width, int height) => Resize(width, height);

        /// <summary>The target ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>A render target of the given size.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height);
        }

        /// <summary>Gives the target back.</summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.destroyed = true;
        }
    }

    /// <summary>Copies between textures.</summary>
    public static class Graphics
    {
        /// <summary>Draws <paramref name="source"/> scaled to fill <paramref name="dest"/> (bilinear).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) * source.width / dest.width - 0.5f;
                    float v = (y + 0.5f) * source.height / dest.height - 0.5f;
                    int x0 = Math.Clamp((int)Math.Floor(u), 0, source.width - 1), y0 = Math.Clamp((int)Math.Floor(v), 0, source.height - 1);
                    int x1 = Math.Min(x0 + 1, source.width - 1), y1 = Math.Min(y0 + 1, source.height - 1);
                    float fx = Mathf.Clamp(u - x0, 0f, 1f), fy = Mathf.Clamp(v - y0, 0f, 1f);
                    var bottom = Color32.Lerp(source.pixels[y0 * source.width + x0], source.pixels[y0 * source.width + x1], fx);
                    var top = Color32.Lerp(source.pixels[y1 * source.width + x0], source.pixels[y1 * source.width + x1], fx);
                    dest.pixels[y * dest.width + x] = Color32.Lerp(bottom, top, fy);
                }
        }
    }

    /// <summary>PNG and JPEG in and out of textures.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes into <paramref name="tex"/>, resizing it; false (and
        /// the texture untouched) for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpeg = data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            if (!png && !jpeg) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                int row = (image.Height - 1 - y) * image.Width * 4;
                for (int x = 0; x < image.Width; x++)
                {
                    int i = row + x * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            return true;
        }

        /// <summary>The texture as a JPEG of the given quality (1–100).</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var rgb = new byte[tex.width * tex.height * 3];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var p = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 3;
                    rgb[i] = p.r;
                    rgb[i + 1] = p.g;
                    rgb[i + 2] = p.b;
                }
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(rgb, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, Math.Clamp(quality, 1, 100));
            return stream.ToArray();
        }
    }

    /// <summary>A camera on the computer.</summary>
    public struct WebCamDevice
    {
        /// <summary>The camera's name.</summary>
        public string name { get; internal set; }
    }

    /// <summary>A live camera picture. Headless there is no camera: <see cref="devices"/> is empty.</summary>
    public class WebCamTexture : Texture
    {
        /// <summary>Opens the named camera; it delivers nothing until played.</summary>
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight)
        {
        }

        /// <summary>The cameras found: none.</summary>
        public static WebCamDevice[] devices => new WebCamDevice[0];

        /// <summary>Whether the camera is running.</summary>
        public bool isPlaying { get; private set; }

        /// <summary>Starts the camera; no device exists, so no frame ever arrives.</summary>
        public void Play() => isPlaying = true;

        /// <summary>Stops the camera.</summary>
        public void Stop() => isPlaying = false;

        /// <summary>The current frame's pixels, bottom row first.</summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    }
}

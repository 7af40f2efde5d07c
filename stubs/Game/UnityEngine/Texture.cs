// Stand-in for the game's engine (Unity): textures that keep their pixels, and image encoding (PNG) and decoding (PNG, JPEG).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels are kept row by row from the bottom row up, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        private static Texture2D white;

        internal Color[] Pixels { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height, textureFormat);
        }

        internal TextureFormat Format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.Pixels, Color.white);
                }
                return white;
            }
        }

        internal void Resize(int newWidth, int newHeight, TextureFormat format)
        {
            width = newWidth;
            height = newHeight;
            Format = format;
            Pixels = new Color[newWidth * newHeight];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != Pixels.Length)
                throw new ArgumentException($"SetPixels needs {Pixels.Length} colors, got {colors.Length}.");
            colors.CopyTo(Pixels, 0);
        }

        /// <summary>Uploads the pixels to the graphics card; without one, nothing is to do.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the screen, which stays black since nothing is drawn.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (var y = 0; y < (int)source.height && destY + y < height; y++)
                for (var x = 0; x < (int)source.width && destX + x < width; x++)
                    Pixels[(destY + y) * width + destX + x] = Color.black;
        }
    }

    /// <summary>Image files through the stb packages: PNG written; PNG and JPEG (and the other kinds stb knows) read.
    /// stb keeps rows from the top row down, the texture from the bottom row up, so rows are flipped on the way.</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var channels = tex.Format == TextureFormat.RGBA32 ? 4 : 3;
            var raw = new byte[tex.width * tex.height * channels];
            for (var y = 0; y < tex.height; y++)
                for (var x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[(tex.height - 1 - y) * tex.width + x];
                    var p = (y * tex.width + x) * channels;
                    for (var i = 0; i < channels; i++)
                        raw[p + i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(i switch { 0 => c.r, 1 => c.g, 2 => c.b, _ => c.a }) * 255f);
                }
            var png = new MemoryStream();
            new ImageWriter().WritePng(raw, tex.width, tex.height, (StbImageWriteSharp.ColorComponents)channels, png);
            return png.ToArray();
        }

        /// <summary>Replaces the texture's size and pixels with the image's; false when the data is no readable image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data is null || data.Length == 0)
                return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IndexOutOfRangeException or ArgumentException)
            {
                return false;
            }
            var alpha = image.SourceComp is StbImageSharp.ColorComponents.GreyAlpha or StbImageSharp.ColorComponents.RedGreenBlueAlpha;
            tex.Resize(image.Width, image.Height, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            for (var y = 0; y < image.Height; y++)
                for (var x = 0; x < image.Width; x++)
                {
                    var p = (y * image.Width + x) * 4;
                    tex.Pixels[(image.Height - 1 - y) * image.Width + x] =
                        new Color(image.Data[p] / 255f, image.Data[p + 1] / 255f, image.Data[p + 2] / 255f, image.Data[p + 3] / 255f);
                }
            return true;
        }
    }
}

// Stand-in for the game's engine (Unity): textures that keep their pixels, and PNG encoding and decoding.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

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

    /// <summary>PNG files: 8-bit RGB or RGBA, written with the row filter None and read with every row filter
    /// (other PNG kinds and other formats do not load).</summary>
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            var c = (uint)n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var alpha = tex.Format == TextureFormat.RGBA32;
            var channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            for (var row = tex.height - 1; row >= 0; row--)
            {
                raw.WriteByte(0);
                for (var x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[row * tex.width + x];
                    foreach (var v in new[] { c.r, c.g, c.b, c.a }.Take(channels))
                        raw.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f));
                }
            }
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                raw.WriteTo(zlib);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)tex.width);
            WriteBigEndian(header, 4, (uint)tex.height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            var png = new MemoryStream();
            png.Write(Signature);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>Replaces the texture's size and pixels with the image's; false when the data is no readable PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data is null || data.Length < Signature.Length || !data.Take(Signature.Length).SequenceEqual(Signature))
                return false;
            try
            {
                int width = 0, height = 0, channels = 0;
                var idat = new MemoryStream();
                for (var at = Signature.Length; at + 8 <= data.Length;)
                {
                    var length = (int)ReadBigEndian(data, at);
                    var type = Encoding.ASCII.GetString(data, at + 4, 4);
                    var body = at + 8;
                    if (type == "IHDR")
                    {
                        width = (int)ReadBigEndian(data, body);
                        height = (int)ReadBigEndian(data, body + 4);
                        channels = data[body + 9] switch { 2 => 3, 6 => 4, _ => 0 };
                        if (data[body + 8] != 8 || channels == 0 || data[body + 12] != 0)
                            return false;
                    }
                    else if (type == "IDAT")
                        idat.Write(data, body, length);
                    else if (type == "IEND")
                        break;
                    at = body + length + 4;
                }
                if (width <= 0 || height <= 0)
                    return false;
                var raw = new MemoryStream();
                idat.Position = 0;
                using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
                    zlib.CopyTo(raw);
                var rows = Unfilter(raw.ToArray(), width, height, channels);
                tex.Resize(width, height, channels == 4 ? TextureFormat.RGBA32 : TextureFormat.RGB24);
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        var p = y * width * channels + x * channels;
                        tex.Pixels[(height - 1 - y) * width + x] =
                            new Color(rows[p] / 255f, rows[p + 1] / 255f, rows[p + 2] / 255f, channels == 4 ? rows[p + 3] / 255f : 1f);
                    }
                return true;
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>Undoes the per-row filters (None, Sub, Up, Average, Paeth) into plain rows, top row first.</summary>
        private static byte[] Unfilter(byte[] raw, int width, int height, int bpp)
        {
            var stride = width * bpp;
            var rows = new byte[stride * height];
            for (var y = 0; y < height; y++)
            {
                var filter = raw[y * (stride + 1)];
                for (var i = 0; i < stride; i++)
                {
                    int value = raw[y * (stride + 1) + 1 + i];
                    int left = i >= bpp ? rows[y * stride + i - bpp] : 0;
                    int up = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int upLeft = y > 0 && i >= bpp ? rows[(y - 1) * stride + i - bpp] : 0;
                    value += filter switch
                    {
                        0 => 0,
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => throw new InvalidDataException("Unknown PNG row filter " + filter),
                    };
                    rows[y * stride + i] = (byte)value;
                }
            }
            return rows;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream png, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            var crc = 0xFFFFFFFFu;
            foreach (var b in head.Skip(4).Concat(body))
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            png.Write(head);
            png.Write(body);
            png.Write(tail);
        }

        private static void WriteBigEndian(byte[] buffer, int at, uint value)
        {
            for (var i = 0; i < 4; i++)
                buffer[at + i] = (byte)(value >> (24 - 8 * i));
        }

        private static uint ReadBigEndian(byte[] data, int at) =>
            (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);
    }
}

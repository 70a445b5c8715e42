// The stand-in's PNG codec for Texture2D.LoadImage/EncodeToPNG and the screenshots: 8-bit grey, grey+alpha, RGB, RGBA and palette images, not interlaced.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>Pixels come out bottom row first, as textures hold them.</summary>
        public static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            try { return Decode(data, ref width, ref height, ref pixels); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return false;
            }
        }

        private static bool Decode(byte[] data, ref int width, ref int height, ref Color32[] pixels)
        {
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int pos = 8, bitDepth = 0, colorType = -1, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            bool ended = false;
            while (!ended)
            {
                int length = (int)ReadUInt32(data, pos);
                if (length < 0 || (long)pos + 12 + length > data.Length) return false;
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (Crc(data, pos + 4, length + 4) != ReadUInt32(data, pos + 8 + length)) return false;
                int body = pos + 8;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadUInt32(data, body);
                        height = (int)ReadUInt32(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE": palette = Slice(data, body, length); break;
                    case "tRNS": paletteAlpha = Slice(data, body, length); break;
                    case "IDAT": idat.Write(data, body, length); break;
                    case "IEND": ended = true; break;
                }
                pos += 12 + length;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            // Only 8-bit, non-interlaced images get through. PNGs with other bit depths or with
            // Adam7 interlacing are refused here, although Unity's Texture2D.LoadImage can load
            // them.
            if (channels == 0 || bitDepth != 8 || interlace != 0 || width <= 0 || height <= 0 || (colorType == 3 && palette == null)) return false;
            if ((long)width * height > 1 << 26) return false;

            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            idat.Position = 2; // the zlib header
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = inflate.Read(raw, read, raw.Length - read);
                    if (n <= 0) return false;
                    read += n;
                }
            }

            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int v = raw[y * (stride + 1) + 1 + x];
                    int a = x >= channels ? rows[y * stride + x - channels] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + x] : 0;
                    int c = x >= channels && y > 0 ? rows[(y - 1) * stride + x - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4: v += Paeth(a, b, c); break;
                        default: return false;
                    }
                    rows[y * stride + x] = (byte)v;
                }
            }

            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = y * stride + x * channels;
                    Color32 p;
                    switch (colorType)
                    {
                        case 0: p = new Color32(rows[s], rows[s], rows[s], 255); break;
                        case 2: p = new Color32(rows[s], rows[s + 1], rows[s + 2], 255); break;
                        case 3:
                            int i = rows[s];
                            if (3 * i + 2 >= palette.Length) return false;
                            byte alpha = paletteAlpha != null && i < paletteAlpha.Length ? paletteAlpha[i] : (byte)255;
                            p = new Color32(palette[3 * i], palette[3 * i + 1], palette[3 * i + 2], alpha);
                            break;
                        case 4: p = new Color32(rows[s], rows[s], rows[s], rows[s + 1]); break;
                        default: p = new Color32(rows[s], rows[s + 1], rows[s + 2], rows[s + 3]); break;
                    }
                    pixels[(height - 1 - y) * width + x] = p;
                }
            return true;
        }

        /// <summary>An 8-bit RGBA PNG of pixels held bottom row first.</summary>
        public static byte[] Encode(int width, int height, Color32[] pixels)
        {
            var raw = new byte[(width * 4 + 1) * height];
            for (int y = 0; y < height; y++)
            {
                int o = y * (width * 4 + 1);
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[(height - 1 - y) * width + x];
                    raw[o + 1 + 4 * x] = p.r;
                    raw[o + 2 + 4 * x] = p.g;
                    raw[o + 3 + 4 * x] = p.b;
                    raw[o + 4 + 4 * x] = p.a;
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true)) deflate.Write(raw, 0, raw.Length);
            WriteUInt32(zlib, Adler32(raw));

            var ihdr = new MemoryStream();
            WriteUInt32(ihdr, (uint)width);
            WriteUInt32(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);

            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] body)
        {
            var chunk = new byte[4 + body.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 0);
            Buffer.BlockCopy(body, 0, chunk, 4, body.Length);
            WriteUInt32(s, (uint)body.Length);
            s.Write(chunk, 0, chunk.Length);
            WriteUInt32(s, Crc(chunk, 0, chunk.Length));
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(data, start, result, 0, length);
            return result;
        }

        private static uint ReadUInt32(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

        private static void WriteUInt32(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return b << 16 | a;
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(byte[] data, int start, int length)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = start; i < start + length; i++) c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}

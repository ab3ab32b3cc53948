// Stand-in for SignaturePad.Forms: a headless signature pad; a test draws strokes, the pad renders them to a PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// Only Png here, while the library's enum also offers Jpeg.
    /// </summary>
    public enum SignatureImageFormat
    {
        Png
    }

    public class SignaturePadView : View
    {
        readonly List<(float X, float Y)[]> strokes = new List<(float X, float Y)[]>();

        public event EventHandler StrokeCompleted;

        public bool IsBlank
        {
            get { lock (strokes) { return strokes.Count == 0; } }
        }

        // Stub only: the finger's path of one stroke, as the platform view would report it.
        public void Draw(params (float X, float Y)[] points)
        {
            if (points == null || points.Length == 0)
            {
                return;
            }
            lock (strokes)
            {
                strokes.Add(points);
            }
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        // Black strokes on white, 8-bit greyscale PNG; null when nothing was drawn.
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format)
        {
            List<(float X, float Y)[]> copy;
            lock (strokes)
            {
                copy = new List<(float X, float Y)[]>(strokes);
            }
            if (copy.Count == 0)
            {
                return Task.FromResult<Stream>(null);
            }

            int width = 1, height = 1;
            foreach (var stroke in copy)
            {
                foreach (var p in stroke)
                {
                    width = Math.Max(width, Math.Min(2000, (int)Math.Ceiling(p.X) + 3));
                    height = Math.Max(height, Math.Min(2000, (int)Math.Ceiling(p.Y) + 3));
                }
            }

            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = 255;
            }
            // Each stroke is drawn one pixel wide in black on white, whereas the library draws
            // with the view's stroke colour, stroke width and background colour. A point's
            // coordinates are rounded, and points outside the image are dropped.
            foreach (var stroke in copy)
            {
                for (int i = 0; i < stroke.Length; i++)
                {
                    var a = stroke[i];
                    var b = i + 1 < stroke.Length ? stroke[i + 1] : a;
                    int steps = (int)Math.Max(1, Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))));
                    for (int s = 0; s <= steps; s++)
                    {
                        int x = (int)Math.Round(a.X + (b.X - a.X) * s / steps);
                        int y = (int)Math.Round(a.Y + (b.Y - a.Y) * s / steps);
                        if (x >= 0 && y >= 0 && x < width && y < height)
                        {
                            pixels[y * width + x] = 0;
                        }
                    }
                }
            }
            return Task.FromResult<Stream>(new MemoryStream(Png.Encode(pixels, width, height)));
        }
    }

    static class Png
    {
        static readonly uint[] crcTable = MakeCrcTable();

        public static byte[] Encode(byte[] grey, int width, int height)
        {
            var raw = new byte[(width + 1) * height];
            for (int y = 0; y < height; y++)
            {
                raw[y * (width + 1)] = 0; // filter: none
                Buffer.BlockCopy(grey, y * width, raw, y * (width + 1) + 1, width);
            }

            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
            {
                deflate.Write(raw, 0, raw.Length);
            }
            WriteUInt32(zlib, Adler32(raw));

            var ihdr = new MemoryStream();
            WriteUInt32(ihdr, (uint)width);
            WriteUInt32(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, 0, 0, 0, 0 }, 0, 5); // depth 8, greyscale, deflate, no filter set, no interlace

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            WriteChunk(png, "IHDR", ihdr.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(Stream output, string type, byte[] data)
        {
            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            WriteUInt32(output, (uint)data.Length);
            output.Write(typeBytes, 0, 4);
            output.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            crc = UpdateCrc(crc, typeBytes);
            crc = UpdateCrc(crc, data);
            WriteUInt32(output, crc ^ 0xFFFFFFFF);
        }

        static void WriteUInt32(Stream output, uint value)
        {
            output.WriteByte((byte)(value >> 24));
            output.WriteByte((byte)(value >> 16));
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (var d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        static uint UpdateCrc(uint crc, byte[] data)
        {
            foreach (var d in data)
            {
                crc = crcTable[(crc ^ d) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}

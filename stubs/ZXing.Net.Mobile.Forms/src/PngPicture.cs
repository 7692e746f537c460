// Part of the ZXing.Net.Mobile.Forms stand-in (the phone's camera): reads the picture a scan
// command shows to the camera. A minimal PNG reader (8-bit grey, grey+alpha, RGB, RGBA and
// palette images, not interlaced) that gives ZXing the picture's luminance.
using System;
using System.IO;
using System.IO.Compression;

namespace ZXing.Net.Mobile.Forms
{
    internal static class PngPicture
    {
        public static LuminanceSource Read(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            int pos = 8, width = 0, height = 0, colorType = 0;
            byte[] palette = null;
            var idat = new MemoryStream();
            if (file.Length < 8 || file[1] != 'P' || file[2] != 'N' || file[3] != 'G')
                throw new InvalidDataException("Not a PNG picture: " + path);
            while (pos + 8 <= file.Length)
            {
                int length = ReadInt(file, pos);
                string type = System.Text.Encoding.ASCII.GetString(file, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = ReadInt(file, data);
                    height = ReadInt(file, data + 4);
                    colorType = file[data + 9];
                    if (file[data + 8] != 8 || file[data + 12] != 0)
                        throw new InvalidDataException("Only 8-bit, non-interlaced PNG pictures are read: " + path);
                }
                else if (type == "PLTE")
                    palette = file.AsSpan(data, length).ToArray();
                else if (type == "IDAT")
                    idat.Write(file, data, length);
                else if (type == "IEND")
                    break;
                // Each chunk's trailing four-byte CRC is stepped over unread, whereas a full PNG
                // decoder checks it.
                pos = data + length + 4;
            }

            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("Unknown PNG colour type") };
            int stride = width * channels;
            byte[] raw = new byte[height * stride];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                byte[] prev = new byte[stride], line = new byte[stride];
                for (int y = 0; y < height; y++)
                {
                    int filter = z.ReadByte();
                    z.ReadExactly(line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                        line[i] = (byte)(line[i] + add);
                    }
                    Buffer.BlockCopy(line, 0, raw, y * stride, stride);
                    (prev, line) = (line, prev);
                }
            }

            byte[] gray = new byte[width * height];
            for (int i = 0; i < gray.Length; i++)
            {
                int o = i * channels;
                int r, g, b;
                // A palette image's tRNS transparency is never read, so its pixels always count as
                // opaque.
                if (colorType == 3) { int k = raw[o] * 3; r = palette[k]; g = palette[k + 1]; b = palette[k + 2]; }
                else if (channels >= 3) { r = raw[o]; g = raw[o + 1]; b = raw[o + 2]; }
                else r = g = b = raw[o];
                int alpha = channels == 4 ? raw[o + 3] : channels == 2 ? raw[o + 1] : 255;
                int lum = (r * 299 + g * 587 + b * 114) / 1000;
                gray[i] = (byte)((lum * alpha + 255 * (255 - alpha)) / 255);
            }
            return new RGBLuminanceSource(gray, width, height, RGBLuminanceSource.BitmapFormat.Gray8);
        }

        private static int ReadInt(byte[] b, int i)
        {
            return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
        }
    }
}

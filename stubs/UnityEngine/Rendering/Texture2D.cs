// Stand-in for Unity's Texture2D: holds its pixels (bottom row first, as Unity's GetPixels32 gives them).
// LoadImage decodes the alpha of a PNG of 8 bits per channel, not interlaced (the kind the game's art is);
// any other PNG keeps its size with blank pixels. A new texture is blank (transparent); nothing is drawn.
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public Color32[] GetPixels32() => (Color32[])(pixels ??= new Color32[width * height]).Clone();

        /// <summary>Takes the size and pixels of a PNG; returns false, unchanged, for data that is not a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i]) return false;
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            pixels = new Color32[width * height];
            int depth = data[24], colorType = data[25], interlace = data[28];
            if (depth != 8 || interlace != 0) return true;

            byte[] alphas = null;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = BigEndian(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (type == "tRNS") alphas = Slice(data, at + 8, length);
                else if (type == "IDAT") idat.Write(data, at + 8, length);
                else if (type == "IEND") break;
                at += 12 + length;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return true;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray();
            int stride = width * channels;
            var previous = new byte[stride];
            var row = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int start = y * (stride + 1);
                Unfilter(bytes[start], bytes, start + 1, row, previous, channels);
                for (int x = 0; x < width; x++)
                    pixels[(height - 1 - y) * width + x].a = Alpha(row, x * channels, colorType, alphas);
                (previous, row) = (row, previous);
            }
            return true;
        }

        /// <summary>Undoes a PNG row filter (None, Sub, Up, Average, Paeth) into <paramref name="row"/>.</summary>
        private static void Unfilter(int filter, byte[] src, int at, byte[] row, byte[] up, int bpp)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = up[i], c = i >= bpp ? up[i - bpp] : 0;
                int p = a + b - c, pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
                int predictor = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                    _ => 0
                };
                row[i] = (byte)(src[at + i] + predictor);
            }
        }

        /// <summary>The alpha of the pixel at <paramref name="i"/> of an unfiltered row: grey and RGB are opaque,
        /// a palette index takes its tRNS entry (opaque past the end).</summary>
        private static byte Alpha(byte[] row, int i, int colorType, byte[] alphas)
        {
            switch (colorType)
            {
                case 3: return alphas != null && row[i] < alphas.Length ? alphas[row[i]] : (byte)255;
                case 4: return row[i + 1];
                case 6: return row[i + 3];
                default: return 255;
            }
        }

        private static byte[] Slice(byte[] d, int at, int length)
        {
            var s = new byte[length];
            System.Array.Copy(d, at, s, 0, length);
            return s;
        }

        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }
}

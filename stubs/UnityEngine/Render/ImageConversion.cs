// Stand-in for UnityEngine.ImageConversion (Unity engine image loading): checks a PNG's signature and reads its size from the IHDR chunk, written from the plug-in's calls.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes a PNG's width and height into the texture and returns true; anything that isn't a PNG
        /// with an IHDR chunk first returns false and leaves the texture as it was. With markNonReadable the
        /// texture keeps no CPU copy.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (data[i] != PngSignature[i]) return false;
            }
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex._width = width;
            tex._height = height;
            return true;
        }

        private static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
    }
}

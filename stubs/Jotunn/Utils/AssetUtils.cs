// Stand-in for the library's asset helpers: an image file read into a texture of its size.
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>A texture of the PNG's size, read from its header.</summary>
        public static Texture2D LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return null;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return new Texture2D(width, height);
        }
    }
}

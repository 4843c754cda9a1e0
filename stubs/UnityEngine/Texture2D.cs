// Stand-in for the Unity engine: Texture2D and ImageConversion.LoadImage, decoding through StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        internal byte[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes and resizes the texture to the image; false for bytes that are no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = image.Width;
            tex.height = image.Height;
            tex.pixels = image.Data;
            return true;
        }
    }
}

/*
 * Maps pixel and texture formats to byte sizes, and encodes Unity textures through one shared
 * encoder. Each EncodeToJPGFast overload fills in defaults and funnels into the int-quality,
 * explicit-flag form. That form reads the texture's raw bytes and maps its format with
 * ToPixelFormat.
 */
using UnityEngine;

namespace LightBuzz.Jpeg
{
    public static class PixelFormatExtensions
    {
        /// <summary>
        /// This gives the same sizes as the bpp table for every format listed there: GRAY 1, RGB
        /// and BGR 3, and the rest 4. The encoder relies on it for its minimum bitmap length check.
        /// </summary>
        public static int BytesPerPixel(this PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.GRAY: return 1;
                case PixelFormat.RGB:
                case PixelFormat.BGR:
                    return 3;
                default: return 4;
            }
        }
    }

    public static class JpegExtensions
    {
        /// <summary>
        /// One encoder handle, created in the static constructor and shared by every
        /// EncodeToJPGFast call.
        /// </summary>
        private static JpegEncoder Engine;

        static JpegExtensions()
        {
            Engine = new JpegEncoder();
        }

        public static byte[] EncodeToJPGFast(this Texture2D texture, int quality, Flag flags)
        {
            if (texture == null) return null;

            PixelFormat format = texture.format.ToPixelFormat();
            // Raw texture bytes are passed as they are, with width, height and the mapped format.
            // A null result from Encode passes straight through.
            byte[] jpg = Engine.Encode(texture.GetRawTextureData(),
                                       texture.width, texture.height,
                                       quality, format,
                                       flags, Subsampling.Samp420);
            return jpg;
        }

        /// <summary>
        /// Fractional quality is truncated after scaling, so 0.5f becomes 50.
        /// </summary>
        public static byte[] EncodeToJPGFast(this Texture2D texture, float quality, Flag flags)
        {
            return texture.EncodeToJPGFast((int)(quality * 100), flags);
        }

        public static byte[] EncodeToJPGFast(this Texture2D texture, int quality)
        {
            return texture.EncodeToJPGFast(quality, Flag.BOTTOMUP);
        }

        public static byte[] EncodeToJPGFast(this Texture2D texture, float quality)
        {
            return texture.EncodeToJPGFast((int)(quality * 100), Flag.BOTTOMUP);
        }

        /// <summary>
        /// Uses quality 75 and BOTTOMUP, matching the encoder's own int defaults.
        /// </summary>
        public static byte[] EncodeToJPGFast(this Texture2D texture)
        {
            return texture.EncodeToJPGFast(75, Flag.BOTTOMUP);
        }

        public static PixelFormat ToPixelFormat(this TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGB24: return PixelFormat.RGB;
                case TextureFormat.ARGB32: return PixelFormat.ARGB;
                case TextureFormat.BGRA32: return PixelFormat.BGRA;
                case TextureFormat.RGBA32: return PixelFormat.RGBA;
                // Alpha8 holds one byte per pixel, so it maps to the one-byte GRAY format.
                case TextureFormat.Alpha8:
                    return PixelFormat.GRAY;
                // Formats not listed fall back to RGB, 3 bytes per pixel; the encoder returns null
                // when their bytes are fewer than that.
                default: return PixelFormat.RGB;
            }
        }
    }
}

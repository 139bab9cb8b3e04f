using LightBuzz.Jpeg;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Codes
{
    class NativeLibraryPlaceholder
    {
    }

    /// <summary>
    /// P/Invoke bindings for two native libraries. The call wrappers below route every call through
    /// the lightbuzz_jpeg entry points.
    /// </summary>
    static class TurboJpegNative
    {
        /// <summary>
        /// The platform's native loader resolves these names when a binding is first called, not at
        /// startup.
        /// </summary>
        const string JPEG_LIBRARY = "lightbuzz_jpeg";
        const string TURBOJPEG_LIBRARY = "libturbojpeg.0.2.0";

        // Pixel sizes by their pixel format
        internal static readonly Dictionary<PixelFormat, Int32> bpp = new Dictionary<PixelFormat, Int32>
        {
            { PixelFormat.RGB,    3 },
            { PixelFormat.BGR,    3 },
            { PixelFormat.RGBX,   4 },
            { PixelFormat.BGRX,   4 },
            { PixelFormat.XBGR,   4 },
            { PixelFormat.XRGB,   4 },
            { PixelFormat.GRAY,   1 },
            { PixelFormat.RGBA,   4 },
            { PixelFormat.BGRA,   4 },
            { PixelFormat.ABGR,   4 },
            { PixelFormat.ARGB,   4 },
            { PixelFormat.CMYK,   4 }
        };

        #region Wrappers (lightbuzz_jpeg)

        /// <summary>
        /// Each Lb binding mirrors the libturbojpeg one below through the LB_ prefixed export.
        /// </summary>
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjInitCompress")]
        private static extern IntPtr TjInitCompressLb();
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjCompress2")]
        private static extern Int32 TjCompress2Lb(IntPtr handle,          // Codec handle
                                     IntPtr input_data,      // RGB pixel data
                                     Int32 width,            // Width in pixels
                                     Int32 pixelStride,      // AKA Pitch - 0 for uncompressed input image
                                     Int32 height,           // Image Height
                                     Int32 pixelFormat,      // RGB or Grayscale
                                     ref IntPtr jpeg_data,   // Result. This is populated by LibTurboJpeg. Must call tjFree to release memory.
                                     ref ulong compressedSize,// Results here
                                     Int32 subsampling,      // Chrominance subsampling
                                     Int32 quality,          // JPEG Quality level
                                     Int32 flags);

        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjInitDecompress")]
        private static extern IntPtr TjInitDecompressLb();
        /// <summary>
        /// Two overloads share each entry point and differ only in the width of the size argument.
        /// Callers choose by IntPtr.Size, so 32-bit processes pass 4 bytes and 64-bit processes
        /// pass 8.
        /// </summary>
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjDecompressHeader3")]
        private static extern int TjDecompressHeader3Lb(IntPtr handle, IntPtr jpegData, uint jpegSize, out int width, out int height, out int subsampling, out int colorspace);
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjDecompressHeader3")]
        private static extern int TjDecompressHeader3Lb(IntPtr handle, IntPtr jpegData, ulong jpegSize, out int width, out int height, out int subsampling, out int colorspace);
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjDecompress2")]
        private static extern int TjDecompress2Lb(IntPtr handle, IntPtr jpegData, uint jpegSize, IntPtr rgbData, int width, int pitch, int height, int pixelFormat, int flags);
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjDecompress2")]
        private static extern int TjDecompress2Lb(IntPtr handle, IntPtr jpegData, ulong jpegSize, IntPtr rgbData, int width, int pitch, int height, int pixelFormat, int flags);

        /// <summary>
        /// Only for buffers the codec allocated, such as the compress output.
        /// </summary>
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjFree")]
        private static extern void TjFreeLb(IntPtr buffer);
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjDestroy")]
        private static extern void TjDestroyLb(IntPtr handle);
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjGetErrorStr")]
        private static extern string TjGetErrorStrLb();
        [DllImport(JPEG_LIBRARY, EntryPoint = "LB_tjGetErrorStr")]
        private static extern IntPtr TjGetErrorStrLbPtr();
        #endregion

        #region Wrappers (libturbojpeg)

        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjInitCompress")]
        private static extern IntPtr TjInitCompress();
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjCompress2")]
        private static extern Int32 TjCompress2(IntPtr handle,          // Codec handle
                                     IntPtr input_data,      // RGB pixel data
                                     Int32 width,            // Width in pixels
                                     Int32 pixelStride,      // AKA Pitch - 0 for uncompressed input image
                                     Int32 height,           // Image Height
                                     Int32 pixelFormat,      // RGB or Grayscale
                                     ref IntPtr jpeg_data,   // Result. This is populated by LibTurboJpeg. Must call tjFree to release memory.
                                     ref ulong compressedSize,// Results here
                                     Int32 subsampling,      // Chrominance subsampling
                                     Int32 quality,          // JPEG Quality level
                                     Int32 flags);

        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjInitDecompress")]
        private static extern IntPtr TjInitDecompress();
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjDecompressHeader3")]
        private static extern int TjDecompressHeader3(IntPtr handle, IntPtr jpegData, uint jpegSize, out int width, out int height, out int subsampling, out int colorspace);
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjDecompressHeader3")]
        private static extern int TjDecompressHeader3(IntPtr handle, IntPtr jpegData, ulong jpegSize, out int width, out int height, out int subsampling, out int colorspace);
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjDecompress2")]
        private static extern int TjDecompress2(IntPtr handle, IntPtr jpegData, uint jpegSize, IntPtr rgbData, int width, int pitch, int height, int pixelFormat, int flags);
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjDecompress2")]
        private static extern int TjDecompress2(IntPtr handle, IntPtr jpegData, ulong jpegSize, IntPtr rgbData, int width, int pitch, int height, int pixelFormat, int flags);

        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjFree")]
        private static extern void TjFree(IntPtr buffer);
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjDestroy")]
        private static extern void TjDestroy(IntPtr handle);
        [DllImport(TURBOJPEG_LIBRARY, EntryPoint = "tjGetErrorStr")]
        private static extern string TjGetErrorStr();
        #endregion

        #region Call Wrappers

        /// <summary>
        /// Create a new JPEG encoding handle.
        /// </summary>
        internal static IntPtr InitCompress()
        {
            // Returns the handle the encoder keeps until Destroy, or zero if the library could not
            // create one.
            return TjInitCompressLb();
        }

        /// <summary>
        /// JPEG Encoding Method. Gets a bitmap and returns a compressed JPEG image.
        /// </summary>
        internal static Int32 Compress(IntPtr handle,          // Codec handle
                                     IntPtr input_data,      // RGB pixel data
                                     Int32 width,            // Width in pixels
                                     Int32 pixelStride,      // AKA Pitch - 0 for uncompressed input image
                                     Int32 height,           // Image Height
                                     Int32 pixelFormat,      // RGB or Grayscale
                                     ref IntPtr jpeg_data,   // Result. This is populated by LibTurboJpeg. Must call tjFree to release memory.
                                     ref ulong compressedSize,// Results here
                                     Int32 subsampling,      // Chrominance subsampling
                                     Int32 quality,          // JPEG Quality level
                                     Int32 flags)
        {
            // When jpeg_data comes in as zero, the codec allocates the output and sets
            // compressedSize, and the caller must release it with Free. Returns -1 on failure,
            // which the encoder turns into null.
            return TjCompress2Lb(handle, input_data,
                              width, pixelStride, height,
                              pixelFormat,
                              ref jpeg_data, ref compressedSize,
                              subsampling, quality,
                              flags);
        }

        /// <summary>
        /// Create a JPEG decoding handle.
        /// </summary>
        internal static IntPtr InitDecompress()
        {
            // Returns the handle the decoder keeps until Destroy.
            return TjInitDecompressLb();
        }

        /// <summary>
        /// Get an image's header.
        /// </summary>
        /// <param name="handle">JPEG handle</param>
        /// <param name="jpegData">Jpeg byte data input</param>
        /// <param name="jpegSize">JPEG data input size.</param>
        /// <param name="width">Jpeg Width</param>
        /// <param name="height">Jpeg Height</param>
        /// <param name="subsampling">Chroma subsampling</param>
        /// <param name="colorspace">Jpeg color space</param>
        internal static Int32 DecompressHeader(IntPtr handle, IntPtr jpegData, UInt32 jpegSize, out Int32 width, out Int32 height, out Int32 subsampling, out Int32 colorspace)
        {
            // Reads only the header: width, height, chroma subsampling and colorspace. Returns -1
            // on failure.
            return TjDecompressHeader3Lb(handle, jpegData, jpegSize, out width, out height, out subsampling, out colorspace);
        }

        /// <summary>
        /// Get an image's header.
        /// </summary>
        /// <param name="handle">JPEG handle</param>
        /// <param name="jpegData">Jpeg byte data input</param>
        /// <param name="jpegSize">JPEG data input size.</param>
        /// <param name="width">Jpeg Width</param>
        /// <param name="height">Jpeg Height</param>
        /// <param name="subsampling">Chroma subsampling</param>
        /// <param name="colorspace">Jpeg color space</param>
        internal static Int32 DecompressHeader(IntPtr handle, IntPtr jpegData, UInt64 jpegSize, out Int32 width, out Int32 height, out Int32 subsampling, out Int32 colorspace)
        {
            // The same call with an 8-byte size, for 64-bit processes.
            return TjDecompressHeader3Lb(handle, jpegData, jpegSize, out width, out height, out subsampling, out colorspace);
        }

        /// <summary>
        /// Decodes a JPEG image
        /// </summary>
        internal static Int32 Decompress(IntPtr handle, IntPtr jpegData, UInt32 jpegSize, IntPtr rgbData, Int32 width, Int32 pitch, Int32 height, Int32 pixelFormat, Int32 flags)
        {
            // pitch is the padded row length from GetImageInfo. The output must hold pitch × height
            // bytes.
            return TjDecompress2Lb(handle, jpegData, jpegSize, rgbData, width, pitch, height, pixelFormat, flags);
        }

        /// <summary>
        /// Decodes a JPEG image
        /// </summary>
        internal static Int32 Decompress(IntPtr handle, IntPtr jpegData, UInt64 jpegSize, IntPtr rgbData, Int32 width, Int32 pitch, Int32 height, Int32 pixelFormat, Int32 flags)
        {
            // The same call with an 8-byte size, for 64-bit processes.
            return TjDecompress2Lb(handle, jpegData, jpegSize, rgbData, width, pitch, height, pixelFormat, flags);
        }

        /// <summary>
        /// Frees memory.
        /// </summary>
        internal static void Free(IntPtr buffer)
        {
            // Pairs with the allocation done by Compress.
            TjFreeLb(buffer);
        }

        /// <summary>
        /// AKA tjDestroy - TurboJpeg
        /// </summary>
        internal static void Destroy(IntPtr handle)
        {
            // The handle must not be used afterwards. The encoder and decoder zero their copies
            // right after this call.
            TjDestroyLb(handle);
        }

        /// <summary>
        /// AKA tjGetErrorStr - TurboJpeg
        /// </summary>
        internal static string GetErrorString()
        {
            return Marshal.PtrToStringAnsi(TjGetErrorStrLbPtr());
        }
        #endregion
    }
}

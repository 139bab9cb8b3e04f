/*
 * Turns raw pixel arrays into JPEG bytes through one native compression handle, which the
 * constructor opens and Dispose or the finalizer closes. Encode checks its inputs, clamps quality,
 * pins the managed bitmap, and lets the native side allocate the output. It then copies that
 * output into a new managed array and frees the native buffer on every exit. The float overload
 * scales its quality and forwards to the int overload.
 */
using App.Encoding;
using Codes;
using System;
using System.Runtime.InteropServices;

namespace LightBuzz.Jpeg
{
    /// <summary>
    /// A JPEG encoder.
    /// </summary>
    public class JpegEncoder : IDisposable
    {
        #region Members

        /// <summary>
        /// Native compression handle. It is zero before init and after Dispose, and Encode returns
        /// null while it is zero.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Creates a new JPEG Encoder
        /// </summary>
        public JpegEncoder()
        {
            if (this._handle == IntPtr.Zero)
            {
                this._handle = TurboJpegNative.InitCompress();
            }
        }

        /// <summary>
        /// The finalizer closes the handle if Dispose was never called; Dispose resets the field,
        /// so a second call does nothing.
        /// </summary>
        ~JpegEncoder()
        {
            this.Dispose();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Converts a bitmap array into a JPEG byte array.
        /// </summary>
        public unsafe byte[] Encode(byte[] bitmap, int width, int height, int quality = 75, PixelFormat format = PixelFormat.RGBA, Flag flag = Flag.BOTTOMUP, Subsampling subsampling = Subsampling.Samp420)
        {
            if (_handle == IntPtr.Zero) return null;

            if (bitmap == null) { throw new JpegException(EncodedStringTable.GetString728()); }
            if (width < 0) { throw new JpegException(EncodedStringTable.GetString734()); }
            if (height < 0) { throw new JpegException(EncodedStringTable.GetString735()); }
            // Quality is clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
            if (quality < 0) { quality = 0; }
            if (quality > 100) { quality = 100; }
            // A bitmap shorter than width × pixel size × height returns null, as a failed compress
            // does, instead of being read past its end.
            if (bitmap.Length < (long)width * format.BytesPerPixel() * height) return null;

            IntPtr intPtr_Buffer = IntPtr.Zero;
            try
            {
                fixed (byte* buffer = bitmap)
                {
                    ulong size = 0;
                    // Pitch is passed as 0. The native side fills intPtr_Buffer with its own
                    // allocation and size with its byte count.
                    int err = TurboJpegNative.Compress(_handle, (IntPtr)buffer, width, 0, height, (int)format, ref intPtr_Buffer, ref size, (int)subsampling, quality, (int)flag);

                    if (err == -1) { return null; }

                    byte[] jpg = new byte[size];
                    // The native buffer is copied into managed memory here, because the finally
                    // block below frees it.
                    Marshal.Copy(intPtr_Buffer, jpg, 0, (int)size);
                    return jpg;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // This runs on every exit, including the null returns and the catch, so each
                // native output buffer is released once its bytes are copied.
                TurboJpegNative.Free(intPtr_Buffer);
            }
        }

        public byte[] Encode(byte[] bitmap, int width, int height, float quality = 0.75f, PixelFormat format = PixelFormat.RGBA, Flag flag = Flag.BOTTOMUP, Subsampling subsampling = Subsampling.Samp420)
        {
            // The fraction is truncated: 0.75f gives 75, and 0.999f gives 99.9, which becomes 99.
            return Encode(bitmap, width, height, (int)(quality * 100), format, flag, subsampling);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                TurboJpegNative.Destroy(_handle);
                _handle = IntPtr.Zero;
            }
        }
        #endregion
    }
}

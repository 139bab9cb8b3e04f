using App.Encoding;
using Codes;
using System;
using System.IO;
using UnityEngine;

namespace LightBuzz.Jpeg
{
    /// <summary>
    /// Wraps one native decompression handle and one output buffer that later decodes of the same
    /// size reuse. Dispose or the finalizer releases the handle, and Dispose may be called more
    /// than once.
    /// </summary>
    public class JpegDecoder : IDisposable
    {
        #region Members

        /// <summary>
        /// Every Decode that returns a JpegImage shares this array as its Data, so the next decode
        /// of equal size overwrites it.
        /// </summary>
        private byte[] _data;
        private IntPtr Handle = IntPtr.Zero;

        #endregion

        #region Constructors/Destructors

        public JpegDecoder()
        {
            if (Handle == IntPtr.Zero)
            {
                Handle = TurboJpegNative.InitDecompress();
            }
        }

        ~JpegDecoder()
        {
            this.Dispose();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rounds up to a multiple of 4: 10 gives 12, and 12 stays 12.
        /// </summary>
        private int PadTo4(int x)
        {
            return ((x + 3) & (~3));
        }

        /// <summary>
        /// Checks for the start-of-image marker FF D8, then a third byte 0xFF and a fourth byte of
        /// at least 0xE0. BitConverter uses machine byte order, so the constants assume a
        /// little-endian host. Null throws, and the first four bytes are always read.
        /// </summary>
        private bool IsJpeg(byte[] data)
        {
            if (data == null)
            {
                throw new JpegException(EncodedStringTable.GetString728());
            }

            UInt16 topLeft = BitConverter.ToUInt16(new byte[] { data[0], data[1] }, 0);
            UInt16 bottomRight = BitConverter.ToUInt16(new byte[] { data[2], data[3] }, 0);

            return (topLeft == 0xD8FF && ((bottomRight & 0xE0FF) == 0xE0FF));
        }

        /// <summary>
        /// Returns image info from an input JPEG image buffer.
        /// </summary>
        /// <param name="jpegBuffer">A pointer to a buffer containing an encoded JPEG image.</param>
        /// <param name="jpegBufferSize">Size of the JPEG image buffer (in bytes).</param>
        /// <param name="destinationFormat">Pixel Format.</param>
        /// <param name="width">Width of the encoded JPEG image.</param>
        /// <param name="height">Height of the encoded JPEG image.</param>
        /// <param name="stride">Output stride.</param>
        /// <param name="bufferSize">Output buffer size.</param>
        /// <param name="colorSpace">Output color space.</param>
        public void GetImageInfo(IntPtr jpegBuffer, ulong jpegBufferSize,
                                 PixelFormat destinationFormat,
                                 out int width, out int height, out int stride, out int bufferSize,
                                 out int colorSpace)
        {
            int err;
            int subsampling;

            // Picks the overload whose size argument is 4 bytes in 32-bit processes and 8 bytes in
            // 64-bit ones.
            switch (IntPtr.Size)
            {
                case 4: err = TurboJpegNative.DecompressHeader(Handle, jpegBuffer, (uint)jpegBufferSize, out width, out height,
                                      out subsampling, out colorSpace); break;
                case 8: err = TurboJpegNative.DecompressHeader(Handle, jpegBuffer, jpegBufferSize, out width, out height,
                                       out subsampling, out colorSpace); break;
                default: throw new JpegException(EncodedStringTable.GetString729());
            }

            // The codec signals failure with -1.
            if (err == -1)
            {
                stride = 0;
                bufferSize = 0;
                throw new JpegException(EncodedStringTable.GetString730());
            }

            // Rows are padded to 4 bytes: width 101 in RGB gives 303, padded to 304, so bufferSize
            // is 304 × height. checked turns overflow into OverflowException, and a format missing
            // from bpp throws KeyNotFoundException.
            stride = this.PadTo4(checked(width * TurboJpegNative.bpp[destinationFormat]));
            bufferSize = checked(stride * height);
        }

        /// <summary>
        /// Returns image info from an input JPEG image buffer.
        /// </summary>
        /// <param name="jpegBuffer">A pointer to a buffer containing an encoded JPEG image.</param>
        /// <param name="jpegBufferSize">Size of the JPEG image buffer (in bytes).</param>
        /// <param name="destinationFormat">Pixel Format.</param>
        /// <returns>Output image info.</returns>
        public JpegImageInfo GetImageInfo(IntPtr jpegBuffer, ulong jpegBufferSize, PixelFormat destinationFormat)
        {
            int width, height, stride, bufferSize, colorSpace;
            this.GetImageInfo(jpegBuffer, jpegBufferSize, destinationFormat, out width, out height, out stride, out bufferSize, out colorSpace);
            return new JpegImageInfo { Width = width, Height = height, Stride = stride, BufferSize = bufferSize, ColorSpace = (ColorSpace)colorSpace };
        }

        public byte[] Decode(byte[] compressedData, PixelFormat destinationFormat, Flag flag, out int width, out int height)
        {
            JpegImage image = this.Decode(compressedData, destinationFormat, flag);
            width = image.Info.Width;
            height = image.Info.Height;
            return image.Data;
        }

        public byte[] Decode(byte[] compressedData)
        {
            int width;
            int height;

            return this.Decode(compressedData, PixelFormat.RGBA, Flag.BOTTOMUP, out width, out height);
        }

        public JpegImage Decode(string path, PixelFormat destinationFormat, Flag flag)
        {
            string extension = System.IO.Path.GetExtension(path);
            // Extension matching ignores case. GetExtension keeps the leading dot, so list entries
            // are compared with the dot included.
            if (!JpegImage.JpegFileExtensions.Contains(extension.ToLowerInvariant()))
            {
                throw new JpegException(EncodedStringTable.GetString731());
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(EncodedStringTable.GetString732(), path);
            }

            byte[] data = File.ReadAllBytes(path);
            return this.Decode(data, destinationFormat, flag);
        }

        public JpegImage Decode(byte[] compressedData, PixelFormat destinationFormat, Flag flag)
        {
            // Data that fails the marker check is only logged and still decoded. A null buffer
            // throws here, before the try.
            if (!IsJpeg(compressedData))
            {
                Debug.LogWarning(EncodedStringTable.GetString733());
            }
            ulong length = (ulong)compressedData.Length;
            // Any failure inside, including a bad header or a body the codec cannot finish, comes
            // back as null instead of an exception.
            try
            {
                unsafe
                {
                    fixed (byte* compressedDataPtr = compressedData)
                    {
                        JpegImageInfo info = this.GetImageInfo((IntPtr)compressedDataPtr, length, destinationFormat);
                        // Reallocated only when the size changes, so frames of one size reuse the
                        // same array.
                        if (this._data == null || this._data.Length != info.BufferSize)
                        {
                            this._data = new byte[info.BufferSize];
                        }

                        fixed (byte* rgbPtr = this._data)
                        {
                            switch (IntPtr.Size)
                            {
                                case 4:
                                    if (TurboJpegNative.Decompress(Handle, (IntPtr)compressedDataPtr, (uint)length, (IntPtr)rgbPtr, info.Width, info.Stride, info.Height, (int)destinationFormat, (int)Flag.BOTTOMUP) == -1) return null;
                                    break;
                                case 8:
                                    if (TurboJpegNative.Decompress(Handle, (IntPtr)compressedDataPtr, length, (IntPtr)rgbPtr, info.Width, info.Stride, info.Height, (int)destinationFormat, (int)Flag.BOTTOMUP) == -1) return null;
                                    break;
                                default:
                                    throw new JpegException(EncodedStringTable.GetString729());
                            }
                        }

                        return new JpegImage { Info = info, Flag = flag, PixelFormat = destinationFormat, Data = this._data };
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes a Jpeg image into the provided buffer.
        /// If the input buffer is null and "auto size" is set, a new buffer will be initialized and returned as an outbound parameter.
        /// </summary>
        /// <param name="buffer">If null and "auto size" is set, a new buffer will be created.</param>
        /// <param name="autosize">Automatically resize the input buffer. Default is true.</param>
        /// <returns>Returns the buffer size in bytes.</returns>
        public int Decode(byte[] compressedData, PixelFormat destinationFormat, Flag flag, ref byte[] buffer, bool autosize = true)
        {
            if (!IsJpeg(compressedData))
            {
                Debug.LogWarning(EncodedStringTable.GetString733());
            }
            ulong length = (ulong)compressedData.Length;
            // Returns the bytes written, or 0 when the buffer is too small or decoding fails. For
            // example, 640 × 480 RGBA gives 1,228,800.
            try
            {
                unsafe
                {
                    int width, height, stride, buffersize, colorspace;
                    fixed (byte* compressedDataPtr = compressedData)
                    {
                        this.GetImageInfo((IntPtr)compressedDataPtr, length, destinationFormat, out width, out height, out stride, out buffersize, out colorspace);

                        // Initialize the image buffer if it's invalid / incapable.
                        if (buffer == null || (buffer.Length != buffersize && autosize))
                        {
                            buffer = new byte[buffersize];
                        }

                        // With autosize off, a larger buffer is kept and only its first buffersize
                        // bytes are written. A smaller one returns 0 without decoding.
                        if (buffer.Length < buffersize)
                        {
                            return 0;
                        }

                        fixed (byte* rgbPtr = buffer)
                        {
                            switch (IntPtr.Size)
                            {
                                case 4:
                                    if (TurboJpegNative.Decompress(Handle, (IntPtr)compressedDataPtr, (uint)length, (IntPtr)rgbPtr, width, stride, height, (int)destinationFormat, (int)Flag.BOTTOMUP) == -1) return 0;
                                    break;
                                case 8:
                                    if (TurboJpegNative.Decompress(Handle, (IntPtr)compressedDataPtr, length, (IntPtr)rgbPtr, width, stride, height, (int)destinationFormat, (int)Flag.BOTTOMUP) == -1) return 0;
                                    break;
                                default:
                                    throw new JpegException(EncodedStringTable.GetString729());
                            }
                        }

                        return buffersize;
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Zeroing the handle makes repeated calls, including the one from the finalizer, do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                TurboJpegNative.Destroy(Handle);
                Handle = IntPtr.Zero;
            }
        }
        #endregion
    }
}

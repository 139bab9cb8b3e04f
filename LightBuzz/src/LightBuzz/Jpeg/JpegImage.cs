/*
 * Holds the result of a decode: header info, the pixel format and flag it was asked for, and the
 * pixel bytes. In the decoder, Data is the decoder's own reused array, so a later Decode of the
 * same buffer size on that decoder writes into it.
 */
using App.Encoding;
using System.Collections.Generic;

namespace LightBuzz.Jpeg
{
    public class JpegImage
    {
        /// <summary>
        /// The decoder lowercases the result of Path.GetExtension, which includes the leading dot,
        /// and checks it against this list. An entry matches only if it is in that exact form.
        /// </summary>
        public static readonly List<string> JpegFileExtensions = new List<string> { EncodedStringTable.GetString17(), EncodedStringTable.GetString174() };

        #region Members

        private JpegImageInfo _info;
        private PixelFormat _pixelFormat;
        private Flag _flag;
        private byte[] _data;

        #endregion

        #region Accessors

        public JpegImageInfo Info
        {
            get { return this._info; }
            set { this._info = value; }
        }

        public PixelFormat PixelFormat
        {
            get { return this._pixelFormat; }
            set { this._pixelFormat = value; }
        }

        public Flag Flag
        {
            get { return this._flag; }
            set { this._flag = value; }
        }

        public byte[] Data
        {
            get { return this._data; }
            set { this._data = value; }
        }

        #endregion
    }
}

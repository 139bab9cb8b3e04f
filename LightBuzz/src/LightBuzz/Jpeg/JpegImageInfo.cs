/*
 * Value type for what a JPEG header yields for one target pixel format. Stride is the row byte
 * count rounded up to a multiple of 4, and BufferSize is Stride × Height. For example, width 5 in
 * RGB gives 15, padded to 16, and height 2 gives 32.
 */
namespace LightBuzz.Jpeg
{
    public struct JpegImageInfo
    {
        #region Members

        private int _width;
        private int _height;
        private int _stride;
        private int _bufferSize;
        /// <summary>
        /// The decoder fills this by casting the native colorspace integer.
        /// </summary>
        private ColorSpace _colorSpace;

        #endregion

        #region Accessors

        public int Width
        {
            get { return this._width; }
            set { this._width = value; }
        }

        public int Height
        {
            get { return this._height; }
            set { this._height = value; }
        }

        public int Stride
        {
            get { return this._stride; }
            set { this._stride = value; }
        }

        public int BufferSize
        {
            get { return this._bufferSize; }
            set { this._bufferSize = value; }
        }

        public ColorSpace ColorSpace
        {
            get { return this._colorSpace; }
            set { this._colorSpace = value; }
        }

        #endregion
    }
}

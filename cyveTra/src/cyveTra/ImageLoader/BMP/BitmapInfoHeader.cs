/*
 * Plain data struct of image header fields; width and height are signed, so absWidth and absHeight
 * give their magnitudes.
 */
namespace cyveTra.ImageLoader.BMP
{
    public struct BitmapInfoHeader
    {
        public uint size, rawImageSize, nPaletteColors, nImportantColors;
        public int width, height, xPPM, yPPM;
        public ushort nColorPlanes, nBitsPerPixel;
        public BMPComressionMode compressionMethod;

        public int absWidth { get { return UnityEngine.Mathf.Abs(width); } }
        public int absHeight { get { return UnityEngine.Mathf.Abs(height); } }
    }
}

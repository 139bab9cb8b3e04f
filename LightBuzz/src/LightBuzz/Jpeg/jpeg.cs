/*
 * Names the JPEG subsampling modes, color spaces, pixel layouts and option flags as fixed integer
 * values.
 */
namespace LightBuzz.Jpeg
{
    public enum Subsampling
    {
        Samp444 = 0,
        Samp422 = 1,
        Samp420 = 2,
        SampGray = 3,
        Samp440 = 4,
        /// <summary>
        /// Equals the count of the five modes listed before it.
        /// </summary>
        Max = 5
    }

    public enum ColorSpace
    {
        RGB = 0,
        YCbCr = 1,
        GRAY = 2,
        CMYK = 3,
        YCCK = 4
    }

    public enum PixelFormat
    {
        RGB = 0,
        BGR = 1,
        RGBX = 2,
        BGRX = 3,
        XBGR = 4,
        XRGB = 5,
        GRAY = 6,
        RGBA = 7,
        BGRA = 8,
        ABGR = 9,
        ARGB = 10,
        CMYK = 11
    }

    /// <summary>
    /// Nonzero values are distinct powers of two, so they combine by OR: FASTUPSAMPLE | FASTDCT is
    /// 2304.
    /// </summary>
    public enum Flag
    {
        NONE = 0,
        BOTTOMUP = 2,
        FASTUPSAMPLE = 256,
        NOREALLOC = 1024,
        FASTDCT = 2048,
        ACCURATEDCT = 4096
    }
}

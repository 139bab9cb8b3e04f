/*
 * Exception type for JPEG encode and decode errors. Its constructor is internal, so only code in
 * this assembly can create one. It also holds fixed English message strings as internal constants.
 */
using System;

namespace LightBuzz.Jpeg
{
    /// <summary>
    /// Describes an error that occurred while encoding/decoding JPEG images.
    /// </summary>
    public class JpegException : Exception
    {
        internal const string PlatformError = "Invalid platform.";
        internal const string ExtensionError = "Invalid file extension. Should be JPG or JPEG.";
        internal const string FileNotFoundMessage = "File not found.";
        internal const string NullBitmapMessage = "NULL bitmap array.";
        internal const string InvalidBitmapMessage = "Invalid bitmap array.";
        internal const string WidthError = "Width is zero or negative.";
        internal const string HeightError = "Height is zero or negative.";
        internal const string BitmapSizeError = "Invalid bitmap array size.";
        internal const string InvalidImageMessage = "Invalid image file.";

        internal JpegException(string message) : base(message) { }
    }
}

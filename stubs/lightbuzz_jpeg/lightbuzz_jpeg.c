/* Stand-in for the native library lightbuzz_jpeg that LightBuzz's Codes/TJCompat.cs binds to (not
   part of this project): each LB_tj* function forwards to the tj* function of the same name in
   libturbojpeg (Debian package libturbojpeg0-dev). LightBuzz.csproj builds it with gcc into
   liblightbuzz_jpeg.so beside the assemblies. */
#include <turbojpeg.h>

tjhandle LB_tjInitCompress(void) { return tjInitCompress(); }

int LB_tjCompress2(tjhandle handle, const unsigned char *srcBuf, int width, int pitch, int height,
                   int pixelFormat, unsigned char **jpegBuf, unsigned long *jpegSize,
                   int jpegSubsamp, int jpegQual, int flags)
{
    return tjCompress2(handle, srcBuf, width, pitch, height, pixelFormat, jpegBuf, jpegSize,
                       jpegSubsamp, jpegQual, flags);
}

tjhandle LB_tjInitDecompress(void) { return tjInitDecompress(); }

int LB_tjDecompressHeader3(tjhandle handle, const unsigned char *jpegBuf, unsigned long jpegSize,
                           int *width, int *height, int *jpegSubsamp, int *jpegColorspace)
{
    return tjDecompressHeader3(handle, jpegBuf, jpegSize, width, height, jpegSubsamp, jpegColorspace);
}

int LB_tjDecompress2(tjhandle handle, const unsigned char *jpegBuf, unsigned long jpegSize,
                     unsigned char *dstBuf, int width, int pitch, int height, int pixelFormat,
                     int flags)
{
    return tjDecompress2(handle, jpegBuf, jpegSize, dstBuf, width, pitch, height, pixelFormat, flags);
}

void LB_tjFree(unsigned char *buffer) { tjFree(buffer); }

int LB_tjDestroy(tjhandle handle) { return tjDestroy(handle); }

char *LB_tjGetErrorStr(void) { return tjGetErrorStr(); }

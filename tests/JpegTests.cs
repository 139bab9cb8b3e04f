/*
 * Round-trips small two-colour images through the JPEG encoder and decoder, and checks the
 * exceptions, null results and console warnings they give for bad input. Every image is built by
 * TwoColours and checked by AssertCloseToTwoColours, which allows for lossy compression.
 */
using System;
using System.IO;
using LightBuzz.Jpeg;
using UnityEngine;
using Xunit;

public class JpegTests
{
    const int W = 16, H = 8;
    /// <summary>
    /// Alpha is 255 in both colours; three-byte images use only the RGB part.
    /// </summary>
    static readonly byte[] Red = { 220, 30, 30, 255 }, Blue = { 30, 30, 220, 255 };

    // Top half red, bottom half blue, bytesPerPixel bytes a pixel (the first ones of Red/Blue).
    static byte[] TwoColours(int bytesPerPixel)
    {
        byte[] data = new byte[W * H * bytesPerPixel];
        // The first W*H/2 = 64 pixels are red, which is the top 4 of the 8 rows in memory order;
        // the rest are blue.
        for (int i = 0; i < W * H; i++)
            Array.Copy(i < W * H / 2 ? Red : Blue, 0, data, i * bytesPerPixel, bytesPerPixel);
        return data;
    }

    static void AssertCloseToTwoColours(byte[] jpg)
    {
        // Every JPEG starts with the FF D8 start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg[..2]);
        JpegImage image = new JpegDecoder().Decode(jpg, PixelFormat.RGBA, Flag.BOTTOMUP);
        Assert.Equal((W, H), (image.Info.Width, image.Info.Height));
        byte[] expected = TwoColours(4);
        // The row index is i / 64, and (H-1)/2 is 3.5. So rows 0-2 and 5-7 are checked to within
        // 20 of the source, while rows 3 and 4 are skipped. Alpha bytes are checked too.
        for (int i = 0; i < expected.Length; i++)
            if (Math.Abs(i / (W * 4) - (H - 1) / 2f) > 1) // 4:2:0 blends the colours of the two rows at the edge
                Assert.InRange(image.Data[i], expected[i] - 20, expected[i] + 20);
    }

    [Fact]
    public void EncodeThenDecodeGivesBackTheImage()
    {
        AssertCloseToTwoColours(new JpegEncoder().Encode(TwoColours(4), W, H, 90));
    }

    [Fact]
    public void EncodeToJPGFastEncodesTheTextureInItsFormat()
    {
        // An RGB24 texture takes 16*8*3 = 384 bytes, which TwoColours(3) fills exactly; the
        // decoder still hands back RGBA.
        Texture2D texture = new Texture2D(W, H, TextureFormat.RGB24, false);
        texture.LoadRawTextureData(TwoColours(3));
        AssertCloseToTwoColours(texture.EncodeToJPGFast(90));
    }

    [Fact]
    public void EncodeRefusesANullBitmapAndANegativeWidthWithEntryMarkersAndGivesNullForAShortBitmap()
    {
        JpegEncoder encoder = new JpegEncoder();
        // The exception message is just the marker string.
        Assert.Equal("#728", Assert.Throws<JpegException>(() => encoder.Encode(null, W, H, 90)).Message);
        Assert.Equal("#734", Assert.Throws<JpegException>(() => encoder.Encode(TwoColours(4), -1, H, 90)).Message);
        // A bitmap too short for its size and format gives null.
        Assert.Null(encoder.Encode(TwoColours(3), W, H, 90));
    }

    [Fact]
    public void DecodeWarnsAndReturnsNullForBytesThatAreNoJpegAndNothingForACutJpeg()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Null(new JpegDecoder().Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, PixelFormat.RGBA, Flag.BOTTOMUP));
        }
        finally { Console.SetOut(console); }
        // The warning goes to the console, while Decode itself returns null.
        Assert.Contains("#733", output.ToString());
        // A JPEG whose end is cut off decodes to nothing, in both forms.
        byte[] cut = new JpegEncoder().Encode(TwoColours(4), W, H, 90)[..^10], buffer = null;
        Assert.Null(new JpegDecoder().Decode(cut, PixelFormat.RGBA, Flag.BOTTOMUP));
        // The ref-buffer overload returns 0 for the cut file.
        Assert.Equal(0, new JpegDecoder().Decode(cut, PixelFormat.RGBA, Flag.BOTTOMUP, ref buffer));
    }

    [Fact]
    public void DecodeFromAPathRefusesEveryFileSinceItsExtensionListIsHidden()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "image.jpg");
        File.WriteAllBytes(path, new JpegEncoder().Encode(TwoColours(4), W, H, 90));
        // The file holds a valid JPEG with a .jpg extension, yet the path overload throws with
        // marker #731.
        Assert.Equal("#731", Assert.Throws<JpegException>(() => new JpegDecoder().Decode(path, PixelFormat.RGBA, Flag.BOTTOMUP)).Message);
    }
}

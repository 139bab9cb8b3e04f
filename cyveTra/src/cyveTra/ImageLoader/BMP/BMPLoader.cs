/*
 * Parses a BMP file held in memory into its two headers and a flat array of colours, one per
 * pixel. LoadBMP reads the 14-byte file header and the 40 bytes of info fields in order through a
 * BinaryReader. On a wrong signature, or on anything but uncompressed 24 or 32 bits per pixel, it
 * logs a warning and returns null. Otherwise it reads the pixel rows straight out of the byte
 * array, starting at the header's offset.
 */
using System;
using System.IO;
using UnityEngine;
using BMPFileHeader = global::ImageLoader.BMP.BMPFileHeader;

namespace cyveTra.ImageLoader.BMP
{
    /// <summary>
    /// Values of the info header's compression field; the loader accepts only BI_RGB.
    /// </summary>
    public enum BMPComressionMode : int
    {
        BI_RGB = 0x00,
        BI_RLE8 = 0x01,
        BI_RLE4 = 0x02,
        BI_BITFIELDS = 0x03,
    }

    public class BMPImage
    {
        public BMPFileHeader header;
        public BitmapInfoHeader info;
        /// <summary>
        /// One colour per pixel, rows in the file's order (bottom row first for a positive height).
        /// </summary>
        public Color32[] imageData;
    }

    /// <summary>
    /// Reads uncompressed BMP files of 24 or 32 bits per pixel.
    /// </summary>
    public class BMPLoader
    {
        public BMPImage LoadBMP(byte[] aData)
        {
            // The reader serves only the header fields; the pixels are indexed in aData directly.
            using (var reader = new BinaryReader(new MemoryStream(aData)))
            {
                BMPImage bmp = new BMPImage();
                bmp.header.magic = reader.ReadUInt16();
                // ReadUInt16 is little-endian, so the first byte read becomes the low byte.
                if (bmp.header.magic != 0x4D42) // 'B' 'M'
                {
                    Debug.LogWarning("BMPLoader: not a BMP file");
                    return null;
                }
                bmp.header.filesize = reader.ReadUInt32();
                bmp.header.reserved = reader.ReadUInt32();
                bmp.header.offset = reader.ReadUInt32();

                bmp.info.size = reader.ReadUInt32();
                bmp.info.width = reader.ReadInt32();
                bmp.info.height = reader.ReadInt32();
                bmp.info.nColorPlanes = reader.ReadUInt16();
                bmp.info.nBitsPerPixel = reader.ReadUInt16();
                bmp.info.compressionMethod = (BMPComressionMode)reader.ReadInt32();
                bmp.info.rawImageSize = reader.ReadUInt32();
                bmp.info.xPPM = reader.ReadInt32();
                bmp.info.yPPM = reader.ReadInt32();
                bmp.info.nPaletteColors = reader.ReadUInt32();
                bmp.info.nImportantColors = reader.ReadUInt32();
                if (bmp.info.compressionMethod != BMPComressionMode.BI_RGB || (bmp.info.nBitsPerPixel != 24 && bmp.info.nBitsPerPixel != 32))
                {
                    Debug.LogWarning("BMPLoader: only uncompressed 24 and 32 bit images are read");
                    return null;
                }

                int w = bmp.info.absWidth, h = bmp.info.absHeight;
                // The check above leaves only 24 or 32 bits, so this is 3 or 4.
                int pixelSize = bmp.info.nBitsPerPixel / 8;
                // Example: w = 3 at 24 bits gives 9 bytes, so (9 + 3) / 4 * 4 = 12, with 3 bytes
                // of padding; a 32-bit row is never padded.
                int rowSize = (w * pixelSize + 3) / 4 * 4; // rows are padded to 4 bytes
                bmp.imageData = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    // Each row starts at header.offset rather than right after the info fields, so
                    // any bytes in between are skipped.
                    int p = (int)bmp.header.offset + y * rowSize;
                    for (int x = 0; x < w; x++, p += pixelSize)
                    {
                        // A 32-bit pixel stores alpha as its fourth byte; a 24-bit pixel is made
                        // fully opaque.
                        byte a = pixelSize == 4 ? aData[p + 3] : (byte)255;
                        // Bytes are stored blue, green, red, so they are swapped into Color32's
                        // order; y * w + x keeps the rows in file order.
                        bmp.imageData[y * w + x] = new Color32(aData[p + 2], aData[p + 1], aData[p], a);
                    }
                }
                return bmp;
            }
        }
    }
}

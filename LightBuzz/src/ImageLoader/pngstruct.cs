/*
 * Gives the PNG header's color type, compression, filter and interlace fields named values, and
 * declares a visitor that is handed each chunk's data and CRC bytes together with the image
 * header.
 */
using System;
using System.IO;
using BigGustave;

namespace ImageLoader
{
    namespace PNG
    {
        /// <summary>
        /// Bits combine: palette plus color gives 3, and color plus alpha gives 6.
        /// </summary>
        [Flags]
        public enum ColorType : byte
        {
            None = 0,
            PaletteUsed = 1 << 0,
            ColorUsed = 1 << 1,
            AlphaChannelUsed = 1 << 2,
        }

        public enum CompressionMethod : byte
        {
            DeflateWithSlidingWindow = 0,
        }

        public enum FilterMethod
        {
            AdaptiveFiltering = 0,
        }


        public enum InterlaceMethod : byte
        {
            None = 0,
            Adam7 = 1,
        }
        
        public interface IChunkVisitor
        {
            void Visit(Stream stream, ImageHeader header, ChunkHeader chunkHeader, byte[] data, byte[] crc);
        }
    }
}

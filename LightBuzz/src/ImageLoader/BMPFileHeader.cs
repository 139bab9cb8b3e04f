namespace ImageLoader
{
    namespace BMP
    {
        /// <summary>
        /// 2 + 4 + 4 + 4 = 14bytes
        /// </summary>
        public struct BMPFileHeader
        {
            /// <summary>
            /// Fields total 14 bytes, but default struct layout may pad this, so read each field
            /// separately rather than copying raw bytes.
            /// </summary>
            public ushort magic;    // マジックナンバー ('B'+'M'),2Byte
            public uint filesize;   // ファイルサイズ(byte単位),4Byte
            public uint reserved;   // 予約,4Byte
            public uint offset;     // 画像データの開始位置までのオフセット4Byte
        }



    }
}

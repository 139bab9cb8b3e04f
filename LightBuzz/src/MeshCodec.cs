/*
 * Serializes one or more meshes (positions, triangle indices, colors, named points, UVs, texture
 * bytes and text fields) into a byte array, and can also write that array to disk. The path
 * overloads build the bytes through the matching in-memory overload, create the target folder and
 * write the file. The in-memory overloads go to BuildContainer when _writeFormatV8 is set and to
 * EncodeFile when _writeFormatV7 is set. Otherwise they store per-call settings in thread-static
 * fields, encode each stream and wrap them with a header. They then compress and encrypt past the
 * header and stamp the total length and mesh count into the first eight bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using App.Encoding;

public static partial class MeshCodec
{
    /// <summary>
    /// Process-wide name, replaced by Set_App_Name. Unlike the [ThreadStatic] fields below, all
    /// threads share this value.
    /// </summary>
    public static string _appName = "";

    /// <summary>
    /// [ThreadStatic] gives each thread its own copy. The = false initializer runs only once, in
    /// the static initializer, so other threads start from the type default, which here is also
    /// false.
    /// </summary>
    [ThreadStatic] public static bool _lireTexturesBrutes = false;

    /// <summary>
    /// Per-thread public counter. As a [ThreadStatic] field, its value is visible only to the
    /// thread that set it.
    /// </summary>
    [ThreadStatic] public static int nb_octets_forme_lue;

    private const int VertexAttributeCount = 6;
    private const int FaceAttributeCount = 7;
    private const int FloatByteSize = 4;
    private const int ShortByteSize = 2;
    private const int IntByteSize = 4;
    private const int VertexRecordSize = 12;
    private const int LongByteSize = 8;
    /// <summary>
    /// Equal to ushort.MaxValue; MaxShortValue below equals short.MaxValue.
    /// </summary>
    private const int MaxUShortValue = 65535;
    private const int MaxShortValue = 32767;
    private const float DefaultScale = 10f;

    /// <summary>
    /// Per-thread working state. Because these fields are [ThreadStatic], concurrent encodes on
    /// different threads do not overwrite each other's values. A value set by one call still stays
    /// on the same thread for the next call until something overwrites it.
    /// </summary>
    [ThreadStatic] private static int ReadPosition;
    [ThreadStatic] private static int IndexBlockLength;
    [ThreadStatic] private static int HeaderLength;
    [ThreadStatic] private static int ColorCount;
    [ThreadStatic] private static int SecondTextLength;
    [ThreadStatic] private static int FaceCount;
    [ThreadStatic] private static int TextureLength;
    /// <summary>
    /// CompressEnabled, CompressionTriangles, FormatCode and CurrentKey are assigned at the start
    /// of each legacy encode, before any stream is encoded. CompressEnabled is read back afterwards
    /// to decide whether Compress runs.
    /// </summary>
    [ThreadStatic] private static bool CompressEnabled;
    [ThreadStatic] private static short FormatCode;
    [ThreadStatic] private static cle_enum CurrentKey;
    [ThreadStatic] private static int CompressionTriangles;

    private const int FormatVersionMinor = 1;
    private const int HeaderBlockSize = 44;
    private const int SectionAlignment = 12;
    private const int ChecksumSize = 8;
    /// <summary>
    /// 4194304 is 4 × 1024 × 1024; MaxFileSize below holds the same value.
    /// </summary>
    private const int MaxBufferSize = 4194304;
    private const int DefaultPrecisionLimit = 50;
    private const int StlHeaderSize = 84;
    private const int ChunkSize = 8192;
    private const int ApercuLimit = 50;
    private const int ScanLineLength = 84;
    private const int SizeLimit = 83886;
    private const int MaxVertexCount = 10000;

    [ThreadStatic] private static int InstanceBaseIndex;

    private const int MaxFileSize = 4194304;
    private const int NoneOffset = -7;
    private const byte FlagNone = 0;
    private const byte FlagReserved = 0;
    private const byte FlagCompressed = 1;
    private const int TableEntryA = 12;
    private const int DefaultIndexWidth = 11;
    private const int NormalRecordSize = 14;
    private const int IndexByteSize = 2;

    private const byte SignatureByte1 = 86; // 'V'
    private const byte SignatureByte2 = 73; // 'I'
    private const byte SignatureByte3 = 67; // 'C'
    private const byte SignatureByte4 = 76; // 'L'
    private const byte SignatureByte5 = 84; // 'T'
    private const byte SignatureByte6 = 78; // 'N'
    private const byte SignatureByte7 = 85;
    private const byte SignatureByte8 = 88;
    private const byte SignatureByte9 = 80;
    private const byte SignatureByte10 = 118;
    private const byte SignatureByte11 = 105;

    private const int SectionHeaderSize = 12;
    private const int DefaultPrecision = 8;
    private const byte SectionTypeRaw = 0;
    private const byte SectionTypePacked = 1;
    private const byte SectionTypeDelta = 2;
    private const byte SectionTagA = 117;
    private const byte SectionTagB = 119;
    private const byte SectionTagC = 74;
    private const byte SectionTagD = 106;
    private const byte SectionTagE = 68;
    private const byte SectionTagF = 12;
    private const int DefaultAlignment = 8;
    private const int ChunkSize2 = 131072;
    private const int AlignmentPadding = 16;
    private const int ChunkSize3 = 4096;
    private const int FlushThreshold = 1048576;
    private const byte ModeNone = 0;
    private const byte ModeFast = 1;
    private const int RecordPadding = 8;
    private const int NegativeEightOffset = -8;
    private const byte FlagA = 1;
    private const int VersionOne = 1;
    private const byte FlagB = 1;
    private const byte FlagC = 2;
    private const byte FlagD = 3;
    private const byte FlagE = 4;
    private const int LevelSeven = 7;
    private const byte KindNone = 0;
    private const byte KindSimple = 1;

    [ThreadStatic] public static osh8_infos infos_osh8;

    private const string LibreKeyPrefix = "LIBRE=";

    private const int SpecTwo = 2;
    private const byte OptionOne = 1;
    private const byte OptionTwo = 2;
    private const byte OptionThree = 3;
    private const byte OptionFour = 4;
    private const int ListCapacity = 60;
    private const int DepthLimit = 7;
    private const int RetryCount = 10;
    private const byte TagH = 72;
    private const int GroupSize = 4;
    private const byte TagA2 = 65;
    private const int BatchSize = 5;
    private const int BufferSize = 1024;
    private const byte ClassNone = 0;
    private const byte ClassOne = 1;
    private const byte ClassTwo = 2;
    private const byte ClassThree = 3;
    private const int StreamBufferSize = 4096;
    private const int TimeoutSeconds = 24;
    private const int LastIndex = 23;
    private const int HeaderFieldCount = 12;

    [ThreadStatic] public static int nb_octets_lus_apercu;

    private const byte TagI = 81;
    private const int ColorStride = 13;
    private const int UvStride = 40;
    private const byte PreviewFlag = 1;
    private const int PreviewSizeLimit = 16000;
    private const byte TagG = 71;
    private const byte TagM = 77;
    private const byte TagK = 75;
    private const int ThumbnailSize = 32;
    private const int ThumbnailStride = 9;
    private const byte LevelZero = 0;
    private const byte LevelOne = 1;
    private const byte LevelTwo = 2;
    private const byte LevelThree = 3;
    private const byte LevelFour = 4;
    private const byte LevelFourAlt = 4;
    private const byte TagC131 = 131;
    private const int HalfRangeLimit = 32768;
    private const int BitsPerByte = 8;
    /// <summary>
    /// Same value as int.MaxValue, held as a long.
    /// </summary>
    private const long MaxInt32Value = 2147483647L;

    [ThreadStatic] public static string _gc_dernierCodage;

    private const int ChunkLimit = 65536;

    /// <summary>
    /// Returns a fixed code with no table lookup.
    /// </summary>
    private static short GetDefaultKeyCode() { return -8021; }

    /// <summary>
    /// Looks up the short code for a key in KeyCodeTable. A key absent from the table yields
    /// short.MinValue (-32768) rather than an exception, and that value is what then lands in
    /// FormatCode.
    /// </summary>
    private static short GetKeyCode(cle_enum key)
    {
        short code;
        if (KeyCodeTable.TryGetValue(key, out code))
        {
            return code;
        }
        return -32768;
    }

    /// <summary>
    /// Reverse lookup by linear scan over KeyCodeTable, so its cost grows with the table size. If
    /// two keys share a code, the first one met in the dictionary's enumeration wins. An unknown
    /// code yields cle_enum.None.
    /// </summary>
    private static cle_enum GetKeyFromCode(short code)
    {
        foreach (KeyValuePair<cle_enum, short> entry in KeyCodeTable)
        {
            if (entry.Value == code)
            {
                return entry.Key;
            }
        }
        return cle_enum.None;
    }

    /// <summary>
    /// Overwrites the shared name for every thread, with no null or empty check.
    /// </summary>
    public static void Set_App_Name(string _appName_in)
    {
        _appName = _appName_in;
    }

    /// <summary>
    /// Encodes through the in-memory Write overload using default_compression_triangles, then
    /// writes the file. The return value is the encoded array length, which is the number of bytes
    /// written.
    /// </summary>
    public static int Write(string path, Vector3[] VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS = null, byte[] texture_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        byte[] bytes = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS, texture_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme, apercu, slicedDataEntries, geometryPrecision);
        // GetDirectoryName returns null for a root path and an empty string for a bare file name.
        // In both cases nothing is created, and the write goes to that path as given.
        string folder_path = Path.GetDirectoryName(path);
        if (folder_path != null && folder_path.Length > 0 && !Directory.Exists(folder_path))
        {
            // CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(folder_path);
        }
        // Replaces any existing file at path.
        File.WriteAllBytes(path, bytes);
        return bytes.Length;
    }

    /// <summary>
    /// Same save flow as the single-mesh path overload, but routed through WriteMultiple, which
    /// decides between the single-mesh and multi-mesh encoders.
    /// </summary>
    public static int WriteMultiple(string path, Vector3[][] VERTICES_IN, int[][] FACES_IN, Color[][] COULEURS_IN = null, Dictionary<string, Vector3>[] DICO_IN = null, Vector2[][] UVS_IN = null, byte[][] TEXTURES_IN_jpg = null, string HEADER_IN = null, string[] SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum[] CLE = null, string[] nom_forme = null, Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        byte[] bytes = WriteMultiple(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURES_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme, apercu, slicedDataEntries, geometryPrecision);
        string folder_path = Path.GetDirectoryName(path);
        if (folder_path != null && folder_path.Length > 0 && !Directory.Exists(folder_path))
        {
            Directory.CreateDirectory(folder_path);
        }
        File.WriteAllBytes(path, bytes);
        return bytes.Length;
    }

    /// <summary>
    /// Vertex-list variant of the save flow; only the in-memory overload that converts the input
    /// differs.
    /// </summary>
    public static int Write(string path, List<Vector3> VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        byte[] bytes = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURE_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme, apercu, slicedDataEntries, geometryPrecision);
        string folder_path = Path.GetDirectoryName(path);
        if (folder_path != null && folder_path.Length > 0 && !Directory.Exists(folder_path))
        {
            Directory.CreateDirectory(folder_path);
        }
        File.WriteAllBytes(path, bytes);
        return bytes.Length;
    }

    /// <summary>
    /// Face-list variant of the save flow; the bytes come from the Write overload that takes a
    /// List&lt;int&gt;.
    /// </summary>
    public static int Write(string path, Vector3[] VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        byte[] bytes = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURE_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme, apercu, slicedDataEntries, geometryPrecision);
        string folder_path = Path.GetDirectoryName(path);
        if (folder_path != null && folder_path.Length > 0 && !Directory.Exists(folder_path))
        {
            Directory.CreateDirectory(folder_path);
        }
        File.WriteAllBytes(path, bytes);
        return bytes.Length;
    }

    /// <summary>
    /// Variant taking both lists; overload resolution picks the List&lt;Vector3&gt;,
    /// List&lt;int&gt; in-memory Write.
    /// </summary>
    public static int Write(string path, List<Vector3> VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        byte[] bytes = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURE_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme, apercu, slicedDataEntries, geometryPrecision);
        string folder_path = Path.GetDirectoryName(path);
        if (folder_path != null && folder_path.Length > 0 && !Directory.Exists(folder_path))
        {
            Directory.CreateDirectory(folder_path);
        }
        File.WriteAllBytes(path, bytes);
        return bytes.Length;
    }

    /// <summary>
    /// Forwards to EncodeMesh with null extra bytes, so the V8 and V7 branches there stay
    /// reachable.
    /// </summary>
    public static byte[] Write(Vector3[] VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        return EncodeMesh(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURE_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, compression_triangles, CLE, nom_maillage, null, apercu, slicedDataEntries, geometryPrecision);
    }

    /// <summary>
    /// Single-mesh encoder. It checks in this order: V8 container first, then rejection of slice
    /// data, then V7, then the legacy layout. The V8 and V7 routes are taken only when extra is
    /// null, so a call carrying extra bytes always uses the legacy layout.
    /// </summary>
    private static byte[] EncodeMesh(Vector3[] vertices, int[] faces, Color[] colors, Dictionary<string, Vector3> namedPoints, Vector2[] uvs, byte[] texture, string header, string shapeType, string side, bool compress, int compressionTriangles, cle_enum key, string meshName, byte[] extra, Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        if (_writeFormatV8 && extra == null)
        {
            // Wraps each argument in a one-element array so the container builder treats the mesh
            // as a list of one.
            return BuildContainer(new Vector3[][] { vertices }, new int[][] { faces }, new Color[][] { colors }, new Dictionary<string, Vector3>[] { namedPoints }, new Vector2[][] { uvs }, new byte[][] { texture }, header, new string[] { shapeType }, side, compress, new cle_enum[] { key }, new string[] { meshName }, null, apercu, slicedDataEntries, geometryPrecision);
        }

        // Only the container format carries slice entries. Any non-empty array reaching this point
        // fails with InvalidDataException.
        if (slicedDataEntries != null && slicedDataEntries.Length != 0)
        {
            throw new InvalidDataException(EncodedStringTable.A());
        }

        if (_writeFormatV7 && extra == null)
        {
            return EncodeFile(new Vector3[][] { vertices }, new int[][] { faces }, new Color[][] { colors }, new Dictionary<string, Vector3>[] { namedPoints }, new Vector2[][] { uvs }, new byte[][] { texture }, header, new string[] { shapeType }, side, compress, new cle_enum[] { key }, new string[] { meshName }, null);
        }

        // None is normalised to Libre before its code is looked up, so GetKeyCode never receives
        // None on this path.
        if (key == cle_enum.None)
        {
            key = cle_enum.Libre;
        }
        // These assignments come before EncodePositions. Every following step on this thread
        // therefore runs after this call's values are in place, not the previous call's.
        CompressEnabled = compress;
        CompressionTriangles = compressionTriangles;
        FormatCode = GetKeyCode(key);
        CurrentKey = key;
        // The array is passed by ref, so the encoder may replace the caller's reference.
        // vertices.Length below is read after this call.
        byte[] positions = EncodePositions(ref vertices);
        byte[] indices;
        char indexFormat;
        // EncodeIndices chooses indexFormat as an out value from the faces and vertex count, and
        // it is passed on to BuildFileWithHeader.
        indices = EncodeIndices(ref faces, vertices.Length, out indexFormat);
        byte[] uvBytes = EncodeUvs(ref uvs);
        // A missing texture becomes an empty array, so TextureLength is 0 and the builder receives
        // a non-null buffer.
        if (texture == null)
        {
            texture = new byte[0];
        }

        byte[] textureBytes = texture;
        TextureLength = textureBytes.Length;
        // HeaderLength is read right after this call to place the compression and encryption
        // boundary.
        byte[] data = BuildFileWithHeader(indexFormat, ref positions, ref indices, ref uvBytes, ref textureBytes, vertices.Length, faces.Length, colors, namedPoints, header, shapeType, side, meshName);
        // Extra bytes are appended before compression, so they are compressed and encrypted
        // together with the mesh data.
        data = AppendBytes(data, extra);
        if (CompressEnabled)
        {
            // The offset is HeaderLength plus 8 + 1 + 8 bytes; for example, a 100-byte header
            // gives 117. Encrypt receives the same offset, so both steps agree on where the
            // processed region begins.
            data = Compress(data, HeaderLength + 8 + 1 + 8);
        }
        // Encryption runs on the data after any compression, and its result is the array returned
        // to the caller.
        byte[] encrypted = Encryption_GTR.Encrypt(data, true, HeaderLength + 8 + 1 + 8, -1);
        // The first four bytes of the result are overwritten with its own total length as a UInt32
        // in machine byte order. For example, a 2048-byte result starts 00 08 00 00 on a
        // little-endian machine.
        byte[] bytes = BitConverter.GetBytes(Convert.ToUInt32(encrypted.Length));
        Array.Copy(bytes, 0, encrypted, 0, bytes.Length);
        // Bytes 4 to 7 hold the mesh count field, written as 0 for a single-mesh file.
        // EncodeMeshes writes the real count there instead.
        byte[] bytes2 = BitConverter.GetBytes(Convert.ToUInt32(0));
        Array.Copy(bytes2, 0, encrypted, bytes.Length, bytes2.Length);
        return encrypted;
    }

    /// <summary>
    /// Packs several meshes into one file. With zero or one mesh it falls back to the single-mesh
    /// Write, so the count field stays 0; only two or more meshes go through EncodeMeshes.
    /// </summary>
    public static byte[] WriteMultiple(Vector3[][] VERTICES_IN, int[][] FACES_IN, Color[][] COULEURS_IN = null, Dictionary<string, Vector3>[] DICO_IN = null, Vector2[][] UVS_IN = null, byte[][] TEXTURES_IN_jpg = null, string HEADER_IN = null, string[] SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum[] CLE = null, string[] nom_maillage = null, Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        if (VERTICES_IN.Length <= 1)
        {
            // Each per-mesh array contributes its first element. A null or empty array leaves the
            // value null, and the key defaults to Libre.
            Vector3[] aVERTICES_IN = null;
            int[] aFACES_IN = null;
            Color[] aCOULEURS_IN = null;
            Dictionary<string, Vector3> aDICO_IN = null;
            Vector2[] aUVS_IN = null;
            byte[] aTEXTURES_IN_jpg = null;
            string aSHAPE_TYPE_IN = null;
            cle_enum aCLE = cle_enum.Libre;
            string anom_maillage = null;

            if (VERTICES_IN != null && VERTICES_IN.Length >= 1)
            {
                aVERTICES_IN = VERTICES_IN[0];
            }
            if (FACES_IN != null && FACES_IN.Length >= 1)
            {
                aFACES_IN = FACES_IN[0];
            }
            if (COULEURS_IN != null && COULEURS_IN.Length >= 1)
            {
                aCOULEURS_IN = COULEURS_IN[0];
            }
            if (DICO_IN != null && DICO_IN.Length >= 1)
            {
                aDICO_IN = DICO_IN[0];
            }
            if (UVS_IN != null && UVS_IN.Length >= 1)
            {
                aUVS_IN = UVS_IN[0];
            }
            if (TEXTURES_IN_jpg != null && TEXTURES_IN_jpg.Length >= 1)
            {
                aTEXTURES_IN_jpg = TEXTURES_IN_jpg[0];
            }
            if (SHAPE_TYPE_IN != null && SHAPE_TYPE_IN.Length >= 1)
            {
                aSHAPE_TYPE_IN = SHAPE_TYPE_IN[0];
            }
            if (CLE != null && CLE.Length >= 1)
            {
                aCLE = CLE[0];
            }
            if (nom_maillage != null && nom_maillage.Length >= 1)
            {
                anom_maillage = nom_maillage[0];
            }

            // compression_triangles reaches the encoder only on this single-mesh route.
            return Write(aVERTICES_IN, aFACES_IN, aCOULEURS_IN, aDICO_IN, aUVS_IN, aTEXTURES_IN_jpg, HEADER_IN, aSHAPE_TYPE_IN, SIDE_IN, compression, compression_triangles, aCLE, anom_maillage, apercu, slicedDataEntries, geometryPrecision);
        }

        // compression_triangles is not forwarded here; EncodeMeshes sets its own value of -1.
        return EncodeMeshes(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURES_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, CLE, nom_maillage, null, apercu, slicedDataEntries, geometryPrecision);
    }

    /// <summary>
    /// Multi-mesh encoder. After the same V8, slice and V7 checks as EncodeMesh, it fills in
    /// missing arrays. It then encodes the first mesh with the full header and each later mesh in
    /// compact form, and concatenates the parts. Finally it compresses, encrypts and stamps the
    /// length and count.
    /// </summary>
    private static byte[] EncodeMeshes(Vector3[][] vertices, int[][] faces, Color[][] colors, Dictionary<string, Vector3>[] namedPoints, Vector2[][] uvs, byte[][] textures, string header, string[] shapeTypes, string side, bool compress, cle_enum[] keys, string[] meshNames, byte[] extra, Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        if (_writeFormatV8 && extra == null)
        {
            return BuildContainer(vertices, faces, colors, namedPoints, uvs, textures, header, shapeTypes, side, compress, keys, meshNames, null, apercu, slicedDataEntries, geometryPrecision);
        }

        if (slicedDataEntries != null && slicedDataEntries.Length != 0)
        {
            throw new InvalidDataException(EncodedStringTable.A());
        }

        if (_writeFormatV7 && extra == null)
        {
            return EncodeFile(vertices, faces, colors, namedPoints, uvs, textures, header, shapeTypes, side, compress, keys, meshNames, null);
        }

        // Each missing per-mesh array is replaced by one with vertices.Length entries. A null keys
        // array becomes default enum values, and the other arrays become null entries.
        if (keys == null)
        {
            keys = new cle_enum[vertices.Length];
        }

        if (shapeTypes == null)
        {
            shapeTypes = new string[vertices.Length];
        }

        if (colors == null)
        {
            colors = new Color[vertices.Length][];
        }

        if (meshNames == null)
        {
            meshNames = new string[vertices.Length];
        }

        if (namedPoints == null)
        {
            namedPoints = new Dictionary<string, Vector3>[vertices.Length];
        }

        if (uvs == null)
        {
            uvs = new Vector2[vertices.Length][];
        }

        if (textures == null)
        {
            textures = new byte[vertices.Length][];
        }

        // Normalises None to Libre in place, which also changes the caller's array when one was
        // passed.
        for (int keyIndex = 0; keyIndex < keys.Length; keyIndex++)
        {
            if (keys[keyIndex] == cle_enum.None)
            {
                keys[keyIndex] = cle_enum.Libre;
            }
        }

        // keys.Length sets the mesh count for the parts array, the loop and the count field. The
        // other per-mesh arrays therefore need at least that many entries.
        byte[][] parts = new byte[keys.Length][];
        int compressionTriangles = -1;
        CompressEnabled = compress;
        CompressionTriangles = compressionTriangles;
        // Only the first mesh's key sets FormatCode and CurrentKey; later meshes are encoded under
        // these same thread-static settings.
        FormatCode = GetKeyCode(keys[0]);
        CurrentKey = keys[0];
        byte[] positions = EncodePositions(ref vertices[0]);
        char indexFormat;
        byte[] indices = EncodeIndices(ref faces[0], vertices[0].Length, out indexFormat);
        byte[] uvBytes = EncodeUvs(ref uvs[0]);
        // For the first mesh only the texture gets an empty default; the loop below also defaults
        // the vertices, faces and UVs of later meshes.
        if (textures[0] == null)
        {
            textures[0] = new byte[0];
        }

        byte[] textureBytes = textures[0];
        TextureLength = textureBytes.Length;
        // The first part is the only one built with the file header, the header text and the side.
        parts[0] = BuildFileWithHeader(indexFormat, ref positions, ref indices, ref uvBytes, ref textureBytes, vertices[0].Length, faces.Length, colors[0], namedPoints[0], header, shapeTypes[0], side, meshNames[0]);
        // HeaderLength is captured right after the first part is built. That part begins the
        // concatenated buffer, so its header length sets the compression offset.
        int firstHeaderLength = HeaderLength;
        int totalLength = parts[0].Length;
        // Later meshes start at index 1. Null vertices, faces, UVs and textures become empty
        // arrays, so each compact part can still be built.
        for (int meshIndex = 1; meshIndex < keys.Length; meshIndex++)
        {
            if (vertices[meshIndex] == null)
            {
                vertices[meshIndex] = new Vector3[0];
            }

            positions = EncodePositions(ref vertices[meshIndex]);
            if (faces[meshIndex] == null)
            {
                faces[meshIndex] = new int[0];
            }

            indices = EncodeIndices(ref faces[meshIndex], vertices[meshIndex].Length, out indexFormat);
            if (uvs[meshIndex] == null)
            {
                uvs[meshIndex] = new Vector2[0];
            }

            uvBytes = EncodeUvs(ref uvs[meshIndex]);
            if (textures[meshIndex] == null)
            {
                textures[meshIndex] = new byte[0];
            }

            textureBytes = textures[meshIndex];
            TextureLength = textureBytes.Length;
            // BuildCompactFile takes no header or side, so these appear only once, in the first
            // part.
            parts[meshIndex] = BuildCompactFile(indexFormat, ref positions, ref indices, ref uvBytes, ref textureBytes, vertices[meshIndex].Length, faces[meshIndex].Length, colors[meshIndex], namedPoints[meshIndex], shapeTypes[meshIndex], meshNames[meshIndex]);
            totalLength += parts[meshIndex].Length;
        }

        // Parts are copied back to back, in mesh order, into a buffer of the summed length. For
        // example, parts of 500, 120 and 80 bytes land at offsets 0, 500 and 620 in a 700-byte
        // buffer.
        byte[] data = new byte[totalLength];
        int offset = 0;
        for (int partIndex = 0; partIndex < parts.Length; partIndex++)
        {
            Array.Copy(parts[partIndex], 0, data, offset, parts[partIndex].Length);
            offset += parts[partIndex].Length;
        }

        data = AppendBytes(data, extra);
        if (CompressEnabled)
        {
            data = Compress(data, firstHeaderLength + 8 + 1 + 8);
        }

        // The concatenated buffer is encrypted as a single unit, not part by part.
        byte[] encrypted = Encryption_GTR.Encrypt(data, true, HeaderLength + 8 + 1 + 8, -1);
        byte[] bytes = BitConverter.GetBytes(Convert.ToUInt32(encrypted.Length));
        Array.Copy(bytes, 0, encrypted, 0, bytes.Length);
        // Bytes 4 to 7 carry keys.Length; for three meshes that is 03 00 00 00 on a little-endian
        // machine.
        byte[] bytes2 = BitConverter.GetBytes(Convert.ToUInt32(keys.Length));
        Array.Copy(bytes2, 0, encrypted, bytes.Length, bytes2.Length);
        return encrypted;
    }

    /// <summary>
    /// Variant taking a vertex list. The V8 and V7 routes copy the list with ToArray, while the
    /// legacy route encodes it directly with EncodePositionList and uses Count. There is no
    /// extra-bytes parameter, so the V8 and V7 checks depend only on the flags.
    /// </summary>
    public static byte[] Write(List<Vector3> VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        if (_writeFormatV8)
        {
            return BuildContainer(new Vector3[][] { VERTICES_IN.ToArray() }, new int[][] { FACES_IN }, new Color[][] { COULEURS_IN }, new Dictionary<string, Vector3>[] { DICO_IN }, new Vector2[][] { UVS_IN }, new byte[][] { TEXTURE_IN_jpg }, HEADER_IN, new string[] { SHAPE_TYPE_IN }, SIDE_IN, compression, new cle_enum[] { CLE }, new string[] { nom_maillage }, null, apercu, slicedDataEntries, geometryPrecision);
        }

        if (slicedDataEntries != null && slicedDataEntries.Length != 0)
        {
            throw new InvalidDataException(EncodedStringTable.A());
        }

        if (_writeFormatV7)
        {
            return EncodeFile(new Vector3[][] { VERTICES_IN.ToArray() }, new int[][] { FACES_IN }, new Color[][] { COULEURS_IN }, new Dictionary<string, Vector3>[] { DICO_IN }, new Vector2[][] { UVS_IN }, new byte[][] { TEXTURE_IN_jpg }, HEADER_IN, new string[] { SHAPE_TYPE_IN }, SIDE_IN, compression, new cle_enum[] { CLE }, new string[] { nom_maillage }, null);
        }

        if (CLE == cle_enum.None)
        {
            CLE = cle_enum.Libre;
        }
        CompressEnabled = compression;
        CompressionTriangles = compression_triangles;
        FormatCode = GetKeyCode(CLE);
        CurrentKey = CLE;

        byte[] positions = EncodePositionList(ref VERTICES_IN);
        byte[] uvBytes = EncodeUvs(ref UVS_IN);

        if (TEXTURE_IN_jpg == null)
        {
            TEXTURE_IN_jpg = new byte[0];
        }

        TextureLength = TEXTURE_IN_jpg.Length;
        char indexFormat;
        // Here the indices are encoded after the UVs, checked against VERTICES_IN.Count.
        byte[] indices = EncodeIndices(ref FACES_IN, VERTICES_IN.Count, out indexFormat);
        byte[] data = BuildFileWithHeader(indexFormat, ref positions, ref indices, ref uvBytes, ref TEXTURE_IN_jpg, VERTICES_IN.Count, FACES_IN.Length, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);

        if (CompressEnabled)
        {
            data = Compress(data, HeaderLength + 8 + 1 + 8);
        }

        byte[] encrypted = Encryption_GTR.Encrypt(data, true, HeaderLength + 8 + 1 + 8, -1);
        byte[] bytes = BitConverter.GetBytes(Convert.ToUInt32(encrypted.Length));
        Array.Copy(bytes, 0, encrypted, 0, bytes.Length);
        byte[] bytes2 = BitConverter.GetBytes(Convert.ToUInt32(0));
        Array.Copy(bytes2, 0, encrypted, bytes.Length, bytes2.Length);
        return encrypted;
    }

    /// <summary>
    /// Variant taking a face list. The V8 and V7 routes copy it with ToArray, while the legacy
    /// route encodes it directly with EncodeIndexList.
    /// </summary>
    public static byte[] Write(Vector3[] VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "", Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = default)
    {
        if (_writeFormatV8)
        {
            return BuildContainer(new Vector3[][] { VERTICES_IN }, new int[][] { FACES_IN.ToArray() }, new Color[][] { COULEURS_IN }, new Dictionary<string, Vector3>[] { DICO_IN }, new Vector2[][] { UVS_IN }, new byte[][] { TEXTURE_IN_jpg }, HEADER_IN, new string[] { SHAPE_TYPE_IN }, SIDE_IN, compression, new cle_enum[] { CLE }, new string[] { nom_maillage }, null, apercu, slicedDataEntries, geometryPrecision);
        }

        if (slicedDataEntries != null && slicedDataEntries.Length != 0)
        {
            throw new InvalidDataException(EncodedStringTable.A());
        }

        if (_writeFormatV7)
        {
            return EncodeFile(new Vector3[][] { VERTICES_IN }, new int[][] { FACES_IN.ToArray() }, new Color[][] { COULEURS_IN }, new Dictionary<string, Vector3>[] { DICO_IN }, new Vector2[][] { UVS_IN }, new byte[][] { TEXTURE_IN_jpg }, HEADER_IN, new string[] { SHAPE_TYPE_IN }, SIDE_IN, compression, new cle_enum[] { CLE }, new string[] { nom_maillage }, null);
        }

        if (CLE == cle_enum.None)
        {
            CLE = cle_enum.Libre;
        }
        CompressEnabled = compression;
        CompressionTriangles = compression_triangles;
        FormatCode = GetKeyCode(CLE);
        CurrentKey = CLE;

        byte[] positions = EncodePositions(ref VERTICES_IN);
        byte[] indices;
        char indexFormat;
        indices = EncodeIndexList(ref FACES_IN, VERTICES_IN.Length, out indexFormat);
        byte[] uvBytes = EncodeUvs(ref UVS_IN);

        if (TEXTURE_IN_jpg == null)
        {
            TEXTURE_IN_jpg = new byte[0];
        }
        byte[] textureBytes = TEXTURE_IN_jpg;

        TextureLength = textureBytes.Length;
        // On this route the face count argument is -1, whereas the array overloads pass
        // faces.Length.
        byte[] data = BuildFileWithHeader(indexFormat, ref positions, ref indices, ref uvBytes, ref textureBytes, VERTICES_IN.Length, -1, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);

        if (CompressEnabled)
        {
            data = Compress(data, HeaderLength + 8 + 1 + 8);
        }

        byte[] encrypted = Encryption_GTR.Encrypt(data, true, HeaderLength + 8 + 1 + 8, -1);
        byte[] bytes = BitConverter.GetBytes(Convert.ToUInt32(encrypted.Length));
        Array.Copy(bytes, 0, encrypted, 0, bytes.Length);
        byte[] bytes2 = BitConverter.GetBytes(Convert.ToUInt32(0));
        Array.Copy(bytes2, 0, encrypted, bytes.Length, bytes2.Length);
        return encrypted;
    }
}

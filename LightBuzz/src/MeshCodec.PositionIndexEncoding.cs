/*
 * Turns mesh data into byte blocks and packs them into one length-prefixed buffer, and reads
 * position blocks back. The data covered is vertex positions, triangle indices, UVs, colors, named
 * points and text fields. The Encode methods serialize each block and store its byte length in
 * shared static fields (ReadPosition, IndexBlockLength, FaceCount). BuildFileWithHeader and
 * BuildCompactFile later read those fields to size the buffer and fill its length table, so the
 * encoders must run before either builder, and TextureLength must already match textureBytes. When
 * _modifRepereUnity is set, positions are stored in a negated, rotated axis order and triangle
 * winding is reversed, and DecodePositions undoes the position change. Indices take 2, 3 or 4
 * bytes each depending on the largest index, and the 4-byte form can shorten triangles that share
 * an edge with an earlier one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using App.Encoding;


public static partial class MeshCodec
{
    /// <summary>
    /// Builds the buffer in this order: 8 leading bytes left at zero, the header length (4 bytes),
    /// one flag byte and the header text. Then come the triangle field, the position, index, color
    /// and point block lengths, 2 bytes of FormatCode and those four blocks. Last come the
    /// length-prefixed user name, machine name, UV block and texture block. All integers go through
    /// BitConverter, so they follow the machine's byte order.
    /// </summary>
    private static byte[] BuildFileWithHeader(char indexWidth, ref byte[] positionBytes, ref byte[] indexBytes, ref byte[] uvBytes, ref byte[] textureBytes, int colorMode, int faceCount, Color[] colors = null, Dictionary<string, Vector3> namedPoints = null, string comment = null, string userName = null, string extraInfo = null, string machineName = "")
    {
        // EncodeColors and EncodeVector3Dictionary supply the color and named-point blocks; their
        // byte lengths go into the length table below.
        byte[] colorBytes = EncodeColors(ref colors, colorMode);                                  // recupère le tableau de couleurs sous forme de tableau de bytes
        int colorLength = colorBytes.Length;                                             // liste de couleurs
        byte[] pointBytes = EncodeVector3Dictionary(ref namedPoints);                                              // recupère mobile sous forme de tableau de bytes
        int pointLength = pointBytes.Length;
        string header;
        // The timestamp is converted to UTC before it is formatted with a format string taken from
        // the string table.
        DateTime now = DateTime.Now.ToUniversalTime();
        // A null userName or extraInfo contributes nothing here, because C# string concatenation
        // treats null as empty; the separators come from the string table as they are.
        header = EncodedStringTable.Ck() + 6.ToString() + EncodedStringTable.CL() +
           _appName + EncodedStringTable.Cl() +                                  //program nom
           userName + EncodedStringTable.CM() +                                      //user nom
           extraInfo + EncodedStringTable.Cm() +
           now.ToString(EncodedStringTable.bZ()) + EncodedStringTable.CN() +                   //date
           CurrentKey.ToString() + EncodedStringTable.bL();
        // The comment is appended only when it has text; it has no length prefix of its own and
        // ends where HeaderLength ends.
        if (comment != null && comment.Length > 0)
        {
            header += comment;                           //comment_String
        }

        // HeaderLength is the byte count produced by TextEncoding, not header.Length, so the copy
        // size matches what was actually encoded.
        byte[] headerBytes = TextEncoding.GetBytes(header);        // info
        HeaderLength = headerBytes.Length;                     // recupère l'info sous forme de tableau de bytes
        string userText;
        // A null or empty user name is replaced by the string table's fallback value before
        // encoding.
        if (string.IsNullOrEmpty(userName))
        {
            userText = EncodedStringTable.a();
        }
        else
        {
            userText = userName;
        }

        byte[] userBytes = TextEncoding.GetBytes(userText);        //idem username
        // ColorCount is reused here for the byte length of the encoded user name; it serves below
        // as that field's length prefix and copy size.
        ColorCount = userBytes.Length;
        string machineText;
        if (string.IsNullOrEmpty(machineName))
        {
            machineText = EncodedStringTable.a();
        }
        else
        {
            machineText = machineName;
        }

        byte[] machineBytes = TextEncoding.GetBytes(machineText);
        SecondTextLength = machineBytes.Length;             //idem machine name
        // The fixed part is 40 for ten 4-byte integers, 1 for the flag byte, 8 for the leading
        // bytes and 2 for FormatCode, 51 bytes in all before any variable-length block or text.
        byte[] result = new byte[pointLength + HeaderLength + ReadPosition + IndexBlockLength + colorLength + 40 + FaceCount + TextureLength + 1 + ColorCount + SecondTextLength + 8 + 2];
        // Writing starts at 8, so the first eight bytes of the buffer stay zero.
        int offset = 8;
        System.Array.Copy(BitConverter.GetBytes(HeaderLength), 0, result, offset, 4);
        offset += 4;
        // Only the first byte of CompressEnabled's BitConverter encoding is stored.
        System.Array.Copy(BitConverter.GetBytes(CompressEnabled), 0, result, offset, 1);
        offset++;
        System.Array.Copy(headerBytes, 0, result, offset, HeaderLength);
        offset += HeaderLength;
        // A negative CompressionTriangles is written in place of faceCount as a marker; with
        // 3-byte indices it is forced to -2, and the static field keeps -2 for later calls.
        // Otherwise the real face count fills this slot.
        if (CompressionTriangles < 0)
        {
            if (indexWidth == 'c')
            {
                CompressionTriangles = -2;
            }
            System.Array.Copy(BitConverter.GetBytes(CompressionTriangles), 0, result, offset, 4);
            offset += 4;
        }
        else
        {
            System.Array.Copy(BitConverter.GetBytes(faceCount), 0, result, offset, 4);
            offset += 4;
        }
        // The four block lengths are written in the same order as the blocks follow: positions,
        // indices, colors, points.
        System.Array.Copy(BitConverter.GetBytes(ReadPosition), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(IndexBlockLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(colorLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(pointLength), 0, result, offset, 4);
        offset += 4;
        // Only the first two bytes of FormatCode's encoding are copied, closing the fixed table
        // before the data blocks.
        System.Array.Copy(BitConverter.GetBytes(FormatCode), 0, result, offset, 2);
        offset += 2;
        // Each block is copied with the length its encoder recorded, so positionBytes and
        // indexBytes must be the arrays those encoders returned; Array.Copy throws if an array is
        // shorter than its recorded length.
        System.Array.Copy(positionBytes, 0, result, offset, ReadPosition);
        offset += ReadPosition;
        System.Array.Copy(indexBytes, 0, result, offset, IndexBlockLength);
        offset += IndexBlockLength;
        System.Array.Copy(colorBytes, 0, result, offset, colorLength);
        offset += colorLength;
        System.Array.Copy(pointBytes, 0, result, offset, pointLength);
        offset += pointLength;
        // Each text field is preceded by its 4-byte byte length, so a reader can extract or skip
        // it without a terminator.
        System.Array.Copy(BitConverter.GetBytes(ColorCount), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(userBytes, 0, result, offset, ColorCount);
        offset += ColorCount;
        // Machine name field, sized by SecondTextLength, with the same fallback rule as the user
        // name.
        System.Array.Copy(BitConverter.GetBytes(SecondTextLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(machineBytes, 0, result, offset, SecondTextLength);
        offset += SecondTextLength;
        // These locals are released; their contents are already copied into result.
        colorBytes = null;
        pointBytes = null;
        header = null;
        userText = null;
        userBytes = null;
        machineBytes = null;
        // FaceCount holds the UV block length set by EncodeUvs; with no UVs it is 0 and only the
        // zero prefix is written.
        System.Array.Copy(BitConverter.GetBytes(FaceCount), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(uvBytes, 0, result, offset, FaceCount);
        offset += FaceCount;
        // TextureLength is used both as the prefix and as the copy size, so it must equal the
        // usable length of textureBytes.
        System.Array.Copy(BitConverter.GetBytes(TextureLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(textureBytes, 0, result, offset, TextureLength);
        offset += TextureLength;
        return result;
    }

    /// <summary>
    /// Same block order as BuildFileWithHeader, but without the leading 8 bytes, header length,
    /// flag byte and header text. Here the two text fields are the comment and the user name. The
    /// 36 in the size is nine 4-byte integers plus the 2-byte FormatCode.
    /// </summary>
    private static byte[] BuildCompactFile(char indexWidth, ref byte[] positionBytes, ref byte[] indexBytes, ref byte[] uvBytes, ref byte[] textureBytes, int colorMode, int faceCount, Color[] colors = null, Dictionary<string, Vector3> namedPoints = null, string comment = null, string userName = "")
    {
        byte[] colorBytes = EncodeColors(ref colors, colorMode);
        int colorLength = colorBytes.Length;
        byte[] pointBytes = EncodeVector3Dictionary(ref namedPoints);
        int pointLength = pointBytes.Length;        //mobile
        string commentText;
        // Unlike in the header builder, the comment here is a length-prefixed field of its own and
        // falls back to the string table value when null or empty.
        if (string.IsNullOrEmpty(comment))
        {           //comment
            commentText = EncodedStringTable.a();
        }
        else
        {
            commentText = comment;
        }

        byte[] commentBytes = TextEncoding.GetBytes(commentText);
        // ColorCount now carries the comment's byte length, and SecondTextLength below carries the
        // user name's.
        ColorCount = commentBytes.Length;
        string userText;                  //username
        if (string.IsNullOrEmpty(userName))
        {
            userText = EncodedStringTable.a();
        }
        else
        {
            userText = userName;
        }

        byte[] userBytes = TextEncoding.GetBytes(userText);
        SecondTextLength = userBytes.Length;
        byte[] result = new byte[pointLength + ReadPosition + IndexBlockLength + colorLength + 36 + FaceCount + TextureLength + ColorCount + SecondTextLength + 2];
        // No reserved prefix: writing starts at byte 0.
        int offset = 0;
        // Same marker rule as in BuildFileWithHeader: a negative CompressionTriangles replaces
        // faceCount, and 3-byte indices force it to -2.
        if (CompressionTriangles < 0)
        {
            if (indexWidth == 'c')
            {
                CompressionTriangles = -2;
            }
            System.Array.Copy(BitConverter.GetBytes(CompressionTriangles), 0, result, offset, 4);
            offset += 4;
        }
        else
        {
            System.Array.Copy(BitConverter.GetBytes(faceCount), 0, result, offset, 4);
            offset += 4;
        }
        System.Array.Copy(BitConverter.GetBytes(ReadPosition), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(IndexBlockLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(colorLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(pointLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(BitConverter.GetBytes(FormatCode), 0, result, offset, 2);
        offset += 2;
        System.Array.Copy(positionBytes, 0, result, offset, ReadPosition);
        offset += ReadPosition;
        System.Array.Copy(indexBytes, 0, result, offset, IndexBlockLength);
        offset += IndexBlockLength;
        System.Array.Copy(colorBytes, 0, result, offset, colorLength);
        offset += colorLength;
        System.Array.Copy(pointBytes, 0, result, offset, pointLength);
        offset += pointLength;
        // Comment, then user name, each as a 4-byte byte length followed by its bytes.
        System.Array.Copy(BitConverter.GetBytes(ColorCount), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(commentBytes, 0, result, offset, ColorCount);
        offset += ColorCount;
        System.Array.Copy(BitConverter.GetBytes(SecondTextLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(userBytes, 0, result, offset, SecondTextLength);
        offset += SecondTextLength;
        colorBytes = null;
        pointBytes = null;
        commentText = null;
        commentBytes = null;
        // UV and texture blocks close the buffer, each with its length prefix, exactly as in the
        // header variant.
        System.Array.Copy(BitConverter.GetBytes(FaceCount), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(uvBytes, 0, result, offset, FaceCount);
        offset += FaceCount;
        System.Array.Copy(BitConverter.GetBytes(TextureLength), 0, result, offset, 4);
        offset += 4;
        System.Array.Copy(textureBytes, 0, result, offset, TextureLength);
        offset += TextureLength;
        return result;
    }

    /// <summary>
    /// Serializes positions at 12 bytes each and records the size in ReadPosition, which the
    /// builders use both as the length prefix and as the copy size.
    /// </summary>
    private static byte[] EncodePositions(ref Vector3[] positions)
    {
        byte[] bytes = SerializePositionBytes(ref positions);
        ReadPosition = bytes.Length;           // vertices
        return bytes;
    }

    /// <summary>
    /// A null array yields an empty block and FaceCount 0; otherwise FaceCount takes the serialized
    /// size, which includes SerializeUvBytes' 4-byte leading value.
    /// </summary>
    private static byte[] EncodeUvs(ref Vector2[] uvs)
    {
        if (uvs != null)
        {
            byte[] bytes = SerializeUvBytes(ref uvs);
            FaceCount = bytes.Length;         // uvs
            return bytes;
        }
        byte[] empty = new byte[0];
        FaceCount = empty.Length;
        return empty;
    }

    /// <summary>
    /// List variant of EncodePositions; it also sets ReadPosition, so whichever of the two ran last
    /// decides the position length the builders write.
    /// </summary>
    private static byte[] EncodePositionList(ref List<Vector3> positions)
    {
        byte[] bytes = SerializePositionList(ref positions);
        ReadPosition = bytes.Length;       //mobiles
        return bytes;
    }

    /// <summary>
    /// Writes three floats per vector straight into the pinned byte array through pointers, so the
    /// floats land in native byte order, as with BitConverter elsewhere in the file.
    /// </summary>
    private static unsafe byte[] SerializePositionBytes(ref Vector3[] positions)
    {
        // 12 bytes per vector; a null array throws on .Length before anything is written.
        byte[] result = new byte[12 * positions.Length];
        fixed (byte* resultStart = result)
        {
            fixed (Vector3* first = positions)
            {
                Vector3* end = first + positions.Length;
                // With _modifRepereUnity the stored order is (-z, x, y): Vector3(1, 2, 3) is
                // written as -3, 1, 2, and DecodePositions reverses this exactly.
                if (_modifRepereUnity)
                {                                 //inverse axe Z
                    byte* target = resultStart;
                    for (Vector3* current = first; current < end; current++)
                    {
                        *(float*)target = -(*current).z;
                        target += 4;
                        *(float*)target = (*current).x;
                        target += 4;
                        *(float*)target = (*current).y;
                        target += 4;
                    }
                }
                else
                {
                    // Plain order x, y, z with no sign change.
                    byte* target = resultStart;
                    for (Vector3* current = first; current < end; current++)
                    {
                        *(float*)target = (*current).x;
                        target += 4;
                        *(float*)target = (*current).y;
                        target += 4;
                        *(float*)target = (*current).z;
                        target += 4;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Stores UVs either quantized to 16-bit shorts with a float bound in front, or as raw floats
    /// with an integer 0 in front. The choice depends on the largest absolute component.
    /// </summary>
    private static byte[] SerializeUvBytes(ref Vector2[] uvs)
    {
        int componentSize = 2;
        int offset = 0;
        byte[] chunk;
        // The extremes cover x and y together, so a single scale applies to both components.
        float maxValue = float.MinValue;
        float minValue = float.MaxValue;
        byte[] result;
        if (uvs != null && uvs.Length != 0)
        {
            for (int i = 0; i < uvs.Length; i++)
            {
                if (uvs[i].x < minValue)
                {
                    minValue = uvs[i].x;
                }

                if (uvs[i].x > maxValue)
                {
                    maxValue = uvs[i].x;
                }

                if (uvs[i].y < minValue)
                {
                    minValue = uvs[i].y;
                }

                if (uvs[i].y > maxValue)
                {
                    maxValue = uvs[i].y;
                }
            }
            // The bound becomes floor of the largest absolute component plus 2, which always
            // exceeds every component's magnitude by more than 1, so value * scale stays below
            // 32767 and fits a short.
            minValue = Mathf.Abs(minValue);
            maxValue = Mathf.Abs(maxValue);
            maxValue = Mathf.Floor(Mathf.Max(minValue, maxValue)) + 2f;
            // The quantized path runs when the bound is under 10, that is, when every component's
            // magnitude is below 8. For UVs in [0, 1], the bound is floor(1) + 2 = 3 and scale =
            // 32767 / 3 ≈ 10922.33, so (0.5, 1) becomes the shorts 5461 and 10922.
            if (maxValue < 10f)
            {
                float scale = 32767f / maxValue;
                // Layout: the 4-byte float bound, then two 2-byte shorts per UV, so 4 + 4 * count
                // bytes.
                result = new byte[componentSize * 2 * uvs.Length + 4];
                chunk = BitConverter.GetBytes(maxValue);
                System.Array.Copy(chunk, 0, result, offset, chunk.Length);
                offset += 4;
                for (int i = 0; i < uvs.Length; i++)
                {
                    // Convert.ToInt16 rounds to the nearest integer, with ties to even, rather
                    // than truncating.
                    chunk = BitConverter.GetBytes(Convert.ToInt16(uvs[i].x * scale));
                    System.Array.Copy(chunk, 0, result, offset, chunk.Length);
                    offset += componentSize;
                    chunk = BitConverter.GetBytes(Convert.ToInt16(uvs[i].y * scale));
                    System.Array.Copy(chunk, 0, result, offset, chunk.Length);
                    offset += componentSize;
                }
            }
            else
            {
                // Raw path: a 4-byte integer 0 in place of the bound, then two floats per UV.
                // Because the quantized bound is always at least 2, the first four bytes tell the
                // two layouts apart.
                result = new byte[8 * uvs.Length + 4];
                chunk = BitConverter.GetBytes(0);
                System.Array.Copy(chunk, 0, result, offset, chunk.Length);
                offset += 4;
                for (int i = 0; i < uvs.Length; i++)
                {
                    chunk = BitConverter.GetBytes(uvs[i].x);
                    System.Array.Copy(chunk, 0, result, offset, chunk.Length);
                    offset += 4;
                    chunk = BitConverter.GetBytes(uvs[i].y);
                    System.Array.Copy(chunk, 0, result, offset, chunk.Length);
                    offset += 4;
                }
            }
        }
        else
        {
            // Null or empty input yields no bytes at all, not even the leading value.
            result = new byte[0];
        }
        return result;
    }

    /// <summary>
    /// List counterpart of SerializePositionBytes, sized at 12 bytes per point. Each helper call
    /// writes one vector at offset and advances offset by reference; the Unity variant is used
    /// under _modifRepereUnity.
    /// </summary>
    private static byte[] SerializePositionList(ref List<Vector3> positions)
    {
        byte[] result = new byte[12 * positions.Count];
        int offset = 0;
        if (_modifRepereUnity)
        {
            for (int i = 0; i < positions.Count; i++)
            {
                WriteVector3Unity(ref result, positions[i], ref offset);
            }
        }
        else
        {
            for (int i = 0; i < positions.Count; i++)
            {             //mobiles
                WriteVector3(ref result, positions[i], ref offset);
            }
        }
        return result;
    }

    /// <summary>
    /// Checks that the range from offset spanning length bytes lies inside data before the unsafe
    /// reads. Comparing offset with data.Length - length avoids computing offset + length, which
    /// could overflow: offset = int.MaxValue with length = 10 would wrap negative in a sum but
    /// fails this test and throws.
    /// </summary>
    private static void CheckReadRange(byte[] data, int offset, int length)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (offset < 0 || length < 0 || offset > data.Length - length)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }
    }

    /// <summary>
    /// Reads length / 12 vectors from offset, in native byte order as SerializePositionBytes wrote
    /// them, and leaves offset just past the last whole vector read; a trailing remainder under 12
    /// bytes is not read.
    /// </summary>
    private static unsafe Vector3[] DecodePositions(ref byte[] data, ref int offset, int length)
    {                                                       //lecture vertices, offset avancé après les vertices lus
        // The range check must come before pinning, since the pointer loop has no bounds checks of
        // its own.
        CheckReadRange(data, offset, length);
        int count = length / 12;                                  //un vertex = 3 floats, soit 12 bytes
        Vector3[] result = new Vector3[count];                   //taille vertices attendu
        int floatSize = 4;                       //float taille en byte
        fixed (byte* dataStart = data)
        {
            fixed (Vector3* first = result)
            {
                byte* source = dataStart + offset;
                Vector3* end = first + count;
                // Inverse of the write order (-z, x, y): stored -3, 1, 2 becomes z = 3, x = 1, y =
                // 2.
                if (_modifRepereUnity)                    //inverse l'axe z
                {
                    for (Vector3* current = first; current < end; current++)
                    {
                        (*current).z = -*(float*)source;
                        source += floatSize;
                        (*current).x = *(float*)source;
                        source += floatSize;
                        (*current).y = *(float*)source;
                        source += floatSize;
                    }
                }
                else
                {
                    for (Vector3* current = first; current < end; current++)
                    {
                        (*current).x = *(float*)source;
                        source += floatSize;
                        (*current).y = *(float*)source;
                        source += floatSize;
                        (*current).z = *(float*)source;
                        source += floatSize;
                    }
                }
                // The new offset is how far the source pointer moved from the array start, which
                // is the old offset plus 12 * count.
                offset = (int)(source - dataStart);
            }
        }
        return result;
    }

    /// <summary>
    /// Decodes the same way as DecodePositions, but indexes the managed array instead of pinning
    /// it. A stopwatch wraps the work, and its milliseconds, ticks and the vector count go to
    /// Debug.Log with labels from the string table. The time measured includes the range check and
    /// the allocation.
    /// </summary>
    private static unsafe Vector3[] DecodePositionsTimed(ref byte[] data, ref int offset, int length)
    {
        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        watch.Start();

        CheckReadRange(data, offset, length);
        Vector3[] result = new Vector3[length / 12];
        if (_modifRepereUnity)
        {
            fixed (byte* dataStart = data)
            {
                byte* source = dataStart + offset;
                for (int i = 0; i < result.Length; i++)
                {
                    result[i].z = -*(float*)source;
                    source += 4;
                    result[i].x = *(float*)source;
                    source += 4;
                    result[i].y = *(float*)source;
                    source += 4;
                }
                offset = (int)(source - dataStart);
            }
        }
        else
        {
            fixed
            (byte* dataStart = data)
            {
                byte* source = dataStart + offset;
                for (int i = 0; i < result.Length; i++)
                {
                    result[i].x = *(float*)source;
                    source += 4;
                    result[i].y = *(float*)source;
                    source += 4;
                    result[i].z = *(float*)source;
                    source += 4;
                }
                offset = (int)(source - dataStart);
            }
        }

        watch.Stop();
        Debug.Log(EncodedStringTable.Cn() + watch.ElapsedMilliseconds.ToString() + EncodedStringTable.CO() + watch.ElapsedTicks.ToString() + EncodedStringTable.Co() + result.Length.ToString());
        return result;
    }

    /// <summary>
    /// Picks the index width from maxIndex, serializes, and stores the block size in
    /// IndexBlockLength. The width is returned through indexWidth; the builders take it as their
    /// indexWidth argument, where 'c' forces the -2 marker.
    /// </summary>
    private static byte[] EncodeIndices(ref int[] indices, int maxIndex, out char indexWidth)
    {
        indexWidth = ChooseIndexWidth(maxIndex);
        byte[] bytes = WriteIndexBytes(ref indices, indexWidth);
        IndexBlockLength = bytes.Length;
        return bytes;
    }

    /// <summary>
    /// The list is copied to an array because WriteIndexBytes takes an int[] by reference.
    /// </summary>
    private static byte[] EncodeIndexList(ref List<int> indices, int maxIndex, out char indexWidth)
    {
        indexWidth = ChooseIndexWidth(maxIndex);
        int[] indexArray = indices.ToArray();
        byte[] bytes = WriteIndexBytes(ref indexArray, indexWidth);
        IndexBlockLength = bytes.Length;
        return bytes;
    }

    /// <summary>
    /// 'b' (2 bytes) covers indices up to 65535, and 'c' (3 bytes) up to 16777215 but only when
    /// _OptimizeOshSize is set; otherwise 'd' (4 bytes). For maxIndex 70000 the result is 'c' with
    /// the flag and 'd' without, so maxIndex must really bound every index written.
    /// </summary>
    private static char ChooseIndexWidth(int maxIndex)
    {
        if (maxIndex <= 65535)
        {
            return 'b';
        }
        if (maxIndex <= 16777215 && _OptimizeOshSize)          // 24 bits par indice au lieu de 32
        {
            return 'c';
        }
        return 'd';
    }

    /// <summary>
    /// Serializes indices at the chosen width. Under _modifRepereUnity each triangle is written as
    /// (i+2, i+1, i), reversing its winding to go with the mirrored position axes.
    /// </summary>
    private static unsafe byte[] WriteIndexBytes(ref int[] indices, char indexWidth)
    {
        byte[] result;
        if (indexWidth == 'b')
        {
            result = new byte[2 * indices.Length];
            fixed (byte* resultStart = result)
            {
                byte* target = resultStart;
                // The reversing loops step by 3, so indices.Length must be a multiple of 3, or the
                // last triangle reads past the array; Convert.ToUInt16 throws for values outside
                // 0..65535.
                if (_modifRepereUnity)
                {
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        *(ushort*)target = Convert.ToUInt16(indices[i + 2]);
                        target += 2;
                        *(ushort*)target = Convert.ToUInt16(indices[i + 1]);
                        target += 2;
                        *(ushort*)target = Convert.ToUInt16(indices[i]);
                        target += 2;
                    }
                }
                else
                {
                    for (int i = 0; i < indices.Length; i++)
                    {
                        *(ushort*)target = Convert.ToUInt16(indices[i]);
                        target += 2;
                    }
                }
            }
        }
        else if (indexWidth == 'c')
        {
            // Three bytes per index, low byte first: 70000 = 0x011170 is stored as 0x70, 0x11,
            // 0x01.
            result = new byte[3 * indices.Length];
            fixed (byte* resultStart = result)
            {
                byte* target = resultStart;
                if (_modifRepereUnity)
                {
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        // The cast to uint and the byte shifts keep only bits 0 to 23 of each
                        // index.
                        uint first = (uint)indices[i + 2];                 //c'est les ints qui sont en unsigned
                        uint second = (uint)indices[i + 1];
                        uint third = (uint)indices[i];
                        *target = (byte)first;
                        target++;
                        *target = (byte)(first >> 8);            //3 bytes différents
                        target++;
                        *target = (byte)(first >> 16);
                        target++;
                        *target = (byte)second;
                        target++;
                        *target = (byte)(second >> 8);
                        target++;
                        *target = (byte)(second >> 16);
                        target++;
                        *target = (byte)third;
                        target++;
                        *target = (byte)(third >> 8);
                        target++;
                        *target = (byte)(third >> 16);
                        target++;
                    }
                }
                else
                {
                    for (int i = 0; i < indices.Length; i++)
                    {
                        uint value = (uint)indices[i];
                        *target = (byte)value;
                        target++;
                        *target = (byte)(value >> 8);
                        target++;
                        *target = (byte)(value >> 16);
                        target++;
                    }
                }
            }
        }
        else
        {
            int indexSize = 4;
            // Edge sharing is used only when CompressionTriangles is exactly 1; any other value
            // writes plain 4-byte indices.
            if (CompressionTriangles == 1)
            {                                    //Processus Optimisation compression des triangles par
                                                 //recherche des triangles connexes adjacents
                int offset = 0;
                // Sized for the worst case of every triangle written in full, 12 bytes each, and
                // trimmed to the bytes actually used at the end.
                result = new byte[indexSize * indices.Length];
                // Maps an undirected edge to a negative marker from the triangle's input position
                // i: -(i+1), -(i+2) and -(i+3) for its AB, BC and CA edges. Vertex ids are
                // non-negative, so markers and vertices differ in sign.
                Dictionary<long, int> edges = new Dictionary<long, int>();
                int vertexA, vertexB, vertexC;
                long keyAB, keyBC, keyCA;
                // Edge key = larger * 4294967295 + smaller, so (1, 2) and (2, 1) both give
                // 8589934591. Since smaller is below the factor the key is unique, and even with
                // int.MaxValue vertices it stays below long.MaxValue.
                long keyFactor = 4294967295L;                                       // l'id du sommet étant inferieur à longeur du tableau des vertices, on construit un bijection pour une clé de recherche unique
                int found;
                if (_modifRepereUnity)
                {
                    // Vertices are taken in reversed order as in the other Unity branches; markers
                    // still use the triangle's input position i.
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        vertexA = indices[i + 2];
                        vertexB = indices[i + 1];
                        vertexC = indices[i];
                        if (vertexA > vertexB)
                        {
                            keyAB = (long)vertexA * keyFactor + vertexB;
                        }
                        else
                        {
                            keyAB = (long)vertexB * keyFactor + vertexA;
                        }
                        // An earlier full triangle shares edge AB, so 8 bytes are written instead
                        // of 12: the marker, then the third vertex C. Edges are tried in the order
                        // AB, BC, CA, and the first match wins.
                        if (edges.TryGetValue(keyAB, out found))
                        {                  //si il y un couple de vertices suivant commun avec un triangle déjà dans le tableau
                            Int32ToByteArray_fast(found, ref result, offset);                                 //recuper l'id du suivant du triangle adjacent
                            offset += indexSize;
                            Int32ToByteArray_fast(vertexC, ref result, offset);                    //ecrire le sommet qui n'est pas dans la paire adjacente
                            offset += indexSize;
                        }
                        else
                        {
                            if (vertexC > vertexB)
                            {
                                keyBC = (long)vertexC * keyFactor + vertexB;
                            }
                            else
                            {
                                keyBC = (long)vertexB * keyFactor + vertexC;
                            }
                            // Shared BC: write A, then the marker.
                            if (edges.TryGetValue(keyBC, out found))
                            {
                                Int32ToByteArray_fast(vertexA, ref result, offset);
                                offset += indexSize;
                                Int32ToByteArray_fast(found, ref result, offset);
                                offset += indexSize;
                            }
                            else
                            {
                                if (vertexC > vertexA)
                                {
                                    keyCA = (long)vertexC * keyFactor + vertexA;
                                }
                                else
                                {
                                    keyCA = (long)vertexA * keyFactor + vertexC;
                                }

                                // Shared CA: write B, then the marker.
                                if (edges.TryGetValue(keyCA, out found))
                                {
                                    Int32ToByteArray_fast(vertexB, ref result, offset);
                                    offset += indexSize;
                                    Int32ToByteArray_fast(found, ref result, offset);
                                    offset += indexSize;
                                }
                                else
                                {            //couple suivant vert inconnu dans le tableau, écriture du tri complet dans le tableau                                                 //pas de triangle connexe
                                    // With no shared edge the triangle is written in full and
                                    // registers its three edges; triangles written as two-value
                                    // records register none. Assignment overwrites, so a later
                                    // full triangle on the same edge replaces the older marker.
                                    // Example: (0,1,2) stores key(2,1) = -2, and then (2,1,3)
                                    // matches AB and is written as -2, 3.
                                    Int32ToByteArray_fast(vertexA, ref result, offset);                            //index remplit avec le numéro du 3eme vertice de la ligne
                                    offset += indexSize;
                                    Int32ToByteArray_fast(vertexB, ref result, offset);
                                    offset += indexSize;
                                    Int32ToByteArray_fast(vertexC, ref result, offset);
                                    offset += indexSize;
                                    edges[keyAB] = -(i + 1);                                                                                         //clé = couple suivant dans l'ordre original des triangles est valeurs trios intialement dans l'ordre
                                    edges[keyBC] = -(i + 2);                                  //trios réordonnées  dans le nouveaux tableau de triangle
                                    edges[keyCA] = -(i + 3);                                 // précédent
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Same procedure in the input vertex order.
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        vertexA = indices[i];
                        vertexB = indices[i + 1];
                        vertexC = indices[i + 2];
                        if (vertexA > vertexB)
                        {
                            keyAB = (long)vertexA * keyFactor + vertexB;
                        }
                        else
                        {
                            keyAB = (long)vertexB * keyFactor + vertexA;
                        }
                        if (edges.TryGetValue(keyAB, out found))
                        {
                            Int32ToByteArray_fast(found, ref result, offset);
                            offset += indexSize;
                            Int32ToByteArray_fast(vertexC, ref result, offset);
                            offset += indexSize;
                        }
                        else
                        {
                            if (vertexC > vertexB)
                            {
                                keyBC = (long)vertexC * keyFactor + vertexB;
                            }
                            else
                            {
                                keyBC = (long)vertexB * keyFactor + vertexC;
                            }

                            if (edges.TryGetValue(keyBC, out found))
                            {
                                Int32ToByteArray_fast(vertexA, ref result, offset);
                                offset += indexSize;
                                Int32ToByteArray_fast(found, ref result, offset);
                                offset += indexSize;
                            }
                            else
                            {
                                if (vertexC > vertexA)
                                {
                                    keyCA = (long)vertexC * keyFactor + vertexA;
                                }
                                else
                                {
                                    keyCA = (long)vertexA * keyFactor + vertexC;
                                }
                                if (edges.TryGetValue(keyCA, out found))
                                {
                                    Int32ToByteArray_fast(vertexB, ref result, offset);
                                    offset += indexSize;
                                    Int32ToByteArray_fast(found, ref result, offset);
                                    offset += indexSize;
                                }
                                else
                                {
                                    Int32ToByteArray_fast(vertexA, ref result, offset);
                                    offset += indexSize;
                                    Int32ToByteArray_fast(vertexB, ref result, offset);
                                    offset += indexSize;
                                    Int32ToByteArray_fast(vertexC, ref result, offset);
                                    offset += indexSize;
                                    edges[keyAB] = -(i + 1);
                                    edges[keyBC] = -(i + 2);
                                    edges[keyCA] = -(i + 3);
                                }
                            }
                        }
                    }
                }
                // Trims the buffer to the bytes actually written, so IndexBlockLength reflects the
                // compressed size.
                Array.Resize(ref result, offset);
            }
            else
            {
                // Plain 4-byte indices in native byte order, with the same winding reversal under
                // _modifRepereUnity.
                result = new byte[indexSize * indices.Length];
                fixed (byte* resultStart = result)
                {
                    byte* target = resultStart;
                    if (_modifRepereUnity)
                    {
                        for (int i = 0; i < indices.Length; i += 3)
                        {
                            *(int*)target = indices[i + 2];
                            target += indexSize;
                            *(int*)target = indices[i + 1];
                            target += indexSize;
                            *(int*)target = indices[i];
                            target += indexSize;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < indices.Length; i++)
                        {
                            *(int*)target = indices[i];
                            target += indexSize;
                        }
                    }
                }
            }
        }

        return result;
    }

}

/*
 * Holds static helpers for mesh files: reading a length-prefixed header and parsing its key=value
 * text, converting between mesh formats through Read, Write, ReadObj and exportSTL, and moving
 * vertices between a world axis frame and Unity's. It also covers gzip compression behind an
 * uncompressed prefix, JPEG and raw-pixel texture conversion, and decoding 50-byte triangle
 * records into deduplicated vertex and index arrays. The two binary mesh readers share the static
 * flag _modifRepereUnity, which decides whether vertices are remapped to Unity axes and winding
 * reversed as they are read. Both readers advance a caller-owned offset and return it. Read_header
 * stores the buffer length in the static nb_octets_forme_lue before parsing. The in-place axis
 * helpers take arrays by ref and overwrite them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Encoding;
using UnityEngine;

public static partial class MeshCodec
{
    /// <summary>
    /// Swaps rows and columns element by element, so result.mRC equals matrix.mCR; for example
    /// result.m01 takes matrix.m10 and the diagonal stays put.
    /// </summary>
    private static Matrix4x4 Transpose(Matrix4x4 matrix)
    {
        Matrix4x4 result = default(Matrix4x4);
        result.m00 = matrix.m00;
        result.m01 = matrix.m10;
        result.m02 = matrix.m20;
        result.m03 = matrix.m30;
        result.m10 = matrix.m01;
        result.m11 = matrix.m11;
        result.m12 = matrix.m21;
        result.m13 = matrix.m31;
        result.m20 = matrix.m02;
        result.m21 = matrix.m12;
        result.m22 = matrix.m22;
        result.m23 = matrix.m32;
        result.m30 = matrix.m03;
        result.m31 = matrix.m13;
        result.m32 = matrix.m23;
        result.m33 = matrix.m33;
        return result;
    }

    /// <summary>
    /// Reads every archive entry fully into memory; fileNames[i] and fileContent[i] belong to the
    /// same entry, in the order the archive lists them, and both lists are empty for an archive
    /// with no entries.
    /// </summary>
    public static void unzip(byte[] zip, out List<string> fileNames, out List<byte[]> fileContent)
    {
        fileNames = new List<string>();
        fileContent = new List<byte[]>();
        using (ZipArchive zipArchive = new ZipArchive(new MemoryStream(zip)))
        {
            foreach (ZipArchiveEntry entry in zipArchive.Entries)
            {
                using (Stream stream = entry.Open())
                {
                    fileNames.Add(entry.FullName);
                    using (BinaryReader binaryReader = new BinaryReader(stream))
                    {
                        // Copies the entry in 4096-byte chunks until Read returns 0, because an
                        // entry stream reports no usable length up front.
                        MemoryStream memoryStream = new MemoryStream();
                        byte[] buffer = new byte[4096];
                        int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            memoryStream.Write(buffer, 0, count);
                        }
                        fileContent.Add(memoryStream.ToArray());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parses the header of a file on disk through the byte-array overload; a missing path throws
    /// nothing and yields the defaults below instead.
    /// </summary>
    public static void Read_header(string path, out int nb_formes, out string AppName, out string type, out string side, out int versionOSH, out DateTime date, out string commentaires)
    {
        if (File.Exists(path))
        {
            Read_header(File.ReadAllBytes(path), out nb_formes, out AppName, out type, out side, out versionOSH, out date, out commentaires);
        }
        else
        {
            // Zero shapes and version -1 let a caller tell a missing file apart from a parsed
            // header.
            nb_formes = 0;
            AppName = EncodedStringTable.a();
            type = EncodedStringTable.a();
            side = EncodedStringTable.a();
            versionOSH = -1;
            date = new DateTime(1000, 1, 1);
            commentaires = EncodedStringTable.bv();
        }
    }

    /// <summary>
    /// Layout read here: a uint32 declared total length, a uint32 shape count, then an int32 text
    /// length, one flag byte and that many bytes of header text. A buffer whose declared length
    /// disagrees with its real size is read by a looser path.
    /// </summary>
    public static void Read_header(byte[] BYTES_IN, out int nb_formes, out string AppName, out string type, out string side, out int versionOSH, out DateTime date, out string commentaires)
    {
        // Shared static state: records the size of the last buffer handed to this method, whatever
        // the parse outcome.
        nb_octets_forme_lue = BYTES_IN.Length;
        int offset = 0;
        uint declaredLength = ByteArrayToUInt32_fast(BYTES_IN, offset);
        offset += 4;
        nb_formes = (int)ByteArrayToUInt32_fast(BYTES_IN, offset);
        // A stored count of zero is reported as one shape, so callers always get at least one.
        if (nb_formes == 0)
        {
            nb_formes = 1;
        }
        offset += 4;

        int textLength = 0;
        string headerText;
        try
        {
            // The declared length matches the buffer exactly, so the text length at offset 8 is
            // trusted without further checks.
            if (declaredLength == Convert.ToUInt32(BYTES_IN.Length))
            {
                textLength = ByteArrayToInt32_fast(BYTES_IN, offset);
                offset += 4;
                // Skips the single flag byte; its value is not used here.
                ByteArrayToBool_fast(BYTES_IN, offset);
                offset++;
                headerText = TextEncoding.GetString(BYTES_IN, offset, textLength);
                offset += textLength;
            }
            else if (offset < BYTES_IN.Length - 4)
            {
                textLength = ByteArrayToInt32_fast(BYTES_IN, offset);
                offset += 4;
                // A text length above three quarters of the buffer is taken as a sign that the
                // layout starts with the text length instead; e.g. in a 1000-byte buffer a value
                // of 900 exceeds 750, so the length is reread at offset 0 and the text starts at
                // offset 5.
                if ((float)textLength > (float)BYTES_IN.Length * 0.75f)
                {
                    offset = 0;
                    textLength = ByteArrayToInt32_fast(BYTES_IN, offset);
                    offset += 4;
                }
                ByteArrayToBool_fast(BYTES_IN, offset);
                offset++;
                // A text length not smaller than the whole buffer cannot fit, so the fallback text
                // bW is parsed instead of reading past the end.
                if (textLength < BYTES_IN.Length)
                {
                    headerText = TextEncoding.GetString(BYTES_IN, offset, textLength);
                }
                else
                {
                    headerText = EncodedStringTable.bW();
                    versionOSH = 2;
                    nb_formes = 1;
                }
            }
            else
            {
                // Fewer than four bytes remain after the two leading fields, too few for a text
                // length, so the fallback text is used.
                headerText = EncodedStringTable.bW();
                versionOSH = 2;
                nb_formes = 1;
            }
        }
        catch
        {
            // Any exception from the reads, such as a negative or oversized length passed to
            // GetString, also falls back to the bW text with one shape.
            headerText = EncodedStringTable.bW();
            versionOSH = 2;
            nb_formes = 1;
        }
        // Every string, version and date out value comes from this parse, whichever branch
        // produced headerText.
        ParseHeaderText(headerText, out AppName, out type, out side, out versionOSH, out date, out commentaires);
    }

    /// <summary>
    /// Splits the header into lines and each line at '='. Until a section marker is seen, lines
    /// with exactly one '=' are key=value pairs; other lines and all lines after the marker become
    /// comment text.
    /// </summary>
    private static void ParseHeaderText(string text, out string appName, out string type, out string side, out int version, out DateTime date, out string comments)
    {
        string[] lines = text.Split(new char[1]
        {
            '\n'
        });
        // Defaults returned for any key missing from the text.
        appName = EncodedStringTable.a();
        type = EncodedStringTable.a();
        side = EncodedStringTable.a();
        version = -1;
        date = new DateTime(1000, 1, 1);
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        // With NumberStyles.Float an integer value written with a decimal point and a zero
        // fraction still parses.
        NumberStyles style = NumberStyles.Float;
        StringBuilder stringBuilder = new StringBuilder();
        string sectionMarker = EncodedStringTable.a();
        for (int i = 0; i < lines.Length; i++)
        {
            string[] parts = lines[i].Split(new char[1]
            {
                '='
            });
            // Once sectionMarker is non-empty this test always fails, so later pairs are no longer
            // read as keys; a value containing a second '=' splits into three parts and is treated
            // as comment text.
            if (parts.Length == 2 && sectionMarker.Length == 0)
            {
                parts[0] = parts[0].Trim();
                string key = parts[0];
                // Matched keys are compared after trimming; pairs with unknown keys before the
                // marker are dropped.
                if (!(key == EncodedStringTable.bw()))
                {
                    if (key == EncodedStringTable.bX())
                    {
                        appName = parts[1].Trim();
                    }
                    else if (key == EncodedStringTable.BF())
                    {
                        type = parts[1].Trim();
                    }
                    else if (key == EncodedStringTable.bx())
                    {
                        side = parts[1].Trim();
                    }
                    else if (key == EncodedStringTable.bY())
                    {
                        // The exact format bZ is tried first, then a culture-dependent parse; if
                        // both fail, TryParse leaves date at DateTime.MinValue, not the earlier
                        // default.
                        if (!DateTime.TryParseExact(parts[1].Trim(), EncodedStringTable.bZ(), null, DateTimeStyles.None, out date))
                        {
                            DateTime.TryParse(parts[1].Trim(), out date);
                        }
                    }
                    else if (key == EncodedStringTable.by())
                    {
                        // A marker whose trimmed value is empty leaves sectionMarker empty, so key
                        // parsing carries on.
                        sectionMarker = parts[1].Trim();
                    }
                }
                else
                {
                    // On a parse failure TryParse sets version to 0, not -1, so 0 means the key
                    // was present but unreadable.
                    int.TryParse(parts[1].Trim(), style, invariantCulture, out version);
                }
            }
            else
            {
                int result;
                // A bz=integer pair is dropped instead of being added to the comments.
                if (parts.Length == 2 && parts[0].Trim() == EncodedStringTable.bz() && int.TryParse(parts[1].Trim(), NumberStyles.Integer, invariantCulture, out result))
                {
                    continue;
                }
                // An empty line splits into a single part, so it also passes this test and appends
                // nothing.
                if (!string.IsNullOrEmpty(lines[i]) || parts.Length != 2)
                {
                    string line = lines[i];
                    // Ordinal comparison strips the CA prefix byte for byte, whatever the current
                    // culture.
                    if (line.StartsWith(EncodedStringTable.CA(), StringComparison.Ordinal))
                    {
                        line = line.Substring(EncodedStringTable.CA().Length);
                    }
                    stringBuilder.Append(line);
                }
            }
        }
        // Lines are joined with no separator, so a two-line comment returns as one run of text,
        // and any '\r' left from CRLF endings stays in it.
        comments = stringBuilder.ToString();
    }

    /// <summary>
    /// Returns an empty array for null or empty pixels or a non-positive size, and otherwise
    /// encodes the bytes as RGBA rows in bottom-up order with 4:2:0 chroma subsampling.
    /// </summary>
    public static byte[] GetJpgtexture(byte[] RawDatas, int width, int height, float quality = 0.75f)
    {
        if (RawDatas == null || RawDatas.Length == 0 || height <= 0 || width <= 0)
        {
            return new byte[0];
        }
        LightBuzz.Jpeg.JpegEncoder jpegEncoder = new LightBuzz.Jpeg.JpegEncoder();
        // The encoder is told the input is RGBA, so RawDatas should hold width*height*4 bytes.
        byte[] result = jpegEncoder.Encode(RawDatas, width, height, quality, LightBuzz.Jpeg.PixelFormat.RGBA, LightBuzz.Jpeg.Flag.BOTTOMUP, LightBuzz.Jpeg.Subsampling.Samp420);
        jpegEncoder.Dispose();
        return result;
    }

    public static byte[] GetJpgtexture(Texture2D texture_unity, float quality = 0.75f)
    {
        if (texture_unity == null)
        {
            return new byte[0];
        }
        // Passes the texture's raw bytes as they are stored; a null texture gives an empty array
        // before any texture member is touched.
        return GetJpgtexture(texture_unity.GetRawTextureData(), texture_unity.width, texture_unity.height, quality);
    }

    /// <summary>
    /// Returns null for null or empty input; otherwise decodes to RGBA and builds an RGBA32 texture
    /// without mipmaps whose size comes from the JPEG itself.
    /// </summary>
    public static Texture2D GetUnityTexture_fromJpgDatas(byte[] jpg_datas)
    {
        if (jpg_datas == null || jpg_datas.Length == 0)
        {
            return null;
        }
        LightBuzz.Jpeg.JpegDecoder jpegDecoder = new LightBuzz.Jpeg.JpegDecoder();
        byte[] pixels = jpegDecoder.Decode(jpg_datas, LightBuzz.Jpeg.PixelFormat.RGBA, LightBuzz.Jpeg.Flag.NONE, out var width, out var height);
        jpegDecoder.Dispose();
        Texture2D texture2D = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
        texture2D.LoadRawTextureData(pixels);
        // Apply uploads the loaded pixels to the GPU copy of the texture.
        texture2D.Apply();
        return texture2D;
    }

    /// <summary>
    /// Picks the texture format from the bytes per pixel, so the same call handles four-, three-,
    /// two- and one-channel buffers.
    /// </summary>
    public static Texture2D GetUnityTexture_fromRawDatas(byte[] raw_datas, int width, int height)
    {
        if (raw_datas == null || raw_datas.Length == 0)
        {
            return null;
        }
        Texture2D texture2D;
        int pixelCount = width * height;
        // For a 4x4 image (16 pixels), 64 bytes give RGBA32, 48 give RGB24, 16 give R8 and 32 give
        // RG16.
        if (raw_datas.Length == pixelCount * 4)
        {
            texture2D = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
        }
        else if (raw_datas.Length == pixelCount * 3)
        {
            texture2D = new Texture2D(width, height, TextureFormat.RGB24, mipChain: false);
        }
        else if (raw_datas.Length == pixelCount)
        {
            texture2D = new Texture2D(width, height, TextureFormat.R8, mipChain: false);
        }
        else if (raw_datas.Length == pixelCount * 2)
        {
            texture2D = new Texture2D(width, height, TextureFormat.RG16, mipChain: false);
        }
        else
        {
            // A size that matches no channel count still gets RGBA32, and the raw bytes are loaded
            // as they are.
            texture2D = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
        }
        texture2D.LoadRawTextureData(raw_datas);
        texture2D.Apply();
        return texture2D;
    }

    /// <summary>
    /// Reads the mesh, then writes one line per vertex and one line per triangle with the j, k and
    /// Ca text pieces; numbers use the invariant culture so the decimal separator does not depend
    /// on the machine locale.
    /// </summary>
    public static void osh5_to_obj(string path_osh5_in, string path_obj_out)
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        Read(path_osh5_in, out var tab_in, out var faces_in, cle_enum.Libre);
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < tab_in.Length; i++)
        {
            stringBuilder.AppendLine(EncodedStringTable.j() + tab_in[i].x.ToString(invariantCulture) + EncodedStringTable.k() + tab_in[i].y.ToString(invariantCulture) + EncodedStringTable.k() + tab_in[i].z.ToString(invariantCulture));
        }
        for (int j = 0; j < faces_in.Length; j += 3)
        {
            // Adds one to each index to turn zero-based indices into one-based ones; faces must
            // hold whole triples or j+2 runs past the end.
            stringBuilder.AppendLine(EncodedStringTable.Ca() + (faces_in[j] + 1) + EncodedStringTable.k() + (faces_in[j + 1] + 1) + EncodedStringTable.k() + (faces_in[j + 2] + 1));
        }
        File.WriteAllText(path_obj_out, stringBuilder.ToString());
    }

    public static void Obj_to_osh5(string path_obj_in, string path_osh5_out)
    {
        ReadObj(path_obj_in, out var tab, out var faces);
        // Only vertices and faces are written; every optional argument is null and the creation
        // date is updated.
        Write(path_osh5_out, tab, faces, null, null, null, null, null, null, null, update_date_creation: true, cle_enum.Libre, EncodedStringTable.a(), null, null, null);
    }

    public static void osh5_to_stl(string path_osh5_in, string path_stl_out)
    {
        Read(path_osh5_in, out var tab, out var faces, cle_enum.Libre);
        // Reads vertices and faces with cle_enum.Libre and hands them straight to the exporter.
        exportSTL(path_stl_out, tab, faces);
    }

    public static void osh5_to_osh2(string path_osh5_in, string path_osh2_out)
    {
        // Uses the Read overload that also returns table_symetrie_to_espace_nom, so that table is
        // carried into the exported file.
        Read(path_osh5_in, out var tab, out var faces, out var table_symetrie_to_espace_nom, cle_enum.Libre);
        exportOSH2_OLD(path_osh2_out, tab, faces, table_symetrie_to_espace_nom);
    }

    public static void Osh2_to_osh5(string path_osh2_in, string path_osh5_out)
    {
        Read(path_osh2_in, out var tab, out var faces, out var table_symetrie_to_espace_nom, cle_enum.Libre);
        // Keeps table_symetrie_to_espace_nom by passing it in Write's fifth argument; the other
        // optional data is left null.
        Write(path_osh5_out, tab, faces, null, table_symetrie_to_espace_nom, null, null, null, null, null, update_date_creation: true, cle_enum.Libre, EncodedStringTable.a(), null, null, null);
    }

    /// <summary>
    /// Converts every vertex in place, can recenter the mesh on its bounding-box center, and
    /// reverses every triangle. The axis map (x,y,z)-&gt;(y,z,-x) has determinant -1, a mirror, so
    /// without the index swap faces would point the wrong way.
    /// </summary>
    public static void Repere_world_to_unity(ref Vector3[] tab, ref int[] faces, bool recentrer_vertices_zero)
    {
        if (recentrer_vertices_zero)
        {
            // Start values let the first vertex set both bounds on every axis.
            Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            for (int i = 0; i < tab.Length; i++)
            {
                // Bounds are measured after conversion, so the centering happens in Unity axes.
                tab[i] = Repere_world_to_unity(ref tab[i]);
                if (tab[i].x < min.x)
                {
                    min.x = tab[i].x;
                }
                if (tab[i].y < min.y)
                {
                    min.y = tab[i].y;
                }
                if (tab[i].z < min.z)
                {
                    min.z = tab[i].z;
                }
                if (tab[i].x > max.x)
                {
                    max.x = tab[i].x;
                }
                if (tab[i].y > max.y)
                {
                    max.y = tab[i].y;
                }
                if (tab[i].z > max.z)
                {
                    max.z = tab[i].z;
                }
            }
            // Subtracting the box center puts it at the origin; e.g. x values from -1 to 5 give
            // center 2 and end up from -3 to 3.
            Vector3 center = default(Vector3);
            center.x = (min.x + max.x) * 0.5f;
            center.y = (min.y + max.y) * 0.5f;
            center.z = (min.z + max.z) * 0.5f;
            for (int j = 0; j < tab.Length; j++)
            {
                tab[j].x -= center.x;
                tab[j].y -= center.y;
                tab[j].z -= center.z;
            }
        }
        else
        {
            for (int k = 0; k < tab.Length; k++)
            {
                tab[k] = Repere_world_to_unity(ref tab[k]);
            }
        }
        // Swaps the first and third index of each triple and leaves the middle one; faces must
        // hold whole triples.
        for (int l = 0; l < faces.Length; l += 3)
        {
            int swap = faces[l];
            faces[l] = faces[l + 2];
            faces[l + 2] = swap;
        }
    }

    /// <summary>
    /// In-place inverse of Repere_world_to_unity: maps each vertex back and reverses winding again,
    /// since this map is a mirror as well. It does no recentering.
    /// </summary>
    public static void Repere_unity_to_world(ref Vector3[] tab, ref int[] faces)
    {
        for (int i = 0; i < tab.Length; i++)
        {
            tab[i] = Repere_Unity_to_world(tab[i]);
        }
        for (int j = 0; j < faces.Length; j += 3)
        {
            int swap = faces[j];
            faces[j] = faces[j + 2];
            faces[j + 2] = swap;
        }
    }

    /// <summary>
    /// Same conversion as the in-place overload, but writes new arrays and leaves the inputs
    /// unchanged.
    /// </summary>
    public static void Repere_unity_to_world(Vector3[] tab_in, int[] faces_in, out Vector3[] tab_out, out int[] faces_out)
    {
        faces_out = new int[faces_in.Length];
        tab_out = new Vector3[tab_in.Length];
        for (int i = 0; i < tab_in.Length; i++)
        {
            tab_out[i] = Repere_Unity_to_world(ref tab_in[i]);
        }
        // Writes the triple reversed (c,b,a), which gives the same result as the in-place swap.
        for (int j = 0; j < faces_in.Length; j += 3)
        {
            faces_out[j] = faces_in[j + 2];
            faces_out[j + 1] = faces_in[j + 1];
            faces_out[j + 2] = faces_in[j];
        }
    }

    /// <summary>
    /// Converts vertices only; the result is a new array and no index list is involved.
    /// </summary>
    public static Vector3[] Repere_unity_to_world(Vector3[] tab_in)
    {
        Vector3[] result = new Vector3[tab_in.Length];
        for (int i = 0; i < tab_in.Length; i++)
        {
            result[i] = Repere_Unity_to_world(ref tab_in[i]);
        }
        return result;
    }

    /// <summary>
    /// Shifts the vertices so their axis-aligned bounding box is centered on the origin; with an
    /// empty array nothing is changed.
    /// </summary>
    public static void Recentrer_vertices_zero(ref Vector3[] tab)
    {
        Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        for (int i = 0; i < tab.Length; i++)
        {
            if (tab[i].x < min.x)
            {
                min.x = tab[i].x;
            }
            if (tab[i].y < min.y)
            {
                min.y = tab[i].y;
            }
            if (tab[i].z < min.z)
            {
                min.z = tab[i].z;
            }
            if (tab[i].x > max.x)
            {
                max.x = tab[i].x;
            }
            if (tab[i].y > max.y)
            {
                max.y = tab[i].y;
            }
            if (tab[i].z > max.z)
            {
                max.z = tab[i].z;
            }
        }
        // Midpoint per axis; for y values from 2 to 10 the center is 6, so they end up from -4 to
        // 4.
        Vector3 center = default(Vector3);
        center.x = (min.x + max.x) * 0.5f;
        center.y = (min.y + max.y) * 0.5f;
        center.z = (min.z + max.z) * 0.5f;
        for (int j = 0; j < tab.Length; j++)
        {
            tab[j].x -= center.x;
            tab[j].y -= center.y;
            tab[j].z -= center.z;
        }
    }

    /// <summary>
    /// Maps world (x,y,z) to Unity (y,z,-x); e.g. (1,2,3) becomes (2,3,-1). The binary readers
    /// build the same result by loading floats as z,x,y and negating z.
    /// </summary>
    public static Vector3 Repere_world_to_unity(ref Vector3 vertice)
    {
        Vector3 result = default(Vector3);
        result.x = vertice.y;
        result.y = vertice.z;
        result.z = 0f - vertice.x;
        return result;
    }

    /// <summary>
    /// Copies the vertex into a local so the ref overload can be called with a plain value.
    /// </summary>
    public static Vector3 Repere_world_to_unity(Vector3 vertice)
    {
        return Repere_world_to_unity(ref vertice);
    }

    /// <summary>
    /// Inverse of Repere_world_to_unity: Unity (x,y,z) maps back to (-z,x,y), so (2,3,-1) returns
    /// to (1,2,3).
    /// </summary>
    public static Vector3 Repere_Unity_to_world(ref Vector3 vertices)
    {
        Vector3 result = default(Vector3);
        result.x = 0f - vertices.z;
        result.y = vertices.x;
        result.z = vertices.y;
        return result;
    }

    /// <summary>
    /// Same mapping as the ref overload, taking the vertex by value.
    /// </summary>
    public static Vector3 Repere_Unity_to_world(Vector3 vertices)
    {
        Vector3 result = default(Vector3);
        result.x = 0f - vertices.z;
        result.y = vertices.x;
        result.z = vertices.y;
        return result;
    }

    /// <summary>
    /// Texture coordinates need no axis change, so both components are copied unchanged.
    /// </summary>
    public static Vector2 Repere_Unity_to_world(ref Vector2 uv)
    {
        Vector2 result = default(Vector2);
        result.x = uv.x;
        result.y = uv.y;
        return result;
    }

    /// <summary>
    /// Keeps the first offset bytes as they are and gzips the rest; ToArray runs after the wrapper
    /// streams are disposed, which flushes them.
    /// </summary>
    public static byte[] CompressOLD(byte[] inputData, int offset)
    {
        if (inputData == null)
        {
            throw new ArgumentNullException(EncodedStringTable.CB());
        }
        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BufferedStream sdata = new BufferedStream(new GZipStream(memoryStream, CompressionMode.Compress)))
            {
                // The prefix is written straight to the output stream, bypassing the compressor.
                memoryStream.Write(inputData, 0, offset);
                sdata.Write(inputData, offset, inputData.Length - offset);
            }
            return memoryStream.ToArray();
        }
    }

    /// <summary>
    /// Rounds a size up to a power of two kept between 8192 and 1048576 bytes; e.g. 10000 gives
    /// 16384, 5000 gives 8192 and 2000000 gives 1048576.
    /// </summary>
    private static int ClampBufferSize(int length)
    {
        if (length <= 8192)
        {
            return 8192;
        }
        if (length >= 1048576)
        {
            return 1048576;
        }
        // The loop doubles from 8192 until it reaches length; the guard above keeps it from
        // passing 1048576.
        int size = 8192;
        while (size < length)
        {
            size <<= 1;
        }
        if (size <= 1048576)
        {
            return size;
        }
        return 1048576;
    }

    /// <summary>
    /// Output is the first offset bytes copied raw, followed by a gzip stream of the remaining
    /// bytes; e.g. 100 bytes with offset 8 give 8 raw bytes and then the compressed form of 92
    /// bytes.
    /// </summary>
    public unsafe static byte[] Compress(byte[] inputData, int offset)
    {
        if (inputData == null)
        {
            throw new ArgumentNullException(EncodedStringTable.Cb());
        }
        // offset may equal the length, which means nothing is compressed.
        if (offset < 0 || offset > inputData.Length)
        {
            throw new ArgumentOutOfRangeException(EncodedStringTable.CC());
        }
        using (MemoryStream memoryStream = new MemoryStream(inputData.Length))
        {
            if (offset > 0)
            {
                memoryStream.Write(inputData, 0, offset);
            }
            int length = inputData.Length - offset;
            // With no bytes left after the prefix, the output is just the raw copy and holds no
            // gzip data.
            if (length <= 0)
            {
                return memoryStream.ToArray();
            }
            // The copy buffer grows with the payload but stays within the bounds above.
            int bufferSize = ClampBufferSize(length);
            // Pins the array so its address stays fixed while the unmanaged stream reads from it.
            fixed (byte* dataPtr = inputData)
            {
                using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream(dataPtr + offset, length))
                {
                    // leaveOpen keeps memoryStream usable after the compressor is disposed; that
                    // dispose writes the final gzip block, so ToArray has to run after this block
                    // ends.
                    using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, leaveOpen: true))
                    {
                        byte[] buffer = new byte[bufferSize];
                        int count;
                        while ((count = stream.Read(buffer, 0, bufferSize)) > 0)
                        {
                            gZipStream.Write(buffer, 0, count);
                        }
                    }
                }
            }
            return memoryStream.ToArray();
        }
    }

    /// <summary>
    /// Decodes triangleCount records of 50 bytes each: 12 skipped bytes, three vertices of three
    /// floats, and 2 trailing bytes. Identical positions are merged, with indices handed out in
    /// order of first appearance. Returns the offset just past the last record read.
    /// </summary>
    private unsafe static int ReadMeshUnsafe(byte[] data, out Vector3[] vertices, out int[] faces, int triangleCount, ref int offset)
    {
        // Dictionary keys use the raw float positions read from the file, so two vertices merge
        // only when their coordinates match exactly.
        Dictionary<Vector3, int> vertexIndices = new Dictionary<Vector3, int>();
        int nextIndex = 0;
        // Caps the count at the whole records that fit, because the pointer reads below have no
        // bounds checks; e.g. 1000 bytes from offset 84 allow 916/50 = 18 triangles, and an offset
        // outside the buffer allows none.
        int availableTriangles = (offset >= 0 && offset <= data.Length) ? (data.Length - offset) / 50 : 0;
        if (triangleCount > availableTriangles)
        {
            triangleCount = availableTriangles;
        }
        // Each kept triangle fills exactly three slots, so faces ends up fully written.
        faces = new int[triangleCount * 3];
        int faceCursor = 0;
        Vector3 key;
        Vector3 key2;
        Vector3 key3;
        int value;
        int value2;
        int value3;
        fixed (byte* dataPtr = data)
        {
            // In Unity mode the floats are loaded into z, x, y, and z is negated after merging,
            // which gives the same map as Repere_world_to_unity.
            if (_modifRepereUnity)
            {
                for (int i = 0; i < triangleCount; i++)
                {
                    // Skips the record's first 12 bytes without reading them.
                    offset += 12;
                    key.z = *(float*)(dataPtr + offset);
                    offset += 4;
                    key.x = *(float*)(dataPtr + offset);
                    offset += 4;
                    key.y = *(float*)(dataPtr + offset);
                    offset += 4;
                    key2.z = *(float*)(dataPtr + offset);
                    offset += 4;
                    key2.x = *(float*)(dataPtr + offset);
                    offset += 4;
                    key2.y = *(float*)(dataPtr + offset);
                    offset += 4;
                    key3.z = *(float*)(dataPtr + offset);
                    offset += 4;
                    key3.x = *(float*)(dataPtr + offset);
                    offset += 4;
                    key3.y = *(float*)(dataPtr + offset);
                    offset += 4;
                    // Skips the record's last 2 bytes, moving offset to the next 50-byte record.
                    offset += 2;
                    if (!vertexIndices.TryGetValue(key, out value))
                    {
                        value = (vertexIndices[key] = nextIndex);
                        nextIndex++;
                    }
                    if (!vertexIndices.TryGetValue(key2, out value2))
                    {
                        value2 = (vertexIndices[key2] = nextIndex);
                        nextIndex++;
                    }
                    // Stores the triangle as third, second, first vertex, reversing the winding to
                    // match the mirrored axes.
                    if (!vertexIndices.TryGetValue(key3, out value3))
                    {
                        faces[faceCursor] = nextIndex;
                        faceCursor++;
                        vertexIndices[key3] = nextIndex;
                        nextIndex++;
                    }
                    else
                    {
                        faces[faceCursor] = value3;
                        faceCursor++;
                    }
                    faces[faceCursor] = value2;
                    faceCursor++;
                    faces[faceCursor] = value;
                    faceCursor++;
                }
            }
            else
            {
                // Without Unity mode the floats are loaded in file order and the triangle keeps
                // its winding.
                for (int j = 0; j < triangleCount; j++)
                {
                    offset += 12;
                    key.x = *(float*)(dataPtr + offset);
                    offset += 4;
                    key.y = *(float*)(dataPtr + offset);
                    offset += 4;
                    key.z = *(float*)(dataPtr + offset);
                    offset += 4;
                    key2.x = *(float*)(dataPtr + offset);
                    offset += 4;
                    key2.y = *(float*)(dataPtr + offset);
                    offset += 4;
                    key2.z = *(float*)(dataPtr + offset);
                    offset += 4;
                    key3.x = *(float*)(dataPtr + offset);
                    offset += 4;
                    key3.y = *(float*)(dataPtr + offset);
                    offset += 4;
                    key3.z = *(float*)(dataPtr + offset);
                    offset += 4;
                    offset += 2;
                    if (!vertexIndices.TryGetValue(key, out value))
                    {
                        value = (vertexIndices[key] = nextIndex);
                        nextIndex++;
                    }
                    if (!vertexIndices.TryGetValue(key2, out value2))
                    {
                        value2 = (vertexIndices[key2] = nextIndex);
                        nextIndex++;
                    }
                    if (!vertexIndices.TryGetValue(key3, out value3))
                    {
                        value3 = (vertexIndices[key3] = nextIndex);
                        nextIndex++;
                    }
                    faces[faceCursor] = value;
                    faceCursor++;
                    faces[faceCursor] = value2;
                    faceCursor++;
                    faces[faceCursor] = value3;
                    faceCursor++;
                }
            }
        }
        // Every index from 0 to Count-1 was given out exactly once, so each slot of vertices is
        // filled.
        vertices = new Vector3[vertexIndices.Count];
        if (_modifRepereUnity)
        {
            foreach (KeyValuePair<Vector3, int> item in vertexIndices)
            {
                vertices[item.Value] = item.Key;
                // Negating after merging leaves the merging itself unaffected, because negation
                // maps distinct positions to distinct positions.
                vertices[item.Value].z *= -1f;
            }
        }
        else
        {
            foreach (KeyValuePair<Vector3, int> item2 in vertexIndices)
            {
                vertices[item2.Value] = item2.Key;
            }
        }
        // Clearing drops the entries before the method returns.
        vertexIndices.Clear();
        return offset;
    }

    /// <summary>
    /// Record-by-record counterpart of ReadMeshUnsafe that uses ByteArrayToSingle_fast, with the
    /// same axis, winding and merging rules. It stops early on a short buffer, so faces may hold
    /// fewer than triangleCount triangles.
    /// </summary>
    private static int ReadMeshSafe(byte[] data, out Vector3[] vertices, out int[] faces, int triangleCount, ref int offset)
    {
        Dictionary<Vector3, int> vertexIndices = new Dictionary<Vector3, int>();
        int nextIndex = 0;
        // Uses a growing list because the number of complete records is not known before the loop
        // ends.
        List<int> faceList = new List<int>();
        Vector3 key;
        Vector3 key2;
        Vector3 key3;
        int index1;
        int index2;
        int index3;
        if (_modifRepereUnity)
        {
            for (int i = 0; i < triangleCount; i++)
            {
                // Stops when 48 or fewer bytes remain past offset; setting i to triangleCount ends
                // the loop, and offset stays at the start of the record not read.
                if (offset + 48 >= data.Length)
                {
                    i = triangleCount;
                    continue;
                }
                offset += 12;
                key.z = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key.x = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key.y = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key2.z = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key2.x = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key2.y = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key3.z = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key3.x = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key3.y = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                offset += 2;
                if (!vertexIndices.ContainsKey(key))
                {
                    vertexIndices[key] = nextIndex;
                    nextIndex++;
                }
                if (!vertexIndices.ContainsKey(key2))
                {
                    vertexIndices[key2] = nextIndex;
                    nextIndex++;
                }
                if (!vertexIndices.ContainsKey(key3))
                {
                    vertexIndices[key3] = nextIndex;
                    nextIndex++;
                }
                index1 = vertexIndices[key];
                index2 = vertexIndices[key2];
                index3 = vertexIndices[key3];
                // Reversed for the axis change, as in the pointer reader.
                faceList.Add(index3);
                faceList.Add(index2);
                faceList.Add(index1);
            }
        }
        else
        {
            for (int i = 0; i < triangleCount; i++)
            {
                if (offset + 48 >= data.Length)
                {
                    i = triangleCount;
                    continue;
                }
                offset += 12;
                key.x = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key.y = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key.z = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key2.x = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key2.y = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key2.z = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key3.x = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key3.y = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                key3.z = ByteArrayToSingle_fast(data, offset);
                offset += 4;
                offset += 2;
                if (!vertexIndices.ContainsKey(key))
                {
                    vertexIndices[key] = nextIndex;
                    nextIndex++;
                }
                if (!vertexIndices.ContainsKey(key2))
                {
                    vertexIndices[key2] = nextIndex;
                    nextIndex++;
                }
                if (!vertexIndices.ContainsKey(key3))
                {
                    vertexIndices[key3] = nextIndex;
                    nextIndex++;
                }
                index1 = vertexIndices[key];
                index2 = vertexIndices[key2];
                index3 = vertexIndices[key3];
                // Kept in file order, as in the pointer reader's branch.
                faceList.Add(index1);
                faceList.Add(index2);
                faceList.Add(index3);
            }
        }
        // The length is three times the number of triangles actually read.
        faces = faceList.ToArray();
        vertices = new Vector3[vertexIndices.Count];
        // Same rebuild as in ReadMeshUnsafe: indices fill every slot, and z is negated in Unity
        // mode.
        if (_modifRepereUnity)
        {
            foreach (KeyValuePair<Vector3, int> item in vertexIndices)
            {
                vertices[item.Value] = item.Key;
                vertices[item.Value].z *= -1f;
            }
        }
        else
        {
            foreach (KeyValuePair<Vector3, int> item2 in vertexIndices)
            {
                vertices[item2.Value] = item2.Key;
            }
        }
        return offset;
    }

    /// <summary>
    /// Decodes the whole buffer as text. Returns -1 with empty arrays when the text starts with the
    /// 27-character Cc marker, -2 when ParseTextMesh fails, and otherwise the byte length of the
    /// input.
    /// </summary>
    private static int ReadMeshFromText(byte[] data, out Vector3[] vertices, out int[] faces)
    {
        string text = TextEncoding.GetString(data);
        // The byte length is saved first because it is the value returned on success.
        int length = data.Length;
        data = null;
        // The length test lets Substring(0, 27) run without throwing on shorter text.
        if (text.Length >= 27 && text.Substring(0, 27) == EncodedStringTable.Cc())
        {
            vertices = new Vector3[0];
            faces = new int[0];
            return -1;
        }
        // On failure, vertices and faces hold whatever ParseTextMesh left in them.
        if (!ParseTextMesh(new StringReader(text), out vertices, out faces))
        {
            return -2;
        }
        return length;
    }

    /// <summary>
    /// Sizes the map at five eighths of the vertex count plus 16; e.g. 800 vertices give 516. The
    /// capacity is capped at 1073741823 so the cast to int cannot overflow.
    /// </summary>
    private static Dictionary<Vector3, int> CreateVertexMap(int vertexCount)
    {
        long capacity = (long)((double)vertexCount * 5.0 / 8.0) + 16;
        if (capacity > 1073741823)
        {
            capacity = 1073741823L;
        }
        return new Dictionary<Vector3, int>((int)capacity);
    }

    /// <summary>
    /// Calls Read until count bytes arrive or the stream ends, because a single Read may return
    /// fewer bytes than asked.
    /// </summary>
    private static int ReadFully(Stream stream, byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = stream.Read(buffer, total, count - total);
            // A read of zero means end of stream; the total returned can then be less than count,
            // so callers must check it.
            if (read <= 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Tests whether the first bytes of data equal the characters of the Cc marker, each cast to a
    /// byte; only the first length bytes of data count as valid.
    /// </summary>
    private static bool StartsWithHeader(byte[] data, int length)
    {
        // A buffer shorter than the marker cannot start with it, and this test also keeps the loop
        // within the buffer.
        if (length < EncodedStringTable.Cc().Length)
        {
            return false;
        }
        for (int i = 0; i < EncodedStringTable.Cc().Length; i++)
        {
            // The byte cast keeps only the low 8 bits of each character, so the test is exact only
            // for markers with characters up to 255.
            if (data[i] != (byte)EncodedStringTable.Cc()[i])
            {
                return false;
            }
        }
        return true;
    }
}

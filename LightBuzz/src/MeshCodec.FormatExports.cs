/*
 * Turns mesh data into bytes or files in several formats: the class's native binary format, an
 * older text format, binary STL, OBJ with MTL and JPEG side files, and 3MF packages. Write picks
 * one of three native encoders from static format flags, and its legacy branch stores its settings
 * in static fields before encoding. Every binary STL goes through WriteStlTriangles, which either
 * streams batches to a file or fills a preallocated array. The STL writer, the multi-object OBJ
 * writer and the textured 3MF build transform read the static _modifRepereUnity flag to map Unity
 * axes (x,y,z) to (-z,x,y). ValidateMeshArrays is shared by the multi-object OBJ and textured 3MF
 * exports.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.IO;

public static partial class MeshCodec
{
    /// <summary>
    /// écriture du format binaire natif (maillage, couleurs, dico, uvs, texture) compressé puis chiffré
    /// </summary>
    public static byte[] Write(List<Vector3> VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null,
        Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN = null,
        string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true,
        int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "",
        Apercu apercu = null, SlicedData[] slicedDataEntries = null, GeometryPrecisionTarget? geometryPrecision = null)
    {
        // V8 takes priority over V7 and the legacy path; sliced data, preview and precision target
        // are only used on this branch.
        if (_writeFormatV8)
        {
            // The single mesh is wrapped into one-element arrays because BuildContainer takes a
            // list of meshes.
            return BuildContainer(new Vector3[][] { VERTICES_IN.ToArray() }, new int[][] { FACES_IN.ToArray() },
                new Color[][] { COULEURS_IN }, new Dictionary<string, Vector3>[] { DICO_IN }, new Vector2[][] { UVS_IN },
                new byte[][] { TEXTURE_IN }, HEADER_IN, new string[] { SHAPE_TYPE_IN }, SIDE_IN, compression,
                new cle_enum[] { CLE }, new string[] { nom_maillage }, null, apercu, slicedDataEntries, geometryPrecision);
        }

        // les données de tranchage ne sont supportées qu'en V8
        if (slicedDataEntries != null && slicedDataEntries.Length != 0)
            throw new InvalidDataException("Les données de tranchage nécessitent le format V8.");

        // Reached only when V8 is off; the V7 encoder takes the same one-element arrays, but
        // apercu and geometryPrecision are not passed on.
        if (_writeFormatV7)
        {
            return EncodeFile(new Vector3[][] { VERTICES_IN.ToArray() }, new int[][] { FACES_IN.ToArray() },
                new Color[][] { COULEURS_IN }, new Dictionary<string, Vector3>[] { DICO_IN }, new Vector2[][] { UVS_IN },
                new byte[][] { TEXTURE_IN }, HEADER_IN, new string[] { SHAPE_TYPE_IN }, SIDE_IN, compression,
                new cle_enum[] { CLE }, new string[] { nom_maillage }, null);
        }

        // The legacy path below runs only when neither V8 nor V7 writing is enabled; a key left at
        // the enum's default value is treated as Libre.
        if (CLE == default(cle_enum))
            CLE = cle_enum.Libre;

        // These values are static fields of the class, so they stay set after this call returns
        // and are shared by every caller.
        CompressEnabled = compression;
        CompressionTriangles = compression_triangles;
        // FormatCode is derived from the key through GetKeyCode, while CurrentKey keeps the key
        // itself.
        FormatCode = GetKeyCode(CLE);
        CurrentKey = CLE;

        // Passed by ref, so VERTICES_IN.Count read below comes from whatever list the call leaves
        // in the variable.
        byte[] vertexBytes = EncodePositionList(ref VERTICES_IN);
        char indexFormat;
        // The index encoder receives the vertex count and returns a format character through
        // indexFormat, which is handed on to BuildFileWithHeader.
        byte[] faceBytes = EncodeIndexList(ref FACES_IN, VERTICES_IN.Count, out indexFormat);
        byte[] uvBytes = EncodeUvs(ref UVS_IN);

        // A missing texture becomes an empty array, so TextureLength is 0 and no null is passed
        // on.
        if (TEXTURE_IN == null)
            TEXTURE_IN = new byte[0];
        byte[] textureBytes = TEXTURE_IN;
        TextureLength = textureBytes.Length;

        // Colours, named points, header strings and mesh name go in with the encoded blocks,
        // producing the single array that compression and encryption work on.
        byte[] fileBytes = BuildFileWithHeader(indexFormat, ref vertexBytes, ref faceBytes, ref uvBytes, ref textureBytes,
            VERTICES_IN.Count, -1, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);

        // Compression runs only when requested; it and the encryption call receive the same
        // offset, HeaderLength + 17, e.g. 117 if HeaderLength were 100.
        if (CompressEnabled)
            fileBytes = Compress(fileBytes, HeaderLength + 8 + 1 + 8);

        // Encryption is applied to the already compressed bytes, so reading back must decrypt
        // before decompressing.
        byte[] encrypted = Encryption_GTR.Encrypt(fileBytes, true, HeaderLength + 8 + 1 + 8, -1);

        // longueur totale en tête puis 4 octets à 0
        byte[] lengthBytes = BitConverter.GetBytes(Convert.ToUInt32(encrypted.Length));
        // The first four bytes of the encrypted array are overwritten with its total length as a
        // UInt32 in BitConverter byte order; e.g. a 5000-byte result starts with the four bytes of
        // 5000.
        Array.Copy(lengthBytes, 0, encrypted, 0, lengthBytes.Length);
        // Bytes 4 to 7 are set to zero, so the first eight bytes hold only this prefix; a result
        // shorter than eight bytes would make Array.Copy throw.
        byte[] reservedBytes = BitConverter.GetBytes(Convert.ToUInt32(0));
        Array.Copy(reservedBytes, 0, encrypted, lengthBytes.Length, reservedBytes.Length);
        return encrypted;
    }

    /// <summary>
    /// ecri le fichier dans l'ancien format texte
    /// </summary>
    /// <param name="path_osh2">chemin local d'accès</param>
    /// <param name="vertices">points du maillage</param>
    /// <param name="faces">index des sommets composant du maillage</param>
    /// <param name="dico">dico de points nommés</param>
    /// <returns>longueur du fichier</returns>
    public static int exportOSH2_OLD(string path_osh2, Vector3[] vertices, int[] faces,
            Dictionary<string, Vector3> dico )
    {
        // The text is assembled in a fixed order: title, vertex lines, face lines, then the
        // named-points section.
        StringBuilder sb = new StringBuilder();

        sb.Append(GetTitle());
        sb.Append(BuildVertexLines(vertices));
        sb.Append(BuildFaceLines(faces));
        // A null dictionary is replaced by an empty one so BuildNamedPointsText still runs and the
        // section order stays the same.
        if (dico != null)
            sb.Append(BuildNamedPointsText(dico));
        else
            sb.Append(BuildNamedPointsText(new Dictionary<string, Vector3>()));

        // The text is encoded with TextEncoding and then converted by PlainToOsh2, so the returned
        // length is that of the converted bytes, not of the text.
        byte[] vs = PlainToOsh2(TextEncoding.GetBytes(sb.ToString()));

        // Path.GetDirectoryName gives null for a root path and an empty string for a bare file
        // name; both skip folder creation.
        string dir = Path.GetDirectoryName(path_osh2);
        if((dir!=null) && (dir.Length>0) )
        {
            if(!Directory.Exists(dir))     // création auto du dossier... sinon exception
                Directory.CreateDirectory(dir);
        }

        // File.WriteAllBytes replaces any existing file at the path.
        File.WriteAllBytes(path_osh2, vs);
        return vs.Length;
    }

    /// <summary>
    /// écriture de fichier .stl binaire
    /// </summary>
    /// <param name="path_stl">chemin local d'accès</param>
    /// <param name="vertices">points du maillage</param>
    /// <param name="faces">index des sommets composant du maillage</param>
    /// <returns>longueur du fichier</returns>
    public static long exportSTL(string path_stl, Vector3[] vertices, int[] faces)
    {
        // FileMode.Create truncates an existing file and FileShare.None blocks other opens until
        // the using block closes it; no normals are given, so WriteStlTriangles recomputes them.
        using (FileStream fs = new FileStream(path_stl, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) // 1 Mo buffer
            return WriteStlTriangles(fs, null, vertices, faces, null, string.Empty);
    }

    /// <summary>
    /// écriture de fichier .stl binaire avec normales fournies
    /// </summary>
    /// <param name="path_stl">chemin local d'accès</param>
    /// <param name="vertices">points du maillage</param>
    /// <param name="faces">index des sommets composant du maillage</param>
    /// <returns>longueur du fichier</returns>
    public static long exportSTL(string path_stl, Vector3[] vertices, int[] faces, Vector3[] normales)
    {
        // Caller normals are looked up by vertex index, so the array needs an entry for every
        // index used in faces.
        using (FileStream fs = new FileStream(path_stl, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) // 1 Mo buffer
            return WriteStlTriangles(fs, null, vertices, faces, normales, string.Empty);
    }

    /// <summary>
    /// Builds the whole STL in memory with the caller's per-vertex normals; the size limit is
    /// checked in BuildStlBytes.
    /// </summary>
    public static byte[] exportSTL_byte(Vector3[] vertices, int[] faces, Vector3[] normales)
    {
        return BuildStlBytes(vertices, faces, normales);
    }

    /// <summary>
    /// Same in-memory build, with normals recomputed from the mesh.
    /// </summary>
    public static byte[] exportSTL_byte(Vector3[] vertices, int[] faces)
    {
        return BuildStlBytes(vertices, faces, null);
    }

    private static byte[] BuildStlBytes(Vector3[] vertices, int[] faces, Vector3[] normales)
    {
        // The size is computed first so the array is allocated exactly once; e.g. 300 face indices
        // give 100 triangles and StlHeaderSize + 5000 bytes.
        long size = TailleSTL(faces);
        // A byte array can't exceed int.MaxValue elements, so larger meshes throw here instead of
        // overflowing the cast below.
        if (size > int.MaxValue)
            throw new NotSupportedException($"Taille STL binaire trop grande: {size} octets (limite actuelle {42949671} octets).");

        byte[] buffer = new byte[(int)size];
        // A non-null buffer puts WriteStlTriangles in direct mode: the stream argument may be null
        // and the buffer receives both header and triangles.
        WriteStlTriangles(null, buffer, vertices, faces, normales, string.Empty);
        return buffer;
    }

    /// <summary>
    /// Computes the binary STL size without writing: the header plus 50 bytes per triangle, i.e.
    /// twelve 4-byte floats (normal and three corners) and 2 attribute bytes.
    /// </summary>
    public static long TailleSTL(int[] faces)
    {
        // Integer division drops trailing indices that don't make a whole triangle, e.g. 10
        // indices count as 3 triangles; a null array gives just the header size.
        long triCount = faces == null ? 0L : faces.Length / 3;
        // triCount is a long, so the multiplication can't overflow int for large meshes.
        return StlHeaderSize + (long)triCount * 50L;
    }

    /// <summary>
    /// Exporte soit dans un Stream (écriture en boucle via un buffer interne)
    /// soit directement dans un byte[] préalloué (outputBuffer non null).
    /// - outputBuffer != null => on n'écrit pas dans 'stream'
    /// - vertices = (x,y,z) éventuellement déjà en repère STL
    /// - faces    = (i,j,k)
    /// </summary>
    private static long WriteStlTriangles( Stream stream, byte[] outputBuffer, Vector3[] vertices, int[] faces, Vector3[] normals, string productName)
    {
        // Direct mode is chosen only by a non-null outputBuffer; a stream is required only when
        // there is no buffer.
        bool direct = (outputBuffer != null);
        if (!direct && stream == null)
            throw new ArgumentNullException(nameof(stream));
        // Null inputs become empty arrays, which leads to zero triangles and a header-only output.
        if (faces == null) faces = new int[0];
        if (vertices == null) vertices = new Vector3[0];

        bool transformerRepere = _modifRepereUnity;  // doit valoir true si les sommets sont en repère Unity (Y-up).
        Vector3[] worldVertices = vertices;
        int[] worldFaces = faces;
        // Records whether worldVertices came from the conversion call below; this decides whether
        // the write loop converts coordinates itself.
        bool worldVerticesOwned = false;

        // normales recalculées si non fournies
        if (normals == null)
        {
            // When normals must be recomputed and the mesh is in Unity axes, conversion happens up
            // front so normals are computed on converted data and the loop writes everything
            // unchanged.
            if (transformerRepere)
            {
                Repere_unity_to_world(vertices, faces, out worldVertices, out worldFaces);
                worldVerticesOwned = true;
            }

            // Recomputed normals are indexed like worldVertices, since the loop reads both with
            // the same face indices.
            normals = MeshCodec.NormalSolver_osh5.RecalculateNormals(worldVertices, worldFaces);
        }

        // calculer le nombre de triangles
        int triCount = worldFaces.Length / 3;

        // In direct mode the header goes into the first bytes of outputBuffer itself; in stream
        // mode a separate StlHeaderSize array is written first.
        byte[] header = direct ? outputBuffer : new byte[StlHeaderSize];

        // nom du maillage  en  écriture en STL
        byte[] bnomMaillage = TextEncoding.GetBytes(string.IsNullOrEmpty(productName) ? string.Empty : productName);

        // 80 octets : nom du maillage
        for (int i = 0; i < 80; i++)
        {
            // Names longer than 80 bytes are cut at 80 and shorter ones leave the rest zero; with
            // the empty name passed by the three callers here, all 80 bytes stay zero.
            if (i < bnomMaillage.Length)
                header[i] = bnomMaillage[i];
        }

        // et nb de triangles en petit-boutian
        Int32ToByteArray_fast(triCount, ref header, 80);

        if (!direct)
        {
            // écrire le header (84 octets)
            stream.Write(header, 0, header.Length);
        }

        bnomMaillage = null;
        header = null;

        // Si pas de triangles, on termine ici
        if (triCount == 0)
        {
            // An empty mesh still yields a header whose triangle count is 0.
            if (!direct)
                stream.Flush();
            return StlHeaderSize; // juste le header
        }

        // --- Buffer triangle(s)
        // En mode direct, on écrit directement dans outputBuffer à l'offset 84.
        byte[] outBuffer;
        // writeChunk is the number of triangles per batch and writeOffset the byte position where
        // each batch starts in outBuffer.
        int writeChunk;
        int writeOffset;

        if (direct)
        {
            outBuffer = outputBuffer;
            // The buffer already has room for all triangles, so the whole mesh is one batch
            // starting just after the header.
            writeChunk = triCount; // conceptuellement : tout d'une traite
            writeOffset = StlHeaderSize;
        }
        else
        {
            // The batch size is SizeLimit clamped to 1..triCount, so the scratch buffer is never
            // empty nor larger than needed; e.g. 10 triangles with SizeLimit 4 go out as 4, 4 and
            // 2.
            writeChunk = SizeLimit;
            if (writeChunk < 1) writeChunk = 1;
            if (writeChunk > triCount) writeChunk = triCount;

            // Allocated once and reused by each batch; the loop skips the attribute bytes, so they
            // keep the zero they got at allocation.
            outBuffer = new byte[writeChunk * 50];
            writeOffset = 0;
        }

        // sommets en repère Unity avec normales fournies : conversion des sommets à l'export
        bool convertirNormaleRepere = (transformerRepere && !worldVerticesOwned);

        // The arrays stay pinned for the whole write so the raw pointers remain valid; the
        // coordinate conversion in the loop is used only when the mesh is in Unity axes and the
        // caller supplied normals.
        unsafe
        {
            fixed (byte* pDstBase = outBuffer)
            fixed (int* pFaces = worldFaces)
            fixed (Vector3* pIn = worldVertices)
            fixed (Vector3* pN = normals)
            {
                // faceSrc is not reset between batches: it walks through all face indices once,
                // three per triangle.
                int* faceSrc = pFaces;
                int remaining = triCount;

                while (remaining > 0)
                {
                    // The last batch takes whatever is left when fewer than writeChunk triangles
                    // remain.
                    int batch = (remaining < writeChunk) ? remaining : writeChunk;
                    // The float pointer restarts at writeOffset for each batch: offset 0 reuses
                    // the scratch buffer in stream mode, StlHeaderSize lands just past the header
                    // in direct mode.
                    float* fdst = (float*)(pDstBase + writeOffset);

                    for (int t = 0; t < batch; t++)
                    {
                        // 3 indices de sommets
                        int i0, i1, i2;

                        // Reading the indices backward flips the winding along with the axis
                        // change, e.g. face (4, 7, 9) is written as 9, 7, 4, and a corner (1, 2,
                        // 3) is written as (-3, 1, 2).
                        if (convertirNormaleRepere)
                        {
                            // ordre inversé pour conserver le sens des faces après changement de repère
                            i2 = *faceSrc++;
                            i1 = *faceSrc++;
                            i0 = *faceSrc++;
                        }
                        else
                        {
                            // The facet normal written next is the plain mean of the three vertex
                            // normals and is not renormalized; e.g. (0,1,0), (0,1,0) and (1,0,0)
                            // give (0.333, 0.667, 0).
                            i0 = *faceSrc++;
                            i1 = *faceSrc++;
                            i2 = *faceSrc++;
                        }

                        // normale moyenne des 3 sommets
                        // repère Unity (x,y,z) -> repère STL (-z,x,y) si les sommets sont convertis
                        if (convertirNormaleRepere)
                        {
                            *fdst++ = -(pN[i0].z + pN[i1].z + pN[i2].z) / 3f;
                            *fdst++ = (pN[i0].x + pN[i1].x + pN[i2].x) / 3f;
                            *fdst++ = (pN[i0].y + pN[i1].y + pN[i2].y) / 3f;
                        }
                        else
                        {
                            *fdst++ = (pN[i0].x + pN[i1].x + pN[i2].x) / 3f;
                            *fdst++ = (pN[i0].y + pN[i1].y + pN[i2].y) / 3f;
                            *fdst++ = (pN[i0].z + pN[i1].z + pN[i2].z) / 3f;
                        }

                        // 3 sommets
                        // repère Unity (x,y,z) -> repère STL (-z,x,y)
                        if (convertirNormaleRepere)
                        {
                            *fdst++ = -pIn[i0].z; *fdst++ = pIn[i0].x; *fdst++ = pIn[i0].y;
                            *fdst++ = -pIn[i1].z; *fdst++ = pIn[i1].x; *fdst++ = pIn[i1].y;
                            *fdst++ = -pIn[i2].z; *fdst++ = pIn[i2].x; *fdst++ = pIn[i2].y;
                        }
                        else
                        {
                            *fdst++ = pIn[i0].x; *fdst++ = pIn[i0].y; *fdst++ = pIn[i0].z;
                            *fdst++ = pIn[i1].x; *fdst++ = pIn[i1].y; *fdst++ = pIn[i1].z;
                            *fdst++ = pIn[i2].x; *fdst++ = pIn[i2].y; *fdst++ = pIn[i2].z;
                        }

                        // attribut (2 octets) : laissés à 0 dans le buffer
                        fdst = (float*)((byte*)fdst + 2);
                    }

                    // Each batch is written as soon as it is full, so memory use is bounded by the
                    // scratch buffer; direct mode writes nothing here because the data is already
                    // in outputBuffer.
                    if (!direct)
                        stream.Write(outBuffer, 0, batch * 50);

                    remaining -= batch;
                }
            }
        }

        // Flush pushes buffered bytes to the stream; closing it is left to the caller's using
        // block.
        if (!direct)
            stream.Flush();

        // The returned length is computed, not measured; e.g. 100 triangles give StlHeaderSize +
        // 5000.
        return (long)StlHeaderSize + ((long)triCount * 50);
    }

    /// <summary>
    /// Export triangle par triangle au format .obj
    /// Cette méthode ne valide pas les index : elle suppose une entrée déjà propre.
    /// </summary>
    /// <param name="path_obj"></param>
    /// <param name="vertices"></param>
    /// <param name="faces"></param>
    /// <returns></returns>
    public static int exportOBJ(string path_obj, Vector3[] vertices, int[] faces)
    {
        // oblige une extension au nom du fichier
        if ((path_obj.Length <= 4) || (path_obj[path_obj.Length - 4] != '.'))
            path_obj += MeshCodec.FileFormatPersistant._FORMAT_OBJ;

        // The extension check above only looks for a dot four characters from the end, so
        // "scan.ply" keeps its own extension while "scan" gets the OBJ one.
        string txt = exportOBJ_content(vertices, faces);
        // File.WriteAllText writes UTF-8 and replaces any existing file.
        System.IO.File.WriteAllText(path_obj, txt);

        // The count is computed from the string with the ASCII encoding, not read back from the
        // file.
        return Encoding.ASCII.GetByteCount(txt);
    }

    /// <summary>
    /// Export triangle par triangle au format .obj (avec couleurs par sommet)
    /// Cette méthode ne valide pas les index : elle suppose une entrée déjà propre.
    /// </summary>
    /// <param name="path_obj"></param>
    /// <param name="vertices"></param>
    /// <param name="faces"></param>
    /// <returns></returns>
    public static int exportOBJ(string path_obj, Vector3[] vertices, int[] faces, Color[] couleurs)
    {
        // oblige une extension au nom du fichier
        if ((path_obj.Length <= 4) || (path_obj[path_obj.Length - 4] != '.'))
            path_obj += MeshCodec.FileFormatPersistant._FORMAT_OBJ;

        // Same path handling and writing as the plain overload, with the colours passed to
        // exportOBJ_content.
        string txt = exportOBJ_content(vertices, faces, couleurs);
        System.IO.File.WriteAllText(path_obj, txt);

        return Encoding.ASCII.GetByteCount(txt);
    }

    /// <summary>
    /// Export au format .obj d'un maillage avec une seule image texturelle
    /// </summary>
    /// <param name="path_obj"></param>
    /// <param name="vertices"></param>
    /// <param name="faces"></param>
    /// <param name="UVS">uvs associés aux vertices</param>
    /// <param name="jpg_texture">texture associée au fichier obj</param>
    /// <returns></returns>
    public static int exportOBJ(string path_obj, Vector3[] vertices, int[] faces, Vector2[] uvs, byte[] jpg_texture)
    {
        // The mesh becomes a one-group call with no colours or names; checked turns a total above
        // int.MaxValue into an OverflowException instead of a negative count.
        return checked((int)exportOBJ(path_obj, new Vector3[][] { vertices }, new int[][] { faces }, new Vector2[][] { uvs }, new byte[][] { jpg_texture }, null, null));
    }

    /// <summary>
    /// export dans le format .obj les sommets, faces, textures, UVS et mtl liés à une jpg
    /// </summary>
    /// <param name="path_obj">chemin d'accès au fichier .obj</param>
    /// <param name="vertices">sommets</param>
    /// <param name="faces">index des triangles</param>
    /// <param name="jpgTextures"></param>
    /// <param name="uvs"></param>
    public static long exportOBJ(string path_obj, Vector3[][] vertices, int[][] faces, Vector2[][] uvs, byte[][] jpgTextures, Color[][] colors = null, string[] names = null)
    {
        // Validation runs before any file is opened, so bad input throws without creating the .obj
        // or .mtl.
        ValidateMeshArrays(vertices, faces, uvs, jpgTextures, colors);

        // The extension is appended unless the path already ends with it, ignoring case; e.g.
        // "scan.OBJ" is kept as is.
        if (!path_obj.EndsWith(MeshCodec.FileFormatPersistant._FORMAT_OBJ, StringComparison.OrdinalIgnoreCase))
            path_obj += MeshCodec.FileFormatPersistant._FORMAT_OBJ;

        // Deux fichiers distincts : .obj et .mtl
        string path_mtl = Path.ChangeExtension(path_obj, MeshCodec.FileFormatPersistant._FORMAT_MTL);
        // baseName names the texture files, and objDirectory, taken from the full path, is where
        // they are written next to the .obj.
        string baseName = Path.GetFileNameWithoutExtension(path_obj);
        string objDirectory = Path.GetDirectoryName(Path.GetFullPath(path_obj));
        var invariant = System.Globalization.CultureInfo.InvariantCulture;

        // Counts only texture bytes; the .obj and .mtl sizes are read from disk at the end.
        long totalPayloadSize = 0L;
        // OBJ indices are 1-based and count across all groups in the file, so these counters start
        // at 1 and grow by each group's vertex and UV counts.
        long globalVertexIndex = 1;
        long globalUvIndex = 1;

        // Both files are written side by side in UTF-8 without BOM, and existing files are
        // replaced.
        using (StreamWriter writer = new StreamWriter(path_obj, false, new System.Text.UTF8Encoding(false), 65536))
        using (StreamWriter mtlWriter = new StreamWriter(path_mtl, false, new System.Text.UTF8Encoding(false)))
        {
            // The material library is referenced by file name only, so it is expected next to the
            // .obj.
            writer.WriteLine(MeshCodec.FileFormatPersistant._OBJ_COMMENT_MATERIAL_LIB + Path.GetFileName(path_mtl));

            for (int groupIndex = 0; groupIndex < vertices.Length; groupIndex++)
            {
                // A group counts as textured only with a non-null, non-empty JPEG; textured groups
                // get UVs and a texture map line, untextured ones may get vertex colours.
                bool hasTexture = jpgTextures != null && jpgTextures[groupIndex] != null && jpgTextures[groupIndex].Length != 0;
                // Each group has its own material named by index, e.g. group 2 uses "mat_2".
                string materialName = "mat_" + groupIndex.ToString(invariant);

                // The object name falls back to the material name when names is null, too short or
                // has a null entry; line breaks become spaces so the name stays on one line.
                writer.WriteLine(MeshCodec.FileFormatPersistant._OBJ_TOKEN_OBJECT + (names != null && groupIndex < names.Length && names[groupIndex] != null ? names[groupIndex] : materialName).Replace('\r', ' ').Replace('\n', ' '));
                writer.WriteLine(MeshCodec.FileFormatPersistant._OBJ_TOKEN_USE_MATERIAL + materialName);

                // Every group gets a material block with the fixed ambient, diffuse and specular
                // lines, textured or not.
                mtlWriter.WriteLine(MeshCodec.FileFormatPersistant._OBJ_TOKEN_NEWMTL + materialName);
                mtlWriter.WriteLine(MeshCodec.FileFormatPersistant._OBJ_MTL_AMBIENT);
                mtlWriter.WriteLine(MeshCodec.FileFormatPersistant._OBJ_MTL_DIFFUSE);
                mtlWriter.WriteLine(MeshCodec.FileFormatPersistant._OBJ_MTL_SPECULAR);

                if (hasTexture)
                {
                    // One group uses the .obj name alone; with several groups the separator and
                    // index are added so texture files don't overwrite each other.
                    string textureName = baseName + (vertices.Length == 1 ? string.Empty : OBJ_TEXTURE_SEPARATOR + groupIndex.ToString(invariant)) + MeshCodec.FileFormatPersistant._FORMAT_JPEG;
                    // The JPEG bytes are written as given, replacing any file of that name.
                    File.WriteAllBytes(Path.Combine(objDirectory, textureName), jpgTextures[groupIndex]);
                    totalPayloadSize += jpgTextures[groupIndex].Length;
                    mtlWriter.WriteLine(MeshCodec.FileFormatPersistant._OBJ_MTL_MAP_KA + textureName);
                }

                for (int i = 0; i < vertices[groupIndex].Length; i++)
                {
                    Vector3 exportedVertex = vertices[groupIndex][i];
                    // Same axis change as the STL writer: (1, 2, 3) is written as (-3, 1, 2).
                    if (_modifRepereUnity)
                        exportedVertex = new Vector3(-exportedVertex.z, exportedVertex.x, exportedVertex.y);

                    writer.Write(MeshCodec.FileFormatPersistant._OBJ_TOKEN_VERTEX + exportedVertex.x.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + exportedVertex.y.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + exportedVertex.z.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant));

                    // colors may be null as a whole or per group; either way no colour is written.
                    Color[] vertexColors = colors != null ? colors[groupIndex] : null;
                    // Colours are appended only to vertex lines of untextured groups, as three
                    // numbers after the position; alpha is not written.
                    if (!hasTexture && vertexColors != null && vertexColors.Length != 0)
                    {
                        // A one-entry array paints every vertex the same; otherwise entry i
                        // belongs to vertex i, whose length ValidateMeshArrays has checked.
                        Color c = vertexColors[vertexColors.Length == 1 ? 0 : i];
                        float r = c.r, g = c.g, b = c.b;    // conversion float vers string en culture invariante (séparateur décimal ".")
                        writer.Write(MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + r.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + g.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + b.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant));
                    }

                    // The line ends here so the optional colour can share the vertex line.
                    writer.WriteLine();
                }

                if (hasTexture)
                {
                    // Validation guarantees one UV per vertex for textured groups, so UV i pairs
                    // with vertex i and shares its local index.
                    foreach (Vector2 uv in uvs[groupIndex])
                    {
                        writer.WriteLine(MeshCodec.FileFormatPersistant._OBJ_TOKEN_UV + uv.x.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + uv.y.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant));
                    }
                }

                // Faces are read three indices at a time; validation guarantees a multiple of 3
                // and indices inside the group.
                for (int t = 0; t < faces[groupIndex].Length; t += 3)
                {
                    writer.Write(MeshCodec.FileFormatPersistant._OBJ_TOKEN_FACE);

                    for (int c = 0; c < 3; c++)
                    {
                        // With the axis change the corners are taken in order 2, 1, 0 to keep face
                        // orientation, as in the STL writer.
                        int localFaceIndex = faces[groupIndex][t + (_modifRepereUnity ? 2 - c : c)];

                        // Local indices are shifted to global 1-based ones; e.g. if group 0 has 4
                        // vertices, local index 0 of group 1 is written as 5.
                        writer.Write(MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + (globalVertexIndex + localFaceIndex).ToString(invariant));
                        // The UV index has its own counter because untextured groups add no UV
                        // lines, so it can fall behind the vertex counter.
                        if (hasTexture)
                            writer.Write(MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + (globalUvIndex + localFaceIndex).ToString(invariant));
                    }

                    writer.WriteLine();
                }

                // Counters advance after the group so the next group's indices follow on; the UV
                // counter moves only for textured groups.
                globalVertexIndex += vertices[groupIndex].Length;
                if (hasTexture)
                    globalUvIndex += uvs[groupIndex].Length;
            }
        }

        // Sizes are read after both writers are disposed, so all buffered text is included.
        return totalPayloadSize + new FileInfo(path_obj).Length + new FileInfo(path_mtl).Length;
    }

    /// <summary>
    /// Requires at least one group and one faces array per group; uvs, jpgTextures and colors must
    /// each be null or have one entry per group.
    /// </summary>
    private static void ValidateMeshArrays(Vector3[][] vertices, int[][] faces, Vector2[][] uvs, byte[][] jpgTextures, Color[][] colors)
    {
        // && binds tighter than ||, so each optional array fails only when it is present with the
        // wrong length.
        if (vertices == null ||
            vertices.Length == 0 ||
            faces == null ||
            faces.Length != vertices.Length ||
            uvs != null && uvs.Length != vertices.Length ||
            jpgTextures != null && jpgTextures.Length != vertices.Length ||
            colors != null && colors.Length != vertices.Length)
        {
            throw new ArgumentException("Les tableaux OBJ doivent contenir un sous-tableau pour chaque objet");
        }

        for (int groupIndex = 0; groupIndex < vertices.Length; groupIndex++)
        {
            if (vertices[groupIndex] == null ||
                faces[groupIndex] == null ||
                faces[groupIndex].Length % 3 != 0)
            {
                // Null vertices or faces for a group, or a face count that isn't a multiple of 3,
                // is rejected.
                throw new ArgumentException("Les faces OBJ doivent être regroupées par triangles");
            }

            // A texture requires exactly one UV per vertex of its group; a null or empty texture
            // imposes no UV rule.
            if (jpgTextures != null &&
                jpgTextures[groupIndex] != null &&
                jpgTextures[groupIndex].Length != 0 &&
                (uvs == null || uvs[groupIndex] == null || uvs[groupIndex].Length != vertices[groupIndex].Length))
            {
                throw new ArgumentException("Chaque texture OBJ nécessite un UV par sommet de son objet");
            }

            // A colour array may be null, empty, a single uniform colour or one per vertex; any
            // other length throws.
            if (colors != null &&
                colors[groupIndex] != null &&
                colors[groupIndex].Length != 0 &&
                colors[groupIndex].Length != 1 &&
                colors[groupIndex].Length != vertices[groupIndex].Length)
            {
                throw new ArgumentException("Les couleurs OBJ doivent être uniformes ou associées à chaque sommet de l'objet");
            }

            // Each index must address a vertex of its own group, since the writers rebase indices
            // per group; with 4 vertices, valid indices are 0 to 3.
            foreach (int faceIndex in faces[groupIndex])
            {
                if (faceIndex < 0 || faceIndex >= vertices[groupIndex].Length)
                    throw new ArgumentException("Une face OBJ référence un sommet inexistant");
            }
        }
    }


    /// <summary>
    /// CloseOutput = false leaves the entry stream open when the XmlWriter is disposed so its own
    /// using closes it; UTF-8 has no BOM, and CheckCharacters = false lets characters invalid in
    /// XML pass unchecked.
    /// </summary>
    private static System.Xml.XmlWriterSettings CreateXmlSettings()
    {
        return new System.Xml.XmlWriterSettings
        {
            Indent = true,
            CloseOutput = false,
            CheckCharacters = false,
            NamespaceHandling = System.Xml.NamespaceHandling.Default,
            Encoding = new System.Text.UTF8Encoding(false)
        };
    }




    /// <summary>
    /// Sauvegarde en 3MF avec un seul objet.
    /// Le contenu du 3MF peut contenir plusieurs objets, et plusieurs opérations de transformation.
    /// Toutefois, les applications de visualisation telles que Windows 10 affichent uniquement le premier objet.
    /// </summary>
    /// <param name="vertices">vertices</param>
    /// <param name="triangles">index de triangle</param>
    /// <param name="title">Titre de l'objet</param>
    /// <param name="worldPosition">position x,y,z</param>
    /// <param name="scale">Mise à l'échelle de l'objet. La mise à l'échelle non uniforme n'est pas prise en charge.</param>
    /// <returns></returns>
    public static byte[] export3MF(Vector3[] vertices, int[] triangles, string title,
        Vector3 worldPosition, Vector3 scale, List<string> trianglesProperty_name = null,
        List<int[]> triangleProperty_values = null, List<string> lstMetadatasFilenames = null, List<byte[]> lstMetadatascontent = null)
    {
        // Builds the package in memory and returns a copy of the stream's bytes once writing is
        // done.
        using (var ms = new MemoryStream())
        {
            // Single meshes go through WriteModelPackage, which also writes triangle properties
            // and extra metadata files.
            WriteModelPackage(ms, vertices, triangles, title,
                worldPosition, scale, trianglesProperty_name, triangleProperty_values, lstMetadatasFilenames, lstMetadatascontent);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Same package written straight to a file; an empty path throws before any file is created.
    /// </summary>
    public static void export3MF(string cheminSortie, Vector3[] vertices, int[] triangles, string title,
        Vector3 worldPosition, Vector3 scale, List<string> trianglesProperty_name = null,
        List<int[]> triangleProperty_values = null, List<string> lstMetadatasFilenames = null, List<byte[]> lstMetadatascontent = null)
    {
        if (string.IsNullOrEmpty(cheminSortie))
            throw new System.ArgumentException("cheminSortie ne peut pas être null ou vide.");

        using (var fs = new FileStream(cheminSortie, System.IO.FileMode.Create,
            FileAccess.Write, FileShare.None, 1 << 20))
        {
            WriteModelPackage(fs, vertices, triangles, title,
                worldPosition, scale, trianglesProperty_name, triangleProperty_values, lstMetadatasFilenames, lstMetadatascontent);
        }
    }


    /// <summary>
    /// Sauvegarde en 3MF avec plusieurs objets.
    /// Le contenu du 3MF peut contenir plusieurs objets, et plusieurs opérations de transformation.
    /// Toutefois, les applications de visualisation telles que Windows 10 affichent uniquement le premier objet.
    /// </summary>
    /// <param name="position">position x,y,z</param>
    /// <param name="scale">Mise à l'échelle de l'objet. La mise à l'échelle non uniforme n'est pas prise en charge.</param>
    /// <returns></returns>
    public static byte[] export3MF(Vector3[][] vertices, int[][] triangles, string[] title,
    Vector3 worldPosition, Vector3 scale,
    List<string>[] trianglesProperty_name = null,
    List<int[]>[] triangleProperty_values = null, List<string> lstMetadatasFilenames = null, List<byte[]> lstMetadatascontent = null)
    {
        // Multi-object variant in memory; WriteArchive receives one vertex and triangle array per
        // object plus per-object titles and properties.
        using (var ms = new MemoryStream())
        {
            WriteArchive(ms, vertices, triangles, title, worldPosition, scale, trianglesProperty_name, triangleProperty_values, lstMetadatasFilenames, lstMetadatascontent);
            return ms.ToArray();
        }
    }


    /// <summary>
    /// File variant of the multi-object package, closed by the using block after WriteArchive
    /// returns.
    /// </summary>
    public static void export3MF(string cheminSortie, Vector3[][] vertices, int[][] triangles, string[] title,
    Vector3 worldPosition, Vector3 scale,
    List<string>[] trianglesProperty_name = null,
    List<int[]>[] triangleProperty_values = null, List<string> lstMetadatasFilenames = null, List<byte[]> lstMetadatascontent = null)
    {
        if (string.IsNullOrEmpty(cheminSortie))
            throw new System.ArgumentException("cheminSortie ne peut pas être null ou vide.");

        using (var fs = new FileStream(cheminSortie, System.IO.FileMode.Create,
                FileAccess.Write, FileShare.None, 1 << 20))
        {
            WriteArchive(fs, vertices, triangles, title, worldPosition, scale, trianglesProperty_name, triangleProperty_values, lstMetadatasFilenames, lstMetadatascontent);
        }
    }

    /// <summary>
    /// Export .3mf avec textures et UVS ou couleurs
    /// </summary>
    /// <param name="path"></param>
    /// <param name="vertices"></param>
    /// <param name="triangles"></param>
    /// <param name="uvs"></param>
    /// <param name="jpgTexture"></param>
    /// <param name="colors"></param>
    /// <param name="title"></param>
    /// <param name="worldPosition"></param>
    /// <param name="scale"></param>
    public static void export3MF(string path, Vector3[] vertices, int[] triangles, Vector2[] uvs, byte[] jpgTexture,
        Color[] colors, string title, Vector3 worldPosition, Vector3 scale)
    {
        // The mesh is wrapped into one-object arrays, so it gets the ids of the i = 0 case below:
        // object 1, property group 2, texture 3.
        export3MF(path,
              new[] { vertices },
              new[] { triangles },
              new[] { uvs },
              new[] { jpgTexture },
              new[] { colors },
              new[] { title },
              worldPosition,
              scale);
    }

    /// <summary>
    /// Validates, writes the manifest entries, streams the model XML with one resource set per
    /// object, adds one build item per object, then appends the JPEG entries and closes the
    /// package.
    /// </summary>
    public static void export3MF(string path, Vector3[][] vertices, int[][] triangles, Vector2[][] uvs, byte[][] jpgTextures,
        Color[][] colors, string[] titles, Vector3 worldPosition, Vector3 scale)
    {
        // Same validation as the OBJ writer: each textured object has one UV per vertex, and
        // colours are uniform or per vertex.
        ValidateMeshArrays(vertices, triangles, uvs, jpgTextures, colors);
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var textureArchiveEntries = new System.Collections.Generic.List<string>();
        var textureContentTypes = new System.Collections.Generic.List<string>();
        // Texture entry names are gathered first because the manifest listing them is written
        // before the model.
        for (int i = 0; i < vertices.Length; i++)
        {
            if (jpgTextures != null && jpgTextures[i] != null && jpgTextures[i].Length != 0)
            {
                textureArchiveEntries.Add(MeshCodec.FileFormatPersistant._3MF_TEXTURE_PREFIX + i.ToString(invariant) + MeshCodec.FileFormatPersistant._FORMAT_JPEG);
                textureContentTypes.Add(MeshCodec.FileFormatPersistant._CONTENT_TYPE_JPEG);
            }
        }

        using (var file = new FileStream(path, System.IO.FileMode.Create,
            FileAccess.Write, FileShare.None, 1 << 20))
        {
            var package = new MeshCodec.PackageWriter(file);
            package.WriteEntry(MeshCodec.FileFormatPersistant._3MF_CORE_PROPERTIES_PART_NAME, TextEncoding.GetBytes(BuildManifestXml(new List<string> { MeshCodec.FileFormatPersistant._CONTENT_TYPE_JPEG }, new List<string> { MeshCodec.FileFormatPersistant._FORMAT_JPEG })));
            string content = MeshCodec.FileFormatPersistant._3MF_CORE_PROPERTIES_HEADER_XML;
            package.WriteEntry(MeshCodec.FileFormatPersistant._3MF_CORE_PROPERTIES_PATH, TextEncoding.GetBytes(content));
            // The texture manifest entry is written only when at least one object has a texture.
            if (textureArchiveEntries.Count > 0)
            {
                package.WriteEntry(MeshCodec.FileFormatPersistant._3MF_RELS_PART_NAME, TextEncoding.GetBytes(BuildManifestXml(textureArchiveEntries, textureContentTypes)));
            }

            // Both usings must end before the texture entries are added, so the XML is flushed and
            // the model entry closed first.
            using (var modelstream = package.BeginEntry(MeshCodec.FileFormatPersistant._3MF_MODEL_PART_NAME))
            using (var writer = System.Xml.XmlWriter.Create(modelstream, CreateXmlSettings()))
            {
                writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_MODEL_ELEMENT, MeshCodec.FileFormatPersistant._3MF_EMPTY);
                writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_UNIT_ATTRIBUTE, MeshCodec.FileFormatPersistant._3MF_UNIT_METER);
                writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_XML_NAMESPACE_PREFIX, TextEncoding.GetString(MeshCodec.FileFormatPersistant._3MF_XML_LANG_ATTRIBUTE), null, MeshCodec.FileFormatPersistant._3MF_CORE_NAMESPACE);
                writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_SPEC_NAMESPACE_PREFIX, TextEncoding.GetString(MeshCodec.FileFormatPersistant._3MF_XML_LANG_ATTRIBUTE));
                writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_RESOURCES_ELEMENT, MeshCodec.FileFormatPersistant._3MF_EMPTY);
                for (int i = 0; i < vertices.Length; i++)
                {
                    bool hasTexture = jpgTextures != null && jpgTextures[i] != null && jpgTextures[i].Length != 0;
                    Color[] colorSet = colors != null ? colors[i] : null;
                    // Ids follow a three-per-object scheme: object 3i+1, property group 3i+2,
                    // texture 3i+3; e.g. i = 1 uses 4, 5 and 6. Objects with neither texture nor
                    // colours get 0 and no group.
                    int materialId = hasTexture || colorSet != null && colorSet.Length != 0 ? 3 * i + 2 : 0;
                    if (hasTexture)
                    {
                        // The texture element points at the same entry name gathered earlier and
                        // wraps in both U and V.
                        writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_XML_NAMESPACE_PREFIX, MeshCodec.FileFormatPersistant._3MF_TEXTURE2D_ELEMENT, MeshCodec.FileFormatPersistant._3MF_SPEC_NAMESPACE_PREFIX);
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_ID_ATTRIBUTE, (3 * i + 3).ToString(invariant));
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_PATH_ATTRIBUTE, MeshCodec.FileFormatPersistant._3MF_TEXTURE_PREFIX + i.ToString(invariant) + MeshCodec.FileFormatPersistant._FORMAT_JPEG);
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_CONTENT_TYPE_ATTRIBUTE, MeshCodec.FileFormatPersistant._CONTENT_TYPE_JPEG);
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_TILESTYLEU_ATTRIBUTE, MeshCodec.FileFormatPersistant._3MF_TILESTYLE_WRAP);
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_TILESTYLEV_ATTRIBUTE, MeshCodec.FileFormatPersistant._3MF_TILESTYLE_WRAP);
                        writer.WriteEndElement();

                        writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_XML_NAMESPACE_PREFIX, MeshCodec.FileFormatPersistant._3MF_TEXTURE2D_GROUPS_ELEMENT, MeshCodec.FileFormatPersistant._3MF_SPEC_NAMESPACE_PREFIX);
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_ID_ATTRIBUTE, materialId.ToString(invariant));
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_TEXTUREID_ATTRIBUTE, (3 * i + 3).ToString(invariant));
                        // One coordinate per vertex in vertex order, so a vertex's property index
                        // equals its vertex index.
                        foreach (Vector2 uv in uvs[i])
                        {
                            writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_XML_NAMESPACE_PREFIX, MeshCodec.FileFormatPersistant._3MF_TEX2COORD_ELEMENT, MeshCodec.FileFormatPersistant._3MF_SPEC_NAMESPACE_PREFIX);
                            writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_FIRSTU_ATTRIBUTE, uv.x.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant));
                            writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_FIRSTV_ATTRIBUTE, uv.y.ToString(MeshCodec.FileFormatPersistant._FORMAT_NUMBER_DEFAULT, invariant));
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }
                    else if (materialId > 0)
                    {
                        // Reached for untextured objects with colours: one colour entry per
                        // vertex, repeating the single colour when only one is given.
                        writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_XML_NAMESPACE_PREFIX, MeshCodec.FileFormatPersistant._3MF_COLORGROUP_ELEMENT, MeshCodec.FileFormatPersistant._3MF_SPEC_NAMESPACE_PREFIX);
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_ID_ATTRIBUTE, materialId.ToString(invariant));
                        for (int j = 0; j < vertices[i].Length; j++)
                        {
                            // The Color to Color32 cast turns each 0..1 channel into a byte, e.g.
                            // 0.5 becomes 128; channels are written in r, g, b, a order after the
                            // prefix.
                            Color32 vertexColor = (Color32)colorSet[colorSet.Length == 1 ? 0 : j];
                            writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_XML_NAMESPACE_PREFIX, MeshCodec.FileFormatPersistant._3MF_COLOR_ELEMENT, MeshCodec.FileFormatPersistant._3MF_SPEC_NAMESPACE_PREFIX);
                            writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_COLOR_ELEMENT, MeshCodec.FileFormatPersistant._3MF_COLOR_PREFIX + vertexColor.r.ToString(MeshCodec.FileFormatPersistant._3MF_COLOR_COMPONENT_FORMAT) + vertexColor.g.ToString(MeshCodec.FileFormatPersistant._3MF_COLOR_COMPONENT_FORMAT) + vertexColor.b.ToString(MeshCodec.FileFormatPersistant._3MF_COLOR_COMPONENT_FORMAT) + vertexColor.a.ToString(MeshCodec.FileFormatPersistant._3MF_COLOR_COMPONENT_FORMAT));
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    // The object element follows its property groups, which it references by id.
                    writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_OBJECT_ELEMENT, MeshCodec.FileFormatPersistant._3MF_EMPTY);
                    writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_ID_ATTRIBUTE, (3 * i + 1).ToString(invariant));
                    writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_TYPE_ATTRIBUTE, MeshCodec.FileFormatPersistant._3MF_TYPE_MODEL);
                    // The name attribute is written only for a non-empty title at that index.
                    if (titles != null && i < titles.Length && !string.IsNullOrEmpty(titles[i]))
                        writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_NAME_ATTRIBUTE, titles[i]);
                    System.Xml.XmlWriter objectWriter = writer;
                    // materialId is handed to WriteMesh, 0 for objects with no property group.
                    WriteMesh(ref objectWriter, vertices[i], triangles[i], null, null, invariant, materialId);
                    writer.WriteEndElement();
                }

                // Closes resources; the build section follows with one item per object.
                writer.WriteEndElement();
                writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_BUILD_ELEMENT, MeshCodec.FileFormatPersistant._3MF_EMPTY);
                // Position gets the same axis change as vertices, while scale is only reordered:
                // position (1, 2, 3) becomes (-3, 1, 2) and scale (1, 2, 3) becomes (3, 1, 2).
                if (_modifRepereUnity)
                {
                    worldPosition = new Vector3(-worldPosition.z, worldPosition.x, worldPosition.y);
                    scale = new Vector3(scale.z, scale.x, scale.y);
                }
                // Every item uses the same transform built from the one scale and position, so all
                // objects are placed together.
                for (int i = 0; i < vertices.Length; i++)
                {
                    writer.WriteStartElement(MeshCodec.FileFormatPersistant._3MF_ITEM_ELEMENT, MeshCodec.FileFormatPersistant._3MF_EMPTY);
                    writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_OBJECTID_ATTRIBUTE, (3 * i + 1).ToString(invariant));
                    writer.WriteAttributeString(MeshCodec.FileFormatPersistant._3MF_TRANSFORM_ATTRIBUTE, scale.x.ToString(invariant) + MeshCodec.FileFormatPersistant._3MF_TRANSFORM_SEPARATOR + scale.y.ToString(invariant) + MeshCodec.FileFormatPersistant._3MF_TRANSFORM_SEPARATOR + scale.z.ToString(invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + worldPosition.x.ToString(invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + worldPosition.y.ToString(invariant) + MeshCodec.FileFormatPersistant._OBJ_SEPARATOR + worldPosition.z.ToString(invariant));
                    writer.WriteEndElement();
                }

                // Closes build, then model; the XmlWriter is flushed when its using block disposes
                // it.
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // Texture data is stored after the model, under the textures folder, only for objects
            // with a non-empty JPEG.
            for (int i = 0; i < vertices.Length; i++)
            {
                if (jpgTextures != null && jpgTextures[i] != null && jpgTextures[i].Length != 0)
                    package.WriteEntry(MeshCodec.FileFormatPersistant._3MF_TEXTURES_FOLDER + MeshCodec.FileFormatPersistant._3MF_TEXTURE_PREFIX + i.ToString(invariant) + MeshCodec.FileFormatPersistant._FORMAT_JPEG, jpgTextures[i]);
            }

            package.Close();
        }
    }

    /// <summary>
    /// Writes a single-object package in a fixed order: first entry, model XML, metadata config
    /// entry, the caller's extra files, then Close. BuildContentTypesXml runs first because its
    /// three flags, derived from the metadata file names, feed BuildRelsXml.
    /// </summary>
    private static void WriteModelPackage(Stream stream, Vector3[] vertices, int[] triangles, string title, Vector3 worldPosition, Vector3 scale, System.Collections.Generic.List<string> trianglesProperty_name, System.Collections.Generic.List<int[]> triangleProperty_values, System.Collections.Generic.List<string> lstMetadatasFilenames, System.Collections.Generic.List<byte[]> lstMetadatascontent)
    {
        string optContentType;
        bool hasTextureMetadata, hasPngMetadata, hasBinaryMetadata;
        optContentType = BuildContentTypesXml(lstMetadatasFilenames, out hasTextureMetadata, out hasPngMetadata, out hasBinaryMetadata);
        string zipHeader = BuildRelsXml(lstMetadatasFilenames, hasTextureMetadata, hasPngMetadata, hasBinaryMetadata);
        var package = new MeshCodec.PackageWriter(stream);
        package.WriteEntry(MeshCodec.FileFormatPersistant._3MF_CONTENT_TYPES_PATH, TextEncoding.GetBytes(zipHeader));
        // The model stream and its XmlWriter are disposed before the next entry is written.
        using (var modelstream = package.BeginEntry(MeshCodec.FileFormatPersistant._3MF_MODEL_PATH))
        using (var writer = System.Xml.XmlWriter.Create(modelstream, CreateXmlSettings()))
        {
            WriteModelXml(writer, vertices, triangles, title, worldPosition, scale, trianglesProperty_name, triangleProperty_values);
        }
        package.WriteEntry(MeshCodec.FileFormatPersistant._3MF_METADATA_CONFIG_PATH, TextEncoding.GetBytes(optContentType));
        // Extra files come from the two parallel lists of names and contents.
        WriteExtraEntries(package, lstMetadatasFilenames, lstMetadatascontent);
        package.Close();
    }
}

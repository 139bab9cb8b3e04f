/*
 * Gathers the conversion code this class uses around OSH mesh files. Byte-array headers are parsed
 * into named fields, with an "osh2" fallback when no header text can be found. Textures move
 * between raw bytes, JPEG bytes and Unity Texture2D objects, and meshes move between OSH5, OBJ,
 * STL and the older OSH2 writer through Read, ReadObj, Write and the export helpers of the class.
 * Coordinates are mapped between the world frame and the Unity frame, with triangle winding
 * reversed to match. Data is gzip-compressed behind an uncompressed prefix, and binary STL
 * triangle records are read into deduplicated vertex and index arrays. The class-wide flag
 * _modifRepereUnity decides whether osh5_to_obj and both STL readers apply the axis change, and
 * Read_header also stores the buffer length in nb_octets_forme_lue.
 */
using netDxf.Entities;
using LightBuzz.Jpeg;
using System.Collections.Generic;
using System;
using System.IO.Compression;
using System.Text;
using System.IO;
using System.Linq;
using UnityEngine;
using System.Globalization;
using System.Net.Http;

namespace cyveTra
{
    public static partial class GtkMeshOSHAlgorithm
    {

        #region GTK - OSH 

        /// <summary>
        /// Returns the transpose of mat_in: element mij of the result is element mji of the input.
        /// The diagonal stays in place, and the input's last column m03, m13, m23 becomes the
        /// result's bottom row m30, m31, m32.
        /// </summary>
        private static Matrix4x4 Transpose_osh(Matrix4x4 mat_in)
        {
            return new Matrix4x4
            {
                m00 = mat_in.m00,
                m01 = mat_in.m10,
                m02 = mat_in.m20,
                m03 = mat_in.m30,

                m10 = mat_in.m01,
                m11 = mat_in.m11,
                m12 = mat_in.m21,
                m13 = mat_in.m31,

                m20 = mat_in.m02,
                m21 = mat_in.m12,
                m22 = mat_in.m22,
                m23 = mat_in.m32,

                m30 = mat_in.m03,
                m31 = mat_in.m13,
                m32 = mat_in.m23,
                m33 = mat_in.m33
            };
        }

        /// <summary>
        /// Expands a zip archive held in memory into two parallel lists in archive entry order:
        /// fileNames[i] holds an entry's full path and fileContent[i] its decompressed bytes. An
        /// entry with no data gives an empty array.
        /// </summary>
        public static void unzip(byte[] zip, out List<string> fileNames, out List<byte[]> fileContent)
        {
            fileNames = new List<string>();
            fileContent = new List<byte[]>();
            // unzip decompression
            using (MemoryStream zipStream = new MemoryStream(zip))

            using (var archive = new ZipArchive(zipStream))
            {

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // looping through files
                    using (Stream stream = entry.Open())
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        fileNames.Add(entry.FullName);

                        // Entry streams are copied in 4096-byte chunks into a growing MemoryStream
                        // until Read returns 0, and ToArray keeps only the bytes written. For
                        // example, a 10000-byte entry takes reads of 4096, 4096 and 1808 bytes.
                        MemoryStream output = new MemoryStream();
                        byte[] buffer = new byte[4096];
                        int byteRead = 0;
                        while ((byteRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            output.Write(buffer, 0, byteRead);
                        }
                        fileContent.Add(output.ToArray());
                    }
                }

            }
        }

        /// <summary>
        /// Read only data 
        /// </summary>
        /// <param name="path"></param>
        public static void Read_header(string path, out int nb_formes,
                                                out string AppName,
                                                   out string type,
                                                   out string side,
                                                   out int versionOSH,
                                                   out DateTime date,
                                                   out string commentaires)
        {
            // When the file exists, its whole content is loaded and parsed by the byte-array
            // overload. Otherwise every output gets a sentinel that callers can test for: zero
            // shapes, empty strings, version −1, the date 1 January 1000 and the comment text
            // "[FILE DOESN'T EXIST]".
            if (File.Exists(path))
            {
                Read_header(File.ReadAllBytes(path),
                                 out nb_formes,
                                  out AppName,
                                  out type,
                                  out side,
                                  out versionOSH,
                                  out date,
                                  out commentaires);
            }
            else
            {
                nb_formes = 0;

                AppName = "";
                type = "";
                side = "";
                versionOSH = -1;
                date = new DateTime(1000, 1, 1);
                commentaires = "[FILE DOESN'T EXIST]";
            }
        }


        /// <summary>
        /// Parses an OSH header from a buffer: a 32-bit value at offset 0, the shape count at
        /// offset 4, then a 32-bit text length, one flag byte that is read and discarded, and that
        /// many bytes of UTF-8 text. Read_header_content splits that text into the named outputs.
        /// When the text cannot be located, the buffer is treated as osh2: header text "osh2", one
        /// shape and version 2.
        /// </summary>
        public static void Read_header(byte[] BYTES_IN, out int nb_formes,
                                      out string AppName,
                                          out string type,
                                          out string side,
                                          out int versionOSH,
                                          out DateTime date,
                                          out string commentaires)
        {
            // Side effect: the buffer length is stored in the class-wide field
            // nb_octets_forme_lue, where other members of the class read it.
            nb_octets_forme_lue = BYTES_IN.Length;



            int _read_index_courant = 0;
            int _string_lenght = 0;

            _read_index_courant = 0;
            uint _read_octet_entete = 0;
            int _nb_formes = 0;
            string _contenu_header;
            //nb_formes
            _read_octet_entete = ByteArrayToUInt32_fast(BYTES_IN, _read_index_courant);
            // The value read at offset 0 is kept in _read_octet_entete. When it equals the total
            // buffer length, the buffer is taken as the layout handled by the first branch below.
            _read_index_courant = _read_index_courant + 4;

            // A stored shape count of zero becomes one. Any other value passes through as stored.
            _nb_formes = (int)ByteArrayToUInt32_fast(BYTES_IN, _read_index_courant);
            if (_nb_formes == 0)
                _nb_formes = 1;
            _read_index_courant = _read_index_courant + 4;



            // Everything from the text length onward is inside this try. Any exception while
            // reading it, such as a negative length or one running past the buffer end so that
            // GetString throws, lands in the catch and yields the osh2 values instead of
            // propagating. The two reads above the try are not covered by it.
            try
            {
                // Old format OSH
                if (_read_octet_entete == Convert.ToUInt32(BYTES_IN.Length))
                {

                    // Example: a 120-byte buffer whose first four bytes hold 120 reads its text
                    // length at offset 8, skips the flag byte at 12 and decodes the text from
                    // offset 13.
                    _string_lenght = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                    _read_index_courant = _read_index_courant + 4;


                    // pas compris ce champs, compression ?
                    ByteArrayToBool_fast(BYTES_IN, _read_index_courant);
                    // The flag byte's value is not used; only the index step matters, so the text
                    // starts one byte after the length field.
                    _read_index_courant++;


                    // Contenu du header
                    _contenu_header = encoderUTF8.GetString(BYTES_IN, _read_index_courant, _string_lenght);
                    _read_index_courant += _string_lenght;

                }
                else
                {

                    // Old format OSH
                    //int exceptionnelle
                    if (_read_index_courant < BYTES_IN.Length - 4)
                    {
                        // Reached only by buffers longer than 12 bytes whose first value differs
                        // from their length. Buffers of 12 bytes or fewer go straight to the osh2
                        // values in the else below.
                        _string_lenght = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        // Exception arrive quand on écrit string_length sur 4 octets alors que 
                        // l'enregistrement a été
                        if (_string_lenght > BYTES_IN.Length * 0.75f)
                        {
                            // A length at offset 8 larger than three quarters of the buffer is not
                            // used. The length is reread from offset 0 instead, so the flag byte
                            // sits at offset 4 and the text starts at offset 5. Example: in a
                            // 100-byte buffer, a value of 80 at offset 8 exceeds 75, so the length
                            // comes from offset 0.
                            _read_index_courant = 0;

                            _string_lenght = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                            _read_index_courant = _read_index_courant + 4;
                        }

                        ByteArrayToBool_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant++;

                        // The text is decoded only when its length is below the buffer length; a
                        // larger length switches to osh2. This test ignores the bytes that come
                        // before the text, so a length that still runs past the end throws inside
                        // GetString and reaches the catch, with the same osh2 result.
                        if (_string_lenght < BYTES_IN.Length)
                        {
                            // Contenu du header
                            _contenu_header = encoderUTF8.GetString(BYTES_IN, _read_index_courant, _string_lenght);
                        }
                        else
                        {
                            //assigne valeur pour déclaration d'un osh2                        
                            _contenu_header = "osh2";
                            versionOSH = 2;
                            _nb_formes = 1;
                        }

                    }
                    else
                    {
                        //assigne valeur pour déclaration d'un osh2                        
                        _contenu_header = "osh2";
                        versionOSH = 2;
                        _nb_formes = 1;
                    }
                }
            }
            catch
            {
                //assigne valeur pour déclaration d'un osh2                        
                _contenu_header = "osh2";
                versionOSH = 2;
                _nb_formes = 1;
            }
            // The shape count is the one read at offset 4 unless a fallback above forced it to
            // one.
            nb_formes = _nb_formes;


            // The content parser resets versionOSH and only the header text can set it; "osh2"
            // has no "Version=" line, so the fallbacks' version 2 is given back after it.
            Read_header_content(_contenu_header,
                  out AppName, out type, out side, out versionOSH, out date, out commentaires);
            if (_contenu_header == "osh2")
                versionOSH = 2;




        }

        /// <summary>
        /// Splits header text into lines on '\n' and each line on '='. A line with exactly one '='
        /// and a trimmed key of Version, AppName, Type, Side, Date or File fills the matching
        /// output with its trimmed value, and other keys of that form are dropped. Lines with no
        /// '=' or with several are concatenated into commentaires with no separator.
        /// </summary>
        private static void Read_header_content(string contenu_header,
                                                out string AppName,
                                                    out string type,
                                                    out string side,
                                                    out int versionOSH,
                                                    out DateTime date,
                                                    out string commentaires)
        {
            // Only '\n' splits lines, so with "\r\n" line endings each line keeps its '\r'. Trim
            // removes it from keys and values, but comment lines keep it.
            string[] lignes = contenu_header.Split('\n');

            // These defaults are the same sentinels the path overload uses for a missing file.
            // They remain for every field no line sets.
            AppName = "";
            type = "";
            side = "";
            versionOSH = -1;
            date = new DateTime(1000, 1, 1);


            // Version is parsed with the invariant culture and NumberStyles.Float, which accept
            // surrounding whitespace and a leading sign, so the result does not depend on the
            // machine's culture.
            CultureInfo culInfo = CultureInfo.InvariantCulture;
            NumberStyles style = NumberStyles.Float;

            StringBuilder construction_commentaires = new StringBuilder();
            string fichier_texture = "";

            // Example: "AppName= Scan \nVersion=5\nFile=tex.jpg\nSide=L\nfree text" gives AppName
            // "Scan" and version 5. After the File line every line, including "Side=L", goes to
            // the comment branch, so commentaires is "Side=Lfree text" and side stays empty.
            for (int i = 0; i < lignes.Length; i++)
            {
                string[] valeurs = lignes[i].Split('=');
                // A non-empty File value ends key parsing for all later lines. "File=" with
                // nothing after it does not, because the trimmed value has length zero.
                if (valeurs.Length == 2 && fichier_texture.Length == 0)
                {
                    valeurs[0] = valeurs[0].Trim();

                    switch (valeurs[0])
                    {
                        case "Version":
                            // int.TryParse sets versionOSH to 0 when it fails, so an unparsable
                            // Version line gives 0 and not the −1 default. As with every key, a
                            // later line overrides an earlier one.
                            int.TryParse(valeurs[1].Trim(), style, culInfo, out versionOSH);
                            break;

                        case "AppName":

                            AppName = valeurs[1].Trim();

                            break;

                        case "Type":
                            type = valeurs[1].Trim();

                            break;
                        case "Side":
                            side = valeurs[1].Trim();

                            break;
                        case "Date":
                            // The exact pattern is year-month-day, an underscore, then
                            // hours:minutes:seconds.milliseconds. If it does not match, a general
                            // parse with the current culture is tried. If both fail, date is
                            // DateTime.MinValue rather than the year-1000 default.
                            if (!DateTime.TryParseExact(valeurs[1].Trim(), "yyyy'-'MM'-'dd'_'HH':'mm':'ss'.'fff''", null, System.Globalization.DateTimeStyles.None, out date))
                                DateTime.TryParse(valeurs[1].Trim(), out date);
                            break;
                        case "File":
                            fichier_texture = valeurs[1].Trim();
                            break;
                    }
                }
                else
                {
                    // An empty line splits into a single part, so this condition holds for every
                    // line that reaches it. Appending an empty string adds nothing, so in effect
                    // every non-empty line not handled as a key is kept.
                    if (!string.IsNullOrEmpty(lignes[i]) || valeurs.Length != 2)
                    {
                        construction_commentaires.Append(lignes[i]);
                    }
                }

            }

            commentaires = construction_commentaires.ToString();
        }






        /// <summary>
        /// Exporte une texture RGB24 en byte sous format Jpg.
        /// </summary>
        /// <param name="RawDatas"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="quality"></param>
        /// <returns>Image jpg</returns>
        public static byte[] GetJpgtexture(byte[] RawDatas, int width, int height, float quality = 0.75f)
        {
            {

                // Null or empty data, or a size that is not positive, returns an empty array
                // instead of throwing; callers can test for Length == 0.
                if (RawDatas == null || RawDatas.Length == 0 || height <= 0 || width <= 0)
                    return new byte[0];

                // Chroma is stored with 4:2:0 subsampling, one colour sample per 2×2 block of
                // pixels. The encoder is disposed as soon as Encode returns.
                JpegEncoder encoder = new JpegEncoder();

                // RGB24 bytes (width*height*3) are declared RGB, any other length RGBA32, as a
                // texture read back by this class holds. The vertical flip turns Unity's bottom-up
                // rows into top-down JPEG rows.
                byte[] jpgDatas = encoder.Encode(RawDatas, width, height, quality,
                              RawDatas.Length == width * height * 3 ? PixelFormat.RGB : PixelFormat.RGBA,
                              Flag.BOTTOMUP,
                              Subsampling.Samp420);

                encoder.Dispose();
                return jpgDatas;
            }
        }


        /// <summary>
        /// Export une texture Unity en byte sous format jpge. La texture doit être encodé avec le format
        /// RGB24. Le GL.Invert object (changement de repère opengl -> d3d) est inversé lors de la convertion.
        /// </summary>
        /// <param name="texture_unity"></param>
        /// <param name="quality"></param>
        /// <returns>Image jpg</returns>
        public static byte[] GetJpgtexture(Texture2D texture_unity, float quality = 0.75f)
        {

            // A null texture gives the same empty array as invalid raw data. The byte-array
            // overload chooses RGB only for exactly width*height*3 bytes: a 256×256 RGB24 texture
            // has 196608 bytes and is encoded as RGB, and any other length is encoded as RGBA.
            if (texture_unity == null)
                return new byte[0];

            // Prétraitement de la texture pour que la librairie puisse l'enregistrer.
            byte[] jpgDatas = GetJpgtexture(texture_unity.GetRawTextureData(),
                                                          texture_unity.width, texture_unity.height, quality);

            return jpgDatas;
        }


        /// <summary>
        /// Retourne un image RGBA32 (8 bits per channel)
        /// </summary>
        /// <param name="jpg_datas"></param>
        /// <returns></returns>
        public static Texture2D GetUnityTexture_fromJpgDatas(byte[] jpg_datas)
        {
            // Null or empty input returns null and not a texture.
            if (jpg_datas == null || jpg_datas.Length == 0)
                return null;

            JpegDecoder decoder = new JpegDecoder();

            int width;
            int height;
            // The decoder returns the rows bottom-up, the order Unity expects, whatever the flag.
            byte[] texture_datas = decoder.Decode(jpg_datas, PixelFormat.RGBA, default(Flag), out width, out height);

            decoder.Dispose();

            // The texture is created as RGBA32 without mipmaps to match the decoder's four bytes
            // per pixel. Apply uploads the loaded bytes so the texture can be rendered, and each
            // call creates a new Texture2D.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(texture_datas);
            texture.Apply();

            return texture;

        }

        public static Texture2D GetUnityTexture_fromRawDatas(byte[] raw_datas, int width, int height)
        {
            if (raw_datas == null || raw_datas.Length == 0)
                return null;

            Texture2D texture;

            // The format is chosen from bytes per pixel: 4 gives RGBA32, 3 gives RGB24, 1 gives
            // R8, 2 gives RG16, and any other length falls back to RGBA32. Example: 16×8 with 384
            // bytes is 128 pixels × 3, so RGB24. A zero width or height makes the pixel count 0,
            // no ratio matches and RGBA32 is used.
            int nb_pix_tmp = (width * height);

            if (raw_datas.Length == nb_pix_tmp * 4)
                texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            else if (raw_datas.Length == nb_pix_tmp * 3)
                texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            else if (raw_datas.Length == nb_pix_tmp)
                texture = new Texture2D(width, height, TextureFormat.R8, false);
            else if (raw_datas.Length == nb_pix_tmp * 2)
                texture = new Texture2D(width, height, TextureFormat.RG16, false);
            else
                texture = new Texture2D(width, height, TextureFormat.RGBA32, false);


            texture.LoadRawTextureData(raw_datas);
            texture.Apply();

            return texture;

        }

        /// <summary>
        /// Reads vertices and triangle indices through Read with cle_enum.Libre and writes a text
        /// OBJ with one "v" line per vertex and one "f" line per triangle. Numbers use the
        /// invariant culture, so the decimal separator is '.' on every machine.
        /// </summary>
        public static void osh5_to_obj(string path_osh5_in, string path_obj_out)
        {

            CultureInfo culInfo = CultureInfo.InvariantCulture;
            Read(path_osh5_in, out Vector3[] tab_vertex_in, out int[] faces_in, cle_enum.Libre);
            // When the class-wide flag _modifRepereUnity is set, the vertices go through
            // Repere_unity_to_world before writing, which also reverses each triangle's winding.
            if (_modifRepereUnity)
                Repere_unity_to_world(ref tab_vertex_in, ref faces_in);

            StringBuilder construction = new StringBuilder();

            for (int i = 0; i < tab_vertex_in.Length; i++)
                construction.AppendLine("v " + tab_vertex_in[i].x.ToString(culInfo)
                                  + " " + tab_vertex_in[i].y.ToString(culInfo)
                                  + " " + tab_vertex_in[i].z.ToString(culInfo));

            // OBJ indices start at 1, so each zero-based index gets +1: triangle (0, 1, 2) is
            // written "f 1 2 3". Faces are taken three at a time, so the index array must hold a
            // multiple of three entries.
            for (int i = 0; i < faces_in.Length; i += 3)
                construction.AppendLine(string.Concat("f ", faces_in[i] + 1,
                                                    " ", faces_in[i + 1] + 1,
                                                    " ", faces_in[i + 2] + 1));




            File.WriteAllText(path_obj_out, construction.ToString());
        }


        /// <summary>
        /// Reads an OBJ through ReadObj and writes it as OSH5 through Write, passing only vertices
        /// and faces. The other data arguments are null, followed by true, cle_enum.Libre and an
        /// empty string.
        /// </summary>
        public static void Obj_to_osh5(string path_obj_in, string path_osh5_out)
        {
            ReadObj(path_obj_in, out Vector3[] tab_vertex_in, out int[] faces_in);

            Write(path_osh5_out, tab_vertex_in, faces_in, null, null, null, null, null, null, null, true, cle_enum.Libre, "");

        }

        /// <summary>
        /// Converts an OSH5 file to STL through exportSTL with no frame conversion, unlike
        /// osh5_to_obj.
        /// </summary>
        public static void osh5_to_stl(string path_osh5_in, string path_stl_out)
        {
            Read(path_osh5_in, out Vector3[] tab_vertex_in, out int[] faces_in, cle_enum.Libre);
            exportSTL(path_stl_out, tab_vertex_in, faces_in);
        }

        /// <summary>
        /// Uses the Read overload that also returns a dictionary of named Vector3 options and
        /// passes it with the mesh to exportOSH2_OLD.
        /// </summary>
        public static void osh5_to_osh2(string path_osh5_in, string path_osh2_out)
        {
            Read(path_osh5_in, out Vector3[] tab_vertex_in, out int[] faces_in, out Dictionary<string, Vector3> options_number_in, cle_enum.Libre);
            exportOSH2_OLD(path_osh2_out, tab_vertex_in, faces_in, options_number_in);
        }


        /// <summary>
        /// Reads the older file with the same options overload; the options go into the Write
        /// argument that Obj_to_osh5 leaves null.
        /// </summary>
        public static void Osh2_to_osh5(string path_osh2_in, string path_osh5_out)
        {
            Read(path_osh2_in, out Vector3[] tab_vertex_in, out int[] faces_in, out Dictionary<string, Vector3> options, cle_enum.Libre);
            Write(path_osh5_out, tab_vertex_in, faces_in, null, options, null, null, null, null, null, true, cle_enum.Libre, "");
        }

        #endregion



        /// <summary>
        /// Reading osh5 or obj file with unity repere
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="faces"></param>
        public static void Repere_world_to_unity(ref Vector3[] tab, ref int[] faces, bool recentrer_vertices_zero)
        {
            // Each vertex is mapped by (x, y, z) → (y, z, −x), so (1, 2, 3) becomes (2, 3, −1).
            // With recentring, the bounding box is measured on the mapped vertices in the same
            // pass, and its centre is subtracted in a second pass so the box ends up centred on
            // the origin.
            if (recentrer_vertices_zero)
            {
                // A faire en deux étapes, sinon le centrage est faux.
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 mean;

                for (int j = 0; j < tab.Length; j++)
                {
                    // Repere gauche
                    tab[j] = Repere_world_to_unity(ref tab[j]);

                    if (tab[j].x < min.x)
                        min.x = tab[j].x;
                    if (tab[j].y < min.y)
                        min.y = tab[j].y;
                    if (tab[j].z < min.z)
                        min.z = tab[j].z;

                    if (tab[j].x > max.x)
                        max.x = tab[j].x;
                    if (tab[j].y > max.y)
                        max.y = tab[j].y;
                    if (tab[j].z > max.z)
                        max.z = tab[j].z;
                }

                // Recentre objet
                mean.x = (min.x + max.x) * 0.5f;
                mean.y = (min.y + max.y) * 0.5f;
                mean.z = (min.z + max.z) * 0.5f;

                // The centre is the midpoint of the box, not the average of the vertices: with
                // mapped x running from 2 to 10 the centre is 6, and x spans −4 to 4 afterwards.
                // An empty array has nothing to shift.
                for (int i = 0; i < tab.Length; i++)
                {
                    tab[i].x -= mean.x;
                    tab[i].y -= mean.y;
                    tab[i].z -= mean.z;
                }
            }
            else
            {
                for (int j = 0; j < tab.Length; j++)
                {
                    // Repere gauche
                    tab[j] = Repere_world_to_unity(ref tab[j]);
                }
            }

            // The axis mapping has determinant −1, a mirror, so keeping the index order would turn
            // every face to the other side. Swapping the first and third index of each triple, for
            // example (0, 1, 2) → (2, 1, 0), restores the facing. The array length must be a
            // multiple of three, because the swap reads faces[j + 2].
            for (int j = 0; j < faces.Length; j += 3)
            {
                // On inverse l'ordre de la premiere et derniere valeur pour conserver la visualisation 
                // des triangles quand le repere en changé.
                int val = faces[j];
                faces[j] = faces[j + 2];
                faces[j + 2] = val;
            }
        }

        /// <summary>
        /// Pour exporter en world repere unit avec opengl
        /// </summary>
        /// <param name="tab"> tables des vertices</param>
        /// <param name="faces"> table des faces</param>
        public static void Repere_unity_to_world(ref Vector3[] tab, ref int[] faces)
        {
            // This is the inverse mapping, (x, y, z) → (−z, x, y): (2, 3, −1) comes back to (1, 2,
            // 3). It is a mirror too, so the same first/third swap follows, and both arrays are
            // changed in place.
            for (int j = 0; j < tab.Length; j++)
            {
                // Repere DROIT
                tab[j] = Repere_Unity_to_world(tab[j]);
            }

            for (int j = 0; j < faces.Length; j += 3)
            {
                // On inverse l'ordre de la premiere et derniere valeur pour conserver la visualisation 
                // des triangles quand le repere en changé.
                int val = faces[j];
                faces[j] = faces[j + 2];
                faces[j + 2] = val;
            }
        }

        public static void Repere_unity_to_world(Vector3[] tab_in, int[] faces_in, out Vector3[] tab_out, out int[] faces_out)
        {
            // Same mapping and winding reversal as the in-place overload, but written into new
            // arrays so the inputs stay unchanged; each reversed triple is written directly
            // instead of swapped.
            faces_out = new int[faces_in.Length];
            tab_out = new Vector3[tab_in.Length];

            for (int j = 0; j < tab_in.Length; j++)
            {
                // Repere DROIT
                tab_out[j] = Repere_Unity_to_world(ref tab_in[j]);
            }

            for (int j = 0; j < faces_in.Length; j += 3)
            {
                // On inverse l'ordre de la premiere et derniere valeur pour conserver la visualisation 
                // des triangles quand le repere est changé.
                faces_out[j] = faces_in[j + 2];
                faces_out[j + 1] = faces_in[j + 1];
                faces_out[j + 2] = faces_in[j];
            }
        }

        /// <summary>
        /// Maps vertices and per-vertex normals together. Null vertex or face arrays are treated as
        /// empty. Normals that are null or not one per vertex are replaced by zero vectors, so
        /// normales_out then holds only zeros but still matches tab_out in length.
        /// </summary>
        public static void Repere_unity_to_world(Vector3[] tab_in, int[] faces_in, Vector3[] normales_in, out Vector3[] tab_out, out int[] faces_out, out Vector3[] normales_out)
        {
            if (faces_in == null)
            {
                faces_in = new int[0];
            }
            if (tab_in == null)
            {
                tab_in = new Vector3[0];
            }
            if (normales_in == null || normales_in.Length != tab_in.Length)
            {
                normales_in = new Vector3[tab_in.Length];
            }
            faces_out = new int[faces_in.Length];
            tab_out = new Vector3[tab_in.Length];
            normales_out = new Vector3[normales_in.Length];
            unsafe
            {
                fixed (Vector3* tabInBase = tab_in)
                {
                    fixed (Vector3* tabOutBase = tab_out)
                    {
                        fixed (Vector3* normalsInBase = normales_in)
                        {
                            fixed (Vector3* normalsOutBase = normales_out)
                            {
                                // The mapping is orthogonal, so normals use the same formula as
                                // positions and keep their length. The four pointers advance in
                                // step, and because the normals here always have the vertex count,
                                // one end pointer bounds all of them. For empty arrays, src
                                // already equals end and the loop does not run.
                                int count = tab_in.Length;
                                Vector3* src = tabInBase;
                                Vector3* dst = tabOutBase;
                                Vector3* normalSrc = normalsInBase;
                                Vector3* normalDst = normalsOutBase;
                                Vector3* end = src + count;
                                while (src < end)
                                {
                                    (*dst).x = 0f - (*src).z;
                                    (*dst).y = (*src).x;
                                    (*dst).z = (*src).y;
                                    (*normalDst).x = 0f - (*normalSrc).z;
                                    (*normalDst).y = (*normalSrc).x;
                                    (*normalDst).z = (*normalSrc).y;
                                    src++;
                                    dst++;
                                    normalSrc++;
                                    normalDst++;
                                }
                            }
                        }
                    }
                }
                // Faces are copied three at a time with the first and third swapped; the source
                // pointer moves by 3 each step. The face count must be a multiple of three,
                // because each step reads srcFace[2].
                fixed (int* facesInBase = faces_in)
                {
                    fixed (int* facesOutBase = faces_out)
                    {
                        int faceCount = faces_in.Length;
                        int* srcFace = facesInBase;
                        int* dstFace = facesOutBase;
                        int* facesEnd = facesInBase + faceCount;
                        while (srcFace < facesEnd)
                        {
                            *dstFace = srcFace[2];
                            dstFace++;
                            *dstFace = srcFace[1];
                            dstFace++;
                            *dstFace = *srcFace;
                            dstFace++;
                            srcFace += 3;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps only vertex positions into a new array. With no faces involved, no winding change
        /// happens here.
        /// </summary>
        public static Vector3[] Repere_unity_to_world(Vector3[] tab_in)
        {
            Vector3[] tab_out = new Vector3[tab_in.Length];

            for (int j = 0; j < tab_in.Length; j++)
            {
                // Repere DROIT
                tab_out[j] = Repere_Unity_to_world(ref tab_in[j]);
            }

            return tab_out;
        }

        /// <summary>
        /// Moves the vertices so their axis-aligned bounding box is centred on the origin, with no
        /// frame change and the box's size unchanged. Example: y running from −1 to 5 gives a
        /// centre of 2, and y spans −3 to 3 afterwards.
        /// </summary>
        public static void Recentrer_vertices_zero(ref Vector3[] tab)
        {
            // Calcul bounds
            Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 mean;

            for (int j = 0; j < tab.Length; j++)
            {
                if (tab[j].x < min.x)
                    min.x = tab[j].x;
                if (tab[j].y < min.y)
                    min.y = tab[j].y;
                if (tab[j].z < min.z)
                    min.z = tab[j].z;

                if (tab[j].x > max.x)
                    max.x = tab[j].x;
                if (tab[j].y > max.y)
                    max.y = tab[j].y;
                if (tab[j].z > max.z)
                    max.z = tab[j].z;
            }

            // Recentre objet
            mean.x = (min.x + max.x) * 0.5f;
            mean.y = (min.y + max.y) * 0.5f;
            mean.z = (min.z + max.z) * 0.5f;

            for (int i = 0; i < tab.Length; i++)
            {
                tab[i].x -= mean.x;
                tab[i].y -= mean.y;
                tab[i].z -= mean.z;
            }
        }


        /// <summary>
        /// Transformation des vecteurs d'un repere est gauche a un repere droite
        /// </summary>
        /// <param name="vertice"></param>
        public static Vector3 Repere_world_to_unity(ref Vector3 vertice)
        {
            // The world-to-Unity mapping (x, y, z) → (y, z, −x); for example (4, 0, 0) becomes (0,
            // 0, −4). The ref parameter is only read, so the caller's vector is not modified.
            Vector3 vertice_out;

            // Repere gauche
            vertice_out.x = vertice.y;
            vertice_out.y = vertice.z;
            vertice_out.z = -vertice.x;


            return vertice_out;
        }

        public static Vector3 Repere_world_to_unity(Vector3 vertice)
        {
            // The by-value overload forwards its own copy to the ref version.
            return Repere_world_to_unity(ref vertice);
        }

        /// <summary>
        /// The reverse mapping (x, y, z) → (−z, x, y). Applied after Repere_world_to_unity it
        /// returns the original vector, and the ref parameter is only read.
        /// </summary>
        public static Vector3 Repere_Unity_to_world(ref Vector3 vertices)
        {
            Vector3 vertices_out;

            vertices_out.x = -vertices.z;
            vertices_out.y = vertices.x;
            vertices_out.z = vertices.y;

            return vertices_out;
        }

        /// <summary>
        /// Same formula as the ref overload, for callers passing by value.
        /// </summary>
        public static Vector3 Repere_Unity_to_world(Vector3 vertices)
        {
            Vector3 vertices_out;

            vertices_out.x = -vertices.z;
            vertices_out.y = vertices.x;
            vertices_out.z = vertices.y;

            return vertices_out;
        }

        /// <summary>
        /// Returns a copy with u and v unchanged; the frame change does not touch texture
        /// coordinates.
        /// </summary>
        public static Vector2 Repere_Unity_to_world(ref Vector2 uv)
        {
            Vector2 _uv;
            _uv.x = uv.x;
            _uv.y = uv.y;

            return _uv;
        }




        /// <summary>
        /// Deprecated 
        /// </summary>
        /// <param name="inputData"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static byte[] CompressOLD(byte[] inputData, int offset)
        {
            // The first offset bytes are written straight to the output stream before anything
            // reaches the gzip wrapper, and the rest is gzip-compressed after them. The array is
            // taken after the inner using ends, because the gzip footer is written only on
            // dispose. MemoryStream.ToArray still works on the closed stream.
            if (inputData == null)
                throw new ArgumentNullException("inputData must be non-null");

            using (var compressIntoMs = new MemoryStream())
            {
                using (var gzs = new BufferedStream(new GZipStream(compressIntoMs, CompressionMode.Compress)))
                {
                    compressIntoMs.Write(inputData, 0, offset);
                    gzs.Write(inputData, offset, inputData.Length - offset);
                }
                return compressIntoMs.ToArray();
            }
        }

        /// <summary>
        /// Chooses the read buffer size for Compress. It is BufferSize for inputs no longer than
        /// BufferSize, 1 MiB for inputs of 1 MiB or more, and otherwise BufferSize doubled until it
        /// reaches the length. Example: a length of 3×BufferSize gives 4×BufferSize, and the final
        /// cap keeps doubling from going above 1 MiB.
        /// </summary>
        private static int GetOptimalBufferSize(int lengthToCompress)
        {
            if (lengthToCompress <= BufferSize)
                return BufferSize;

            // Dont waste too much memory - max out at 1mb buffersize
            if (lengthToCompress >= 1024 * 1024)
                return 1024 * 1024;

            // Next power of two (should be faster to allocate)
            int bufferSize = BufferSize;
            while (bufferSize < lengthToCompress)
                bufferSize *= 2;

            if (bufferSize > 1024 * 1024)
                bufferSize = 1024 * 1024;

            return bufferSize;
        }


        public static byte[] Compress(byte[] inputData, int offset)
        {
            if (inputData == null)
                throw new ArgumentNullException(nameof(inputData));

            // Returns the first offset bytes unchanged, followed by a gzip stream of the rest;
            // Decompress with the same offset undoes it. Offset may equal the length, meaning no
            // tail, and 0 compresses everything.
            if (offset < 0 || offset > inputData.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            // Estimate the capacity ... 
            using (var compressIntoMs = new MemoryStream(inputData.Length))
            {
                // Copy the bytes directly first
                if (offset > 0)
                    compressIntoMs.Write(inputData, 0, offset);

                // The output stream starts with capacity equal to the input length. When offset
                // equals the length, the result is only the prefix with no gzip header; Decompress
                // returns such input unchanged because it decompresses only when bytes follow the
                // offset.
                int lengthToCompress = inputData.Length - offset;
                if (lengthToCompress <= 0)
                    return compressIntoMs.ToArray();

                // Now let us copy all the compressed bytes in buffers at a time - no need to materialize them
                // in memory as another stream all at once

                int bufferSize = GetOptimalBufferSize(lengthToCompress);
                // The input is pinned and its tail wrapped in an UnmanagedMemoryStream, which
                // reads it in place without a second copy, in chunks of bufferSize. Both streams
                // are disposed inside the fixed block, so the pointer is not used after the array
                // is unpinned. leaveOpen keeps compressIntoMs usable, and the gzip dispose writes
                // the footer before ToArray runs.
                unsafe
                {
                    fixed (byte* pInput = inputData)
                    {
                        using (var unmanagedMemoryStream = new UnmanagedMemoryStream(pInput + offset, lengthToCompress))
                        using (var gzs = new GZipStream(compressIntoMs, CompressionMode.Compress, leaveOpen: true))
                        {
                            byte[] buffer = new byte[bufferSize];
                            int read;

                            while ((read = unmanagedMemoryStream.Read(buffer, 0, bufferSize)) > 0)
                            {
                                gzs.Write(buffer, 0, read);
                            }

                        }
                    }
                }
                return compressIntoMs.ToArray();
            }
        }

        /// <summary>
        /// Inverse of Compress: the first offset bytes are kept as they are and the gzip stream
        /// that follows them is decompressed.
        /// </summary>
        public static byte[] Decompress(byte[] inputData, int offset)
        {
            // Example: Compress(data, 8) followed by Decompress(result, 8) gives data back. The 8
            // prefix bytes are copied as they are, and the rest is decompressed after them.
            using (var decompressIntoMs = new MemoryStream())
            {
                decompressIntoMs.Write(inputData, 0, offset);
                if (inputData.Length > offset)
                {
                    // The MemoryStream view reads the tail of inputData without copying it, and
                    // CopyTo drains the gzip stream to its end into the result.
                    using (var gzs = new GZipStream(new MemoryStream(inputData, offset, inputData.Length - offset), CompressionMode.Decompress))
                    {
                        gzs.CopyTo(decompressIntoMs);
                    }
                }
                return decompressIntoMs.ToArray();
            }
        }

        /// <summary>
        /// Reads up to nbTriangles binary STL records from BYTES_IN, starting at
        /// _read_index_courant. Each record is a skipped field of nb_octets_par_vector3 bytes (the
        /// facet normal in binary STL), nine 4-byte floats for three corners, and 2 skipped
        /// trailing bytes. Corners with identical coordinates share one vertex index, numbered by
        /// first appearance, so vertices holds each distinct point once.
        /// </summary>
        private static unsafe int ReadStlContent_binary(byte[] BYTES_IN,
                                                            out Vector3[] vertices,
                                                            out int[] triangles,
                                                            int nbTriangles,
                                                            ref int _read_index_courant)
        {
            Dictionary<Vector3, int> tableauDesVertices = new Dictionary<Vector3, int>();
            int numerationVertices = 0;

            if (BYTES_IN == null)
                throw new ArgumentNullException(nameof(BYTES_IN));
            if (_read_index_courant < 0 || _read_index_courant > BYTES_IN.Length)
                throw new ArgumentOutOfRangeException(nameof(_read_index_courant));

            // Ne lit que les triangles entièrement contenus dans le tableau
            int nbTrianglesDisponibles = (BYTES_IN.Length - _read_index_courant) / (nb_octets_par_vector3 + 38);
            // A record is nb_octets_par_vector3 + 38 bytes: the skipped field, 36 bytes of corners
            // and 2 trailing bytes. A requested count larger than the number of complete records
            // left is reduced, so the pointer reads stay inside the array and triangles has
            // exactly 3 entries per record read.
            if (nbTriangles > nbTrianglesDisponibles)
                nbTriangles = nbTrianglesDisponibles;

            triangles = new int[nbTriangles * 3];

            int indexFauve = 0;

            Vector3 point1, point2, point3;
            int index1, index2, index3;

            fixed (byte* ptr_fixed = BYTES_IN)
            {
                // With the flag set, the floats are stored in file order as z, x, y, so a file
                // corner (a, b, c) becomes (b, c, a), and the z negation at the end makes it (b,
                // c, −a), the same mapping as Repere_world_to_unity: (1, 2, 3) → (2, 3, −1). The
                // keys hold the point before negation; since negating every z is one-to-one,
                // deduplication is unaffected.
                if (_modifRepereUnity)
                {
                    for (int t = 0; t < nbTriangles; t++)
                    {
                        _read_index_courant = _read_index_courant + nb_octets_par_vector3;

                        // Z - X - Y (changement de repere )
                        point1.z = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point1.x = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point1.y = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;

                        point2.z = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point2.x = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point2.y = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;

                        point3.z = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point3.x = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point3.y = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;

                        _read_index_courant = _read_index_courant + 2;


                        // A corner seen before reuses its index, and a new one takes the next
                        // number.
                        if (!tableauDesVertices.TryGetValue(point1, out index1))
                        {
                            index1 = numerationVertices;
                            tableauDesVertices[point1] = numerationVertices;
                            numerationVertices++;
                        }
                        if (!tableauDesVertices.TryGetValue(point2, out index2))
                        {
                            index2 = numerationVertices;
                            tableauDesVertices[point2] = numerationVertices;
                            numerationVertices++;
                        }
                        // The triple is stored as third, second, first, which reverses the winding
                        // to match the mirroring axis change. A new third corner has its number
                        // written directly into that first slot.
                        if (!tableauDesVertices.TryGetValue(point3, out index3))
                        {

                            triangles[indexFauve] = numerationVertices;
                            indexFauve++;
                            tableauDesVertices[point3] = numerationVertices;
                            numerationVertices++;
                        }
                        else
                        {
                            triangles[indexFauve] = index3;
                            indexFauve++;
                        }
                        // Changement de repere
                        triangles[indexFauve] = index2;
                        indexFauve++;
                        triangles[indexFauve] = index1;
                        indexFauve++;

                    }
                }
                else
                {
                    // Without the flag, coordinates are kept in file order and each triangle keeps
                    // the file's winding.
                    for (int t = 0; t < nbTriangles; t++)
                    {
                        _read_index_courant = _read_index_courant + nb_octets_par_vector3;

                        // X - Y - Z - 
                        point1.x = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point1.y = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point1.z = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;

                        point2.x = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point2.y = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point2.z = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;

                        point3.x = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point3.y = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;
                        point3.z = *((float*)(ptr_fixed + _read_index_courant));
                        _read_index_courant = _read_index_courant + 4;

                        _read_index_courant = _read_index_courant + 2;

                        if (!tableauDesVertices.TryGetValue(point1, out index1))
                        {
                            index1 = numerationVertices;
                            tableauDesVertices[point1] = numerationVertices;
                            numerationVertices++;
                        }
                        if (!tableauDesVertices.TryGetValue(point2, out index2))
                        {
                            index2 = numerationVertices;
                            tableauDesVertices[point2] = numerationVertices;
                            numerationVertices++;
                        }
                        if (!tableauDesVertices.TryGetValue(point3, out index3))
                        {
                            index3 = numerationVertices;
                            tableauDesVertices[point3] = numerationVertices;
                            numerationVertices++;
                        }

                        triangles[indexFauve] = index1;
                        indexFauve++;
                        triangles[indexFauve] = index2;
                        indexFauve++;
                        triangles[indexFauve] = index3;
                        indexFauve++;

                    }
                }
            }

            // The vertex array is sized by the number of distinct points, and each point goes to
            // its assigned index, so the dictionary's enumeration order does not matter.
            vertices = new Vector3[tableauDesVertices.Count];
            if (_modifRepereUnity)
            {
                foreach (KeyValuePair<Vector3, int> vertice in tableauDesVertices)
                {
                    vertices[vertice.Value] = vertice.Key;
                    vertices[vertice.Value].z *= -1;
                }

            }
            else
            {
                foreach (KeyValuePair<Vector3, int> vertice in tableauDesVertices)
                {
                    vertices[vertice.Value] = vertice.Key;
                }
            }

            tableauDesVertices.Clear();
            // Returns the index just past the last record read, the same value left in the ref
            // argument, so a caller can continue reading from there.
            return _read_index_courant;
        }


        /// <summary>
        /// Gives the same vertices and triangles as ReadStlContent_binary but reads floats through
        /// ByteArrayToSingle_fast instead of pointers, and it does not reduce the count beforehand.
        /// Before each record it requires more than 48 bytes left after the current index.
        /// Triangles are gathered in a list, so the array holds 3 entries per record actually read.
        /// </summary>
        private static int ReadStlContent_binary_SAFE(byte[] BYTES_IN,
                                                           out Vector3[] vertices,
                                                           out int[] triangles,
                                                           int nbTriangles,
                                                           ref int _read_index_courant)
        {
            Dictionary<Vector3, int> tableauDesVertices = new Dictionary<Vector3, int>();

            int numerationVertices = 0;

            List<int> lst_index_courant = new List<int>();

            Vector3 point1, point2, point3;
            int index1, index2, index3;

            if (_modifRepereUnity)
            {
                // When a record fails the length test, t is set to nbTriangles, which ends the
                // loop so no later record is tried.
                for (int t = 0; t < nbTriangles; t++)
                {
                    // Si on dépasse length sortie de la boucle
                    if (_read_index_courant + 48 < BYTES_IN.Length)
                    {
                        _read_index_courant = _read_index_courant + nb_octets_par_vector3;

                        // Z - X - Y (changement de repere )
                        point1.z = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point1.x = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point1.y = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        point2.z = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point2.x = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point2.y = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        point3.z = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point3.x = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point3.y = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        _read_index_courant = _read_index_courant + 2;


                        // A new point gets the next number. The indexer below then reads back each
                        // corner's index, whether new or seen before, so numbering matches the
                        // pointer version.
                        if (!tableauDesVertices.ContainsKey(point1))
                        {
                            tableauDesVertices[point1] = numerationVertices;
                            numerationVertices++;
                        }
                        if (!tableauDesVertices.ContainsKey(point2))
                        {
                            tableauDesVertices[point2] = numerationVertices;
                            numerationVertices++;
                        }

                        if (!tableauDesVertices.ContainsKey(point3))
                        {
                            tableauDesVertices[point3] = numerationVertices;
                            numerationVertices++;
                        }

                        index1 = tableauDesVertices[point1];
                        index2 = tableauDesVertices[point2];
                        index3 = tableauDesVertices[point3];

                        // Reversed for the axis change, as in the pointer version.
                        lst_index_courant.Add(index3);
                        lst_index_courant.Add(index2);
                        lst_index_courant.Add(index1);
                    }
                    else
                        t = nbTriangles;
                }
            }
            else
            {
                // Plain branch: file order x, y, z and the file's winding, with the same length
                // test and deduplication.
                for (int t = 0; t < nbTriangles; t++)
                {
                    // Si on dépasse length sortie de la boucle
                    if (_read_index_courant + 48 < BYTES_IN.Length)
                    {
                        _read_index_courant = _read_index_courant + nb_octets_par_vector3;

                        // X - Y - Z - 
                        point1.x = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point1.y = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point1.z = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        point2.x = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point2.y = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point2.z = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        point3.x = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point3.y = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        point3.z = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;

                        _read_index_courant = _read_index_courant + 2;


                        if (!tableauDesVertices.ContainsKey(point1))
                        {
                            tableauDesVertices[point1] = numerationVertices;
                            numerationVertices++;
                        }
                        if (!tableauDesVertices.ContainsKey(point2))
                        {
                            tableauDesVertices[point2] = numerationVertices;
                            numerationVertices++;
                        }

                        if (!tableauDesVertices.ContainsKey(point3))
                        {
                            tableauDesVertices[point3] = numerationVertices;
                            numerationVertices++;
                        }

                        index1 = tableauDesVertices[point1];
                        index2 = tableauDesVertices[point2];
                        index3 = tableauDesVertices[point3];

                        lst_index_courant.Add(index1);
                        lst_index_courant.Add(index2);
                        lst_index_courant.Add(index3);
                    }
                    else
                        t = nbTriangles;
                }
            }

            // The list length is a multiple of three, with one triple per record read before the
            // loop stopped.
            triangles = lst_index_courant.ToArray();
            vertices = new Vector3[tableauDesVertices.Count];
            if (_modifRepereUnity)
            {
                foreach (KeyValuePair<Vector3, int> vertice in tableauDesVertices)
                {
                    vertices[vertice.Value] = vertice.Key;
                    vertices[vertice.Value].z *= -1;
                }

            }
            else
            {
                foreach (KeyValuePair<Vector3, int> vertice in tableauDesVertices)
                {
                    vertices[vertice.Value] = vertice.Key;
                }
            }
            return _read_index_courant;
        }

    }
}

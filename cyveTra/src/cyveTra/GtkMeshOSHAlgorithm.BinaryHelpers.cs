/*
 * Reads and writes the binary pieces of a mesh file and builds text and binary exports. Every
 * reader takes the buffer and a read index by ref and moves the index past the bytes it used, so a
 * caller can chain reads through one buffer; check_lecture does the bounds test before the raw
 * pointer reads. Vertex colours come in 8-bit or 16-bit channels, as one colour shared by all
 * vertices or as one per vertex, and a version number selects the layout. Named points are stored
 * as length-prefixed records of UTF-8 name bytes followed by three floats. The static
 * _modifRepereUnity flag switches every vector reader and writer between (x, y, z) and the (-z, x,
 * y) axis order, and it reverses triangle winding in the OBJ and OSH2 exports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

namespace cyveTra
{
    public static partial class GtkMeshOSHAlgorithm
    {
        /// <summary>
        /// Decodes the colour block of nb_bits_couleurs bytes at id_lecture and leaves id_lecture
        /// just after the bytes it consumed. Outside the shared-colour branches, the array length
        /// comes from the byte count, not from nb_vertices.
        /// </summary>
        private static unsafe Color[] read_couleurs(ref byte[] BYTES_IN, ref int id_lecture, int nb_bits_couleurs, int nb_vertices, int version)
        {
            // Width of one 16-bit colour channel; every ushort read below steps the pointer by
            // this amount.
            int one_channel_size = sizeUInt16;
            Color[] tabCouleurs;
            // Scales 16-bit channel values into the 0..1 range that Unity colours use; the 8-bit
            // branches replace it with 1/255.
            float mult = 1f / val_max_couleurs;
            // A block exactly four 16-bit channels long is one RGBA colour shared by every vertex.
            // With a single vertex the same size also fits one per-vertex colour, so that case
            // goes to the branches below.
            if (nb_bits_couleurs == one_channel_size * 4 && nb_vertices != 1)
            {
                // Confirms that all four channels lie inside the buffer before the unchecked
                // pointer reads.
                check_lecture(BYTES_IN, id_lecture, 4 * one_channel_size);
                fixed (byte* src = BYTES_IN)
                {
                    byte* psrc = src + id_lecture;

                    tabCouleurs = new Color[nb_vertices];

                    // The channels are read in r, g, b, a order from consecutive ushorts in the
                    // machine's native byte order.
                    tabCouleurs[0].r = mult * *(ushort*)psrc;
                    psrc += one_channel_size;
                    tabCouleurs[0].g = mult * *(ushort*)psrc;
                    psrc += one_channel_size;
                    tabCouleurs[0].b = mult * *(ushort*)psrc;
                    psrc += one_channel_size;
                    tabCouleurs[0].a = mult * *(ushort*)psrc;
                    psrc += one_channel_size;

                    // Every other vertex receives a copy of the shared colour, so the returned
                    // array has nb_vertices entries.
                    for (int i = 1; i < nb_vertices; i++)
                    {
                        tabCouleurs[i] = tabCouleurs[0];
                    }

                    // The pointer difference from the pinned start gives the new absolute read
                    // position, here id_lecture plus four channels.
                    id_lecture = (int)(psrc - src);
                }
            }
            else if (nb_bits_couleurs == 4 && nb_vertices != 1)
            {
                // Same shared-colour layout as above, but with four single-byte channels.
                check_lecture(BYTES_IN, id_lecture, 4);
                fixed (byte* src = BYTES_IN)
                {
                    byte* psrc = src + id_lecture;

                    tabCouleurs = new Color[nb_vertices];
                    // Byte channels run from 0 to 255, so this scale maps 255 to 1.0.
                    mult = (1f / 255f);

                    tabCouleurs[0].r = mult * *psrc;
                    psrc++;
                    tabCouleurs[0].g = mult * *psrc;
                    psrc++;
                    tabCouleurs[0].b = mult * *psrc;
                    psrc++;
                    tabCouleurs[0].a = mult * *psrc;
                    psrc++;

                    for (int i = 1; i < nb_vertices; i++)
                    {
                        tabCouleurs[i] = tabCouleurs[0];
                    }

                    id_lecture = (int)(psrc - src);
                }
            }
            else if (version >= 6)
            {
                // From version 6 on, the block begins with one flag byte; nbBytes counts only the
                // colour data after it. A block of one byte or less yields an empty array.
                int nbBytes = nb_bits_couleurs - 1;
                if (nbBytes > 0)
                {
                    // A non-zero flag means one alpha value shared by all colours, followed by RGB
                    // triples without alpha.
                    bool couleur_1canal = BYTES_IN[id_lecture] != 0; id_lecture++;
                    if (couleur_1canal)
                    {
                        // The channel width is inferred from the size. An alpha byte plus three
                        // bytes per vertex means 8-bit channels; any other size means 16-bit.
                        // Example: 10 vertices with nbBytes = 31 go to the 8-bit path, while with
                        // two-byte channels 62 bytes (2 for alpha, then 60) stay here and give
                        // 62-2 = 60, 60/2/3 = 10 colours.
                        if (nbBytes != 3 * nb_vertices + 1)
                        {
                            // The shared alpha is one 16-bit channel. Its bytes are removed from
                            // nbBytes so that the remainder is only RGB data.
                            float alpha = mult * ByteArrayToUint16_fast(BYTES_IN, id_lecture); id_lecture += one_channel_size;
                            nbBytes -= one_channel_size;
                            // Integer division drops a trailing partial triple; id_lecture then
                            // advances only over the whole triples that were read.
                            tabCouleurs = new Color[nbBytes / one_channel_size / 3];
                            // The count is computed in long so that the size test cannot overflow
                            // int before check_lecture compares it with the buffer length.
                            check_lecture(BYTES_IN, id_lecture, (long)tabCouleurs.Length * 3 * one_channel_size);
                            fixed (byte* src = BYTES_IN)
                            {
                                byte* psrc = src + id_lecture;
                                fixed (Color* dest = tabCouleurs)
                                {
                                    Color* pdest_end = dest + tabCouleurs.Length;

                                    for (Color* pdest = dest; pdest < pdest_end; pdest++)
                                    {
                                        pdest->r = mult * *(ushort*)psrc;
                                        psrc += one_channel_size;
                                        pdest->g = mult * *(ushort*)psrc;
                                        psrc += one_channel_size;
                                        pdest->b = mult * *(ushort*)psrc;
                                        psrc += one_channel_size;
                                        // Each colour takes the alpha read once before the loop,
                                        // not a value from the stream.
                                        pdest->a = alpha;
                                    }
                                }

                                id_lecture = (int)(psrc - src);
                            }
                        }
                        else
                        {
                            // 8-bit path: one alpha byte and then 3 bytes per colour, so 31 data
                            // bytes give 1 alpha and 30/3 = 10 colours.
                            mult = (1f / 255f);
                            float alpha = mult * BYTES_IN[id_lecture]; id_lecture++;
                            nbBytes--;
                            tabCouleurs = new Color[nbBytes / 3];
                            check_lecture(BYTES_IN, id_lecture, (long)tabCouleurs.Length * 3);
                            fixed (byte* src = BYTES_IN)
                            {
                                byte* psrc = src + id_lecture;
                                fixed (Color* dest = tabCouleurs)
                                {
                                    Color* pdest_end = dest + tabCouleurs.Length;
                                    for (Color* pdest = dest; pdest < pdest_end; pdest++)
                                    {
                                        pdest->r = mult * *psrc; psrc++;
                                        pdest->g = mult * *psrc; psrc++;
                                        pdest->b = mult * *psrc; psrc++;
                                        pdest->a = alpha;
                                    }
                                }

                                id_lecture = (int)(psrc - src);
                            }
                        }
                    }
                    else if (nbBytes != 4 * nb_vertices)
                    {
                        // Without the flag, a size other than 4 bytes per vertex is taken as
                        // 16-bit RGBA, four channels per colour.
                        tabCouleurs = new Color[nbBytes / one_channel_size / 4];
                        check_lecture(BYTES_IN, id_lecture, (long)tabCouleurs.Length * 4 * one_channel_size);
                        fixed (byte* src = BYTES_IN)
                        {
                            byte* psrc = src + id_lecture;

                            fixed (Color* dest = tabCouleurs)
                            {
                                Color* pdest_end = dest + tabCouleurs.Length;
                                for (Color* pdest = dest; pdest < pdest_end; pdest++)
                                {
                                    pdest->r = mult * *(ushort*)psrc;
                                    psrc += one_channel_size;
                                    pdest->g = mult * *(ushort*)psrc;
                                    psrc += one_channel_size;
                                    pdest->b = mult * *(ushort*)psrc;
                                    psrc += one_channel_size;
                                    pdest->a = mult * *(ushort*)psrc;
                                    psrc += one_channel_size;
                                }
                            }

                            id_lecture = (int)(psrc - src);
                        }
                    }
                    else
                    {
                        // A size of exactly 4 bytes per vertex is taken as 8-bit RGBA, one colour
                        // per vertex.
                        mult = (1f / 255f);
                        tabCouleurs = new Color[nbBytes / 4];
                        check_lecture(BYTES_IN, id_lecture, (long)tabCouleurs.Length * 4);
                        fixed (byte* src = BYTES_IN)
                        {
                            byte* psrc = src + id_lecture;
                            fixed (Color* dest = tabCouleurs)
                            {
                                Color* pdest_end = dest + tabCouleurs.Length;
                                for (Color* pdest = dest; pdest < pdest_end; pdest++)
                                {
                                    pdest->r = mult * *psrc;
                                    psrc++;
                                    pdest->g = mult * *psrc;
                                    psrc++;
                                    pdest->b = mult * *psrc;
                                    psrc++;
                                    pdest->a = mult * *psrc;
                                    psrc++;
                                }
                            }

                            id_lecture = (int)(psrc - src);
                        }
                    }
                }
                else
                {
                    // For nbBytes of 0 or less, id_lecture is left unchanged, so the flag byte is
                    // not consumed.
                    tabCouleurs = new Color[0];
                }
            }
            else
            {
                // Before version 6 there is no flag byte, and the whole block is 16-bit RGBA.
                tabCouleurs = new Color[nb_bits_couleurs / one_channel_size / 4];
                check_lecture(BYTES_IN, id_lecture, (long)tabCouleurs.Length * 4 * one_channel_size);
                fixed (byte* src = BYTES_IN)
                {
                    byte* psrc = src + id_lecture;

                    fixed (Color* dest = tabCouleurs)
                    {
                        Color* pdest_end = dest + tabCouleurs.Length;
                        for (Color* pdest = dest; pdest < pdest_end; pdest++)
                        {
                            pdest->r = mult * *(ushort*)psrc;
                            psrc += one_channel_size;
                            pdest->g = mult * *(ushort*)psrc;
                            psrc += one_channel_size;
                            pdest->b = mult * *(ushort*)psrc;
                            psrc += one_channel_size;
                            pdest->a = mult * *(ushort*)psrc;
                            psrc += one_channel_size;
                        }
                    }

                    id_lecture = (int)(psrc - src);
                }
            }

            return tabCouleurs;
        }

        /// <summary>
        /// Decodes the same 16-bit layouts as read_couleurs, with no 8-bit cases. It times itself
        /// and logs the elapsed time to the Unity console.
        /// </summary>
        private static unsafe Color[] read_couleursOLD(ref byte[] BYTES_IN, ref int id_lecture, int nb_bits_couleurs, int nb_vertices, int version)
        {
            // Measures the whole decode; the result appears only in the log line at the end.
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            int one_channel_size = sizeUInt16;
            Color[] tabCouleurs;
            float mult = 1f / val_max_couleurs;
            // The shared-colour case reads through ByteArrayToUint16_fast, which bounds-checks
            // each channel.
            if (nb_bits_couleurs == one_channel_size * 4 && nb_vertices != 1)
            {
                tabCouleurs = new Color[nb_vertices];

                tabCouleurs[0].r = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                id_lecture += one_channel_size;
                tabCouleurs[0].g = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                id_lecture += one_channel_size;
                tabCouleurs[0].b = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                id_lecture += one_channel_size;
                tabCouleurs[0].a = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                id_lecture += one_channel_size;

                for (int i = 1; i < tabCouleurs.Length; i++)
                {
                    tabCouleurs[i] = tabCouleurs[0];
                }
            }
            else if (version >= 6)
            {
                int nbBytes = nb_bits_couleurs - 1;
                if (nbBytes > 0)
                {
                    // The version-6 flag byte; any non-zero value selects the shared-alpha layout.
                    bool couleur_1canal = ByteArrayToBool_fast(BYTES_IN, id_lecture); id_lecture++;
                    if (couleur_1canal)
                    {
                        float alpha = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture)); id_lecture += one_channel_size;
                        // Here channel width is written as the literal 2 rather than
                        // one_channel_size: the alpha takes 2 bytes and each RGB triple takes 6.
                        nbBytes -= 2;
                        tabCouleurs = new Color[nbBytes / 2 / 3];
                        check_lecture(BYTES_IN, id_lecture, (long)tabCouleurs.Length * 3 * one_channel_size);
                        fixed (byte* src = BYTES_IN)
                        {
                            byte* psrc = src + id_lecture;
                            fixed (Color* dest = tabCouleurs)
                            {
                                Color* pdest_end = dest + tabCouleurs.Length;

                                for (Color* pdest = dest; pdest < pdest_end; pdest++)
                                {
                                    pdest->r = mult * Convert.ToSingle(*(ushort*)psrc);
                                    psrc += one_channel_size;
                                    pdest->g = mult * Convert.ToSingle(*(ushort*)psrc);
                                    psrc += one_channel_size;
                                    pdest->b = mult * Convert.ToSingle(*(ushort*)psrc);
                                    psrc += one_channel_size;
                                    pdest->a = alpha;
                                }

                                id_lecture = (int)(psrc - src);
                            }
                        }
                    }
                    else
                    {
                        // Per-vertex 16-bit RGBA; each read is bounds-checked by the helper rather
                        // than by a single check_lecture.
                        tabCouleurs = new Color[nbBytes / 2 / 4];
                        for (int i = 0; i < tabCouleurs.Length; i++)
                        {
                            tabCouleurs[i].r = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                            id_lecture += one_channel_size;
                            tabCouleurs[i].g = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                            id_lecture += one_channel_size;
                            tabCouleurs[i].b = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                            id_lecture += one_channel_size;
                            tabCouleurs[i].a = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                            id_lecture += one_channel_size;
                        }
                    }
                }
                else
                {
                    tabCouleurs = new Color[0];
                }
            }
            else
            {
                // Pre-version-6 layout: the whole block is 16-bit RGBA with no flag byte.
                tabCouleurs = new Color[nb_bits_couleurs / 2 / 4];
                for (int i = 0; i < tabCouleurs.Length; i++)
                {
                    tabCouleurs[i].r = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                    id_lecture += one_channel_size;
                    tabCouleurs[i].g = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                    id_lecture += one_channel_size;
                    tabCouleurs[i].b = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                    id_lecture += one_channel_size;
                    tabCouleurs[i].a = mult * Convert.ToSingle(ByteArrayToUint16_fast(BYTES_IN, id_lecture));
                    id_lecture += one_channel_size;
                }
            }
            // Reports both milliseconds and ticks, because short decodes round to 0 ms.
            Debug.Log("read_couleurs 1 timer=" + stopwatch.ElapsedMilliseconds + " ms (" + stopwatch.ElapsedTicks + "" +
                " ticks)");
            return tabCouleurs;
        }

        /// <summary>
        /// Serialises named points as records of a 4-byte length followed by UTF-8 name bytes and a
        /// 12-byte vector. The length counts the name bytes plus nb_octets_par_vector3, and records
        /// follow dictionary enumeration order.
        /// </summary>
        private static unsafe byte[] compute_pts_anatomique(ref Dictionary<string, Vector3> DICO_IN)
        {
            // A null dictionary gives an empty block, which read_points_anatomiques turns back
            // into an empty dictionary.
            if (DICO_IN == null)
                return new byte[0];

            List<byte> res_BYTES = new List<byte>();
            int bufferLength;
            // Scratch buffer reused for each name; it grows as needed and is never shrunk.
            byte[] bytes = new byte[64];

            if (_modifRepereUnity)
            {
                foreach (KeyValuePair<string, Vector3> item in DICO_IN)
                {
                    // Grows to twice the character count before encoding so that multi-byte UTF-8
                    // names have room.
                    if (item.Key.Length > bytes.Length)
                        Array.Resize(ref bytes, item.Key.Length * 2);

                    // lengthDepartChampNom is the encoded name length in bytes. The vector is
                    // written starting at that offset.
                    int lengthDepartChampNom = encoderUTF8.GetBytes(item.Key, 0, item.Key.Length, bytes, 0);

                    // Example: the name "AB" encodes to 2 bytes, so the record length is 2 +
                    // nb_octets_par_vector3, and that sum is the prefix written next.
                    bufferLength = lengthDepartChampNom + nb_octets_par_vector3;
                    if (bytes.Length < bufferLength)
                        Array.Resize(ref bytes, bufferLength);

                    // The length prefix is written before the record body, the same way the reader
                    // expects it.
                    res_BYTES.AddRange(Int32ToByteArray_fast(bufferLength));

                    fixed (byte* psrc = bytes)
                    {
                        // Axis-converted path: the vector is stored as (-z, x, y), matching
                        // Bytes_to_Vector3_repereUnity so that a round trip restores the original.
                        float* floatVals = (float*)(psrc + lengthDepartChampNom);

                        *floatVals = -item.Value.z;
                        lengthDepartChampNom += 4;

                        *(floatVals + 1) = item.Value.x;
                        lengthDepartChampNom += 4;

                        *(floatVals + 2) = item.Value.y;
                        lengthDepartChampNom += 4;

                        // Copies exactly bufferLength bytes from the scratch buffer. A buffer that
                        // grew earlier can be longer, and the loop skips its extra bytes.
                        for (int i = 0; i < bufferLength; i++)
                        {
                            res_BYTES.Add(*(psrc + i));
                        }
                    }
                }

                bytes = null;
                return res_BYTES.ToArray();
            }


            // Without axis conversion, Point_anatomique_to_bytes builds each record body in a
            // fresh array, and the scratch buffer serves only for name encoding.
            foreach (KeyValuePair<string, Vector3> item in DICO_IN)
            {
                byte[] tmp = Point_anatomique_to_bytes(item.Key, item.Value, ref bytes);
                bufferLength = tmp.Length;

                res_BYTES.AddRange(Int32ToByteArray_fast(bufferLength));
                res_BYTES.AddRange(tmp);
            }

            bytes = null;
            return res_BYTES.ToArray();
        }

        /// <summary>
        /// Reverses compute_pts_anatomique: it reads records until index_courant reaches the end of
        /// the nb_bits_pts_ana-byte block and returns the points by name.
        /// </summary>
        private static Dictionary<string, Vector3> read_points_anatomiques(ref byte[] BYTES_IN, ref int index_courant, int nb_bits_pts_ana)
        {
            Dictionary<string, Vector3> DICO_IN = new Dictionary<string, Vector3>();
            // Absolute end of the block. When nb_bits_pts_ana is zero or less, no record is read
            // and the dictionary stays empty.
            int correctedIndex_fin = index_courant + nb_bits_pts_ana;
            int bufferLength;

            if (_modifRepereUnity)
            {
                while (index_courant < correctedIndex_fin)
                {
                    // Each record starts with its body length, which covers the name bytes and the
                    // vector.
                    bufferLength = ByteArrayToInt32_fast(BYTES_IN, index_courant);
                    index_courant += 4;

                    // The helper advances index_courant past the name and the vector, which moves
                    // this loop toward the block end.
                    Add_pt_ana_repereUnity(ref DICO_IN, ref BYTES_IN, ref index_courant, bufferLength);
                }
                return DICO_IN;
            }

            // Same loop, but the vectors are read in stored order without axis conversion.
            while (index_courant < correctedIndex_fin)
            {
                bufferLength = ByteArrayToInt32_fast(BYTES_IN, index_courant);
                index_courant += 4;

                Add_pt_ana(ref DICO_IN, ref BYTES_IN, ref index_courant, bufferLength);
            }

            return DICO_IN;
        }

        #region convert static function



        /// <summary>
        /// Throws IndexOutOfRangeException unless count bytes starting at index lie inside buffer.
        /// The sum is done in long so that a large count cannot wrap to a negative number. Example:
        /// for a 10-byte buffer, index 8 with count 4 reaches 12 &gt; 10 and throws.
        /// </summary>
        private static void check_lecture(byte[] buffer, int index, long count)
        {
            if (index < 0 || count < 0 || (long)index + count > buffer.Length)
                throw new IndexOutOfRangeException();
        }

        /// <summary>
        /// Each reader bounds-checks and then reinterprets the bytes at index in native byte order.
        /// Unlike the ref-index readers above, these helpers do not advance any index.
        /// </summary>
        public static unsafe float ByteArrayToSingle_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 4);
            fixed (byte* pbyte = buffer)
            {
                return *(float*)(pbyte + index);
            }
        }

        public static unsafe ushort ByteArrayToUint16_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 2);
            fixed (byte* pbyte = buffer)
            {
                return *(ushort*)(pbyte + index);
            }
        }

        public static unsafe short ByteArrayToInt16_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 2);
            fixed (byte* pbyte = buffer)
            {
                return *(short*)(pbyte + index);
            }
        }

        public static unsafe int ByteArrayToInt32_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 4);
            fixed (byte* pbyte = buffer)
            {
                return *(int*)(pbyte + index);
            }
        }

        public static unsafe bool ByteArrayToBool_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 1);
            fixed (byte* pbyte = buffer)
            {
                // Any non-zero byte reads as true.
                return pbyte[index] != 0;
            }
        }

        public static unsafe uint ByteArrayToUInt32_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 4);
            fixed (byte* pbyte = buffer)
            {
                return *(uint*)(pbyte + index);
            }
        }

        public static unsafe Int64 ByteArrayToInt64_fast(byte[] buffer, int index)
        {
            check_lecture(buffer, index, 8);
            fixed (byte* pbyte = buffer)
            {
                return *(long*)(pbyte + index);
            }
        }





        /// <summary>
        /// The writers do no bounds test, so the caller must size RES to hold idEcriture plus the
        /// value's width. Each writes in native byte order, matching the readers above.
        /// </summary>
        public static unsafe void SingleToByteArray_fast(float value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(float*)(pbyte + idEcriture) = value;
            }
        }

        /// <summary>
        /// Writes a single byte for the bool.
        /// </summary>
        public static unsafe void BoolToByteArray_fast(bool value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(bool*)(pbyte + idEcriture) = value;
            }
        }

        public static unsafe void Int32ToByteArray_fast(int value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(int*)(pbyte + idEcriture) = value;
            }
        }

        /// <summary>
        /// Allocates a sizeInt32-byte array and writes value at offset 0. compute_pts_anatomique
        /// uses it for its record length prefixes.
        /// </summary>
        public static byte[] Int32ToByteArray_fast(int value)
        {
            byte[] RES = new byte[sizeInt32];
            Int32ToByteArray_fast(value, ref RES, 0);
            return RES;
        }

        public static unsafe void DoubleToByteArray_fast(double value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(double*)(pbyte + idEcriture) = value;
            }
        }

        public static unsafe void Int64ToByteArray_fast(Int64 value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(long*)(pbyte + idEcriture) = value;
            }
        }

        public static unsafe void Int16ToByteArray_fast(Int16 value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(short*)(pbyte + idEcriture) = value;
            }
        }

        public static unsafe void Uint16ToByteArray_fast(UInt16 value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(ushort*)(pbyte + idEcriture) = value;
            }
        }

        /// <summary>
        /// The cast to int keeps the same four bytes as the uint, so ByteArrayToUInt32_fast reads
        /// the original value back.
        /// </summary>
        public static unsafe void Uint32ToByteArray_fast(UInt32 value, ref byte[] RES, int idEcriture)
        {
            fixed (byte* pbyte = RES)
            {
                *(int*)(pbyte + idEcriture) = (int)value;
            }
        }

        /// <summary>
        /// Copies x, y, z into a new three-float array; the by-value overload only forwards to the
        /// ref one.
        /// </summary>
        private static float[] Vector3_to_floats(Vector3 VEC_UNITY)
        {
            return Vector3_to_floats(ref VEC_UNITY);
        }

        private static float[] Vector3_to_floats(ref Vector3 VEC_UNITY)
        {
            return new float[]
            {
            VEC_UNITY.x,
            VEC_UNITY.y,
            VEC_UNITY.z,
            };
        }

        /// <summary>
        /// Reads the first three floats; a shorter array throws, and any extra entries are ignored.
        /// </summary>
        private static Vector3 Floats_to_vector3(ref float[] XYZ)
        {
            Vector3 vector3 = new Vector3();
            vector3.x = XYZ[0];
            vector3.y = XYZ[1];
            vector3.z = XYZ[2];
            return vector3;
        }

        private static Vector3 Floats_to_vector3(float[] XYZ)
        {
            return Floats_to_vector3(ref XYZ);
        }

        /// <summary>
        /// Converts element by element; the output has the same length and order as the input.
        /// </summary>
        private static Vector3[] Floats_tab_to_Vector3_tab(ref float[][] TAB_XYZ)
        {
            Vector3[] tabVector3 = new Vector3[TAB_XYZ.Length];

            for (int i = 0; i < TAB_XYZ.Length; i++)
            {
                tabVector3[i] = Floats_to_vector3(ref TAB_XYZ[i]);
            }

            return tabVector3;
        }

        private static Vector3[] Floats_tab_to_Vector3_tab(float[][] TAB_XYZ)
        {
            return Floats_tab_to_Vector3_tab(ref TAB_XYZ);
        }

        /// <summary>
        /// Same as the jagged-array version, for a list of float triples.
        /// </summary>
        private static Vector3[] Floats_liste_to_Vector3_tab(ref List<float[]> TAB_XYZ)
        {
            Vector3[] tabVector3 = new Vector3[TAB_XYZ.Count];

            for (int i = 0; i < TAB_XYZ.Count; i++)
            {
                tabVector3[i] = Floats_to_vector3(TAB_XYZ[i]);
            }

            return tabVector3;
        }

        private static Vector3[] Floats_liste_to_Vector3_tab(List<float[]> TAB_XYZ)
        {
            return Floats_liste_to_Vector3_tab(ref TAB_XYZ);
        }








        /// <summary>
        /// A null dictionary maps to null rather than to an empty one. Keys are kept, and each
        /// Vector3 becomes a new three-float array.
        /// </summary>
        private static Dictionary<string, float[]> DICO_vector3_to_floats(ref Dictionary<string, Vector3> DICO_UNITY)
        {
            if (DICO_UNITY == null)
                return null;

            // The capacity is preset to the source count so that the copy does not rehash.
            Dictionary<string, float[]> DICO_OSH = new Dictionary<string, float[]>(DICO_UNITY.Count);

            foreach (KeyValuePair<string, Vector3> item in DICO_UNITY)
            {
                DICO_OSH[item.Key] = Vector3_to_floats(item.Value);
            }


            return DICO_OSH;
        }

        /// <summary>
        /// Inverse of DICO_vector3_to_floats. Each value must hold at least three floats, or
        /// Floats_to_vector3 throws.
        /// </summary>
        private static Dictionary<string, Vector3> DICO_floats_to_vector3(ref Dictionary<string, float[]> DICO_FLOATS)
        {
            if (DICO_FLOATS == null)
                return null;

            Dictionary<string, Vector3> DICO_UNITY = new Dictionary<string, Vector3>(DICO_FLOATS.Count);

            foreach (KeyValuePair<string, float[]> item in DICO_FLOATS)
            {
                DICO_UNITY[item.Key] = Floats_to_vector3(item.Value);         
            }

            return DICO_UNITY;
        }








        /// <summary>
        /// Produces one new three-float array per vertex, in the same order.
        /// </summary>
        private static float[][] Vector3_tab_to_floats_tab(Vector3[] TAB_UNITY)
        {
            float[][] TAB_OSH = new float[TAB_UNITY.Length][];

            for (int i = 0; i < TAB_UNITY.Length; i++)
            {
                TAB_OSH[i] = Vector3_to_floats(ref TAB_UNITY[i]);
            }

            return TAB_OSH;
        }

        private static float[] Color_to_floats(Color COULEUR_UNITY)
        {
            return Color_to_floats(ref COULEUR_UNITY);
        }

        private static float[] Color_to_floats(ref Color COULEUR_UNITY)
        {
            return new float[]
            {
            COULEUR_UNITY.r,
            COULEUR_UNITY.g,
            COULEUR_UNITY.b,
            COULEUR_UNITY.a,
            };
        }

        /// <summary>
        /// Needs at least four floats in r, g, b, a order; a shorter array throws.
        /// </summary>
        private static Color Floats_to_color(ref float[] RGBA)
        {
            Color couleur = new Color();
            couleur.r = RGBA[0];
            couleur.g = RGBA[1];
            couleur.b = RGBA[2];
            couleur.a = RGBA[3];

            return couleur;
        }

        private static Color Floats_to_color(float[] RGBA)
        {
            return Floats_to_color(ref RGBA);
        }

        private static Color[] Floats_tab_to_color_tab(ref float[][] TAB_RGBA)
        {
            Color[] tabColor = new Color[TAB_RGBA.Length];

            for (int i = 0; i < TAB_RGBA.Length; i++)
            {
                tabColor[i] = Floats_to_color(ref TAB_RGBA[i]);
            }

            return tabColor;
        }

        private static Color[] Floats_tab_to_color_tab(float[][] TAB_RGBA)
        {
            return Floats_tab_to_color_tab(ref TAB_RGBA);
        }

        /// <summary>
        /// Writes each colour as a new four-float array in r, g, b, a order.
        /// </summary>
        private static float[][] Color_tab_to_floats_tab(ref Color[] TAB_COULEURS_UNITY)
        {
            float[][] TAB_OSH = new float[TAB_COULEURS_UNITY.Length][];

            for (int i = 0; i < TAB_COULEURS_UNITY.Length; i++)
            {
                TAB_OSH[i] = new float[] {
                TAB_COULEURS_UNITY[i].r,
                TAB_COULEURS_UNITY[i].g,
                TAB_COULEURS_UNITY[i].b,
                TAB_COULEURS_UNITY[i].a };
            }

            return TAB_OSH;
        }

        #endregion //convert static function

        /// <summary>
        /// Reads three consecutive floats as x, y, z and advances index_courant by 12; each read is
        /// bounds-checked.
        /// </summary>
        private static Vector3 Bytes_to_Vector3(ref int index_courant, ref byte[] BYTES_IN)
        {
            Vector3 tmp;

            tmp.x = ByteArrayToSingle_fast(BYTES_IN, index_courant); index_courant += 4;
            tmp.y = ByteArrayToSingle_fast(BYTES_IN, index_courant); index_courant += 4;
            tmp.z = ByteArrayToSingle_fast(BYTES_IN, index_courant); index_courant += 4;

            return tmp;
        }

        private static Vector2 Bytes_to_Vector2(ref int index_courant, ref byte[] BYTES_IN)
        {
            Vector2 tmp;

            tmp.x = ByteArrayToSingle_fast(BYTES_IN, index_courant); index_courant += 4;
            tmp.y = ByteArrayToSingle_fast(BYTES_IN, index_courant); index_courant += 4;

            return tmp;
        }

        /// <summary>
        /// A single check covers all 12 bytes, and then the three floats are read directly.
        /// </summary>
        private static unsafe Vector3 Bytes_to_Vector3_repereUnity(ref int index_courant, ref byte[] BYTES_IN)
        {
            Vector3 tmp;
            check_lecture(BYTES_IN, index_courant, 12);
            fixed (byte* src = BYTES_IN)
            {
                byte* psrc = (src + index_courant);

                // Stored order (a, b, c) becomes z = -a, x = b, y = c, which undoes
                // Add_Vector3_repereUnity's (-z, x, y).
                tmp.z = -*(float*)psrc; psrc += 4;
                tmp.x = *(float*)psrc; psrc += 4;
                tmp.y = *(float*)psrc; psrc += 4;

                index_courant = (int)(psrc - src);
            }
            return tmp;
        }

        /// <summary>
        /// Writes x, y, z as 12 bytes at id and advances id past them; RES must already be large
        /// enough.
        /// </summary>
        private static unsafe void Add_Vector3(ref byte[] RES, ref Vector3 vector, ref int id)
        {
            fixed (byte* pbyte = RES)
            {
                *(float*)(pbyte + id) = vector.x; id += 4;
                *(float*)(pbyte + id) = vector.y; id += 4;
                *(float*)(pbyte + id) = vector.z; id += 4;
            }
        }

        /// <summary>
        /// Writes x then y and advances id by 8.
        /// </summary>
        private static void Add_Vector2(ref byte[] RES, ref Vector2 vector, ref int id)
        {
            SingleToByteArray_fast(vector.x, ref RES, id); id += 4;
            SingleToByteArray_fast(vector.y, ref RES, id); id += 4;
        }

        private static void Add_Vector3(ref byte[] RES, Vector3 vector, ref int id)
        {
            Add_Vector3(ref RES, ref vector, ref id);
        }

        /// <summary>
        /// Stores the vector as (-z, x, y). Example: (1, 2, 3) is written as -3, 1, 2, and
        /// Bytes_to_Vector3_repereUnity reads it back as (1, 2, 3).
        /// </summary>
        private static unsafe void Add_Vector3_repereUnity(ref byte[] RES, ref Vector3 vector, ref int id)
        {
            fixed (byte* pbyte = RES)
            {
                *(float*)(pbyte + id) = -vector.z; id += 4;
                *(float*)(pbyte + id) = vector.x; id += 4;
                *(float*)(pbyte + id) = vector.y; id += 4;
            }
        }

        private static void Add_Vector3_repereUnity(ref byte[] RES, Vector3 vector, ref int id)
        {
            Add_Vector3_repereUnity(ref RES, ref vector, ref id);
        }

        /// <summary>
        /// Builds one record body (UTF-8 name followed by the vector), without the length prefix.
        /// bufferSTR is the caller's scratch buffer and may be replaced by a larger one.
        /// </summary>
        private static byte[] Point_anatomique_to_bytes(string NOM_IN, Vector3 POS_IN, ref byte[] bufferSTR)
        {
            // Grows to twice the character count so that the UTF-8 encoding has room.
            if (NOM_IN.Length > bufferSTR.Length)
                Array.Resize(ref bufferSTR, NOM_IN.Length * 2);
            int lengthDepartChampNom = encoderUTF8.GetBytes(NOM_IN, 0, NOM_IN.Length, bufferSTR, 0);

            byte[] bytes = new byte[lengthDepartChampNom + nb_octets_par_vector3];
            Array.Copy(bufferSTR, 0, bytes, 0, lengthDepartChampNom);

            // The vector goes right after the name; the array is sized for nb_octets_par_vector3
            // bytes, which must cover the 12 bytes written.
            Add_Vector3(ref bytes, ref POS_IN, ref lengthDepartChampNom);
            return bytes;
        }

        private static byte[] Point_anatomique_to_bytes_repereUnity(string NOM_IN, Vector3 POS_IN, ref byte[] bufferSTR)
        {
            if (NOM_IN.Length > bufferSTR.Length)
                Array.Resize(ref bufferSTR, NOM_IN.Length * 2);
            int lengthDepartChampNom = encoderUTF8.GetBytes(NOM_IN, 0, NOM_IN.Length, bufferSTR, 0);

            byte[] bytes = new byte[lengthDepartChampNom + nb_octets_par_vector3];
            Array.Copy(bufferSTR, 0, bytes, 0, lengthDepartChampNom);

            Add_Vector3_repereUnity(ref bytes, ref POS_IN, ref lengthDepartChampNom);
            return bytes;
        }

        /// <summary>
        /// Reads one record body whose length, nb_bits_point, was taken from the record's prefix. A
        /// repeated name replaces the earlier point.
        /// </summary>
        private static void Add_pt_ana(ref Dictionary<string, Vector3> DICO_OUT, ref byte[] BYTES_IN, ref int index_courant, int nb_bits_point)
        {
            // The name occupies everything except the vector. Example: a body of 2 +
            // nb_octets_par_vector3 bytes holds a 2-byte name.
            int arrayLen = nb_bits_point - nb_octets_par_vector3;
            string NOM = encoderUTF8.GetString(BYTES_IN, index_courant, arrayLen);
            index_courant += arrayLen;

            // Bytes_to_Vector3 reads the vector and moves index_courant past its 12 bytes.
            DICO_OUT[NOM] = Bytes_to_Vector3(ref index_courant, ref BYTES_IN);
        }

        private static void Add_pt_ana_repereUnity(ref Dictionary<string, Vector3> DICO_OUT, ref byte[] BYTES_IN, ref int index_courant, int nb_bits_point)
        {
            int arrayLen = nb_bits_point - nb_octets_par_vector3;
            string NOM = encoderUTF8.GetString(BYTES_IN, index_courant, arrayLen);
            index_courant += arrayLen;

            DICO_OUT[NOM] = Bytes_to_Vector3_repereUnity(ref index_courant, ref BYTES_IN);
        }

        /// <summary>
        /// Builds a binary STL file: an 80-byte comment header, a 4-byte face count, and then 50
        /// bytes per triangle.
        /// </summary>
        private static unsafe byte[] exportSTL(Vector3[] vertices_in, int[] triangles_in, Vector3[] normales, string comment = "")
        {
            // With null triangles the result is only the 84-byte header with a count of 0.
            if (triangles_in == null)
            {
                triangles_in = new int[0];
            }
            // Example: 6 indices make 2 faces, so the array has 84 + 2 * 50 = 184 bytes. Each face
            // holds a 12-byte normal, three 12-byte vertices and a 2-byte attribute.
            int nb_of_face = triangles_in.Length / 3;
            byte[] bytes = new byte[84 + nb_of_face * 50];
            int startindex = 0;


            byte[] commentBytes = encoderUTF8.GetBytes(comment);
            fixed (byte* src = bytes)
            {
                fixed (int* trianglesptr = triangles_in)
                {
                    fixed (UnityEngine.Vector3* vsptr = vertices_in)
                    {
                        fixed (UnityEngine.Vector3* normsptr = normales)
                        {
                            int t1, t2, t3;
                            float* usrc;
                            int* t_end;
                            int i;

                            // The comment is copied up to 80 bytes; a longer one is cut off at 80.
                            for (i = 0; i < 80; i++)
                            {
                                if (i < commentBytes.Length)
                                {
                                    *(src + i) = commentBytes[i];
                                }
                                else
                                {
                                    *(src + i) = 0;
                                    // The rest of the header already holds zeros from the
                                    // allocation, so writing one terminator is enough.
                                    break;
                                }
                            }
                            startindex += 80;

                            //Number of faces - 4 bytes unsigned integer
                            Int32ToByteArray_fast(nb_of_face, ref bytes, startindex);
                            startindex += 4;

                            // Face data starts at byte 84; from here the float pointer walks
                            // through the faces in order.
                            usrc = (float*)(src + startindex);
                            //Vertex Coordinates - 4+4+4 bytes float X 4 = 48 bytes
                            t_end = trianglesptr + triangles_in.Length;
                            // Each pass consumes three indices and writes one 50-byte face.
                            for (int* tptr = trianglesptr; tptr < t_end;)
                            {
                                // The facet normal written next is the average of the three vertex
                                // normals, and the vertices follow in index order. After them, the
                                // pointer skips 2 attribute bytes, which keep their zero value
                                // from the allocation.
                                t1 = *tptr++;
                                t2 = *tptr++;
                                t3 = *tptr++;

                                *usrc = (normsptr[t1].x + normsptr[t2].x + normsptr[t3].x) / 3.0f;
                                usrc++;
                                *usrc = (normsptr[t1].y + normsptr[t2].y + normsptr[t3].y) / 3.0f;
                                usrc++;
                                *usrc = (normsptr[t1].z + normsptr[t2].z + normsptr[t3].z) / 3.0f;
                                usrc++;

                                *usrc = vsptr[t1].x;
                                usrc++;
                                *usrc = vsptr[t1].y;
                                usrc++;
                                *usrc = vsptr[t1].z;
                                usrc++;

                                *usrc = vsptr[t2].x;
                                usrc++;
                                *usrc = vsptr[t2].y;
                                usrc++;
                                *usrc = vsptr[t2].z;
                                usrc++;

                                *usrc = vsptr[t3].x;
                                usrc++;
                                *usrc = vsptr[t3].y;
                                usrc++;
                                *usrc = vsptr[t3].z;
                                usrc++;

                                //Attribute field - 2 bytes unsigned integer
                                usrc = (float*)(((byte*)usrc) + 2);
                            }
                            // Only the local reference is cleared; the filled byte array is what
                            // the method returns.
                            commentBytes = null;
                        }
                    }
                }
            }

            // The face count and the floats use native byte order from the pointer writes.
            return bytes;
        }


        #region MESH EXPORT

        /// <summary>
        /// Exports positions and faces only, with no colours or UVs.
        /// </summary>
        public static string exportOBJ_content(Vector3[] vertices_in, int[] triangles_in)
        {
            return exportOBJ_content_private(vertices_in, triangles_in, null, null);
        }

        /// <summary>
        /// Colours are written only when there is exactly one per vertex; otherwise they are
        /// ignored.
        /// </summary>
        public static string exportOBJ_content(Vector3[] vertices_in, int[] triangles_in, Color[] couleurs_in)
        {
            return exportOBJ_content_private(vertices_in, triangles_in, couleurs_in, null);
        }

        /// <summary>
        /// Texture coordinates are written as vt lines, and faces then reference them by the same
        /// index as the vertex.
        /// </summary>
        public static string exportOBJ_content(Vector3[] vertices_in, int[] triangles_in, Vector2[] Uvs_in)
        {
            return exportOBJ_content_private(vertices_in, triangles_in, null, Uvs_in);
        }

        /// <summary>
        /// Builds the OBJ text: a "v" line per vertex, with its r g b when there is one colour per
        /// vertex; with UVs, a "vt" line per vertex and "usemtl _texture", and faces as v/vt; then
        /// 1-based "f" lines. With _modifRepereUnity the axes and the winding are turned back the
        /// way ReadObj turns them on reading.
        /// </summary>
        private static string exportOBJ_content_private(Vector3[] vertices_in, int[] triangles_in, Color[] couleurs_in, Vector2[] Uvs_in)
        {
            // Invariant culture keeps a dot as the decimal separator in every float the OBJ text
            // contains.
            System.Text.StringBuilder OBJstringBuilder = new System.Text.StringBuilder();
            IFormatProvider FLOAT_FORMAT = CultureInfo.InvariantCulture;
            // Colours are written only when there is exactly one per vertex; any other count is
            // ignored.
            bool avec_couleurs = couleurs_in != null && couleurs_in.Length == vertices_in.Length;
            // An empty UV array is treated the same as none.
            bool avec_uvs = Uvs_in != null && Uvs_in.Length != 0;

            for (int i = 0; i < vertices_in.Length; i++)
            {
                Vector3 v = vertices_in[i];
                // Example: with the flag set, (1, 2, 3) is written as "v -3 1 2".
                string ligne = _modifRepereUnity ? string.Format(FLOAT_FORMAT, "v {0} {1} {2}", -v.z, v.x, v.y) : string.Format(FLOAT_FORMAT, "v {0} {1} {2}", v.x, v.y, v.z);
                if (avec_couleurs)
                    ligne += string.Format(FLOAT_FORMAT, " {0} {1} {2}", couleurs_in[i].r, couleurs_in[i].g, couleurs_in[i].b);
                OBJstringBuilder.AppendLine(ligne);
            }
            // The vt lines assume one UV per vertex, because each face reuses the vertex index as
            // its UV index.
            if (avec_uvs)
            {
                for (int i = 0; i < Uvs_in.Length; i++)
                    OBJstringBuilder.AppendLine(string.Format(FLOAT_FORMAT, "vt {0} {1}", Uvs_in[i].x, Uvs_in[i].y));
                // Names the material that exportOBJ_contentMTL_private defines, so the OBJ and MTL
                // must be written with the same name.
                OBJstringBuilder.AppendLine("usemtl _texture");
            }
            // OBJ indices start at 1, so each zero-based index gets 1 added below.
            string format_face = avec_uvs ? "f {0}/{0} {1}/{1} {2}/{2}" : "f {0} {1} {2}";
            // A final group of fewer than three indices is dropped.
            for (int i = 0; i + 2 < triangles_in.Length; i += 3)
            {
                // Reversing the order flips the winding along with the axis change. Example:
                // triangle (0, 1, 2) becomes "f 3 2 1".
                if (_modifRepereUnity)
                    OBJstringBuilder.AppendLine(string.Format(format_face, triangles_in[i + 2] + 1, triangles_in[i + 1] + 1, triangles_in[i] + 1));
                else
                    OBJstringBuilder.AppendLine(string.Format(format_face, triangles_in[i] + 1, triangles_in[i + 1] + 1, triangles_in[i + 2] + 1));
            }
            return OBJstringBuilder.ToString();
        }

        /// <summary>
        /// Builds a one-material MTL text whose diffuse map is textureName, under the same name
        /// that the OBJ's usemtl line uses.
        /// </summary>
        private static string exportOBJ_contentMTL_private(string textureName)
        {
            // Must equal the name in the "usemtl _texture" line of exportOBJ_content_private.
            string NAME_MTL = "_texture";
            System.Text.StringBuilder OBJstringBuilder = new System.Text.StringBuilder();
            IFormatProvider FLOAT_FORMAT_JE_SAIS_PAS_SI_CE_PARAM_EST_NECESSAIRE_MAIS_CEST_LA_AU_CAS_OU = CultureInfo.InvariantCulture;

            OBJstringBuilder.AppendLine("newmtl " + NAME_MTL);
            OBJstringBuilder.AppendLine("Kd 1.00 1.00 1.00");
            OBJstringBuilder.AppendLine("Ka 0.00 0.00 0.00");
            OBJstringBuilder.AppendLine("Tf 1.00 1.00 1.00");
            OBJstringBuilder.AppendLine("Ni 1.00");
            OBJstringBuilder.AppendLine("map_Kd " + textureName);
            return OBJstringBuilder.ToString();
        }




        /// <summary>
        /// Produces readable text: the bytes that cutHeader returns, a newline, and then the
        /// decrypted content as UTF-8.
        /// </summary>
        private static string OSHToPlain(byte[] cipher)
        {
            // cipher is passed by ref, so Decrypt receives whatever array cutHeader leaves in it.
            byte[] charactersBeforeCypher = cutHeader(ref cipher);
            return encoderUTF8.GetString(charactersBeforeCypher) + "\n" + encoderUTF8.GetString(Encryption_GTR.Decrypt(cipher, false, 0, -1));
        }

        /// <summary>
        /// Constructs a header compatible with .OSH v2 files (Ortentools)
        /// </summary>
        /// <returns>a string containing the header</returns>
        private static string buidOSH2Header()
        {
            /*[FILE] 
            Type = OrtenShape 
            Version = 2
            Flag = 387
            [PATIENT] 
            CaseType = Trunk
            Side = Undefined
            [CRYPTED] 
            Protected = 257
            [SHAPE]*/

            return "[FILE] \n" +
                   "Type=OrtenShape\n" +
                   "Version=2\n" +
                   "Flag=387\n" +
                   "[PATIENT]\n" +
                   "CaseType=Trunk\n" +
                   "Side=Undefined\n" +
                   "[CRYPTED]\n" +
                   "Protected=257\n" +
                   "[SHAPE]\n";
        }

        /// <summary>
        /// Constructs a chunk of the .OSH2 file containing the vertices
        /// </summary>
        /// <returns>a string containing the vertices</returns>
        private static string buildOSH2Vertices(Vector3[] vertices)
        {
            /*
            [POINTS]
            NbPts = 1 
            XYZ = 1441.94 10.6337 516.262
            */
            StringBuilder res = new StringBuilder();
            // Each section is a bracketed tag followed by key=value lines, each ended with "\n".
            res.Append("[POINTS]\n");
            res.Append("NbPts=" + vertices.Length + "\n");

            // With the flag set, each point is written as (-z, x, y), the same axis order as the
            // binary writers.
            if (_modifRepereUnity)
                for (int i = 0; i < vertices.Length; i++)
                {
                    string line = "XYZ=" + -vertices[i].z + " " + vertices[i].x + " " + vertices[i].y + "\n";
                    // Concatenation formats floats in the current culture. Replacing commas turns
                    // "1,5" into "1.5"; this is safe because the line contains no other commas.
                    line = line.Replace(',', '.');
                    res.Append(line);
                }
            else
                for (int i = 0; i < vertices.Length; i++)
                {
                    string line = "XYZ=" + vertices[i].x + " " + vertices[i].y + " " + vertices[i].z + "\n";
                    line = line.Replace(',', '.');
                    res.Append(line);
                }


            return res.ToString();
        }

        /// <summary>
        /// Constructs a chunk of the .OSH2 file containing the triangles
        /// </summary>
        /// <returns>a string containing the triangles</returns>
        private static string buildOSH2Triangles(int[] triangles)
        {
            /*
            [TRIANGLES]
            NbTriangles = 691530
            ABC = 174843 174795 185151
            ABC = 174821 174843 172821
            */
            StringBuilder res = new StringBuilder();

            res.Append("[TRIANGLES]\n");
            // The triangle count is the index count divided by 3; a leftover one or two indices
            // are not counted.
            res.Append("NbTriangles=" + (triangles.Length / 3) + "\n");
            // With the flag set, each triple is written in reverse, so (a, b, c) becomes "ABC=c b
            // a" and the winding flips with the axes. Indices stay zero-based, unlike in the OBJ
            // export.
            if (_modifRepereUnity)
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    res.Append("ABC=" + triangles[(i)+2] + " " + triangles[(i)+1] + " " + triangles[(i)+0] + "\n");
                }
            else
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    res.Append("ABC=" + triangles[(i)+0] + " " + triangles[(i)+1] + " " + triangles[(i)+2] + "\n");
                }

            

            return res.ToString();
        }
        #endregion
    }
}

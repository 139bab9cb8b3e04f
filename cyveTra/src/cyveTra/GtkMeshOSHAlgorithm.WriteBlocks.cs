/*
 * Converts a mesh into the OSH byte layout and reads vertex and triangle blocks back. The
 * per-section writers Write_vertices_*, Write_faces_* and Write_uvs_tab store their byte counts in
 * static _write_nb_bits_* fields. Write_suite and Write_suiteMultiple then read those fields to
 * size one buffer and copy every section in a fixed order, so the section writers must run first.
 * With _modifRepereUnity set, the array vertex writer and read_vertices remap axes, and every face
 * writer and read_faces reverse each triangle's index order. Triangle indices take 2, 3 or 4 bytes
 * depending on the vertex count, and the 4-byte form can replace a shared edge with a
 * back-reference.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.IO.Compression;

namespace cyveTra
{
    /// <summary>
    /// Ecriture/Lecture des maillages au format simple OSH RTM OpenSourceHaptics
    /// </summary>
    public static partial class GtkMeshOSHAlgorithm
    {
        #region privées écriture suite

        /// <summary>
        /// Suite de l'enregistrement fichier osh en comptant sur les variables globales d'enregistrement déclarées plus haut.
        /// </summary>
        /// <param name="compresserfacesIn">optimise le stockage des faces pour les forums de type b:49k, c:>50k&lt;16M, d:&gt;16M.</param>
        /// <param name="bits_vertices"></param>
        /// <param name="bits_faces"></param>
        /// <param name="bits_uvs"></param>
        /// <param name="bits_texture"></param>
        /// <param name="nb_vertices"></param>
        /// <param name="nb_faces"></param>
        /// <param name="COULEURS_IN"></param>
        /// <param name="DICO_IN"></param>
        /// <param name="HEADER_IN"></param>
        /// <param name="SHAPE_TYPE_IN"></param>
        /// <param name="SIDE_IN"></param>
        /// <param name="NOM_MAILLAGE_IN"></param>
        /// <returns></returns>
        private static byte[] Write_suite(char compresserfacesIn, ref byte[] bits_vertices, ref byte[] bits_faces, ref byte[] bits_uvs, ref byte[] bits_texture, int nb_vertices, int nb_faces, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, string NOM_MAILLAGE_IN = "")
        {
            //---------------------------------- préparation données de couleurs
            byte[] bits_couleurs = compute_couleurs(ref COULEURS_IN, nb_vertices);
            // The colour block's length depends on which layout compute_couleurs picked: empty, a
            // single colour, shared alpha or full RGBA. So it is taken from the returned array
            // rather than computed from nb_vertices.
            int _write_nb_bits_couleurs = bits_couleurs.Length;

            //------------------------------------------------------------------------------- préparation données points anatomiques
            byte[] bits_pts_anatomique = compute_pts_anatomique(ref DICO_IN);
            // The anatomical points are copied as one opaque run of bytes. Their length goes into
            // the fixed count fields below, so a reader can bound that block.
            int _write_nb_bits_pts_anatomique = bits_pts_anatomique.Length;

            //------------------------------------------------------------------------------- préparation header fichier osh
            DateTime dateNow = DateTime.Now.ToUniversalTime();
            // The header text is a series of key=value lines, each started by a newline, and the
            // version is hard-coded as 6. The date is taken in UTC, and the format quotes every
            // separator. In a .NET custom format an unquoted ':' is replaced by the culture's time
            // separator, so quoting keeps the text the same on every machine. A null SHAPE_TYPE_IN
            // or SIDE_IN simply concatenates as an empty value.
            string header = "\nVersion=" + 6 + "\nAppName=" + _appName + "\nType=" + SHAPE_TYPE_IN +
                "\nSide=" + SIDE_IN + "\nDate=" + dateNow.ToString("yyyy'-'MM'-'dd'_'HH':'mm':'ss'.'fff''") + "\nFile=" + _write_verrouillage_nomCle + "\n";
            // HEADER_IN is appended raw after the fixed lines, so it must carry its own line
            // breaks; a null or empty value adds nothing.
            if (HEADER_IN != null && HEADER_IN.Length > 0)
                header = header + HEADER_IN;
            byte[] bits_HEADER_IN = encoderUTF8.GetBytes(header);
            // The length is counted in UTF-8 bytes, not characters: a letter such as "é" adds two
            // bytes. This byte count is what the 4-byte prefix records, and the static field keeps
            // it until the next write.
            _write_nb_bits_header = bits_HEADER_IN.Length;

            //------------------------------------------------------------------------------- préparation info file
            string shapeType;
            // The shape type is stored twice: once inside the header text and once as its own
            // length-prefixed field near the end. Null and empty both become a zero-length field
            // here.
            if (string.IsNullOrEmpty(SHAPE_TYPE_IN))
                shapeType = "";
            else
                shapeType = SHAPE_TYPE_IN;
            byte[] bits_SHAPE_TYPE_IN = encoderUTF8.GetBytes(shapeType);
            _write_nb_bits_typeForme = bits_SHAPE_TYPE_IN.Length;

            //------------------------------------------------------------------------------- préparation nom du maillage
            string meshName;
            // The mesh name follows the same rule: a null or empty name produces a 4-byte zero
            // length and no name bytes.
            if (string.IsNullOrEmpty(NOM_MAILLAGE_IN))
                meshName = "";
            else
                meshName = NOM_MAILLAGE_IN;
            byte[] bits_NOM_MAILLAGE_IN = encoderUTF8.GetBytes(meshName);
            _write_nb_bits_nomMaillage = bits_NOM_MAILLAGE_IN.Length;

            //------------------------------------------------------------ crée le flux des octets à enregistrer, en mémoire
            byte[] bytesOut = new byte[
                _write_nb_bits_pts_anatomique +
                _write_nb_bits_header +             // info fichier osh
                _write_nb_bits_vertices +
                _write_nb_bits_faces +
                _write_nb_bits_couleurs +                          // couleurs sur pts
                        40 +                                       // nb_couleurs, nb_uvs
                _write_nb_bits_uvs +
                _write_nb_bits_texture +
                1 + _write_nb_bits_typeForme +
                _write_nb_bits_nomMaillage +
                8 +
                2];


            // bytesOut is sized once from the section lengths and never grows. id_bits_complet is
            // the write cursor, and each copy moves it by exactly the bytes it copied. A new
            // section copied below therefore also needs its bytes added to the size expression
            // above, or Array.Copy runs past the end. id_bits is the source offset and stays 0, so
            // every section is copied from its first byte.
            int id_bits;

            //position départ tableau résultat rempli
            int id_bits_complet = 8;

            //---------------------------------- copie dans zone de transit les données à enregistrer octets par octets
            id_bits = 0;

            //---------------------------------- copie header fichier
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_header), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            // Only the first byte of BitConverter's encoding of _write_compression is kept. This
            // gives a one-byte field between the header length and the header text.
            Array.Copy(BitConverter.GetBytes(_write_compression), id_bits, bytesOut, id_bits_complet, 1); id_bits_complet += 1;
            // The layout starting at offset 8 is: header length (4 bytes), compression byte (1),
            // header text, faces descriptor, then the vertex, face, colour and anatomical byte
            // counts (4 bytes each). Next come 2 lock bytes, the vertex, face, colour and
            // anatomical data, the length-prefixed shape type and mesh name, and finally the
            // length-prefixed UVs and texture. The first 8 bytes are not written by this method
            // and stay zero.
            Array.Copy(bits_HEADER_IN, id_bits, bytesOut, id_bits_complet, _write_nb_bits_header); id_bits_complet += _write_nb_bits_header;

            //---------------------------------- copie nb_octets_par_faces et nb_octets_par_vertice
            if (_write_compression_triangles < 0)
            {
                //input argument v2.3+
                if (compresserfacesIn == 'c')
                {
                    // -2 marks 3-byte triangle indices, the width compute_faces uses for 'c', and
                    // read_faces tests for exactly this value as storedCount. The assignment
                    // changes the static field itself, so it stays -2 for later writes. When the
                    // character is not 'c', the existing negative value is written unchanged.
                    _write_compression_triangles = -2;
                }
                // The descriptor slot holds the negative code here, or nb_faces in the else
                // branch. read_faces interprets a storedCount of -2 as 3-byte indices and 0 as no
                // triangles. Any other negative value means plain 4-byte indices, and a positive
                // value is the result size for the edge-sharing encoding.
                Array.Copy(BitConverter.GetBytes(_write_compression_triangles), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            }
            else
            {
                //compatibilité
                Array.Copy(BitConverter.GetBytes(nb_faces), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            }
            // The vertex and face byte counts come from the static fields set by the section
            // writers, not from bits_vertices and bits_faces. Those writers must have run on the
            // same arrays just before. A stale count that is longer than its array makes
            // Array.Copy throw.
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_vertices), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;

            // Integers are written with BitConverter in the platform's native byte order.
            // read_vertices and read_faces read them back through raw pointer casts in the same
            // order.
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_faces), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            // Unlike the vertex and face counts, the colour and anatomical counts are locals
            // computed in this call, so they always match their arrays.
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_couleurs), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_pts_anatomique), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;

            //---------------------------------- copie du verrou en début de fichier
            Array.Copy(BitConverter.GetBytes(_write_verrouillage), id_bits, bytesOut, id_bits_complet, 2); id_bits_complet += 2;

            //---------------------------------- copie des vertices
            Array.Copy(bits_vertices, id_bits, bytesOut, id_bits_complet, _write_nb_bits_vertices); id_bits_complet += _write_nb_bits_vertices;

            //---------------------------------- copie des faces
            Array.Copy(bits_faces, id_bits, bytesOut, id_bits_complet, _write_nb_bits_faces); id_bits_complet += _write_nb_bits_faces;

            // No mode byte is added here. compute_couleurs writes its own leading mode byte,
            // except for a single-colour block, which is just 8 or 4 bytes.
            Array.Copy(bits_couleurs, id_bits, bytesOut, id_bits_complet, _write_nb_bits_couleurs); id_bits_complet += _write_nb_bits_couleurs;

            //---------------------------------- copie des points anatomiques
            Array.Copy(bits_pts_anatomique, id_bits, bytesOut, id_bits_complet, _write_nb_bits_pts_anatomique); id_bits_complet += _write_nb_bits_pts_anatomique;

            //---------------------------------- copie du type de forme
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_typeForme), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            // The shape type and mesh name each follow a 4-byte length, so an empty string costs
            // only its prefix.
            Array.Copy(bits_SHAPE_TYPE_IN, id_bits, bytesOut, id_bits_complet, _write_nb_bits_typeForme); id_bits_complet += _write_nb_bits_typeForme;

            //---------------------------------- copie du nom du mesh
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_nomMaillage), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            Array.Copy(bits_NOM_MAILLAGE_IN, id_bits, bytesOut, id_bits_complet, _write_nb_bits_nomMaillage); id_bits_complet += _write_nb_bits_nomMaillage;

            //---------------------------------- libération ressources mémoire
            bits_couleurs = null;
            // These assignments only drop local references to buffers that are already copied into
            // bytesOut; the ref parameters keep their arrays.
            bits_pts_anatomique = null;
            header = null;
            shapeType = null;
            bits_SHAPE_TYPE_IN = null;
            bits_NOM_MAILLAGE_IN = null;

            //---------------------------------- optionnel : copie des uvs
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_uvs), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            // The UV and texture blocks come last, each after its length. bits_uvs and
            // bits_texture must not be null even when empty, because Array.Copy rejects a null
            // source whatever the length. Write_uvs_tab returns an empty array for null input.
            Array.Copy(bits_uvs, id_bits, bytesOut, id_bits_complet, _write_nb_bits_uvs); id_bits_complet += _write_nb_bits_uvs;

            //------------------- optionnel : copie des textures
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_texture), id_bits, bytesOut, id_bits_complet, 4); id_bits_complet += 4;

            // _write_nb_bits_texture comes from shared static state, so it must describe
            // bits_texture exactly; a value larger than the array makes Array.Copy throw.
            Array.Copy(bits_texture, id_bits, bytesOut, id_bits_complet, _write_nb_bits_texture); id_bits_complet += _write_nb_bits_texture;

            //------------------
            return bytesOut;
        }

        /// <summary>
        /// Suite de l'enregistrement fichier osh en comptant sur les variables globales d'enregistrement déclarées plus haut, sans header.
        /// </summary>
        /// <param name="bits_vertices"></param>
        /// <param name="bits_faces"></param>
        /// <param name="bits_uvs"></param>
        /// <param name="bits_texture"></param>
        /// <param name="nb_vertices"></param>
        /// <param name="nb_faces"></param>
        /// <param name="COULEURS_IN"></param>
        /// <param name="DICO_IN"></param>
        /// <param name="SHAPE_TYPE_IN"></param>
        /// <param name="NOM_MAILLAGE_IN"></param>
        /// <returns></returns>
        private static byte[] Write_suiteMultiple(char stockage_facesOctets, ref byte[] bits_vertices, ref byte[] bits_faces, ref byte[] bits_uvs, ref byte[] bits_texture, int nb_vertices, int nb_faces, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, string SHAPE_TYPE_IN = null, string NOM_MAILLAGE_IN = "")
        {
            //---------------------------------- préparation données de couleurs
            byte[] bits_couleurs = compute_couleurs(ref COULEURS_IN, nb_vertices);
            // This method builds the same sections as Write_suite but has no header text, no
            // compression byte and no 8-byte leading gap. The output starts directly with the
            // faces descriptor, and from there on both layouts match field for field.
            int _write_nb_bits_couleurs = bits_couleurs.Length;

            //------------------------------------------------------------------------------- préparation données points anatomiques
            byte[] bits_pts_anatomique = compute_pts_anatomique(ref DICO_IN);
            int _write_nb_bits_pts_anatomique = bits_pts_anatomique.Length;

            //------------------------------------------------------------------------------- préparation type de forme
            string shapeType;
            if (string.IsNullOrEmpty(SHAPE_TYPE_IN))
                shapeType = "";
            else
                shapeType = SHAPE_TYPE_IN;
            byte[] bits_SHAPE_TYPE_IN = encoderUTF8.GetBytes(shapeType);
            _write_nb_bits_typeForme = bits_SHAPE_TYPE_IN.Length;

            //------------------------------------------------------------------------------- préparation nom du maillage
            string meshName;
            if (string.IsNullOrEmpty(NOM_MAILLAGE_IN))
                meshName = "";
            else
                meshName = NOM_MAILLAGE_IN;
            byte[] bits_NOM_MAILLAGE_IN = encoderUTF8.GetBytes(meshName);
            _write_nb_bits_nomMaillage = bits_NOM_MAILLAGE_IN.Length;

            //------------------------------------------------------------ crée le flux des octets à enregistrer, en mémoire
            byte[] bytesOut = new byte[
                _write_nb_bits_pts_anatomique +
                _write_nb_bits_vertices +
                _write_nb_bits_faces +
                _write_nb_bits_couleurs +               // couleurs sur pts
                36 +                                    // nb_couleurs, nb_uvs
                _write_nb_bits_uvs +
                _write_nb_bits_texture +
                _write_nb_bits_typeForme +
                _write_nb_bits_nomMaillage +
                2];


            // The 36 fixed bytes are the five 4-byte fields at the start plus the four 4-byte
            // prefixes for shape type, name, UVs and texture: 5*4 + 4*4 = 36. The extra 2 are the
            // lock bytes, and the cursor ends exactly at the buffer length when the stored counts
            // match the arrays.
            int id_bits;

            //position départ tableau résultat rempli
            int id_bits_complet = 0;

            // The descriptor rule is the same as in Write_suite, and passing 'c' also leaves the
            // static field at -2 for later calls.
            if (_write_compression_triangles < 0)
            {
                //input argument v2.3+
                if (stockage_facesOctets == 'c')
                {
                    _write_compression_triangles = -2;
                }
                Array.Copy(BitConverter.GetBytes(_write_compression_triangles), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            }
            else
            {
                //compatibilité
                Array.Copy(BitConverter.GetBytes(nb_faces), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            }

            //---------------------------------- copie nb_octets_par_faces et nb_octets_par_vertice
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_vertices), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_faces), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;

            Array.Copy(BitConverter.GetBytes(_write_nb_bits_couleurs), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;

            // The four counts follow the descriptor in the same order as in Write_suite: vertices,
            // faces, colours, anatomical points.
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_pts_anatomique), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;

            //---------------------------------- copie du verrou en début de fichier
            Array.Copy(BitConverter.GetBytes(_write_verrouillage), 0, bytesOut, id_bits_complet, 2); id_bits_complet += 2;

            //---------------------------------- copie des vertices
            Array.Copy(bits_vertices, 0, bytesOut, id_bits_complet, _write_nb_bits_vertices); id_bits_complet += _write_nb_bits_vertices;

            //---------------------------------- copie des faces
            Array.Copy(bits_faces, 0, bytesOut, id_bits_complet, _write_nb_bits_faces); id_bits_complet += _write_nb_bits_faces;

            // The colour bytes come straight after the faces, carrying compute_couleurs' own mode
            // byte when there is one.
            Array.Copy(bits_couleurs, 0, bytesOut, id_bits_complet, _write_nb_bits_couleurs); id_bits_complet += _write_nb_bits_couleurs;

            //---------------------------------- copie des points anatomiques
            Array.Copy(bits_pts_anatomique, 0, bytesOut, id_bits_complet, _write_nb_bits_pts_anatomique); id_bits_complet += _write_nb_bits_pts_anatomique;

            //---------------------------------- copie du type de forme
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_typeForme), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            Array.Copy(bits_SHAPE_TYPE_IN, 0, bytesOut, id_bits_complet, _write_nb_bits_typeForme); id_bits_complet += _write_nb_bits_typeForme;

            //---------------------------------- copie du nom du mesh
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_nomMaillage), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            // The name follows its length prefix; an empty name writes a zero prefix and copies
            // nothing.
            Array.Copy(bits_NOM_MAILLAGE_IN, 0, bytesOut, id_bits_complet, _write_nb_bits_nomMaillage); id_bits_complet += _write_nb_bits_nomMaillage;

            //---------------------------------- libération ressources mémoire
            bits_couleurs = null;
            bits_pts_anatomique = null;
            shapeType = null;
            bits_SHAPE_TYPE_IN = null;

            //---------------------------------- optionnel : copie des uvs
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_uvs), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            Array.Copy(bits_uvs, 0, bytesOut, id_bits_complet, _write_nb_bits_uvs); id_bits_complet += _write_nb_bits_uvs;

            //------------------- optionnel : copie des textures
            Array.Copy(BitConverter.GetBytes(_write_nb_bits_texture), 0, bytesOut, id_bits_complet, 4); id_bits_complet += 4;
            // After the texture copy the cursor equals bytesOut.Length, because every byte counted
            // in the size expression has been written exactly once.
            Array.Copy(bits_texture, 0, bytesOut, id_bits_complet, _write_nb_bits_texture); id_bits_complet += _write_nb_bits_texture;

            //------------------
            return bytesOut;
        }

        #endregion privées écriture suite
        #region privées écriture intermédiaires
        /// <summary>
        /// convertion du maillage : tableau de vertices contigus à plat (de type x1,y1,z1 x2,y2,z2 x3,y3,z3  x4,y4,z4 x5,y5,z5 x6,y6,z6) -> tableau de bits à plat
        /// </summary>
        /// <param name="VERTICES_IN"></param>
        /// <returns></returns>
        private static byte[] Write_vertices_tab(ref Vector3[] VERTICES_IN)
        {
            // This records the byte count in the shared static _write_nb_bits_vertices, which the
            // two suite methods read later. Calling another vertex writer in between overwrites
            // it.
            byte[] bits_vertices = compute_vertices(ref VERTICES_IN);
            _write_nb_bits_vertices = bits_vertices.Length;
            return bits_vertices;
        }

        /// <summary>
        /// convertion des uvs : tableau de vector2 -> tableau de bits à plat
        /// </summary>
        /// <param name="UVS_IN"></param>
        /// <returns></returns>
        private static byte[] Write_uvs_tab(ref Vector2[] UVS_IN)
        {
            // Null UVs give an empty array and a zero count rather than null, so the later UV copy
            // still works. compute_uvs also returns an empty array for a zero-length input, so the
            // count is 0 in both cases.
            if (UVS_IN != null)
            {
                byte[] bitsUVs = compute_uvs(ref UVS_IN);
                _write_nb_bits_uvs = bitsUVs.Length;
                return bitsUVs;
            }
            else
            {
                byte[] res = new byte[0];
                _write_nb_bits_uvs = res.Length;
                return res;
            }
        }

        /// <summary>
        /// convertion du maillage : List de vertices contigus à plat (de type x1,y1,z1 x2,y2,z2 x3,y3,z3  x4,y4,z4 x5,y5,z5 x6,y6,z6) -> tableau de bits à plat
        /// </summary>
        /// <param name="VERTICES_IN"></param>
        /// <returns></returns>
        private static byte[] Write_vertices_liste(ref List<Vector3> VERTICES_IN)
        {
            // The bookkeeping is the same as in Write_vertices_tab, for a List input; the shared
            // count is overwritten the same way.
            byte[] bits_vertices = compute_vertices(ref VERTICES_IN);
            _write_nb_bits_vertices = bits_vertices.Length;
            return bits_vertices;
        }

        /// <summary>
        /// remplit le tableau de résultats : tableau de vector3 à plat
        /// </summary>
        /// <param name="VERTICES_IN"></param>
        /// <returns></returns>
        unsafe private static byte[] compute_vertices(ref Vector3[] VERTICES_IN)
        {
            // Each vertex becomes three 4-byte floats written through a byte pointer. Both arrays
            // are pinned with fixed, so the garbage collector cannot move them while raw pointers
            // are in use.
            byte[] res = new byte[nb_octets_par_vector3 * VERTICES_IN.Length];
            //preparation parcours tableau résultat rempli
            fixed (byte* resPtr = res)
            {
                fixed (Vector3* VERTICES_INPtr = VERTICES_IN)
                {
                    Vector3* VERTICES_INPtrEnd = VERTICES_INPtr + VERTICES_IN.Length;

                    //remplissage
                    if (_modifRepereUnity)
                    {
                        // With _modifRepereUnity the file stores (-z, x, y) of the Unity vector:
                        // (1, 2, 3) is written as -3, 1, 2, and read_vertices inverts this to get
                        // (1, 2, 3) back. This mapping has determinant -1, a mirror, so the face
                        // writers reverse each triangle's order in this mode to keep faces
                        // pointing the same way.
                        byte* resPtrCurrent = resPtr;
                        for (Vector3* ptrCurrent = VERTICES_INPtr; ptrCurrent < VERTICES_INPtrEnd; ptrCurrent++)
                        {
                            *(float*)resPtrCurrent = -ptrCurrent->z; resPtrCurrent += 4;
                            *(float*)resPtrCurrent = ptrCurrent->x; resPtrCurrent += 4;
                            *(float*)resPtrCurrent = ptrCurrent->y; resPtrCurrent += 4;
                        }
                    }
                    else
                    {
                        // Without remapping, the floats go out as x, y, z in the platform's native
                        // byte order.
                        byte* resPtrCurrent = resPtr;
                        for (Vector3* ptrCurrent = VERTICES_INPtr; ptrCurrent < VERTICES_INPtrEnd; ptrCurrent++)
                        {
                            *(float*)resPtrCurrent = ptrCurrent->x; resPtrCurrent += 4;
                            *(float*)resPtrCurrent = ptrCurrent->y; resPtrCurrent += 4;
                            *(float*)resPtrCurrent = ptrCurrent->z; resPtrCurrent += 4;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// remplit le tableau de résultats : tableau de vector2 à plat
        /// </summary>
        /// <param name="UVS_IN"></param>
        /// <returns></returns>
        private static byte[] compute_uvs(ref Vector2[] UVS_IN)
        {
            // size is the 2-byte width of one quantised coordinate, and retour is the write cursor
            // into bits.
            int size = 2;
            int retour = 0;
            byte[] bits;
            // min and max start at opposite extremes so the first UV sets both. u and v share one
            // range, so a single bound scales both axes.
            float max = float.MinValue;
            float min = float.MaxValue;
            if (UVS_IN != null && UVS_IN.Length > 0)
            {
                //recherche du max
                for(int i = 0;i< UVS_IN.Length; i++)
                {
                    if (UVS_IN[i].x < min)
                        min = UVS_IN[i].x;
                    if (UVS_IN[i].x > max)
                        max = UVS_IN[i].x;
                    if (UVS_IN[i].y < min)
                        min = UVS_IN[i].y;
                    if (UVS_IN[i].y > max)
                        max = UVS_IN[i].y;
                }
                // The bound is the larger magnitude rounded down plus 2, which keeps every
                // coordinate's magnitude strictly below it. For UVs in [0, 1] the bound is
                // floor(1) + 2 = 3. For UVs in [-0.5, 1.5] the magnitudes are 0.5 and 1.5, and the
                // bound is floor(1.5) + 2 = 3.
                min = Mathf.Abs(min);
                max = Mathf.Abs(max);
                max = Mathf.Floor(Mathf.Max(min, max)) + 2f;

                // Below val_max_precision_uvs, coordinates are quantised to Int16, and the float
                // bound is stored first so the scale can be undone. The bound is at least 2, so it
                // never equals the zero marker of the float branch.
                if (max < val_max_precision_uvs)
                {
                    // With bound 3, coef = 32767 / 3 ≈ 10922.33. So u = 1 becomes 10922 and u =
                    // 0.5 becomes 5461 after Convert.ToInt16 rounds. Scaling back, 10922 * 3 /
                    // 32767 gives about 0.99997, and no scaled value reaches Int16's limits
                    // because every magnitude is below the bound.
                    float coef = (float)Int16.MaxValue / (float)(max);
                    // The quantised block is a 4-byte bound plus two 2-byte coordinates per UV, so
                    // 100 UVs take 404 bytes.
                    bits = new byte[size * 2 * UVS_IN.Length + 4];
                    byte[] res = BitConverter.GetBytes(max);
                    Array.Copy(res, 0, bits, retour, res.Length); retour += 4;
                    for (int i = 0; i < UVS_IN.Length; i++)
                    {
                        res = BitConverter.GetBytes(Convert.ToInt16(UVS_IN[i].x * coef));
                        Array.Copy(res, 0, bits, retour, res.Length); retour += size;
                        res = BitConverter.GetBytes(Convert.ToInt16(UVS_IN[i].y * coef));
                        Array.Copy(res, 0, bits, retour, res.Length); retour += size;
                    }
                }
                else
                {
                    // Otherwise the raw floats are kept: a 4-byte int 0 marker, then 8 bytes per
                    // UV, so 100 UVs take 804 bytes.
                    bits = new byte[2*4 * UVS_IN.Length + 4];
                    byte[] res = BitConverter.GetBytes(0);
                    Array.Copy(res, 0, bits, retour, res.Length); retour += 4;
                    for (int i = 0; i < UVS_IN.Length; i++)
                    {
                        res = BitConverter.GetBytes(UVS_IN[i].x);
                        Array.Copy(res, 0, bits, retour, res.Length); retour += 4;
                        res = BitConverter.GetBytes(UVS_IN[i].y);
                        Array.Copy(res, 0, bits, retour, res.Length); retour += 4;
                    }

                }
            }
            else
            {
                // No UVs gives an empty block, with no marker or bound.
                bits = new byte[0];
            }
            return bits;
        }

        /// <summary>
        /// remplit le tableau de résultats à partir d'une List : liste de vertices en liste de vector3 
        /// </summary>
        /// <param name="VERTICES_IN"></param>
        /// <returns></returns>
        private static byte[] compute_vertices(ref List<Vector3> VERTICES_IN)
        {
            int k;
            // The output size rule is the same as in the array version. This path uses indexed
            // List access and a helper call per vector instead of pinned pointers. Id_final is
            // passed by ref with every call, and _modifRepereUnity chooses between the two
            // helpers.
            byte[] Vertices = new byte[nb_octets_par_vector3 * VERTICES_IN.Count];          //float : 4o   axe(x ou y ou z):3 -> Vector3: 12o
            int Id_final = 0;
            if (_modifRepereUnity)
            {
                for (k = 0; k < VERTICES_IN.Count; k++)
                {
                    Add_Vector3_repereUnity(ref Vertices, VERTICES_IN[k], ref Id_final);
                }
            }
            else
            {
                for (k = 0; k < VERTICES_IN.Count; k++)
                {
                    Add_Vector3(ref Vertices, VERTICES_IN[k], ref Id_final);
                }
            }
            return Vertices;
        }

        #endregion privées écriture intermédiaires
        #region privées lecture intermédiaires

        /// <summary>
        /// convertion du maillage : tableau de bits à plat -> tableau de vertices contigus à plat (de type x1,y1,z1 x2,y2,z2 x3,y3,z3  x4,y4,z4 x5,y5,z5 x6,y6,z6)
        /// </summary>
        /// <param name="BYTES_IN"></param>
        /// <param name="id_depart_lecture"></param>
        /// <param name="nb_bits_vertices"></param>
        /// <returns></returns>
        unsafe private static Vector3[] read_vertices(ref byte[] BYTES_IN, ref int id_depart_lecture, int nb_bits_vertices)
        {
            // The vertex count is the byte count divided by the per-vector size, rounded down. A
            // remainder too small for a whole vertex is not read, and the bounds check covers only
            // whole vertices.
            int nb_vertice = nb_bits_vertices / nb_octets_par_vector3;
            // The check runs before any pointer read, so a truncated input raises
            // ArgumentOutOfRangeException instead of reading past the array.
            verifier_bornes_lecture(BYTES_IN, id_depart_lecture, nb_vertice * nb_octets_par_vector3);
            Vector3[] VERTICES = new Vector3[nb_vertice];
            int idStep = 4;

            //preparation parcours tableau résultat rempli
            fixed (byte* sourcePtr = BYTES_IN)
            {
                fixed (Vector3* destPtr = VERTICES)
                {
                    // Reading starts at the caller's offset and moves four bytes per coordinate.
                    byte* sourcePtrCurrent = sourcePtr + id_depart_lecture;

                    Vector3* destPtrEnd = destPtr + nb_vertice;

                    //remplissage des coordonnées sans couleur ni normale ni uv
                    if (_modifRepereUnity)
                    {
                        // This inverts the writer's remap: a stored -3, 1, 2 goes into z = 3, x =
                        // 1, y = 2, which gives (1, 2, 3).
                        for (Vector3* destPtrCurrent = destPtr; destPtrCurrent < destPtrEnd; destPtrCurrent++)
                        {
                            destPtrCurrent->z = -*(float*)sourcePtrCurrent; sourcePtrCurrent += idStep;
                            destPtrCurrent->x = *(float*)sourcePtrCurrent; sourcePtrCurrent += idStep;
                            destPtrCurrent->y = *(float*)sourcePtrCurrent; sourcePtrCurrent += idStep;
                        }
                    }
                    else
                    {
                        for (Vector3* destPtrCurrent = destPtr; destPtrCurrent < destPtrEnd; destPtrCurrent++)
                        {
                            destPtrCurrent->x = *(float*)sourcePtrCurrent; sourcePtrCurrent += idStep;
                            destPtrCurrent->y = *(float*)sourcePtrCurrent; sourcePtrCurrent += idStep;
                            destPtrCurrent->z = *(float*)sourcePtrCurrent; sourcePtrCurrent += idStep;
                        }
                    }

                    // The offset becomes the pointer distance from the array start, which leaves
                    // it just past the last vertex read for the next section.
                    id_depart_lecture = (int)(sourcePtrCurrent - sourcePtr);
                }
            }
            return VERTICES;
        }

        /// <summary>
        /// Rebuilds triangle indices from one face block. An indexWidth of 'b' selects 2-byte
        /// indices. Otherwise storedCount decides: -2 means 3-byte indices, a positive value means
        /// the edge-sharing encoding with that many result entries, 0 means no triangles, and any
        /// other negative means plain 4-byte indices. With _modifRepereUnity each triangle's order
        /// is reversed back, and offset ends just past the bytes consumed.
        /// </summary>
        unsafe private static int[] read_faces(ref byte[] data, ref int offset, int length, char indexWidth, int storedCount, int vertexCount)
        {
            // lecture des indices des triangles
            verifier_bornes_lecture(data, offset, length);
            int[] result;
            if (indexWidth == 'b')
            {
                // A count that is a multiple of 3 is required only when reversing, because the
                // reversal loop steps in threes. A block of four 2-byte indices is rejected in
                // that mode.
                int count = length / sizeUInt16;
                if (_modifRepereUnity && count % 3 != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(length));
                }
                result = new int[count];
                fixed (byte* dataStart = data)
                {
                    byte* source = dataStart + offset;
                    if (_modifRepereUnity)
                    {
                        for (int i = 0; i < count; i += 3)
                        {
                            // The stored order a, b, c is placed as c, b, a, which undoes the
                            // writer's reversal.
                            result[i + 2] = *(ushort*)source;
                            source += sizeUInt16;
                            result[i + 1] = *(ushort*)source;
                            source += sizeUInt16;
                            result[i] = *(ushort*)source;
                            source += sizeUInt16;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            result[i] = *(ushort*)source;
                            source += sizeUInt16;
                        }
                    }
                    // The offset is set from the final pointer position, so it ends exactly after
                    // the indices read.
                    offset = (int)(source - dataStart);
                }
            }
            else if (storedCount == -2)
            {               //si triangles stockés sur 3 bytes
                // Three bytes per index, so 9 bytes per triangle.
                int count = length / 3;
                if (_modifRepereUnity && count % 3 != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(length));
                }
                result = new int[count];
                fixed (byte* dataStart = data)
                {
                    byte* source = dataStart + offset;
                    if (_modifRepereUnity)
                    {
                        for (int i = 0; i < count; i += 3)
                        {                     //lecture bytes idem général
                            // Each index is a little-endian 24-bit value: the bytes 0x70, 0x11,
                            // 0x01 give 0x70 | 0x1100 | 0x010000 = 70000. The largest index this
                            // can hold is 16777215.
                            uint first = *source | (uint)(source[1] << 8) | (uint)(source[2] << 16);
                            source += 3;
                            uint second = *source | (uint)(source[1] << 8) | (uint)(source[2] << 16);
                            source += 3;
                            uint third = *source | (uint)(source[1] << 8) | (uint)(source[2] << 16);
                            source += 3;
                            // The three values are stored back in reverse order, c, b, a, as in
                            // the 2-byte branch.
                            result[i + 2] = (int)first;
                            result[i + 1] = (int)second;
                            result[i] = (int)third;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            uint value = *source | (uint)(source[1] << 8) | (uint)(source[2] << 16);
                            result[i] = (int)value;
                            source += 3;
                        }
                    }
                    offset = (int)(source - dataStart);
                }
            }
            else
            {
                int indexSize = sizeInt32;
                if (storedCount > 0)
                {                                           //processus de lecture des triangles corrspondant à la procédure d'écriture en processus Optimisation de fichiers true
                    // result is sized from storedCount. written counts the entries filled so far,
                    // and each record appends one whole triangle of three entries.
                    result = new int[storedCount];
                    int written = 0;
                    int endOffset = offset + length;
                    fixed (byte* dataStart = data)
                    {
                        byte* source = dataStart + offset;
                        // Each record starts with two ints. A negative value is a back-reference
                        // -(k + 1) to entry k of result, written by compute_faces when an edge was
                        // already stored.
                        while (source < dataStart + endOffset)
                        {
                            // A record needs at least two ints, so a trailing fragment raises
                            // ArgumentOutOfRangeException.
                            if (source + 2 * indexSize > dataStart + endOffset)
                            {
                                throw new ArgumentOutOfRangeException(nameof(length));
                            }
                            int firstValue = *(int*)source;                                                                                //lis les indexes positifs ou négatifs
                            source += indexSize;
                            int secondValue = *(int*)source;
                            source += indexSize;
                            if (firstValue < 0)
                            {
                                // reference = -firstValue - 1 turns -(i + 1), -(i + 2), -(i + 3)
                                // back into i, i + 1, i + 2. reference % 3 is the edge slot: 0 for
                                // entries i and i+1, 1 for i+1 and i+2, 2 for i+2 and i. Example:
                                // an earlier triangle (5, 6, 7) at i = 0 and a first value of -1
                                // give reference 0 and slot 0. The new triangle then starts 6, 5
                                // and ends with secondValue.
                                int reference = -firstValue - 1;                               //index suivant du triangle adjacent trouvé
                                if (reference % 3 < 2)
                                {                                           //si le numéro de ligne du triangle déjà écrit dans liste des triangles est 0 ou 1
                                    result[written++] = result[reference + 1];                      // ecrit le suivant du triangle déjà écrit et le précédent comme les deux premiers vertices du Tri en index+1 et index
                                    result[written++] = result[reference];
                                }
                                else
                                {
                                    // Slot 2 pairs entries i + 2 and i, so reference - 2 reaches
                                    // back to the triangle's first entry: for (5, 6, 7) it gives
                                    // 5, 7.
                                    result[written++] = result[reference - 2];                                             // sinon écrit comme premier indice du nouveau triangle le second du triangle adjacent trouvé , cad le suivant, et le précédent
                                    result[written++] = result[reference];
                                }
                                result[written++] = secondValue;                                          //complete le nouveau triangle avec l'index du sommet trouvé unique
                            }
                            else if (secondValue < 0)
                            {                            //même cas si l'index du triangle trouvé est stocké en position de second , vert d'index courant ou premier grâce au modulo

                                // A negative second value means the record is (own vertex,
                                // back-reference). compute_faces writes this when the matched edge
                                // was the new triangle's second or third edge. With an earlier (5,
                                // 6, 7) at i = 0 and own vertex 9, slot 0 gives (5, 9, 6), slot 1
                                // gives (9, 7, 6) and slot 2 gives (7, 9, 5).
                                int reference = -secondValue - 1;
                                int slot = reference % 3;
                                if (slot == 0)
                                {
                                    result[written++] = result[reference];
                                    result[written++] = firstValue;
                                    result[written++] = result[reference + 1];
                                }
                                else if (slot == 1)
                                {
                                    result[written++] = firstValue;
                                    result[written++] = result[reference + 1];
                                    result[written++] = result[reference];
                                }
                                else
                                {
                                    result[written++] = result[reference];
                                    result[written++] = firstValue;
                                    result[written++] = result[reference - 2];
                                }
                            }
                            else
                            {                                            //si il y a aucun triangle adjacent dans le tableau à trier, les 3 indexs valent du tableau à processus optimisation
                                // Two non-negative values start a full triangle. The third int is
                                // read only here, after its own bounds check.
                                result[written++] = firstValue;
                                result[written++] = secondValue;
                                if (source + indexSize > dataStart + endOffset)
                                {
                                    throw new ArgumentOutOfRangeException(nameof(length));
                                }
                                int thirdValue = *(int*)source;
                                source += indexSize;
                                result[written++] = thirdValue;
                            }
                        }
                        offset = (int)(source - dataStart);
                    }
                    // The reversal runs only after decoding, because back-references point at
                    // entries in stored order. Swapping earlier would make them pick the wrong
                    // vertices.
                    if (_modifRepereUnity)
                    {
                        for (int i = 0; i < result.Length; i += 3)
                        {
                            int swap = result[i];                // echange l'ordre de écrituers des triangles pour inversesns senss horaire en processus optimisation
                            result[i] = result[i + 2];
                            result[i + 2] = swap;
                        }
                    }
                }
                else if (storedCount == 0)
                {                                        //si pas de triangles à tracer
                    // With no triangles, offset simply moves past the whole block.
                    result = new int[0];
                    offset = offset + length;
                }
                else
                {                                                  //si fichier de version inféerieure et processus non optimisation
                    // Plain 4-byte indices give one entry per four bytes of length.
                    result = new int[length / indexSize];
                    if (_modifRepereUnity && result.Length % 3 != 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(length));
                    }
                    fixed (byte* dataStart = data)
                    {
                        fixed (int* first = result)
                        {
                            byte* source = dataStart + offset;
                            int* end = first + result.Length;
                            if (_modifRepereUnity)
                            {
                                // When reversing, each triangle is checked against vertexCount. A
                                // triangle with any index outside 0..vertexCount-1 is dropped, its
                                // remaining ints are skipped in the source, and end moves back by
                                // 3. Each pass either adds 3 to target or takes 3 from end, so
                                // every stored triangle is visited exactly once.
                                int* target = first;
                                while (target < end)
                                {
                                    int vertexA = *(int*)source;
                                    if (vertexA < 0 || vertexA >= vertexCount)                                                    // triangles dont un index de vertex est invalide
                                    {
                                        source += indexSize * 3;                                                     // on maintiens l'ordre des triangles correctement au moment du stockage
                                        end -= 3;                                                        //si index invalides, skipper le triangle en décalant le tableau
                                    }
                                    else
                                    {
                                        source += indexSize;
                                        int vertexB = *(int*)source;
                                        if (vertexB < 0 || vertexB >= vertexCount)
                                        {
                                            source += indexSize * 2;
                                            end -= 3;
                                        }
                                        else
                                        {
                                            // The third index is written into its slot before it
                                            // is checked. An invalid one is left behind and
                                            // overwritten by the next triangle, because target
                                            // does not advance.
                                            source += indexSize;
                                            *target = *(int*)source;
                                            if (*target < 0 || *target >= vertexCount)
                                            {
                                                source += indexSize;
                                                end -= 3;
                                            }
                                            else
                                            {        //triangle valide écrit dans le tableau rensigné
                                                // A valid triangle a, b, c is kept as c, b, a.
                                                target++;
                                                source += indexSize;
                                                *target = vertexB;
                                                target++;
                                                *target = vertexA;
                                                target++;
                                            }
                                        }
                                    }
                                }
                                // Example: vertexCount 4 with stored (0, 1, 2) and (0, 9, 2). The
                                // first becomes (2, 1, 0), the second is dropped at its middle
                                // index, and result is cut from 6 to 3 entries.
                                if (end < first + result.Length)
                                {                                          //si erreurs , on redimensionne le tableau en supprimant index vides invalides
                                    int validCount = (int)(target - first);
                                    int[] trimmed = new int[validCount];
                                    Array.Copy(result, 0, trimmed, 0, validCount);
                                    result = trimmed;
                                }
                            }
                            else
                            {                  //stockage normal
                                // Without reversing, indices are copied as they are, with no check
                                // against vertexCount.
                                for (int* target = first; target < end; target++)        //target pointe vers le tableau des triangles
                                {
                                    *target = *(int*)source;
                                    source += indexSize;                       //source pointe vers l'indice lu dans le fichier
                                }
                            }
                            offset = (int)(source - dataStart);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// vérifie que la zone à lire tient dans le tableau d'octets
        /// </summary>
        private static void verifier_bornes_lecture(byte[] BYTES_IN, int id_depart_lecture, int nb_octets)
        {
            // A size of zero or less returns at once. A null array counts as length 0, so any
            // positive read from it fails. The test compares nb_octets with longueur -
            // id_depart_lecture instead of adding start and size, so a large sum cannot overflow
            // int and pass.
            if (nb_octets <= 0)
                return;
            int longueur = BYTES_IN == null ? 0 : BYTES_IN.Length;
            if (id_depart_lecture < 0 || id_depart_lecture > longueur || nb_octets > longueur - id_depart_lecture)
                throw new ArgumentOutOfRangeException("nb_bits_vertices");
        }

        unsafe private static Vector3[] read_verticesOLD(ref byte[] BYTES_IN, ref int id_depart_lecture, int nb_bits_vertices)
        {

            // This decodes the same way as read_vertices but writes through array indexing instead
            // of a destination pointer. It times itself with a Stopwatch and logs the
            // milliseconds, ticks and vertex count through Unity's Debug.Log.
            System.Diagnostics.Stopwatch timer2 = new System.Diagnostics.Stopwatch();
            timer2.Start();

            int nb_vertice = nb_bits_vertices / nb_octets_par_vector3;
            verifier_bornes_lecture(BYTES_IN, id_depart_lecture, nb_vertice * nb_octets_par_vector3);
            Vector3[] VERTICES = new Vector3[nb_vertice];

            //remplissage des coordonnées sans couleur ni normale ni uv
            if (_modifRepereUnity)
            {
                fixed (byte* sourcePtr = BYTES_IN)
                {
                    byte* sourcePtrCurrent = sourcePtr + id_depart_lecture;
                    for (int i = 0; i < VERTICES.Length; i++)
                    {
                        VERTICES[i].z = -*(float*)sourcePtrCurrent; sourcePtrCurrent += 4;
                        VERTICES[i].x = *(float*)sourcePtrCurrent; sourcePtrCurrent += 4;
                        VERTICES[i].y = *(float*)sourcePtrCurrent; sourcePtrCurrent += 4;
                    }

                    // As in read_vertices, the caller's offset ends just past the last vertex
                    // read.
                    id_depart_lecture = (int)(sourcePtrCurrent - sourcePtr);
                }
            }
            else
            {
                fixed (byte* sourcePtr = BYTES_IN)
                {
                    byte* sourcePtrCurrent = sourcePtr + id_depart_lecture;

                    for (int i = 0; i < VERTICES.Length; i++)
                    {
                        VERTICES[i].x = *(float*)sourcePtrCurrent; sourcePtrCurrent += 4;
                        VERTICES[i].y = *(float*)sourcePtrCurrent; sourcePtrCurrent += 4;
                        VERTICES[i].z = *(float*)sourcePtrCurrent; sourcePtrCurrent += 4;
                    }

                    id_depart_lecture = (int)(sourcePtrCurrent - sourcePtr);
                }
            }
            timer2.Stop();

            Debug.Log("read_vertices " + timer2.ElapsedMilliseconds + " ms (" + timer2.ElapsedTicks + " ticks) RES=" + VERTICES.Length);
            return VERTICES;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="FACES_IN"></param>
        /// <param name="nb_vertices"></param>
        /// <param name="stockage_facesOctets"></param>
        /// <returns></returns>
        private static byte[] Write_faces_tab(ref int[] FACES_IN, int nb_vertices, out char stockage_facesOctets)
        {
            // The storage width is chosen from the vertex count, not from the largest index in
            // FACES_IN, and is returned through the out parameter. The two suite methods take such
            // a character as their first argument, and the byte count goes into the shared
            // _write_nb_bits_faces.
            stockage_facesOctets = Get_compresser_stockage_faces(nb_vertices);
            byte[] bits_faces = compute_faces(ref FACES_IN, stockage_facesOctets);
            _write_nb_bits_faces = bits_faces.Length;
            return bits_faces;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="FACES_IN"></param>
        /// <param name="nb_vertices"></param>
        /// <param name="stockage_facesOctets"></param>
        /// <returns></returns>
        private static byte[] Write_faces_liste(ref List<int> FACES_IN, int nb_vertices, out char stockage_facesOctets)
        {
            stockage_facesOctets = Get_compresser_stockage_faces(nb_vertices);
            // ToArray copies the list so the array-based compute_faces can pin it; the output is
            // the same as for an equal array.
            int[] tabFACES = FACES_IN.ToArray();
            byte[] bits_faces = compute_faces(ref tabFACES, stockage_facesOctets);
            _write_nb_bits_faces = bits_faces.Length;
            return bits_faces;
        }

        private static char Get_compresser_stockage_faces(int nb_vertices)
        {
            // The width is 'b' when nb_vertices fits within val_max_couleurs. It is 'c' when the
            // count is at most 16777215 (2^24 - 1, the largest 3-byte value) and _OptimizeOshSize
            // is set, and 'd', 4-byte indices, otherwise. With _OptimizeOshSize off, any count
            // above val_max_couleurs gives 'd'.
            if (nb_vertices <= val_max_couleurs)
            {
                return 'b';
            }
            else if (nb_vertices <= 16777215 && _OptimizeOshSize)
            {
                return 'c';
            }
            else
            {
                return 'd';
            }
        }

        /// <summary>
        /// remplit le tableau de résultats
        /// </summary>
        /// <param name="FACES_IN"></param>
        /// <returns></returns>
        unsafe private static byte[] compute_faces(ref int[] FACES_IN, char compresser_faces)
        {
            System.Diagnostics.Stopwatch timer2 = new System.Diagnostics.Stopwatch();
            timer2.Start();
            byte[] Faces;

            //compression des faces en binaire
            if (compresser_faces == 'b')
            {
                //---------------------------------- stockage 2 octets par face
                Faces = new byte[2 * FACES_IN.Length];

                // Two bytes per index through Convert.ToUInt16, which throws OverflowException for
                // a value above 65535 or below 0. The 'b' width therefore depends on every index
                // fitting 16 bits.
                fixed (byte* FacesPtr = Faces)
                {
                    byte* FacesPtrCurrent = FacesPtr;

                    if (_modifRepereUnity)
                    {
                        // With _modifRepereUnity each triangle i, i+1, i+2 is written as i+2, i+1,
                        // i, which needs FACES_IN.Length to be a multiple of 3; read_faces
                        // reverses it again.
                        for (int i = 0; i < FACES_IN.Length; i += 3)
                        {
                            *(UInt16*)FacesPtrCurrent = Convert.ToUInt16(FACES_IN[i + 2]); FacesPtrCurrent += 2;
                            *(UInt16*)FacesPtrCurrent = Convert.ToUInt16(FACES_IN[i + 1]); FacesPtrCurrent += 2;
                            *(UInt16*)FacesPtrCurrent = Convert.ToUInt16(FACES_IN[i]); FacesPtrCurrent += 2;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < FACES_IN.Length; i++)
                        {
                            *(UInt16*)FacesPtrCurrent = Convert.ToUInt16(FACES_IN[i]); FacesPtrCurrent += 2;
                        }
                    }
                }
            }
            else if (compresser_faces == 'c')
            {
                //---------------------------------- stockage 3 octets par face
                Faces = new byte[3 * FACES_IN.Length];
                // Three bytes per index, low byte first. The shifts and byte casts keep bits 0 to
                // 23, so 70000 is written as 0x70, 0x11, 0x01.
                fixed (byte* FacesPtr = Faces)
                {
                    byte* FacesPtrCurrent = FacesPtr;

                    if (_modifRepereUnity)
                    {
                        for (int i = 0; i < FACES_IN.Length; i += 3)
                        {
                            uint f1 = (uint)FACES_IN[i + 2];
                            uint f2 = (uint)FACES_IN[i + 1];
                            uint f3 = (uint)FACES_IN[i];

                            *FacesPtrCurrent = (byte)f1; FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f1 >> 8); FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f1 >> 16); FacesPtrCurrent++;

                            *FacesPtrCurrent = (byte)f2; FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f2 >> 8); FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f2 >> 16); FacesPtrCurrent++;

                            *FacesPtrCurrent = (byte)f3; FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f3 >> 8); FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f3 >> 16); FacesPtrCurrent++;

                        }
                    }
                    else
                    {
                        for (int i = 0; i < FACES_IN.Length; i++)
                        {
                            uint f1 = (uint)FACES_IN[i];
                            *FacesPtrCurrent = (byte)f1; FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f1 >> 8); FacesPtrCurrent++;
                            *FacesPtrCurrent = (byte)(f1 >> 16); FacesPtrCurrent++;
                        }
                    }
                }
            }
            else
            {
                //---------------------------------- options avec compression pour stockage de this[i] avec 4 octets
                int size = 4;
                // With _write_compression_triangles == 1 the 4-byte stream is shortened by edge
                // sharing. Each triangle written in full registers its three undirected edges. A
                // later triangle that shares one of them is written as two ints, a back-reference
                // and its remaining vertex, instead of three.
                if (_write_compression_triangles == 1)
                {
                    int num = 0;
                    // The buffer is allocated at the worst case of 4 bytes per index and cut to
                    // num bytes at the end.
                    Faces = new byte[size * FACES_IN.Length];                    //poids maximal
                    Dictionary<long, int> dico = new Dictionary<long, int>();
                    int f1 = 0, f2 = 0, f3 = 0;
                    long c1, c2, c3;
                    // The edge key is larger index * 4294967295 + smaller index, computed in long
                    // because the constant is long. Ordering the pair makes (3, 8) and (8, 3) the
                    // same key, 8 * 4294967295 + 3. Since the smaller index is below the
                    // multiplier, different pairs get different keys.
                    long _write_compression_trianglesMax = 4294967295L;
                    int numSorte;
                    if (_modifRepereUnity)
                    {
                        for (int i = 0; i < FACES_IN.Length; i += 3)
                        {
                            // The reversed order matches the other widths, so the stored triangle,
                            // and the edges registered from it, are already in file order.
                            f1 = FACES_IN[i + 2]; f2 = FACES_IN[i + 1]; f3 = FACES_IN[i + 0];

                            if (f1 > f2)
                            {
                                c1 = f1 * _write_compression_trianglesMax + f2;
                            }
                            else
                            {
                                c1 = f2 * _write_compression_trianglesMax + f1;
                            }
                            // If edge f1-f2 is already known, the record is the back-reference
                            // followed by f3, so read_faces sees a negative first int.
                            if (dico.TryGetValue(c1, out numSorte))
                            {
                                //TRIANGLE DEJA PRESENT : 2 coins communs sur f1 et f2
                                Int32ToByteArray_fast(numSorte, ref Faces, num);
                                num += size;
                                Int32ToByteArray_fast(f3, ref Faces, num);
                                num += size;
                            }
                            else
                            {
                                if (f3 > f2)
                                {
                                    c2 = f3 * _write_compression_trianglesMax + f2;
                                }
                                else
                                {
                                    c2 = f2 * _write_compression_trianglesMax + f3;
                                }
                                // If edge f2-f3 is known, the record is f1 then the
                                // back-reference, so the negative value comes second.
                                if (dico.TryGetValue(c2, out numSorte))
                                {
                                    //TRIANGLE DEJA PRESENT : 2 coins communs sur f3 et f2
                                    Int32ToByteArray_fast(f1, ref Faces, num);
                                    num += size;
                                    Int32ToByteArray_fast(numSorte, ref Faces, num);
                                    num += size;
                                }
                                else
                                {
                                    if (f3 > f1)
                                    {
                                        c3 = f3 * _write_compression_trianglesMax + f1;
                                    }
                                    else
                                    {
                                        c3 = f1 * _write_compression_trianglesMax + f3;
                                    }
                                    // If edge f1-f3 is known, the record is f2 then the
                                    // back-reference. A triangle stored with a back-reference does
                                    // not register its own edges, so only fully written triangles
                                    // can be referenced.
                                    if (dico.TryGetValue(c3, out numSorte))
                                    {
                                        //TRIANGLE DEJA PRESENT : 2 coins communs sur f3 et f1
                                        Int32ToByteArray_fast(f2, ref Faces, num);
                                        num += size;
                                        Int32ToByteArray_fast(numSorte, ref Faces, num);
                                        num += size;
                                    }
                                    else
                                    {
                                        //triangle pas écrit
                                        Int32ToByteArray_fast(f1, ref Faces, num);
                                        num += size;
                                        Int32ToByteArray_fast(f2, ref Faces, num);
                                        num += size;
                                        Int32ToByteArray_fast(f3, ref Faces, num);
                                        num += size;
                                        // The values -(i + 1), -(i + 2), -(i + 3) encode where the
                                        // full triangle starts and which edge this is. With i = 6,
                                        // edges f1-f2, f2-f3 and f3-f1 get -7, -8 and -9.
                                        // read_faces turns these back into entries 6, 7, 8 and
                                        // slots 0, 1, 2, because every record, short or full,
                                        // fills three result entries.
                                        dico[c1] = -(i + 1);
                                        dico[c2] = -(i + 2);
                                        dico[c3] = -(i + 3);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The same edge-sharing logic runs in input order when no axis remapping
                        // is requested.
                        for (int i = 0; i < FACES_IN.Length; i += 3)
                        {
                            f1 = FACES_IN[i + 0]; f2 = FACES_IN[i + 1]; f3 = FACES_IN[i + 2];

                            if (f1 > f2)
                            {
                                c1 = f1 * _write_compression_trianglesMax + f2;
                            }
                            else
                            {
                                c1 = f2 * _write_compression_trianglesMax + f1;
                            }
                            if (dico.TryGetValue(c1, out numSorte))
                            {
                                //TRIANGLE DEJA PRESENT : 2 coins communs sur f1 et f2
                                Int32ToByteArray_fast(numSorte, ref Faces, num);
                                num += size;
                                Int32ToByteArray_fast(f3, ref Faces, num);
                                num += size;
                            }
                            else
                            {
                                if (f3 > f2)
                                {
                                    c2 = f3 * _write_compression_trianglesMax + f2;
                                }
                                else
                                {
                                    c2 = f2 * _write_compression_trianglesMax + f3;
                                }
                                if (dico.TryGetValue(c2, out numSorte))
                                {
                                    //TRIANGLE DEJA PRESENT : 2 coins communs sur f3 et f2
                                    Int32ToByteArray_fast(f1, ref Faces, num);
                                    num += size;
                                    Int32ToByteArray_fast(numSorte, ref Faces, num);
                                    num += size;
                                }
                                else
                                {
                                    if (f3 > f1)
                                    {
                                        c3 = f3 * _write_compression_trianglesMax + f1;
                                    }
                                    else
                                    {
                                        c3 = f1 * _write_compression_trianglesMax + f3;
                                    }
                                    if (dico.TryGetValue(c3, out numSorte))
                                    {
                                        //TRIANGLE DEJA PRESENT : 2 coins communs sur f3 et f1
                                        Int32ToByteArray_fast(f2, ref Faces, num);
                                        num += size;
                                        Int32ToByteArray_fast(numSorte, ref Faces, num);
                                        num += size;
                                    }
                                    else
                                    {
                                        //triangle pas écrit
                                        Int32ToByteArray_fast(f1, ref Faces, num);
                                        num += size;
                                        Int32ToByteArray_fast(f2, ref Faces, num);
                                        num += size;
                                        Int32ToByteArray_fast(f3, ref Faces, num);
                                        num += size;
                                        dico[c1] = -(i + 1);
                                        dico[c2] = -(i + 2);
                                        dico[c3] = -(i + 3);
                                    }
                                }
                            }
                        }
                    }
                    // Array.Resize trims the worst-case buffer to the bytes written. Two triangles
                    // sharing an edge take 3 + 2 ints = 20 bytes instead of 24.
                    Array.Resize(ref Faces, num);
                }
                else
                {
                    //pas de compression des faces
                    Faces = new byte[size * FACES_IN.Length];                          //taille:4o nombre:num_face*3 -> Faces

                    // Otherwise indices are stored as plain 4-byte ints in native order, reversed
                    // per triangle in Unity mode like the other widths.
                    fixed (byte* FacesPtr = Faces)
                    {
                        byte* FacesPtrCurrent = FacesPtr;

                        if (_modifRepereUnity)
                        {
                            for (int i = 0; i < FACES_IN.Length; i += 3)
                            {
                                *(int*)FacesPtrCurrent = FACES_IN[i + 2]; FacesPtrCurrent += size;
                                *(int*)FacesPtrCurrent = FACES_IN[i + 1]; FacesPtrCurrent += size;
                                *(int*)FacesPtrCurrent = FACES_IN[i]; FacesPtrCurrent += size;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < FACES_IN.Length; i++)
                            {
                                *(int*)FacesPtrCurrent = FACES_IN[i]; FacesPtrCurrent += size;
                            }
                        }
                    }
                }
            }
            return Faces;
        }

        #endregion privées écriture intermédiaires
        #region privées lecture suite
        /// <summary>
        /// Encodes per-vertex colours in one of two formats chosen by _OptimizeOshSize: 2 bytes per
        /// component scaled by 65535, or 1 byte scaled by 255. Within each format, a scan picks one
        /// of three layouts. These are a single colour with no mode byte, mode byte 1 with one
        /// shared alpha and then RGB per colour, or mode byte 0 with RGBA per colour. Null or empty
        /// input gives an empty array.
        /// </summary>
        unsafe private static byte[] compute_couleurs(ref Color[] COULEURS_IN, int nb_vertices)
        {
            if (!_OptimizeOshSize)
            {
                //ancien format , conservé pour compatibilité avec les anciennes versions
                if (COULEURS_IN == null || COULEURS_IN.Length == 0)
                {
                    return new byte[0];
                }

                Color firstColor = COULEURS_IN[0];
                float firstAlpha = firstColor.a;
                bool isUniform = true; // Indique si toutes les couleurs sont identiques
                bool isUniformAlpha = true; // Indique si toutes les transparences sont identiques

                // Each colour is compared with the first. The scan stops early only once both
                // flags are false, since either one can still be true after the other has failed.
                for (int i = 1; i < COULEURS_IN.Length; i++)
                {
                    if (isUniform && (COULEURS_IN[i].r != firstColor.r || COULEURS_IN[i].g != firstColor.g ||
                        COULEURS_IN[i].b != firstColor.b || COULEURS_IN[i].a != firstColor.a))
                    {
                        isUniform = false;
                        if (!isUniformAlpha)
                            break;
                    }
                    if (firstAlpha != COULEURS_IN[i].a)
                    {
                        isUniformAlpha = false;
                        if (!isUniform)
                            break;
                    }
                }

                byte[] bytesOut;
                int decalage = 0;

                float valCouleur = (float)UInt16.MaxValue;

                // A uniform colour set uses the compact form only when it has exactly one colour
                // per vertex. Otherwise it falls to the shared-alpha layout, which every uniform
                // set also satisfies. 10 identical colours for 10 vertices give 8 bytes, while the
                // same 10 for 12 vertices give 6*10 + 3 = 63 bytes.
                if (isUniform && COULEURS_IN.Length == nb_vertices)
                {
                    //pour parer le cas où le nombre de vertices < à la couleur unique semble un bug
                    bytesOut = new byte[8];
                    // Convert.ToUInt16 rounds to the nearest integer, with ties going to the even
                    // value: 0.5 * 65535 = 32767.5 becomes 32768. It throws OverflowException for
                    // a component whose scaled value falls outside 0..65535.
                    Uint16ToByteArray_fast(Convert.ToUInt16(firstColor.r * valCouleur), ref bytesOut, decalage); decalage += 2;
                    Uint16ToByteArray_fast(Convert.ToUInt16(firstColor.g * valCouleur), ref bytesOut, decalage); decalage += 2;
                    Uint16ToByteArray_fast(Convert.ToUInt16(firstColor.b * valCouleur), ref bytesOut, decalage); decalage += 2;
                    Uint16ToByteArray_fast(Convert.ToUInt16(firstColor.a * valCouleur), ref bytesOut, decalage); decalage += 2;
                    return bytesOut;
                }

                if (isUniformAlpha)
                {
                    // The layout is mode byte 1, the shared alpha as 2 bytes, then 6 bytes of RGB
                    // per colour: 10 colours give 63 bytes.
                    bytesOut = new byte[6 * COULEURS_IN.Length + 2 + 1];
                    fixed (byte* resPtr = bytesOut)
                    {

                        byte* resPtrCurrent = resPtr;

                        (*resPtrCurrent) = 1;
                        resPtrCurrent++;

                        *(UInt16*)resPtrCurrent = Convert.ToUInt16(firstColor.a * valCouleur); resPtrCurrent += 2;

                        for (int i = 0; i < COULEURS_IN.Length; i++)
                        {
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].r * valCouleur); resPtrCurrent += 2;
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].g * valCouleur); resPtrCurrent += 2;
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].b * valCouleur); resPtrCurrent += 2;
                        }
                        return bytesOut;
                    }
                }
                else
                {
                    // The layout is mode byte 0, then 8 bytes of RGBA per colour: 10 colours give
                    // 81 bytes. decalage is still 0 here, so writing starts at the first byte.
                    bytesOut = new byte[8 * COULEURS_IN.Length + 1];
                    fixed (byte* resPtr = bytesOut)
                    {
                        byte* resPtrCurrent = resPtr + decalage;
                        (*resPtrCurrent) = 0;
                        resPtrCurrent++;

                        for (int i = 0; i < COULEURS_IN.Length; i++)
                        {
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].r * valCouleur); resPtrCurrent += 2;
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].g * valCouleur); resPtrCurrent += 2;
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].b * valCouleur); resPtrCurrent += 2;
                            *(UInt16*)resPtrCurrent = Convert.ToUInt16(COULEURS_IN[i].a * valCouleur); resPtrCurrent += 2;
                        }
                        return bytesOut;
                    }
                }
            }
            else
            {
                //format optimisé : 1 octet par composante
                if (COULEURS_IN == null || COULEURS_IN.Length == 0)
                {
                    return new byte[0];
                }

                // The optimised format runs the same uniformity scan as the 2-byte format, so both
                // formats choose their layout by the same rules.
                Color firstColor = COULEURS_IN[0];
                float firstAlpha = firstColor.a;
                bool isUniform = true; // Indique si toutes les couleurs sont identiques
                bool isUniformAlpha = true; // Indique si toutes les transparences sont identiques

                for (int i = 1; i < COULEURS_IN.Length; i++)
                {
                    if (isUniform && (COULEURS_IN[i].r != firstColor.r || COULEURS_IN[i].g != firstColor.g ||
                        COULEURS_IN[i].b != firstColor.b || COULEURS_IN[i].a != firstColor.a))
                    {
                        isUniform = false;
                        if (!isUniformAlpha)
                            break;
                    }
                    if (firstAlpha != COULEURS_IN[i].a)
                    {
                        isUniformAlpha = false;
                        if (!isUniform)
                            break;
                    }
                }

                byte[] bytesOut;

                // The compact form here is 4 bytes, R, G, B, A, with no mode byte. Adding 0.5
                // before the byte cast rounds to nearest for components in 0..1: 0.5 gives 128.0,
                // so 128, and 1.0 gives 255.5, so 255.
                if (isUniform && COULEURS_IN.Length == nb_vertices)
                {
                    //pour parer le cas où le nombre de vertices < à la couleur unique semble un bug
                    bytesOut = new byte[4];
                    fixed (byte* resPtr = bytesOut)
                    {
                        (*resPtr) = (byte)(firstColor.r * 255.0f + 0.5f);
                        resPtr[1] = (byte)(firstColor.g * 255.0f + 0.5f);
                        byte* resPtrCurrent = resPtr + 1 + 1;
                        *resPtrCurrent = (byte)(firstColor.b * 255.0f + 0.5f);
                        resPtrCurrent[1] = (byte)(firstColor.a * 255.0f + 0.5f);
                    }
                    return bytesOut;
                }

                if (isUniformAlpha)
                {
                    // The layout is mode byte 1, one alpha byte, then 3 bytes per colour: 10
                    // colours give 32 bytes.
                    bytesOut = new byte[3 * COULEURS_IN.Length + 1 + 1];
                    fixed (byte* resPtr = bytesOut)
                    {

                        byte* resPtrCurrent = resPtr;

                        (* resPtrCurrent) = 1;
                        resPtrCurrent++;

                        (*resPtrCurrent) = (byte)((firstColor.a * 255.0f + 0.5f));
                        resPtrCurrent++;

                        for (int i = 0; i < COULEURS_IN.Length; i++)
                        {
                            *resPtrCurrent = (byte)((COULEURS_IN[i].r * 255.0f + 0.5f)) ; resPtrCurrent++;
                            *resPtrCurrent = (byte)((COULEURS_IN[i].g * 255.0f + 0.5f)); resPtrCurrent++;
                            *resPtrCurrent = (byte)((COULEURS_IN[i].b * 255.0f + 0.5f)); resPtrCurrent++;
                        }
                        return bytesOut;
                    }
                }
                else
                {
                    // The layout is mode byte 0, then 4 bytes per colour: 10 colours give 41
                    // bytes.
                    bytesOut = new byte[4 * COULEURS_IN.Length + 1];
                    fixed (byte* resPtr = bytesOut)
                    {
                        byte* resPtrCurrent = resPtr;

                        (*resPtrCurrent) = 0;
                        resPtrCurrent++;

                        for (int i = 0; i < COULEURS_IN.Length; i++)
                        {
                            *resPtrCurrent = (byte)((COULEURS_IN[i].r * 255.0f + 0.5f)); resPtrCurrent++;
                            *resPtrCurrent = (byte)((COULEURS_IN[i].g * 255.0f + 0.5f)); resPtrCurrent++;
                            *resPtrCurrent = (byte)((COULEURS_IN[i].b * 255.0f + 0.5f)); resPtrCurrent++;
                            *resPtrCurrent = (byte)((COULEURS_IN[i].a * 255.0f + 0.5f)); resPtrCurrent++;
                        }
                        return bytesOut;
                    }
                }
            }
        }
        #endregion privées lecture suite
    }
}

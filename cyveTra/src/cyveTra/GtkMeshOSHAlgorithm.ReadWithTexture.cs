/*
 * Decodes mesh data from byte buffers into Unity vertex, triangle, colour, landmark, UV and
 * texture arrays, for the OSH container in single-mesh and multi-mesh form and for STL, with two
 * OBJ entry points that forward to another overload. Each OSH reader first calls
 * Analyse_version_osh, which fills the block sizes and the read cursor index_courant. The sections
 * are then read in a fixed order, each call moving index_courant on: geometry, colours, landmark
 * dictionary, type and name, then UVs and texture from version 5. Versions from 3 go through the
 * Readosh4/Readosh5 helpers, versions 0 to 2 through OSHToPlain and
 * ReadOSH2_data_vertices_faces_points_anatomiques, and a negative version yields empty outputs
 * with cle_enum.None. The OSH and STL byte readers store the input length in the shared static
 * nb_octets_forme_lue, and the STL reader picks a binary, ASCII or concatenated-binary parse from
 * the buffer size and from the ASCII reader's result.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.IO;
using System.IO.Compression;
using System;
using System.Runtime.CompilerServices;
namespace cyveTra
{
    public static partial class GtkMeshOSHAlgorithm
    {
        /// <summary>
        /// Reads one mesh from an OSH buffer, passing the key CLE to the geometry reader and
        /// returning its cle_enum result. Every out value is assigned on each branch, and failures
        /// give empty arrays and an empty name rather than null. The one exception is colours on
        /// the version 0-2 path, which are null. TYPEFORME is read only to move the cursor past the
        /// type and is discarded here.
        /// </summary>
        public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
            out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height,bool TextToColors, out string nomMaillage, short CLE = 0)
        {
            // Shared static state, set to the whole buffer length before any parsing starts.
            nb_octets_forme_lue = BYTES_IN.Length;
            bool fichierErreur = false;
            cle_enum cleff;
            int nb_bits_couleurs, nb_bits_pts_ana, index_courant;
            nb_bits_couleurs = 0; nb_bits_pts_ana = 0; index_courant = 0;
            int nb_bits_header = 0;
            bool compression = true;
            int nb_bits_headerWithStart=0;
            string header;
            bool corrompu;
            int compression_triangles = -1;
            // Sets the block sizes, the read index and the compression flag that every later step
            // depends on; a negative version means the header was not recognised.
            int versionOSH = Analyse_version_osh(ref BYTES_IN, out header, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, out corrompu, out compression_triangles, out int quelMaillage);
            // From version 3 the buffer holds separate sections read in sequence through
            // index_courant. Version 4 content ends after the type and name, while version 5 and
            // above can also carry UVs and a texture.
            if (versionOSH >= 3)
            {
                // Only the path with corrompu set is wrapped in try; exceptions on the other
                // path reach the caller.
                if (corrompu == false)
                {
                    cleff = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, corrompu, CLE, out fichierErreur, versionOSH, compression_triangles);
                    // Despite its name, fichierErreur is true when the geometry was read; colours,
                    // landmarks, type and name are only parsed then, in this order, because each
                    // call advances index_courant past its own section.
                    if (fichierErreur)
                    {
                        // The colour section is read for VERTICES_OUT.Length vertices, so the
                        // colour count follows the geometry just decoded.
                        COULEURS_OUT = Readosh4_data_couleurs(ref BYTES_IN, true, ref index_courant, ref nb_bits_couleurs, VERTICES_OUT.Length, versionOSH);
                        DICO_OUT = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref index_courant, ref nb_bits_pts_ana);
                        Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref index_courant, out string TYPEFORME, out nomMaillage);
                        // UVs and texture are read only when bytes remain after the name and the
                        // version is 5 or more. Otherwise they come back empty with zero width and
                        // height, so a version-5 buffer that ends right after the name is still
                        // accepted.
                        if ((BYTES_IN.Length > index_courant) && (versionOSH >= 5))
                        {
                            // COULEURS_OUT is passed by ref so this call can replace the colours
                            // read above; TextToColors is forwarded to it unchanged.
                            Readosh5_data_Uvs_Texture(ref BYTES_IN, ref index_courant, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TextToColors, versionOSH);
                        }
                        else
                        {
                            UVS_OUT = new Vector2[0];
                            TEXTURE_OUT = new byte[0] { };
                            width = 0; height = 0;
                        }

                    }
                    else
                    {
                        // Refused geometry: the remaining sections are not parsed and their
                        // outputs are empty. VERTICES_OUT and FACES_OUT keep whatever the geometry
                        // reader returned, and cleff keeps its key result.
                        COULEURS_OUT = new Color[0];
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        nomMaillage = "";
                        UVS_OUT = new Vector2[0];
                        TEXTURE_OUT = new byte[0] { };
                        width = 0; height = 0;
                    }
                }
                else
                {
                    // Same sequence as the branch above. An exception thrown by any section resets
                    // every output to empty and reports cle_enum.None.
                    try
                    {
                        cleff = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, corrompu, CLE, out fichierErreur, versionOSH, compression_triangles);
                        if (fichierErreur)
                        {
                            COULEURS_OUT = Readosh4_data_couleurs(ref BYTES_IN, true, ref index_courant, ref nb_bits_couleurs, VERTICES_OUT.Length, versionOSH);
                            DICO_OUT = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref index_courant, ref nb_bits_pts_ana);
                            Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref index_courant, out string TYPEFORME, out nomMaillage);
                            if ((BYTES_IN.Length > index_courant) && (versionOSH >= 5))
                            {
                                Readosh5_data_Uvs_Texture(ref BYTES_IN, ref index_courant, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TextToColors, versionOSH);
                            }
                            else
                            {
                                UVS_OUT = new Vector2[0];
                                TEXTURE_OUT = new byte[0] { };
                                width = 0; height = 0;
                            }
                        }
                        else
                        {
                            COULEURS_OUT = new Color[0];
                            DICO_OUT = new Dictionary<string, Vector3>(0);
                            nomMaillage = "";
                            UVS_OUT = new Vector2[0];
                            TEXTURE_OUT = new byte[0] { };
                            width = 0; height = 0;
                        }
                    }
                    catch
                    {
                        // fichierErreur is a local that is not returned, so callers see this
                        // failure only through cle_enum.None and the empty arrays.
                        VERTICES_OUT = new Vector3[0];
                        FACES_OUT = new int[0];
                        COULEURS_OUT = new Color[0];
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        fichierErreur = true;
                        cleff = cle_enum.None;
                        nomMaillage = "";
                        UVS_OUT = new Vector2[0];
                        TEXTURE_OUT = new byte[0] { };
                        width = 0; height = 0;
                    }
                }
            }
            else if (versionOSH >= 0)
            {
                // Versions 0 to 2: the buffer is converted with OSHToPlain and parsed in one call
                // that yields geometry and landmarks only. There are no colours, name, UVs or
                // texture, CLE is not used, and a successful read returns cle_enum.Libre.
                if (corrompu == false)
                {
                    ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                    COULEURS_OUT = null;
                    fichierErreur = true;
                    cleff = cle_enum.Libre;
                    nomMaillage = "";
                    UVS_OUT = new Vector2[0];
                    TEXTURE_OUT = new byte[0] { };
                    width = 0; height = 0;
                }
                else
                {
                    // When corrompu is set, a parse exception becomes empty arrays with
                    // cle_enum.None, while colours stay null as on the success path.
                    try
                    {
                        ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                        COULEURS_OUT = null;
                        fichierErreur = true;
                        cleff = cle_enum.Libre;
                        nomMaillage = "";
                        UVS_OUT = new Vector2[0];
                        TEXTURE_OUT = new byte[0] { };
                        width = 0; height = 0;
                    }
                    catch
                    {
                        VERTICES_OUT = new Vector3[0];
                        FACES_OUT = new int[0];
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        COULEURS_OUT = null;
                        fichierErreur = true;
                        cleff = cle_enum.None;
                        nomMaillage = "";
                        UVS_OUT = new Vector2[0];
                        TEXTURE_OUT = new byte[0] { };
                        width = 0; height = 0;
                    }
                }
            }

            else
            {
                ///fichier pas reconnu
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                COULEURS_OUT = new Color[0];
                DICO_OUT = new Dictionary<string, Vector3>(0);
                fichierErreur = true;
                cleff = cle_enum.None;
                nomMaillage = "";
                UVS_OUT = new Vector2[0];
                TEXTURE_OUT = new byte[0] { };
                width = 0; height = 0;
            }

            // cleff holds the geometry reader's result for versions from 3, Libre for versions 0
            // to 2, and None when the header is unknown or a guarded read threw.
            return cleff;
        }
        /// <summary>
        /// Same as the overload below, but drops the raw header string returned by
        /// Analyse_version_osh.
        /// </summary>
        public static cle_enum ReadMultipleWithValueKey(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT,
    out Vector2[][] UVS_OUT, out byte[][] TEXTURE_OUT, out int[] width, out int[] height, bool TextToColors, out string[] nomMaillage, out string TYPE_OUT, short CLE = 0)
        {
            string header = "";
            return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT,out DICO_OUT,
                 out UVS_OUT, out TEXTURE_OUT, out width,out height,TextToColors, out nomMaillage,  out TYPE_OUT, out header, CLE);
        }
        /// <summary>
        /// Reads every mesh declared in the header. The arrays are sized from that count before any
        /// mesh is read; only the first mesh is read with the key, the later ones follow from
        /// index_courant.
        /// </summary>
        public static cle_enum ReadMultipleWithValueKey(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT,
            out Vector2[][] UVS_OUT, out byte[][] TEXTURE_OUT, out int[] width, out int[] height, bool TextToColors, out string[] nomMaillage, out string TYPE_OUT, out string header,short CLE = 0)
        {
            // Shared static state, set to the whole buffer length before parsing, as in the
            // single-mesh readers.
            nb_octets_forme_lue = BYTES_IN.Length;
            bool fichierErreur = false;
            cle_enum cleff;
            int nb_bits_couleurs, nb_bits_pts_ana, index_courant;
            nb_bits_couleurs = 0; nb_bits_pts_ana = 0; index_courant = 0;
            int nb_bits_header = 0;
            bool compression = true;
            int nb_bits_headerWithStart = 0;
            bool corrompu;
            int compression_triangles = -1;
            // NBMAILLAGE is the mesh count from the header, and it sizes all the per-mesh arrays
            // below. Slot 0 is written on every branch, so the header must declare at least one
            // mesh.
            int versionOSH = Analyse_version_osh(ref BYTES_IN, out header, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, out corrompu, out compression_triangles, out int NBMAILLAGE);

            // These are arrays of arrays: each slot stays null until its own mesh has been read.
            VERTICES_OUT = new Vector3[NBMAILLAGE][];
            FACES_OUT = new int[NBMAILLAGE][];
            COULEURS_OUT = new Color[NBMAILLAGE][];
            DICO_OUT = new Dictionary<string, Vector3>[NBMAILLAGE];
            UVS_OUT = new Vector2[NBMAILLAGE][];
            TEXTURE_OUT = new byte[NBMAILLAGE][];
            width = new int[NBMAILLAGE];
            height = new int[NBMAILLAGE];
            nomMaillage = new string[NBMAILLAGE];
            //----- on fait toujorus le premier       
            if (versionOSH >= 3)
            {
                if (corrompu == false)
                {
                    // Same sequence as the single-mesh reader, applied to slot 0. The type goes to
                    // TYPE_OUT, which each branch assigns.
                    cleff = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT[0], out FACES_OUT[0], ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, corrompu, CLE, out fichierErreur, versionOSH, compression_triangles);
                    if (fichierErreur)
                    {
                        COULEURS_OUT[0] = Readosh4_data_couleurs(ref BYTES_IN, true, ref index_courant, ref nb_bits_couleurs, VERTICES_OUT[0].Length, versionOSH);
                        DICO_OUT[0] = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref index_courant, ref nb_bits_pts_ana);
                        // TYPE_OUT is taken from the first mesh only; the loop below discards the
                        // type of every later mesh.
                        Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref index_courant, out TYPE_OUT, out nomMaillage[0]);
                        if ((BYTES_IN.Length > index_courant) && (versionOSH >= 5))
                        {
                            Readosh5_data_Uvs_Texture(ref BYTES_IN, ref index_courant, out UVS_OUT[0], out TEXTURE_OUT[0], out width[0], out height[0], ref COULEURS_OUT[0], TextToColors, versionOSH);
                        }
                        else
                        {
                            UVS_OUT[0] = new Vector2[0];
                            TEXTURE_OUT[0] = new byte[0] { };
                            width[0] = 0; height[0] = 0;
                        }
                    }
                    else
                    {
                        COULEURS_OUT[0] = new Color[0];
                        DICO_OUT[0] = new Dictionary<string, Vector3>(0);
                        nomMaillage[0] = "";
                        UVS_OUT[0] = new Vector2[0];
                        TEXTURE_OUT[0] = new byte[0] { };
                        width[0] = 0; height[0] = 0;
                        TYPE_OUT = "";
                    }
                }
                else
                {
                    try
                    {
                        // When corrompu is set, an exception clears slot 0 and sets fichierErreur
                        // to true, so the block skip below is not run for the first mesh.
                        cleff = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT[0], out FACES_OUT[0], ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, corrompu, CLE, out fichierErreur, versionOSH, compression_triangles);
                        if (fichierErreur)
                        {
                            COULEURS_OUT[0] = Readosh4_data_couleurs(ref BYTES_IN, true, ref index_courant, ref nb_bits_couleurs, VERTICES_OUT[0].Length, versionOSH);
                            DICO_OUT[0] = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref index_courant, ref nb_bits_pts_ana);
                            Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref index_courant, out TYPE_OUT, out nomMaillage[0]);
                            if ((BYTES_IN.Length > index_courant) && (versionOSH >= 5))
                            {
                                Readosh5_data_Uvs_Texture(ref BYTES_IN, ref index_courant, out UVS_OUT[0], out TEXTURE_OUT[0], out width[0], out height[0], ref COULEURS_OUT[0], TextToColors, versionOSH);
                            }
                            else
                            {
                                UVS_OUT[0] = new Vector2[0];
                                TEXTURE_OUT[0] = new byte[0] { };
                                width[0] = 0; height[0] = 0;
                            }
                        }
                        else
                        {
                            COULEURS_OUT[0] = new Color[0];
                            DICO_OUT[0] = new Dictionary<string, Vector3>(0);
                            nomMaillage[0] = "";
                            UVS_OUT[0] = new Vector2[0];
                            TEXTURE_OUT[0] = new byte[0] { };
                            width[0] = 0; height[0] = 0;
                            TYPE_OUT = "";
                        }
                    }
                    catch
                    {
                        VERTICES_OUT[0] = new Vector3[0];
                        FACES_OUT[0] = new int[0];
                        COULEURS_OUT[0] = new Color[0];
                        DICO_OUT[0] = new Dictionary<string, Vector3>(0);
                        fichierErreur = true;
                        cleff = cle_enum.None;
                        nomMaillage[0] = "";
                        UVS_OUT[0] = new Vector2[0];
                        TEXTURE_OUT[0] = new byte[0] { };
                        width[0] = 0; height[0] = 0;
                        TYPE_OUT = "";
                    }
                }
                // With a single mesh nothing follows the first one. cleff therefore reflects only
                // the first mesh's key check in every case.
                if (NBMAILLAGE >= 2)
                {
                    // A refused first mesh leaves index_courant after its faces: the rest of it is skipped.
                    if (!fichierErreur)
                        Sauter_blocs_maillage(ref BYTES_IN, ref index_courant, nb_bits_couleurs + nb_bits_pts_ana, versionOSH);
                    // Later meshes are read strictly in sequence because each one starts where the
                    // previous left index_courant.
                    for (int i = 1; i < NBMAILLAGE; i++)
                    {

                        // Each later mesh is read with the same key CLE and the shared cursor, and
                        // its typemaillage output is dropped.
                        ReadMultiple_osh5_maillagesSuivant(CLE, ref BYTES_IN, ref index_courant, out VERTICES_OUT[i], out FACES_OUT[i], out COULEURS_OUT[i],
                            out DICO_OUT[i], out UVS_OUT[i], out TEXTURE_OUT[i], out width[i], out height[i], TextToColors, out string typemaillage, out nomMaillage[i], versionOSH);
                    }
                }
            }
            else if (versionOSH >= 0)
            {
                // Versions 0 to 2 hold one mesh, so only slot 0 is filled and any further slots
                // stay null. Both branches run the same steps without try, so an exception reaches
                // the caller whatever corrompu says.
                if (corrompu == false)
                {

                    ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT[0], out FACES_OUT[0], out DICO_OUT[0]);
                    COULEURS_OUT[0] = null;
                    fichierErreur = true;
                    cleff = cle_enum.Libre;
                    nomMaillage[0] = "";
                    UVS_OUT[0] = new Vector2[0];
                    TEXTURE_OUT[0] = new byte[0] { };
                    width[0] = 0; height[0] = 0;
                    TYPE_OUT = "";
                }
                else
                {
                    ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT[0], out FACES_OUT[0], out DICO_OUT[0]);
                    COULEURS_OUT[0] = null;
                    fichierErreur = true;
                    cleff = cle_enum.Libre;
                    nomMaillage[0] = "";
                    UVS_OUT[0] = new Vector2[0];
                    TEXTURE_OUT[0] = new byte[0] { };
                    width[0] = 0; height[0] = 0;
                    TYPE_OUT = "";
                }
            }

            else
            {
                ///fichier pas reconnu
                VERTICES_OUT = new Vector3[0][];
                FACES_OUT = new int[0][];
                COULEURS_OUT = new Color[0][];
                DICO_OUT = new Dictionary<string, Vector3>[0];
                fichierErreur = true;
                cleff = cle_enum.None;
                // nomMaillage, UVS_OUT, TEXTURE_OUT, width and height keep the size read from the
                // header with slot 0 cleared. The four arrays just above are replaced by empty
                // ones instead.
                nomMaillage[0] = "";
                UVS_OUT[0] = new Vector2[0];
                TEXTURE_OUT[0] = new byte[0] { };
                width[0] = 0; height[0] = 0;
                TYPE_OUT = "";
            }

            return cleff;
        }

        /// <summary>
        /// Single-mesh reader that also returns the shape type, and TYPE_OUT tells the outcomes
        /// apart. It holds the stored type when one is present and "scan" when the buffer ends
        /// before the type section or the version is 0 to 2. It holds "None" when the geometry
        /// reader refuses the mesh, and "" after an exception or for an unknown header.
        /// </summary>
        public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
            out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, out string nomMaillage, short CLE = 0)
        {
            nb_octets_forme_lue = BYTES_IN.Length;
            bool fichierErreur = false;
            cle_enum cleff;
            int nb_bits_couleurs, nb_bits_pts_ana, index_courant;
            nb_bits_couleurs = 0; nb_bits_pts_ana = 0; index_courant = 0;
            int nb_bits_header = 0;
            bool compression = true;
            int nb_bits_headerWithStart = 0;
            bool corrompu;
            int compression_triangles = -1;
            int versionOSH = Analyse_version_osh(ref BYTES_IN, out string header, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, out corrompu, out compression_triangles, out int quelmaillage);
            if (versionOSH >= 3)
            {
                if (corrompu == false)
                {
                    cleff = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, corrompu, CLE, out fichierErreur, versionOSH,  compression_triangles);
                    if (fichierErreur)
                    {
                        COULEURS_OUT = Readosh4_data_couleurs(ref BYTES_IN, true, ref index_courant, ref nb_bits_couleurs, VERTICES_OUT.Length, versionOSH);
                        DICO_OUT = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref index_courant, ref nb_bits_pts_ana);

                        // Here a buffer that ends right after the landmarks is accepted: type and
                        // name default to "scan" and "". The first overload calls the name reader
                        // without this check.
                        if (BYTES_IN.Length > index_courant)
                        {
                            Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref index_courant, out TYPE_OUT, out nomMaillage);
                            if ((BYTES_IN.Length > index_courant) && (versionOSH >= 5))
                            {
                                Readosh5_data_Uvs_Texture(ref BYTES_IN, ref index_courant, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TexToColors, versionOSH);
                            }
                            else
                            {
                                UVS_OUT = new Vector2[0];
                                TEXTURE_OUT = new byte[0] { };
                                width = 0; height = 0;
                            }
                        }
                        else
                        {
                            nomMaillage = "";
                            TYPE_OUT = "scan";
                            UVS_OUT = new Vector2[0];
                            TEXTURE_OUT = new byte[0] { };
                            width = 0; height = 0;
                        }

                    }
                    else
                    {
                        COULEURS_OUT = new Color[0];
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        TYPE_OUT = "None";
                        nomMaillage = "";
                        UVS_OUT = new Vector2[0];
                        TEXTURE_OUT = new byte[0] { };
                        width = 0; height = 0;
                    }
                }
                else
                {
                    try
                    {
                        cleff = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref nb_bits_couleurs, ref nb_bits_pts_ana, ref index_courant, ref nb_bits_header, ref compression, ref nb_bits_headerWithStart, corrompu, CLE, out fichierErreur, versionOSH,  compression_triangles);
                        // fichierErreur true means the geometry was read, as in the first
                        // overload; the same length check guards the type and name below.
                        if (fichierErreur)
                        {
                            COULEURS_OUT = Readosh4_data_couleurs(ref BYTES_IN, true, ref index_courant, ref nb_bits_couleurs, VERTICES_OUT.Length, versionOSH);
                            DICO_OUT = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref index_courant, ref nb_bits_pts_ana);
                            if (BYTES_IN.Length > index_courant)
                            {
                                Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref index_courant, out TYPE_OUT, out nomMaillage);
                                if ((BYTES_IN.Length > index_courant) && (versionOSH >= 5))
                                {
                                    Readosh5_data_Uvs_Texture(ref BYTES_IN, ref index_courant, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TexToColors, versionOSH);
                                }
                                else
                                {
                                    UVS_OUT = new Vector2[0];
                                    TEXTURE_OUT = new byte[0] { };
                                    width = 0; height = 0;
                                }
                            }
                            else
                            {
                                nomMaillage = "";
                                TYPE_OUT = "scan";
                                UVS_OUT = new Vector2[0];
                                TEXTURE_OUT = new byte[0] { };
                                width = 0; height = 0;
                            }

                        }
                        else
                        {
                            COULEURS_OUT = new Color[0];
                            DICO_OUT = new Dictionary<string, Vector3>(0);
                            TYPE_OUT = "None";
                            nomMaillage = "";
                            UVS_OUT = new Vector2[0];
                            TEXTURE_OUT = new byte[0] { };
                            width = 0; height = 0;
                        }
                    }
                    catch
                    {
                        VERTICES_OUT = new Vector3[0];
                        FACES_OUT = new int[0];
                        COULEURS_OUT = new Color[0];
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        TYPE_OUT = "";
                        fichierErreur = true;
                        cleff = cle_enum.None;
                        nomMaillage = "";
                        UVS_OUT = new Vector2[0];
                        TEXTURE_OUT = new byte[0] { };
                        width = 0; height = 0;
                    }
                }
            }
            else if (versionOSH >= 0)
            {
                // Versions 0 to 2 are parsed without try and regardless of corrompu, so an
                // exception here reaches the caller.
                ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                COULEURS_OUT = null;
                TYPE_OUT = "scan";
                nomMaillage = "";
                UVS_OUT = new Vector2[0];
                TEXTURE_OUT = new byte[0] { };
                width = 0; height = 0;
                fichierErreur = true;
                cleff = cle_enum.Libre;
            }

            else
            {
                ///fichier pas reconnu
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                COULEURS_OUT = new Color[0];
                DICO_OUT = new Dictionary<string, Vector3>(0);
                TYPE_OUT = "";
                fichierErreur = true;
                cleff = cle_enum.None;
                nomMaillage = "";
                UVS_OUT = new Vector2[0];
                TEXTURE_OUT = new byte[0] { };
                width = 0; height = 0;
            }

            return cleff;
        }

        /// <summary>
        /// Chooses between binary and ASCII STL by size. A binary file is an 80-byte header, then a
        /// 4-byte triangle count, then 50 bytes per triangle.
        /// </summary>
        public static int ReadStl(byte[] BYTES_IN, out Vector3[] vertices, out int[] triangles)
        {
            //stl ascii ou binaire

            int offse = 0;
            nb_octets_forme_lue = BYTES_IN.Length;
            offse += 80;
            // A buffer shorter than 84 bytes gets a count of 0, so the size test below expects
            // exactly 84 bytes and sends it to the ASCII reader. offse is 84 after this line in
            // either case.
            int nbtriangles_test = (BYTES_IN.Length >= offse + 4) ? ByteArrayToInt32_fast(BYTES_IN, offse) : 0; offse += 4;

            // Computed in long so a large count cannot overflow. For example, a count of 2 gives
            // 84 + 100 = 184, and only a buffer of exactly 184 bytes is then read as binary. A
            // negative count gives a negative size that never matches.
            long size_of_stl_if_binary = offse + (nbtriangles_test * 50L);
            if (nb_octets_forme_lue == size_of_stl_if_binary)
            {
                return ReadStlContent_binary(BYTES_IN, out vertices, out triangles, nbtriangles_test, ref offse);
            }
            else
            {
                // A positive result with triangles is returned as is; -1 sends the bytes to the
                // concatenated binary reader, and any other result to the guarded binary reader.
                int erreurstl = ReadStlContent_ASCII(BYTES_IN, out vertices, out triangles);
                // The ASCII result is kept only when it is positive and at least one triangle
                // index was produced.
                if (erreurstl > 0 && triangles.Length > 0)
                {
                    return erreurstl;
                }
                else
                {
                    // A result of -1 leads to a binary read followed by a search for appended
                    // blocks. Any other failing ASCII result falls through to
                    // ReadStlContent_binary_SAFE with the clamped count and no search for further
                    // blocks.
                    if (erreurstl == -1)
                    {
                        // The first block is read with its count clamped to what the buffer holds,
                        // and offse is left after its last triangle.
                        int nberreurs = ReadStlContent_binary(BYTES_IN, out vertices, out triangles, NbTrianglesStlBornes(nbtriangles_test, BYTES_IN.Length, offse), ref offse);
                        //try to read multiple file if any enclosed
                        List<Vector3[]> suite_des_vertices = new List<Vector3[]>();
                        List<int[]> suite_des_triangles = new List<int[]>();
                        // Caps the number of appended blocks at 10000 so the scan ends even on
                        // malformed data. Each pass also moves offse forward by at least the 4
                        // count bytes.
                        int max_iter_buffer = 10000;
                        int iter_buffer = 0;
                        int tot_vertices = vertices.Length;
                        int tot_triangles = triangles.Length;

                        while ((offse < BYTES_IN.Length) && (iter_buffer < max_iter_buffer))
                        {
                            iter_buffer++;
                            // Fewer than 4 remaining bytes cannot hold another count, so any
                            // trailing bytes are ignored.
                            if (offse + 4 > BYTES_IN.Length)
                                break;
                            // An appended block is a 4-byte count followed directly by its
                            // triangles, with no 80-byte header. The count is clamped against the
                            // bytes after it.
                            nbtriangles_test = NbTrianglesStlBornes(ByteArrayToInt32_fast(BYTES_IN, offse), BYTES_IN.Length, offse + 4); offse += 4;
                            nberreurs = ReadStlContent_binary(BYTES_IN, out Vector3[] currVert, out int[] currTri, nbtriangles_test, ref offse);
                            tot_vertices += currVert.Length;
                            tot_triangles += currTri.Length;
                            suite_des_vertices.Add(currVert);
                            suite_des_triangles.Add(currTri);
                        }

                        // Vertices are concatenated in block order after the first block's
                        // vertices.
                        Vector3[] vertices_fusionnes = new Vector3[tot_vertices];
                        Array.Copy(vertices, vertices_fusionnes, vertices.Length);
                        int position_ecriture = vertices.Length;
                        for (int i = 0; i < suite_des_vertices.Count; i++)
                        {
                            Array.Copy(suite_des_vertices[i], 0, vertices_fusionnes, position_ecriture, suite_des_vertices[i].Length);
                            position_ecriture += suite_des_vertices[i].Length;
                        }

                        int[] triangles_fusionnes = new int[tot_triangles];
                        Array.Copy(triangles, triangles_fusionnes, triangles.Length);
                        position_ecriture = triangles.Length;
                        // Each block's indices refer to its own vertices, so they are shifted by
                        // the number of vertices placed before it. Example: a first block with 6
                        // vertices, then a second block of 3 vertices with indices 0,1,2, which
                        // become 6,7,8. A third block would be shifted by 9.
                        int vertexOffset = vertices.Length;
                        for (int i = 0; i < suite_des_triangles.Count; i++)
                        {
                            for (int j = 0; j < suite_des_triangles[i].Length; j++)
                            {
                                triangles_fusionnes[j + position_ecriture] = suite_des_triangles[i][j] + vertexOffset;
                            }
                            vertexOffset += suite_des_vertices[i].Length;
                            position_ecriture += suite_des_triangles[i].Length;
                        }

                        vertices = vertices_fusionnes;
                        triangles = triangles_fusionnes;
                        // Only the last binary read's result is returned, not a total over all the
                        // blocks.
                        return nberreurs;
                    }
                    else
                        return ReadStlContent_binary_SAFE(BYTES_IN, out vertices, out triangles, NbTrianglesStlBornes(nbtriangles_test, BYTES_IN.Length, offse), ref offse);
                }
            }
        }
        /// <summary>
        /// Clamps a declared triangle count to the 50-byte records that fit after offset. Example:
        /// with length 190 and offset 84, (190-84)/50 = 2 by integer division, so a declared 1000
        /// becomes 2 and the 6 trailing bytes are ignored. A negative count or an offset past the
        /// end gives 0.
        /// </summary>
        private static int NbTrianglesStlBornes(int nbtriangles, int longueur, int offset)
        {
            if (nbtriangles < 0 || offset > longueur)
                return 0;
            int max = (longueur - offset) / 50;
            return nbtriangles > max ? max : nbtriangles;
        }
        /// <summary>
        /// A null or empty path gives null arrays and 0. Otherwise the file's bytes go to the byte
        /// overload, whose own result is discarded, and the return is nb_octets_forme_lue, which
        /// that overload sets to the byte length on entry. A missing file makes File.ReadAllBytes
        /// throw, and the exception is not caught here.
        /// </summary>
        public static int ReadStl(string path, out Vector3[] vertices, out int[] triangles)
        {
            //stl ascii ou binaire

            if (String.IsNullOrEmpty(path))
            {
                vertices = null;
                triangles = null;
                nb_octets_forme_lue = 0;
                return 0;
            }
            ReadStl(File.ReadAllBytes(path), out vertices, out triangles);
            return nb_octets_forme_lue;
        }
        /// <summary>
        /// Decodes the bytes with encoderUTF8 and parses the text through the string overload.
        /// </summary>
        public static int ReadObj_contenu(byte[] contenu_fichier, out Vector3[] vertices, out int[] triangles)
        {
            return ReadObj_contenu(encoderUTF8.GetString(contenu_fichier), out vertices, out triangles);
        }
        /// <summary>
        /// Returns the result of the overload that also yields colours, dropping the colour output.
        /// </summary>
        public static int ReadObj_contenu(string contenu_fichier, out Vector3[] vertices, out int[] triangles)
        {
            return ReadObj_contenu(contenu_fichier, out vertices, out triangles, out Color[] tmp_couleurs);
        }
    }
}

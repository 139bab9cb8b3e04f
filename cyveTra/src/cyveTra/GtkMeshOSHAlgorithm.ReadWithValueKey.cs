/*
 * Reads .osh meshes from a path or from bytes in memory into vertices, faces and, depending on the
 * overload, colours, named points, UVs, textures, names, type and header, returning a cle_enum
 * status. Path overloads load the file, store its byte count in nb_octets_forme_lue and delegate
 * to a byte-array overload; a missing file gives empty or null outputs and cle_enum.None. The
 * byte-array ReadWithValueKey overloads run Analyse_version_osh, then either chained Readosh4
 * readers that share read positions by reference (version 3 and up) or OSHToPlain plus ReadOSH2
 * (versions 0 to 2). ReadMultiple converts a cle_enum with getValueKey before delegating.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;


namespace cyveTra // MANIP OSH
{
    public static partial class GtkMeshOSHAlgorithm
    {

        #region READMULTIPLE
        /// <summary>
        /// Lit des fichiers .osh
        /// Renvoie les bons pour la suite et l'erreur
        /// Les points dans DICO_OU sont transformés dans le repère Unity
        /// </summary>
        public static cle_enum ReadMultiple(byte[] BYTES_IN,
                                            out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                            cle_enum CLE = cle_enum.Libre)
        {
            // Colour-only variant: textures are not turned into colours. The UVs, textures, sizes,
            // mesh names, type, header and point dictionaries from the shared reader go into these
            // locals and are dropped, so callers get only vertices, faces and colours per mesh.
            bool TexToColors = false;
            int[] width, height;
            string[] nomMaillage;
            string type, header;
            Vector2[][] UVS_OUT; // pour ne pas faire peter Unity
            byte[][] TEXTURE_OUT; // pour ne pas faire peter Unity
            Dictionary<string, Vector3>[] DICO_OU;

            // The enum key goes through getValueKey to become the short key the multi-mesh reader
            // takes; the status that reader returns is passed back unchanged.
            return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out UVS_OUT,
            out TEXTURE_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, getValueKey(CLE));
        }

        /// <summary>
        /// Lit des fichiers .osh
        /// Renvoie les bons pour la suite et l'erreur
        /// Les points dans DICO_OU sont transformés dans le repère Unity
        /// </summary>
        public static cle_enum ReadMultiple(byte[] BYTES_IN,
                                            out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                            out Dictionary<string, Vector3>[] DICO_OU, cle_enum CLE = cle_enum.Libre)
        {
            // Same as the overload above, except that the per-mesh point dictionaries are handed
            // to the caller instead of being dropped.
            bool TexToColors = false;
            int[] width, height;
            string[] nomMaillage;
            string type, header;
            Vector2[][] UVS_OUT; // pour ne pas faire peter Unity
            byte[][] TEXTURE_OUT; // pour ne pas faire peter Unity

            // Same key conversion as above; only DICO_OU differs from the first ReadMultiple in
            // what reaches the caller.
            return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out UVS_OUT,
            out TEXTURE_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, getValueKey(CLE));
        }

        /// <summary>
        /// Lit des fichiers .osh
        /// Renvoie les bons pour la suite et l'erreur
        /// Les points dans DICO_OU sont transformés dans le repère Unity
        /// </summary>
        public static cle_enum ReadMultiple(byte[] BYTES_IN,
                                            out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                            out Dictionary<string, Vector3>[] DICO_OU, out Vector2[][] UVS_OUT,
                                            byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors, out string[] nomMaillage,
                                            cle_enum CLE = cle_enum.Libre)
        {
            // Type and header are produced by the shared reader but this overload does not expose
            // them, so they stay local.
            string type, header;

            // TEXTURES_OUT is a by-value parameter here, so the caller's array variable is not
            // replaced. The textures read are copied into its elements, as many as it can hold.
            byte[][] texturesLues;
            // Textures go into a fresh local array, and the status is held so the copy below can
            // run before it is returned.
            cle_enum resultat = ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out UVS_OUT,
            out texturesLues, out width, out height, TexToColors, out nomMaillage, out type, out header, getValueKey(CLE));
            // Copies element references up to the shorter length. With 3 textures read and a
            // caller array of length 2, textures 0 and 1 are copied. With a caller array of length
            // 5, elements 0 to 2 are filled and 3 and 4 keep what they held. A null caller array
            // or a null result skips the copy.
            if (TEXTURES_OUT != null && texturesLues != null)
                System.Array.Copy(texturesLues, TEXTURES_OUT, System.Math.Min(texturesLues.Length, TEXTURES_OUT.Length));
            return resultat;
        }

        #endregion

        #region READ WITH VALUE KEY

        /// <summary>
        /// Single-mesh read from disk returning vertices, faces and mesh name; CLE is forwarded as
        /// the raw short, with no getValueKey step.
        /// </summary>
        public static cle_enum ReadWithValueKey(string pathosh_in,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out string nomMaillage,
                                                short CLE = 0)
        {
            // File.Exists also returns false for a null or empty path, an invalid path or a file
            // the process may not read, so all of these take the empty branch instead of throwing
            // here.
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                // The byte count is stored in the shared static field before delegating. The byte
                // overload stores the same value again, so the field holds the size of whichever
                // input was read last by any overload.
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out nomMaillage, CLE);
            }
            else
            {
                // A missing file yields zero-length arrays rather than null, plus an empty name
                // and cle_enum.None, so callers can test the status instead of checking each
                // output for null.
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                nomMaillage = "";
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Path variant that also returns the dictionary of named points; the missing-file handling
        /// matches the overload above.
        /// </summary>
        public static cle_enum ReadWithValueKey(string pathosh_in,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage,
                                                short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out nomMaillage, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                // An empty dictionary, not null, is returned when the file is absent, so lookups
                // on it need no null check.
                DICO_OUT = new Dictionary<string, Vector3>();
                nomMaillage = "";
                return cle_enum.None;
            }
        }


        /// <summary>
        /// Path variant returning colours; it delegates to the byte overload that runs the colour
        /// reader with its flag set.
        /// </summary>
        public static cle_enum ReadWithValueKey(string pathosh_in,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out string nomMaillage,
                                                short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out nomMaillage, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                // Colours are an empty array here, whereas the byte overload gives null for legacy
                // versions, so callers of this method must handle both.
                COULEURS_OUT = new Color[0];
                nomMaillage = "";
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Path variant returning colours and named points together; the missing-file outputs are
        /// all empty, none null.
        /// </summary>
        public static cle_enum ReadWithValueKey(string pathosh_in,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
                                                out string nomMaillage, short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                COULEURS_OUT = new Color[0];
                DICO_OUT = new Dictionary<string, Vector3>();
                nomMaillage = "";
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Path variant that also asks for UVs, one texture and its size; texToColor is forwarded
        /// as given.
        /// </summary>
        public static cle_enum ReadWithValueKey(string pathosh_in,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
                                                out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool texToColor, 
                                                out string nomMaillage, short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, 
                out width, out height, texToColor, out nomMaillage, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                COULEURS_OUT = new Color[0];
                DICO_OUT = new Dictionary<string, Vector3>();
                UVS_OUT = new Vector2[0];
                TEXTURE_OUT = new byte[0];
                nomMaillage = "";
                // Width and height are zero when no file is read, consistent with the empty
                // texture array.
                width = 0;
                height = 0;
                return cle_enum.None;
            }
        }


        /// <summary>
        /// Multi-mesh read from disk: every output is an array indexed by mesh, with names in
        /// nomMaillage.
        /// </summary>
        public static cle_enum ReadMultipleWithValueKey(string pathosh_in,
                                                        out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                                        out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage,
                                                        short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                Vector2[][] UVS_OUT; // pour ne pas faire peter Unity
                byte[][] TEXTURE_OUT; // pour ne pas faire peter Unity
                // Textures are not turned into colours here, and UVs, textures, sizes, type and
                // header are received only to be dropped.
                bool TexToColors = false;
                int[] width, height;
                string type, header;

                // CLE is forwarded as a short here, while ReadMultiple first converts a cle_enum
                // with getValueKey.
                return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT,
                out TEXTURE_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, CLE);
            }
            else
            {
                // A missing file gives zero meshes: outer arrays of length 0, not arrays holding
                // one empty mesh.
                VERTICES_OUT = new Vector3[0][];
                FACES_OUT = new int[0][];
                COULEURS_OUT = new Color[0][];
                DICO_OUT = new Dictionary<string, Vector3>[0];
                nomMaillage = new string[0];
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Same as the multi-mesh read above, with the header also returned.
        /// </summary>
        public static cle_enum ReadMultipleWithValueKeyWithHeader(string pathosh_in,
                                                                  out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                                                  out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, out string header,
                                                                  short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                Vector2[][] UVS_OUT; // pour ne pas faire peter Unity
                byte[][] TEXTURE_OUT; // pour ne pas faire peter Unity
                bool TexToColors = false;
                int[] width, height;
                string type;

                return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT,
                out TEXTURE_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0][];
                FACES_OUT = new int[0][];
                COULEURS_OUT = new Color[0][];
                DICO_OUT = new Dictionary<string, Vector3>[0];
                nomMaillage = new string[0];

                // The header is null on this path while every array is empty, so callers that use
                // the header must test it for null.
                header = null;
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Full multi-mesh read with UVs, textures, sizes and type; the header is read but not
        /// returned.
        /// </summary>
        public static cle_enum ReadMultipleWithValueKey(string pathosh_in,
                                                        out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                                        out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT,
                                                        out byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors,
                                                        out string[] nomMaillage, out string type,                                                        
                                                        short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                // Header receives the reader's output only so the call can be made; it is
                // discarded afterwards.
                string header;
                
                return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT,
                out TEXTURES_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0][];
                FACES_OUT = new int[0][];
                COULEURS_OUT = new Color[0][];
                DICO_OUT = new Dictionary<string, Vector3>[0];
                nomMaillage = new string[0];
                UVS_OUT = new Vector2[0][];
                TEXTURES_OUT = new byte[0][];
                width = new int[0];
                height = new int[0];
                // Type becomes an empty string, not null, while the header overloads set header to
                // null on the same path.
                type = "";
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Fullest multi-mesh read: the outputs of the overload above plus the header.
        /// </summary>
        public static cle_enum ReadMultipleWithValueKeyWithHeader(string pathosh_in,
                                                                  out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT,
                                                                  out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT,
                                                                  out byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors,
                                                                  out string[] nomMaillage, out string type, out string header,
                                                                  short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT,
                out TEXTURES_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0][];
                FACES_OUT = new int[0][];
                COULEURS_OUT = new Color[0][];
                DICO_OUT = new Dictionary<string, Vector3>[0];
                nomMaillage = new string[0];
                UVS_OUT = new Vector2[0][];
                TEXTURES_OUT = new byte[0][];
                width = new int[0];
                height = new int[0];
                type = "";
                // As in the other header overload, the header is null when the file is missing.
                header = null;
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Single-mesh read that also returns the shape type, together with colours, points, UVs,
        /// texture and its size.
        /// </summary>
        public static cle_enum ReadWithValueKey(string pathosh_in,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
                                                out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, 
                                                out string nomMaillage, out string TYPE_OUT, short CLE = 0)
        {
            if (File.Exists(pathosh_in))
            {
                byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
                nb_octets_forme_lue = BYTES_IN.Length;
                
                return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT,
                out TEXTURE_OUT, out width, out height, TexToColors, out TYPE_OUT, out nomMaillage, CLE);
            }
            else
            {
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                COULEURS_OUT = new Color[0];
                DICO_OUT = new Dictionary<string, Vector3>();
                // Type is an empty string on the missing-file path, matching the empty name.
                TYPE_OUT = "";
                nomMaillage = "";
                UVS_OUT = new Vector2[0];
                TEXTURE_OUT = new byte[0];
                width = 0;
                height = 0;
                return cle_enum.None;
            }
        }

        /// <summary>
        /// Lit un .osh en mémoire : sommets, faces et nom du maillage
        /// </summary>
        public static cle_enum ReadWithValueKey(byte[] BYTES_IN,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out string nomMaillage,
                                                short CLE = 0)
        {
            // Stores the byte count, then declares the read positions that Analyse_version_osh and
            // the Readosh4 readers share by reference.
            nb_octets_forme_lue = BYTES_IN.Length;
            cle_enum resultat;
            bool lectureOK;
            // Positions start at zero and premiereLecture at true; the version analysis receives
            // them by reference and may move them before any data reader runs.
            int indexCouleurs = 0;
            int indexPointsAnatomiques = 0;
            int indexLecture = 0;
            int indexData = 0;
            bool premiereLecture = true;
            int tailleData = 0;
            bool crypte;
            // Initial value of typeCryptage is always replaced, since it is passed as an out
            // argument to the version analysis.
            int typeCryptage = -1;
            string versionTexte;
            int sousVersion;

            // The returned version picks the branch: for example 4 takes the Readosh4 path, 2
            // takes the legacy path, and -1 returns empty outputs with cle_enum.None.
            int version = Analyse_version_osh(ref BYTES_IN, out versionTexte, ref indexCouleurs, ref indexPointsAnatomiques, ref indexLecture,
                                              ref indexData, ref premiereLecture, ref tailleData, out crypte, out typeCryptage, out sousVersion);

            if (version >= 3)
            {
                try
                {
                    // Decrypts when needed and reads vertices and faces with the raw short key;
                    // lectureOK says whether the following sections may be read.
                    resultat = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref indexCouleurs, ref indexPointsAnatomiques,
                                                                       ref indexLecture, ref indexData, ref premiereLecture, ref tailleData, crypte, CLE,
                                                                       out lectureOK, version, typeCryptage);
                    // Name is set before the check so it is assigned on every path, including
                    // lectureOK false.
                    nomMaillage = "";
                    if (lectureOK)
                    {
                        string typeForme;
                        // Colours are read with the flag off and the result dropped. The call
                        // still takes indexLecture by reference, so the point and name readers
                        // start from where it leaves off; reordering these three calls would
                        // change what each reads.
                        Readosh4_data_couleurs(ref BYTES_IN, false, ref indexLecture, ref indexCouleurs, VERTICES_OUT.Length, version);
                        Readosh4_data_points_anatomiques(ref BYTES_IN, false, ref indexLecture, ref indexPointsAnatomiques);
                        // The shape type comes out with the name but this overload does not return
                        // it.
                        Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref indexLecture, out typeForme, out nomMaillage);
                    }
                }
                catch when (crypte)
                {
                    // The filter catches only when the file is encrypted; with an unencrypted file
                    // an exception from the readers reaches the caller. Every output is reset
                    // here, so no partly read mesh escapes.
                    VERTICES_OUT = new Vector3[0];
                    FACES_OUT = new int[0];
                    resultat = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else if (version >= 0)
            {
                // Legacy versions 0 to 2 go through OSHToPlain then ReadOSH2; that reader also
                // yields named points, which this overload drops.
                Dictionary<string, Vector3> dicoIgnore;
                ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out dicoIgnore);
                // Legacy reads report cle_enum.Libre, and no mesh name is read for them.
                resultat = cle_enum.Libre;
                nomMaillage = "";
            }
            else
            {
                // A negative version leaves nothing to read: empty arrays, empty name and
                // cle_enum.None.
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                resultat = cle_enum.None;
                nomMaillage = "";
            }
            return resultat;
        }

        /// <summary>
        /// Lit un .osh en mémoire : sommets, faces, points anatomiques et nom du maillage
        /// </summary>
        public static cle_enum ReadWithValueKey(byte[] BYTES_IN,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage,
                                                short CLE = 0)
        {
            // Same flow as the overload above, except that the point reader runs with its flag on
            // and its dictionary is returned.
            nb_octets_forme_lue = BYTES_IN.Length;
            cle_enum resultat;
            bool lectureOK;
            int indexCouleurs = 0;
            int indexPointsAnatomiques = 0;
            int indexLecture = 0;
            int indexData = 0;
            bool premiereLecture = true;
            int tailleData = 0;
            bool crypte;
            int typeCryptage = -1;
            string versionTexte;
            int sousVersion;

            int version = Analyse_version_osh(ref BYTES_IN, out versionTexte, ref indexCouleurs, ref indexPointsAnatomiques, ref indexLecture,
                                              ref indexData, ref premiereLecture, ref tailleData, out crypte, out typeCryptage, out sousVersion);

            if (version >= 3)
            {
                try
                {
                    resultat = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref indexCouleurs, ref indexPointsAnatomiques,
                                                                       ref indexLecture, ref indexData, ref premiereLecture, ref tailleData, crypte, CLE,
                                                                       out lectureOK, version, typeCryptage);
                    if (lectureOK)
                    {
                        string typeForme;
                        Readosh4_data_couleurs(ref BYTES_IN, false, ref indexLecture, ref indexCouleurs, VERTICES_OUT.Length, version);
                        // The flag set to true makes the point reader's result the returned
                        // dictionary; it still advances the shared position before the name
                        // reader.
                        DICO_OUT = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref indexLecture, ref indexPointsAnatomiques);
                        Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref indexLecture, out typeForme, out nomMaillage);
                    }
                    else
                    {
                        // With lectureOK false, vertices, faces and the status from the decryption
                        // call are kept as returned; only the dictionary and the name are given
                        // empty values.
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        nomMaillage = "";
                    }
                }
                catch when (crypte)
                {
                    VERTICES_OUT = new Vector3[0];
                    FACES_OUT = new int[0];
                    // The dictionary is reset along with the geometry so an exception filtered by
                    // crypte returns nothing partial.
                    DICO_OUT = new Dictionary<string, Vector3>(0);
                    resultat = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else if (version >= 0)
            {
                // Legacy path: the dictionary from ReadOSH2 is returned directly.
                ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                resultat = cle_enum.Libre;
                nomMaillage = "";
            }
            else
            {
                // Same empty outputs as for any negative version, with an empty dictionary rather
                // than null.
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                DICO_OUT = new Dictionary<string, Vector3>(0);
                resultat = cle_enum.None;
                nomMaillage = "";
            }
            return resultat;
        }

        /// <summary>
        /// Lit un .osh en mémoire : sommets, faces, couleurs et nom du maillage
        /// </summary>
        public static cle_enum ReadWithValueKey(byte[] BYTES_IN,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out string nomMaillage,
                                                short CLE = 0)
        {
            // Colour variant of the same flow; on failure it behaves differently from its
            // siblings, see below.
            nb_octets_forme_lue = BYTES_IN.Length;
            cle_enum resultat;
            bool lectureOK;
            int indexCouleurs = 0;
            int indexPointsAnatomiques = 0;
            int indexLecture = 0;
            int indexData = 0;
            bool premiereLecture = true;
            int tailleData = 0;
            bool crypte;
            int typeCryptage = -1;
            string versionTexte;
            int sousVersion;

            int version = Analyse_version_osh(ref BYTES_IN, out versionTexte, ref indexCouleurs, ref indexPointsAnatomiques, ref indexLecture,
                                              ref indexData, ref premiereLecture, ref tailleData, out crypte, out typeCryptage, out sousVersion);

            if (version >= 3)
            {
                try
                {
                    resultat = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref indexCouleurs, ref indexPointsAnatomiques,
                                                                       ref indexLecture, ref indexData, ref premiereLecture, ref tailleData, crypte, CLE,
                                                                       out lectureOK, version, typeCryptage);
                    if (lectureOK)
                    {
                        string typeForme;
                        // Colours are read with the flag on, and the vertex count just read is
                        // passed along with the version.
                        COULEURS_OUT = Readosh4_data_couleurs(ref BYTES_IN, true, ref indexLecture, ref indexCouleurs, VERTICES_OUT.Length, version);
                        Readosh4_data_points_anatomiques(ref BYTES_IN, false, ref indexLecture, ref indexPointsAnatomiques);
                        Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref indexLecture, out typeForme, out nomMaillage);
                    }
                    else
                    {
                        // Here a false lectureOK also clears vertices and faces and turns the
                        // status into None, so on this path no geometry is returned without
                        // colours.
                        VERTICES_OUT = new Vector3[0];
                        FACES_OUT = new int[0];
                        COULEURS_OUT = new Color[0];
                        resultat = cle_enum.None;
                        nomMaillage = "";
                    }
                }
                catch when (crypte)
                {
                    VERTICES_OUT = new Vector3[0];
                    FACES_OUT = new int[0];
                    // Colours are reset with the geometry when an encrypted file throws.
                    COULEURS_OUT = new Color[0];
                    resultat = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else if (version >= 0)
            {
                Dictionary<string, Vector3> dicoIgnore;
                ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out dicoIgnore);
                // Legacy versions give no colours: COULEURS_OUT is null, not an empty array, so
                // callers need a null check.
                COULEURS_OUT = null;
                resultat = cle_enum.Libre;
                nomMaillage = "";
            }
            else
            {
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                // Negative version: colours are an empty array here, unlike the null of the legacy
                // branch.
                COULEURS_OUT = new Color[0];
                resultat = cle_enum.None;
                nomMaillage = "";
            }
            return resultat;
        }

        /// <summary>
        /// Lit un .osh en mémoire : sommets, faces, couleurs, points anatomiques et nom du maillage
        /// </summary>
        public static cle_enum ReadWithValueKey(byte[] BYTES_IN,
                                                out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
                                                out string nomMaillage, short CLE = 0)
        {
            // Combined variant returning colours and points; the reader order and shared positions
            // are the same as above.
            nb_octets_forme_lue = BYTES_IN.Length;
            cle_enum resultat;
            bool lectureOK;
            int indexCouleurs = 0;
            int indexPointsAnatomiques = 0;
            int indexLecture = 0;
            int indexData = 0;
            bool premiereLecture = true;
            int tailleData = 0;
            bool crypte;
            int typeCryptage = -1;
            string versionTexte;
            int sousVersion;

            int version = Analyse_version_osh(ref BYTES_IN, out versionTexte, ref indexCouleurs, ref indexPointsAnatomiques, ref indexLecture,
                                              ref indexData, ref premiereLecture, ref tailleData, out crypte, out typeCryptage, out sousVersion);

            if (version >= 3)
            {
                try
                {
                    resultat = Readosh4_decryptage_data_vertices_faces(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref indexCouleurs, ref indexPointsAnatomiques,
                                                                       ref indexLecture, ref indexData, ref premiereLecture, ref tailleData, crypte, CLE,
                                                                       out lectureOK, version, typeCryptage);
                    if (lectureOK)
                    {
                        string typeForme;
                        // Colours then points then name must stay in this order, as each reader
                        // continues from the indexLecture the previous one leaves.
                        COULEURS_OUT = Readosh4_data_couleurs(ref BYTES_IN, true, ref indexLecture, ref indexCouleurs, VERTICES_OUT.Length, version);
                        DICO_OUT = Readosh4_data_points_anatomiques(ref BYTES_IN, true, ref indexLecture, ref indexPointsAnatomiques);
                        Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref indexLecture, out typeForme, out nomMaillage);
                    }
                    else
                    {
                        // With lectureOK false, geometry and status from the decryption call are
                        // kept; only colours, points and name are emptied.
                        COULEURS_OUT = new Color[0];
                        DICO_OUT = new Dictionary<string, Vector3>(0);
                        nomMaillage = "";
                    }
                }
                catch when (crypte)
                {
                    VERTICES_OUT = new Vector3[0];
                    FACES_OUT = new int[0];
                    COULEURS_OUT = new Color[0];
                    DICO_OUT = new Dictionary<string, Vector3>(0);
                    resultat = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else if (version >= 0)
            {
                // Of the byte-array overloads here, only this one wraps the legacy read in a try,
                // and its filter still depends on the crypte value from the version analysis.
                try
                {
                    ReadOSH2_data_vertices_faces_points_anatomiques(OSHToPlain(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                    COULEURS_OUT = null;
                    resultat = cle_enum.Libre;
                    nomMaillage = "";
                }
                catch when (crypte)
                {
                    VERTICES_OUT = new Vector3[0];
                    FACES_OUT = new int[0];
                    DICO_OUT = new Dictionary<string, Vector3>(0);
                    // Colours are null in both legacy outcomes, while points fall back to an empty
                    // dictionary.
                    COULEURS_OUT = null;
                    resultat = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else
            {
                // Negative version: all collections empty, none null, and cle_enum.None.
                VERTICES_OUT = new Vector3[0];
                FACES_OUT = new int[0];
                COULEURS_OUT = new Color[0];
                DICO_OUT = new Dictionary<string, Vector3>(0);
                resultat = cle_enum.None;
                nomMaillage = "";
            }
            return resultat;
        }
        #endregion
    }
}

/*
 * Decodes mesh data (vertices, face indices and, depending on the overload, colours, a
 * string-to-Vector3 dictionary, UVs, texture bytes and texture size) from a file path or a byte
 * buffer, and returns a cle_enum. The path overloads check that the file exists, load it whole,
 * record its length in the static nb_octets_forme_lue and forward to the byte overloads; a
 * nonexistent path yields empty outputs and cle_enum.None. Each single-mesh byte overload runs
 * ReadHeader to get TYPE_FILE and cursor positions, then asks FindOsh8Header for is_zip and
 * dispatches. Zipped data or type 8 goes to ReadFirstSection, type 7 to DecodeFirstFile, and other
 * types of 3 or more to DecodeBlock followed by ReadColors, ReadNames and ReadStrings on one
 * shared cursor; types 0 to 2 go to ParseMetadata over ReadEncryptedText, and negative types give
 * empty outputs. The overloads differ in which outputs they keep and in how they handle failures,
 * and the multi-mesh byte overloads end in ReadAllLayers.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using App.Encoding;
using System.IO.Compression;



public static partial class MeshCodec
{
    #region Reads

    /// <summary>
    /// Path reader for several meshes plus the header string, without UV or texture outputs. It
    /// loads the whole file, records its byte count in nb_octets_forme_lue and forwards to the full
    /// byte-array ReadMultipleWithValueKey with the flag false, dropping uvs, textures, width,
    /// height and type. A nonexistent path gives zero-length arrays, a null header and
    /// cle_enum.None instead of an exception.
    /// </summary>
    public static cle_enum ReadMultipleWithValueKeyWithHeader(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, out string header, short CLE = 0)
    {
        // Checking existence first turns a nonexistent path into the empty result in the else
        // branch, rather than an exception from File.ReadAllBytes.
        if (File.Exists(pathosh_in))
        {
            // These locals only receive outputs this overload does not expose; the null starting
            // values are always replaced, because the call below takes them as out parameters.
            Vector2[][] uvs = null;
            byte[][] textures = null;
            // Fixed to false, so this entry point always forwards false for the flag whatever the
            // file holds.
            bool TextToColors = false;
            byte[] tab_lect = File.ReadAllBytes(pathosh_in);
            // The static is shared by every read, and each call overwrites it with the length of
            // the buffer just loaded: a 2048-byte file leaves 2048.
            nb_octets_forme_lue = tab_lect.Length;
            int[] width; int[] height;
            string type;
            // The result, header and mesh arrays come straight from the byte-array overload; this
            // method adds no checks beyond the existence test.
            return ReadMultipleWithValueKey(tab_lect, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out uvs, out textures, out width, out height, TextToColors, out nomMaillage, out type, out header, CLE);
        }
        else { VERTICES_OUT = new Vector3[0][]; FACES_OUT = new int[0][]; COULEURS_OUT = new Color[0][]; DICO_OUT = new Dictionary<string, Vector3>[0]; nomMaillage = new string[0]; header = null; return cle_enum.None; }
    }

    /// <summary>
    /// Path reader for several meshes that exposes UVs, textures and per-mesh width and height but
    /// not the header, which is read into a local and dropped. For a nonexistent path every array
    /// is zero-length, type is an empty string and the result is cle_enum.None.
    /// </summary>
    public static cle_enum ReadMultipleWithValueKey(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT, out byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors, out string[] nomMaillage, out string type, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            // The file is loaded in one call and its length is stored in nb_octets_forme_lue
            // before any decoding starts.
            byte[] tab_lect = File.ReadAllBytes(pathosh_in); nb_octets_forme_lue = tab_lect.Length;
            // This local exists only to receive the header output of the overload called below.
            string header;
            return ReadMultipleWithValueKey(tab_lect, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURES_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, CLE);
        }
        else { VERTICES_OUT = new Vector3[0][]; FACES_OUT = new int[0][]; COULEURS_OUT = new Color[0][]; DICO_OUT = new Dictionary<string, Vector3>[0]; nomMaillage = new string[0]; UVS_OUT = new Vector2[0][]; TEXTURES_OUT = new byte[0][]; width = new int[0]; height = new int[0]; type = ""; return cle_enum.None; }
    }

    /// <summary>
    /// Same as the previous path overload but also returns header. For a nonexistent path header is
    /// null while type is an empty string, so callers must test the two differently.
    /// </summary>
    public static cle_enum ReadMultipleWithValueKeyWithHeader(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT, out byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors, out string[] nomMaillage, out string type, out string header, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            byte[] tab_lect = File.ReadAllBytes(pathosh_in); nb_octets_forme_lue = tab_lect.Length;
            return ReadMultipleWithValueKey(tab_lect, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURES_OUT, out width, out height, TexToColors, out nomMaillage, out type, out header, CLE);
        }
        else { VERTICES_OUT = new Vector3[0][]; FACES_OUT = new int[0][]; COULEURS_OUT = new Color[0][]; DICO_OUT = new Dictionary<string, Vector3>[0]; nomMaillage = new string[0]; UVS_OUT = new Vector2[0][]; TEXTURES_OUT = new byte[0][]; width = new int[0]; height = new int[0]; type = ""; header = null;  return cle_enum.None; }
    }

    /// <summary>
    /// Single-mesh path reader with every output, including TYPE_OUT. A nonexistent path yields
    /// zero-length arrays, an empty dictionary, empty strings for type and name, width and height
    /// 0, and cle_enum.None.
    /// </summary>
    public static cle_enum ReadWithValueKey(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string nomMaillage, out string TYPE_OUT, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            byte[] tab_lect = File.ReadAllBytes(pathosh_in); nb_octets_forme_lue = tab_lect.Length;
            // The arguments pass TYPE_OUT before nomMaillage, the reverse of this method's own
            // parameter order. Both are strings, so swapping them would still compile and would
            // put the name where the type belongs.
            return ReadWithValueKey(tab_lect, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, TexToColors, out TYPE_OUT, out nomMaillage, CLE);
        }
        else { VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(); TYPE_OUT = ""; nomMaillage = ""; UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0; return cle_enum.None; }
    }



    /// <summary>
    /// Byte-array reader for one mesh that returns only vertices, face indices and the mesh name.
    /// On the DecodeBlock path, ReadColors and ReadNames are still called in sequence on the shared
    /// cursor before ReadStrings yields the name, and their results are dropped. The result is the
    /// cle_enum from the chosen decoder, cle_enum.Libre for TYPE_FILE 0 to 2, or cle_enum.None for
    /// a negative type or a caught failure.
    /// </summary>
    public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out string nomMaillage, short CLE = 0)
    {
        // prec ends up holding CLE's value: with the default CLE of 0 it stays 0, and CLE 12 gives
        // prec 12. prec, not CLE, is what every decoder below receives.
        short prec = 0;

        if (CLE != 0) { prec = CLE; }

        // This overwrites the shared static with this buffer's length, even when a path overload
        // has just set it to the same value.
        nb_octets_forme_lue = BYTES_IN.Length;

        bool load_return;
        cle_enum cle_lue;


        // These cursors start at zero and are passed by ref to ReadHeader and then DecodeBlock, so
        // the values those calls leave, not these zeros, decide where later reads start. i_data
        // becomes the read position shared by ReadColors, ReadNames and ReadStrings.
        int i_data = 0;
        int i_cle_lue = 0;
        int index_nom_maillage = 0;
        int index_lecture_Liste_Sommets = 0;
        bool isData = true;
        int debut_i_nom_maillage = 0;
        // The false and -1 starting values never reach DecodeBlock, because ReadHeader takes
        // Is_Blub and ashape_forced_version_hack as out parameters and must assign both.
        bool Is_Blub = false;
        int ashape_forced_version_hack = -1;
        int format_version;
        // TYPE_FILE drives the whole dispatch below. format_version goes only to the type 7 and
        // type 8 or zipped decoders, and Is_Blub chooses between the plain and the try/catch
        // DecodeBlock paths.
        int TYPE_FILE = ReadHeader(ref BYTES_IN, out nomMaillage, ref i_cle_lue, ref index_nom_maillage, ref i_data, ref index_lecture_Liste_Sommets, ref isData, ref debut_i_nom_maillage, out Is_Blub, out ashape_forced_version_hack, out format_version);


        // This is called for every type and looks from index_lecture_Liste_Sommets. When it
        // reports true, i_data_zipped is the offset used in place of debut_i_nom_maillage.
        bool is_zip = FindOsh8Header(BYTES_IN, index_lecture_Liste_Sommets, TYPE_FILE, out int i_data_zipped);

        // The zip test comes first. A buffer whose header gives type 3 but which FindOsh8Header
        // flags is read by ReadFirstSection, not DecodeBlock.
        if (TYPE_FILE == 8 || is_zip)
        {
            // ReadFirstSection's result is returned as is. The start offset is i_data_zipped when
            // zipped, else debut_i_nom_maillage. The discarded outputs sit in the slots where the
            // fullest overload takes colours, dictionary, UVs, texture and size, plus the final
            // out.
            return ReadFirstSection(ref BYTES_IN, is_zip ? i_data_zipped : debut_i_nom_maillage, format_version, prec, false, out VERTICES_OUT, out FACES_OUT, out _, out _, out _, out _, out _, out _, out nomMaillage, out _);
        }
        else
            if (TYPE_FILE == 7)
        {
            // Type 7 is decoded from debut_i_nom_maillage and its result returned directly; unlike
            // ReadFirstSection, DecodeFirstFile also receives Is_Blub.
            return DecodeFirstFile(ref BYTES_IN, debut_i_nom_maillage, format_version, prec, Is_Blub, false, out VERTICES_OUT, out FACES_OUT, out _, out _, out _, out _, out _, out _, out nomMaillage, out _);
        }
        else
            if (TYPE_FILE >= 3)
        {
            // This point is reached for TYPE_FILE 3 to 6, or above 8, when the data is not zipped,
            // because 7 and 8 were handled earlier. Only the Is_Blub path is wrapped in try/catch,
            // so here an exception from DecodeBlock or the section readers reaches the caller.
            if (!Is_Blub)
            {
                #region headered
                // DecodeBlock takes every cursor by ref and reports success in load_return. Its
                // cle_enum becomes this method's result even when load_return is false.
                cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, 
                    ref i_cle_lue, 
                    ref index_nom_maillage, 
                    ref i_data, 
                    ref index_lecture_Liste_Sommets, 
                    ref isData, 
                    ref debut_i_nom_maillage, 
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                // ReadColors needs VERTICES_OUT.Length, so the section readers run only after
                // DecodeBlock reports success.
                if (load_return)
                {
                    // The order is colours, then names, then strings, each starting from the
                    // i_data that the previous call left. Reordering them would read each section
                    // at the wrong offset. Both flags are false because neither result is kept.
                    ReadColors(ref BYTES_IN, false, ref i_data, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                    ReadNames(ref BYTES_IN, false, ref i_data, ref index_nom_maillage);
                    // The second out of ReadStrings supplies the mesh name and replaces the value
                    // ReadHeader gave; every branch reassigns nomMaillage in this way.
                    ReadStrings(ref BYTES_IN, ref i_data, out _, out nomMaillage);
                }
                else { nomMaillage = ""; }
                #endregion
            }
            else
            {
                #region blub
                // For Is_Blub data, any exception from decoding or the section readers is caught
                // and turned into an empty mesh with cle_enum.None.
                try
                {
                    cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, 
                    ref i_cle_lue, 
                    ref index_nom_maillage, 
                    ref i_data, 
                    ref index_lecture_Liste_Sommets, 
                    ref isData, 
                    ref debut_i_nom_maillage, 
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                    if (load_return)
                    {
                        ReadColors(ref BYTES_IN, false, ref i_data, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                        ReadNames(ref BYTES_IN, false, ref i_data, ref index_nom_maillage);
                        ReadStrings(ref BYTES_IN, ref i_data, out _, out nomMaillage);
                    }
                    else { nomMaillage = ""; }
                }
                catch
                {
                    // After a caught failure the outputs are zero-length arrays, an empty name and
                    // cle_enum.None.
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0];
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
                #endregion
            }
        }
        else if (TYPE_FILE >= 0)
        {
            // Types 0 to 2 ignore the cursors: ReadEncryptedText takes the whole buffer, and
            // ParseMetadata builds vertices and faces from its return value, dropping the
            // dictionary. This branch always reports cle_enum.Libre and does not catch exceptions.
            ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out _);
            load_return = true; 
            cle_lue = cle_enum.Libre;
            nomMaillage = "";
        }
        else
        {
            // A negative TYPE_FILE gives an empty mesh, an empty name and cle_enum.None without
            // throwing.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0];
            load_return = true; 
            cle_lue = cle_enum.None;
            nomMaillage = "";
        }

        // Only the DecodeBlock, metadata and negative-type branches reach this point; the type 7,
        // type 8 and zipped paths have already returned.
        return cle_lue;
    }

    /// <summary>
    /// Overload returning vertices, faces, the string-to-Vector3 dictionary and the name. It uses
    /// the same dispatch as the vertices-and-faces overload, but ReadNames is called with true and
    /// its result is kept as DICO_OUT. The metadata branch keeps the dictionary that ParseMetadata
    /// produces.
    /// </summary>
    public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, short CLE = 0)
    {
        short prec = 0;

        if (CLE != 0) { prec = CLE; }

        nb_octets_forme_lue = BYTES_IN.Length;

        bool load_return;
        cle_enum cle_lue;


        // i plays the role that i_data has in the first byte overload: ReadHeader, DecodeBlock and
        // the three section readers all take it by ref.
        int i = 0;
        int i_cle_lue = 0;
        int index_nom_maillage = 0;
        int index_lecture_Liste_Sommets = 0;
        bool isData = true;
        int debut_i_nom_maillage = 0;
        bool Is_Blub = false;
        int ashape_forced_version_hack = -1;
        int format_version;
        int TYPE_FILE = ReadHeader(ref BYTES_IN, out nomMaillage, ref i_cle_lue, ref index_nom_maillage, ref i, ref index_lecture_Liste_Sommets, ref isData, ref debut_i_nom_maillage, out Is_Blub, out ashape_forced_version_hack, out format_version);
        
        bool is_zip = FindOsh8Header(BYTES_IN, index_lecture_Liste_Sommets, TYPE_FILE, out int i_data_zipped);


        // Plain ifs with early returns replace the else chain, and the zip check still takes
        // precedence over every TYPE_FILE value.
        if (TYPE_FILE == 8 || is_zip)
            return ReadFirstSection(ref BYTES_IN, is_zip ? i_data_zipped : debut_i_nom_maillage, format_version, prec, false, out VERTICES_OUT, out FACES_OUT, out _, out DICO_OUT, out _, out _, out _, out _, out nomMaillage, out _);
        if (TYPE_FILE == 7)
            return DecodeFirstFile(ref BYTES_IN, debut_i_nom_maillage, format_version, prec, Is_Blub, false, out VERTICES_OUT, out FACES_OUT, out _, out DICO_OUT, out _, out _, out _, out _, out nomMaillage, out _);

        // When load_return is false, DecodeBlock's cle_enum and arrays are still returned,
        // together with an empty dictionary and an empty name.
        if (TYPE_FILE >= 3)
        {
            if (!Is_Blub)
            {
                #region headered
                cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                    ref i_cle_lue,
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                if (load_return)
                {
                    // The colours are read and dropped with the flag false, ahead of ReadNames, so
                    // both follow on the same cursor.
                    ReadColors(ref BYTES_IN, false, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                    // In every overload here, the flag passed to ReadColors and ReadNames is true
                    // exactly where the returned value is assigned.
                    DICO_OUT = ReadNames(ref BYTES_IN, true, ref i, ref index_nom_maillage);
                    ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);
                }
                else { DICO_OUT = new Dictionary<string, Vector3>(0); nomMaillage = ""; }
                #endregion
            }
            else
            {
                #region blub
                // Is_Blub data gets the same catch-all handling, and the catch also supplies an
                // empty, non-null dictionary.
                try
                {
                    cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                        ref i_cle_lue,
                        ref index_nom_maillage,
                        ref i,
                        ref index_lecture_Liste_Sommets,
                        ref isData,
                        ref debut_i_nom_maillage,
                        Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                    if (load_return)
                    {
                        ReadColors(ref BYTES_IN, false, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                        DICO_OUT = ReadNames(ref BYTES_IN, true, ref i, ref index_nom_maillage);
                        ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);
                    }
                    else { DICO_OUT = new Dictionary<string, Vector3>(0); nomMaillage = ""; }
                }
                catch
                {
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; DICO_OUT = new Dictionary<string, Vector3>(0);
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
                #endregion
            }
        }
        else if (TYPE_FILE >= 0)
        {
            // ParseMetadata fills DICO_OUT directly. This overload has no try/catch here, even for
            // Is_Blub data.
            ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
            load_return = true; 
            cle_lue = cle_enum.Libre;
            nomMaillage = "";
        }
        else
        {
            // A negative type still returns a non-null dictionary, so callers can enumerate
            // DICO_OUT without a null check on this path.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; DICO_OUT = new Dictionary<string, Vector3>(0);
            load_return = true; 
            cle_lue = cle_enum.None;
            nomMaillage = "";
        }

        return cle_lue;
    }

    /// <summary>
    /// Overload returning vertices, faces, colours and the name. When DecodeBlock reports
    /// load_return false, it discards DecodeBlock's arrays and returns cle_enum.None rather than
    /// DecodeBlock's value. In the metadata branch COULEURS_OUT is null rather than an empty array.
    /// </summary>
    public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out string nomMaillage, short CLE = 0)
    {

        short prec = 0;

        if (CLE != 0) { prec = CLE; }

        nb_octets_forme_lue = BYTES_IN.Length;

        bool load_return;
        cle_enum cle_lue;

        int i = 0;
        int i_cle_lue = 0;
        int index_nom_maillage = 0;
        int index_lecture_Liste_Sommets = 0;

        bool isData = true;
        int debut_i_nom_maillage = 0;
        bool Is_Blub = false;
        int ashape_forced_version_hack = -1;
        int format_version;
        int TYPE_FILE = ReadHeader(ref BYTES_IN, out nomMaillage, ref i_cle_lue, ref index_nom_maillage, ref i, ref index_lecture_Liste_Sommets, ref isData, ref debut_i_nom_maillage, out Is_Blub, out ashape_forced_version_hack, out format_version);
        
        bool is_zip = FindOsh8Header(BYTES_IN, index_lecture_Liste_Sommets, TYPE_FILE, out int i_data_zipped);

        if (TYPE_FILE == 8 || is_zip)
        {
            return ReadFirstSection(ref BYTES_IN, is_zip ? i_data_zipped : debut_i_nom_maillage, format_version, prec, false, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out _, out _, out _, out _, out _, out nomMaillage, out _);
        }
        else
        if (TYPE_FILE == 7)
        {
            return DecodeFirstFile(ref BYTES_IN, debut_i_nom_maillage, format_version, prec, Is_Blub, false, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out _, out _, out _, out _, out _, out nomMaillage, out _);
        }
        else
        if (TYPE_FILE >= 3)
        {
            if (!Is_Blub)
            {
                #region headered
                cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                    ref i_cle_lue,
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                if (load_return)
                {
                    // ReadColors receives the decoded vertex count, so 120 vertices passes 120.
                    // The result is kept, so the flag is true.
                    COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                    ReadNames(ref BYTES_IN, false, ref i, ref index_nom_maillage);
                    ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);
                }
                else
                {
                    // Unlike the other overloads, a false load_return empties vertices and faces
                    // here and replaces DecodeBlock's cle_enum with cle_enum.None.
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0];
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
                #endregion
            }
            else
            {
                #region blub
                try
                {
                    // This is the same DecodeBlock call as the unguarded path; inside the try, a
                    // failure in it or in the readers that follow lands in the catch below.
                    cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                    ref i_cle_lue,
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                    if (load_return)
                    {
                        COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                        ReadNames(ref BYTES_IN, false, ref i, ref index_nom_maillage);
                        ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);
                    }
                    else
                    {
                        // The failure values match the catch: empty arrays, an empty name and
                        // cle_enum.None.
                        VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0];
                        load_return = true;
                        cle_lue = cle_enum.None;
                        nomMaillage = "";
                    }
                }
                catch
                {
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0];
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
                #endregion
            }
        }
        else if (TYPE_FILE >= 0)
        {
            // In the metadata branch colours are null, not zero-length, so callers of this
            // overload must null-check COULEURS_OUT before reading Length.
            ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out _);
            COULEURS_OUT = null;
            load_return = true; 
            cle_lue = cle_enum.Libre;
            nomMaillage = "";
        }
        else
        {
            // A negative type gives an empty colour array, which differs from the null that the
            // metadata branch returns.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0]; 
            load_return = true; 
            cle_lue = cle_enum.None;
            nomMaillage = "";
        }

        return cle_lue;
    }

    /// <summary>
    /// Overload returning vertices, faces, colours, the dictionary and the name. Its metadata
    /// branch adds a try/catch when Is_Blub is set, so Is_Blub data of types 0 to 2 falls back to
    /// empty outputs, while other data lets exceptions through.
    /// </summary>
    public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, short CLE = 0)
    {
        short prec = 0;

        if (CLE != 0) { prec = CLE; }

        nb_octets_forme_lue = BYTES_IN.Length;

        bool load_return;
        cle_enum cle_lue;

        int i = 0;
        int i_cle_lue = 0;
        int index_nom_maillage = 0;
        int index_lecture_Liste_Sommets = 0;

        bool isData = true;
        int debut_i_nom_maillage = 0;
        bool Is_Blub = false;
        int ashape_forced_version_hack = -1;
        int format_version;
        int TYPE_FILE = ReadHeader(ref BYTES_IN, out nomMaillage, ref i_cle_lue, ref index_nom_maillage, ref i, ref index_lecture_Liste_Sommets, ref isData, ref debut_i_nom_maillage, out Is_Blub, out ashape_forced_version_hack, out format_version);
        
        bool is_zip = FindOsh8Header(BYTES_IN, index_lecture_Liste_Sommets, TYPE_FILE, out int i_data_zipped);

        if (TYPE_FILE == 8 || is_zip)
        {
            return ReadFirstSection(ref BYTES_IN, is_zip ? i_data_zipped : debut_i_nom_maillage, format_version, prec, false, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out _, out _, out _, out _, out nomMaillage, out _);
        }
        else
        if (TYPE_FILE == 7)
        {
            return DecodeFirstFile(ref BYTES_IN, debut_i_nom_maillage, format_version, prec, Is_Blub, false, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out _, out _, out _, out _, out nomMaillage, out _);
        }
        

        // Types 7 and 8 and zipped data have returned by this point, so this test covers types 3
        // to 6 and above 8.
        if (TYPE_FILE >= 3)
        {
            if (!Is_Blub)
            {
                #region headered
                cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, 
                    ref i_cle_lue, 
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                if (load_return)
                {
                    // Colours and dictionary are both kept, so both flags are true. Colours, names
                    // and strings must stay in this order on cursor i.
                    COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                    DICO_OUT = ReadNames(ref BYTES_IN, true, ref i, ref index_nom_maillage);
                    ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);
                }
                else { COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(0); nomMaillage = ""; }
                #endregion
            }
            else
            {
                #region blub
                try
                {
                    cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                    ref i_cle_lue,
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                    if (load_return)
                    {
                        COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                        DICO_OUT = ReadNames(ref BYTES_IN, true, ref i, ref index_nom_maillage);
                        ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);
                    }
                    else { COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(0); nomMaillage = ""; }
                }
                catch
                {
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(0);
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
                #endregion
            }
        }
        else if (TYPE_FILE >= 0)
        {
            // Only Is_Blub data is guarded here; the else branch makes the same calls without
            // catching.
            if (Is_Blub)
            {
                try
                {
                    ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                    COULEURS_OUT = null;
                    load_return = true; 
                    cle_lue = cle_enum.Libre;
                    nomMaillage = "";
                }
                catch
                {
                    // After a caught failure the colours stay null, as on the success path of this
                    // branch, while the dictionary is empty but non-null.
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; DICO_OUT = new Dictionary<string, Vector3>(0);
                    COULEURS_OUT = null;
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else
            {
                ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                COULEURS_OUT = null;
                load_return = true; 
                cle_lue = cle_enum.Libre;
                nomMaillage = "";
            }
        }
        else
        {
            // A negative type gives non-null empty colours and dictionary and cle_enum.None.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0];  DICO_OUT = new Dictionary<string, Vector3>(0);
            load_return = true; 
            cle_lue = cle_enum.None;
            nomMaillage = "";
        }
        return cle_lue;
    }


    /// <summary>
    /// The fullest single-mesh byte overload, adding UVs, raw texture bytes and texture width and
    /// height. TextToColors is forwarded to ReadFirstSection, DecodeFirstFile and ReadUvs, but not
    /// to DecodeBlock. UVs are read after the strings section only for TYPE_FILE 5 or above when
    /// bytes remain; otherwise the UV and texture outputs are empty and width and height are 0.
    /// </summary>
    public static cle_enum ReadWithValueKey(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TextToColors, out string nomMaillage, short CLE = 0)
    {
        short prec = 0;

        if (CLE != 0)  prec = CLE; 
        
        nb_octets_forme_lue = BYTES_IN.Length;

        bool load_return;
        cle_enum cle_lue;

        int i = 0;
        int i_cle_lue = 0;
        int index_nom_maillage = 0;
        int index_lecture_Liste_Sommets = 0;

        bool isData = true;
        int debut_i_nom_maillage = 0;
        bool Is_Blub = false;
        int ashape_forced_version_hack = -1;
        int format_version;

        int TYPE_FILE = ReadHeader(ref BYTES_IN, out nomMaillage, ref i_cle_lue, ref index_nom_maillage, ref i, ref index_lecture_Liste_Sommets, ref isData, ref debut_i_nom_maillage, out Is_Blub, out ashape_forced_version_hack, out format_version);

        // is_zip is computed once and used only by the first branch below.
        bool is_zip = FindOsh8Header(BYTES_IN, index_lecture_Liste_Sommets, TYPE_FILE, out int i_data_zipped);


        // Zipped data and type 8 share ReadFirstSection, which gets the offset chosen below and
        // fills every output in one call.
        if (TYPE_FILE == 8 || is_zip)
        {
            return ReadFirstSection(ref BYTES_IN, is_zip ? i_data_zipped : debut_i_nom_maillage, format_version, prec, TextToColors, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, out nomMaillage, out _);
        }
        else
        if (TYPE_FILE == 7)
        {
            return DecodeFirstFile(ref BYTES_IN, debut_i_nom_maillage, format_version, prec, Is_Blub, TextToColors, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, out nomMaillage, out _);
        }

        if (TYPE_FILE >= 3)
        {
            if (!Is_Blub)
            {
                #region headered

                // Here DecodeBlock receives no TextToColors; the flag only matters later in
                // ReadUvs.
                cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                    ref i_cle_lue,
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                if (load_return)
                {
                    // The colours must be read before ReadUvs, because ReadUvs receives this
                    // COULEURS_OUT by ref.
                    COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                    DICO_OUT = ReadNames(ref BYTES_IN, true, ref i, ref index_nom_maillage);
                    ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);

                    // Both tests are needed: types 3 and 4 never reach ReadUvs, and a buffer that
                    // ends right after the strings leaves i equal to BYTES_IN.Length. For example,
                    // TYPE_FILE 6 with 500 bytes skips ReadUvs when i is 500 and calls it when i
                    // is 480.
                    if (BYTES_IN.Length > i && TYPE_FILE >= 5)
                    {
                        // Because COULEURS_OUT is passed by ref, ReadUvs may replace the colours
                        // already read, depending on TextToColors.
                        ReadUvs(ref BYTES_IN, ref i, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TextToColors, TYPE_FILE);
                    }
                    else { UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0; }
                }
                else { COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(0); nomMaillage = ""; UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0; }
                #endregion
            }
            else
            {
                #region blub
                try
                {
                    // This is the same sequence as the unguarded path above, including the UV
                    // step; any exception in it falls through to the catch.
                    cle_lue = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT,
                    ref i_cle_lue,
                    ref index_nom_maillage,
                    ref i,
                    ref index_lecture_Liste_Sommets,
                    ref isData,
                    ref debut_i_nom_maillage,
                    Is_Blub, prec, out load_return, TYPE_FILE, ashape_forced_version_hack);
                    if (load_return)
                    {
                        COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref i, ref i_cle_lue, VERTICES_OUT.Length, TYPE_FILE);
                        DICO_OUT = ReadNames(ref BYTES_IN, true, ref i, ref index_nom_maillage);
                        ReadStrings(ref BYTES_IN, ref i, out _, out nomMaillage);

                        // This is the same guard as the unguarded path: types below 5, or no bytes
                        // left after the strings, give empty UV and texture outputs.
                        if (BYTES_IN.Length > i && TYPE_FILE >= 5)
                        {
                            ReadUvs(ref BYTES_IN, ref i, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TextToColors, TYPE_FILE);
                        }
                        else { UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0; }
                    }
                    else { COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(0); nomMaillage = ""; UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0; }
                }
                catch
                {
                    // The catch must assign every out parameter, including UVs, texture and size,
                    // so all of them are reset here.
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>(0);
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                    UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0;
                }
                #endregion
            }
        }
        else if (TYPE_FILE >= 0)
        {
            // In the metadata branch, only Is_Blub data gets a try/catch. Colours are null on both
            // outcomes, while UVs and texture are empty arrays.
            if (Is_Blub)
            {
                try
                {

                    ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                    COULEURS_OUT = null; UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0;
                    load_return = true; 
                    cle_lue = cle_enum.Libre;
                    nomMaillage = "";
                }
                catch
                {
                    VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; DICO_OUT = new Dictionary<string, Vector3>(0);
                    COULEURS_OUT = null; UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0;
                    load_return = true;
                    cle_lue = cle_enum.None;
                    nomMaillage = "";
                }
            }
            else
            {
                // Non-Is_Blub data of types 0 to 2 takes the same calls without a catch, so a
                // failure in ReadEncryptedText or ParseMetadata propagates.
                ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
                COULEURS_OUT = null; UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0;
                load_return = true; 
                cle_lue = cle_enum.Libre;
                nomMaillage = "";
            }
        }
        else
        {
            // A negative type gives empty, non-null outputs everywhere and cle_enum.None.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; COULEURS_OUT = new Color[0];  DICO_OUT = new Dictionary<string, Vector3>(0);
            UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0]; width = 0; height = 0;
            load_return = true; 
            cle_lue = cle_enum.None;
            nomMaillage = "";
        }
        return cle_lue;
    }



    /// <summary>
    /// Byte-array reader for several meshes without the header: it forwards to the header overload
    /// and drops the header string.
    /// </summary>
    public static cle_enum ReadMultipleWithValueKey(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT, out byte[][] TEXTURE_OUT, out int[] width, out int[] height, bool TextToColors, out string[] nomMaillage, out string TYPE_OUT, short CLE = 0)
    {
        string header;
        cle_enum returnvalue =  ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, TextToColors, out nomMaillage, out TYPE_OUT, out header, CLE);

        return returnvalue;
    }



    /// <summary>
    /// Decodes all layers through ReadAllLayers. The osh_instance array and boolean that
    /// ReadAllLayers also outputs are received into locals and discarded.
    /// </summary>
    public static cle_enum ReadMultipleWithValueKey(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT, out byte[][] TEXTURE_OUT, out int[] width, out int[] height, bool TextToColors, out string[] nomMaillage, out string TYPE_OUT, out string header, short CLE = 0)
    {
        osh_instance[] dummy;
        bool dummyb;
        return ReadAllLayers(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, TextToColors, out nomMaillage, out TYPE_OUT, out header, out dummy, out dummyb, CLE);
    }
    #endregion
}

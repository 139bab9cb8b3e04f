/*
 * Loads mesh geometry from OBJ text and 3MF archives into Unity arrays of vertices, triangle
 * indices, uvs, colours and raw RGBA texture bytes. The public ReadObj overloads read the files
 * from disk, check whether the texture file exists, and choose a path with or without texture.
 * ParseObjWithTexture decodes a JPEG, PNG or BMP texture and then parses v, vt and f lines; it can
 * give each vertex the average texture colour at the uvs its face corners use. The static fields
 * nb_octets_forme_lue and _modifRepereUnity are shared: the first holds the result count, and the
 * second selects the Unity coordinate frame. For 3MF, TryReadThreeMfArchive runs first, and when
 * it fails ReadThreeMfMeshes falls back to LoadModelData on the raw file bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;
using UnityEngine;

using LightBuzz.Jpeg;
using ImageLoader.BMP;
using System.IO.Compression;

using ImageLoader.PNG;
using App.Encoding;


public static partial class MeshCodec
{
    //---------------------  (%) CODAGE  (%)  .-.                                                                                                                                                     

    /// <summary>
    /// Lit un fichier .obj et, si elle existe, sa texture (jpg, png ou bmp).
    /// </summary>
    public static int ReadObj( string path, string pathTexture, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height, out Color[] tab_couleurs )
    {
        // The OBJ text is read before the texture check, so an unreadable OBJ path throws even
        // when a texture exists.
        string texte = System.IO.File.ReadAllText( path );

        if ( File.Exists( pathTexture ) )
        {
            return ReadObjFull( texte, System.IO.File.ReadAllBytes ( pathTexture ), out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, GetTextureFormat( pathTexture ) );
        }
        else
        {
            // In the overloads that return texture data, width and height of -1 mark that no
            // texture file was found. The unknown-format branch of ParseObjWithTexture uses 0
            // instead.
            raw_texture = null;
            width = -1;
            height = -1;
            uvs = null;
            return ReadObj_contenu( texte, out vertices, out triangles, out tab_couleurs );
        }
    }


    /// <summary>
    /// Returns only per-vertex colours. When the texture file is missing, tab_couleurs is set to
    /// null and only the geometry is read.
    /// </summary>
    public static int ReadObj( string path, string pathTexture, out Vector3[] vertices, out int[] triangles, out Color[] tab_couleurs )
    {
        if ( File.Exists( pathTexture ) )
        {
            return ReadObjColored( System.IO.File.ReadAllText( path ), System.IO.File.ReadAllBytes( pathTexture ), out vertices, out triangles, out tab_couleurs, GetTextureFormat( pathTexture ) );
        }
        else
        {
            tab_couleurs = null;
            return ReadObj_contenu( System.IO.File.ReadAllText( path ), out vertices, out triangles );
        }
    }



    /// <summary>
    /// Returns uvs and the decoded texture without colours. A missing texture file gives null uvs
    /// and texture, and -1 dimensions.
    /// </summary>
    public static int ReadObj( string path, string pathTexture, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height )
    {
        if ( File.Exists( pathTexture ) )
        {
            return ReadObjUvTexture( System.IO.File.ReadAllText( path ), System.IO.File.ReadAllBytes( pathTexture ), out vertices, out triangles, out raw_texture, out width, out height, out uvs, GetTextureFormat( pathTexture ) );
        }
        else
        {
            raw_texture = null;
            width = -1;
            height = -1;
            uvs = null;
            return ReadObj_contenu( System.IO.File.ReadAllText( path ), out vertices, out triangles );
        }
    }


    public static int ReadObj( string path, out Vector3[] vertices, out int[] triangles )
    {
        return ReadObj_contenu( System.IO.File.ReadAllText( path ), out vertices, out triangles );
    }


    public static int ReadObj( string path, out Vector3[] vertices, out int[] triangles, out Color[] couleurs )
    {
        return ReadObj_contenu( System.IO.File.ReadAllText( path ), out vertices, out triangles, out couleurs );
    }



    /// <summary>
    /// Lit le contenu d'un .obj accompagné des octets de sa texture. Si lire_uvs est vrai, les uv sont lues et les couleurs sont déduites de la texture ; sinon, chaque sommet reçoit la moyenne des pixels désignés par ses coordonnées uv.
    /// </summary>
    private static int ParseObjWithTexture( string texte, byte[] octets_texture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height, out Vector2[] uvs, out Color[] couleurs, bool calculer_couleurs, bool lire_uvs, enum_formatTexture format )
    {
        // The text length is counted with ASCII encoding, so plain ASCII text counts one byte per
        // character. The value is kept in the shared static field and also returned.
        nb_octets_forme_lue = System.Text.Encoding.ASCII.GetByteCount( texte );

        Color[] couleurs_texture;
        // When uvs are read, couleurs_texture stays null here, because colours are then computed
        // later from raw_texture and the uv array.
        if ( format == enum_formatTexture.jpg || format == enum_formatTexture.jpeg )
        {
            JpegDecoder decodeur = new JpegDecoder();
            raw_texture = decodeur.Decode( octets_texture, PixelFormat.RGBA, Flag.FASTUPSAMPLE, out width, out height );
            decodeur.Dispose();
            couleurs_texture = lire_uvs ? null : CouleursDepuisOctets( raw_texture );
        }
        else if ( format == enum_formatTexture.png )
        {
            // The PNG is copied into a new width*height*4 buffer starting from the last row. For a
            // 2x2 image, bytes 0 to 7 hold row 1 and bytes 8 to 15 hold row 0.
            Png png = Png.Open( octets_texture, (IChunkVisitor)null );
            width = png.Width;
            height = png.Height;
            raw_texture = new byte[width * height * 4];
            int place = 0;
            // Les rangées de pixels sont recopiées de bas en haut
            for ( int rangee = height - 1; rangee >= 0; rangee-- )
            {
                for ( int colonne = 0; colonne < width; colonne++ )
                {
                    Pixel pixel = png.GetPixel( colonne, rangee );
                    raw_texture[place++] = pixel.R;
                    raw_texture[place++] = pixel.G;
                    raw_texture[place++] = pixel.B;
                    raw_texture[place++] = pixel.A;
                }
            }
            couleurs_texture = lire_uvs ? null : CouleursDepuisOctets( raw_texture );
        }
        else if ( format == enum_formatTexture.bmp )
        {
            // BMP pixels are copied in the order the loader returns them. couleurs_texture is
            // filled here whatever lire_uvs is.
            BMPImage image = new BMPLoader().LoadBMP( octets_texture );
            Color32[] pixels = image.imageData;
            width = image.info.width;
            height = image.info.height;
            couleurs_texture = new Color[pixels.Length];
            raw_texture = new byte[pixels.Length * 4];
            int place = 0;
            for ( int i = 0; i < pixels.Length; i++ )
            {
                couleurs_texture[i] = pixels[i];
                raw_texture[place++] = pixels[i].r;
                raw_texture[place++] = pixels[i].g;
                raw_texture[place++] = pixels[i].b;
                raw_texture[place++] = pixels[i].a;
            }
        }
        else
        {
            // With an unrecognised format there is no texture, so the later colour step is skipped
            // and couleurs comes back null.
            raw_texture = null;
            couleurs_texture = null;
            width = 0;
            height = 0;
        }

        // The uv path gives all parsing to ReadObjUvs. Colours are computed only when they were
        // requested and a texture was decoded.
        if ( lire_uvs )
        {
            ReadObjUvs( texte, out vertices, out triangles, out uvs );
            couleurs = calculer_couleurs && raw_texture != null ? CouleursDepuisTexture( raw_texture, width, height, uvs ) : null;
            return nb_octets_forme_lue;
        }

        bool repere_unity = _modifRepereUnity;
        List<int> liste_triangles = new List<int>();
        List<Vector3> liste_vertices = new List<Vector3>();
        List<Vector2> liste_uvs = new List<Vector2>();
        // Entry i collects one uv for every face corner that points at vertex i. These lists are
        // what the averaged colours come from.
        List<Vector2>[] uvs_par_vertex = null;
        bool uvs_par_vertex_crees = false;

        StringReader lecteur = new StringReader( texte );
        string ligne = lecteur.ReadLine();
        while ( ligne != null )
        {
            // Lines of two characters or fewer are ignored, as are lines not starting with 'f' or
            // 'v'.
            if ( ligne.Length > 2 )
            {
                if ( ligne[0] == 'f' )
                {
                    if ( !uvs_par_vertex_crees || uvs_par_vertex.Length < liste_vertices.Count )
                    {
                        // The per-vertex uv lists are grown to the vertex count at each face line
                        // that follows new "v" lines, keeping the lists already filled.
                        int debut = uvs_par_vertex_crees ? uvs_par_vertex.Length : 0;
                        Array.Resize( ref uvs_par_vertex, liste_vertices.Count );
                        for ( int i = debut; i < uvs_par_vertex.Length; i++ )
                        {
                            uvs_par_vertex[i] = new List<Vector2>();
                        }
                        uvs_par_vertex_crees = true;
                    }

                    // Only the first three corners of a face are used. A quad "f 1 2 3 4" gives
                    // the single triangle 1 2 3, and its fourth corner is dropped.
                    string[] morceaux = ligne.Split( ' ' );
                    if ( morceaux.Length >= 4 )
                    {
                        int sommet1 = LireSommetFace( morceaux[1], uvs_par_vertex, liste_uvs );
                        int sommet2 = LireSommetFace( morceaux[2], uvs_par_vertex, liste_uvs );
                        int sommet3 = LireSommetFace( morceaux[3], uvs_par_vertex, liste_uvs );
                        // The Unity frame reverses the winding. For "f 1 2 3", the indices 2, 1, 0
                        // are added instead of 0, 1, 2.
                        if ( repere_unity )
                        {
                            liste_triangles.Add( sommet3 );
                            liste_triangles.Add( sommet2 );
                            liste_triangles.Add( sommet1 );
                        }
                        else
                        {
                            liste_triangles.Add( sommet1 );
                            liste_triangles.Add( sommet2 );
                            liste_triangles.Add( sommet3 );
                        }
                    }
                }
                else if ( ligne[0] == 'v' )
                {
                    // "vt" lines add uvs and "vn" lines are skipped. Any other line starting with
                    // 'v' is read as a position with three coordinates.
                    if ( ligne[1] == 't' )
                    {
                        string[] morceaux = DecouperLigne( ligne );
                        float u, v;
                        if ( repere_unity )
                        {
                            // In the Unity frame, a uv value that cannot be parsed becomes 0. In
                            // the other frame float.Parse throws instead.
                            if ( !float.TryParse( morceaux[1], NumberStyles.Float, CultureInfo.InvariantCulture, out u ) )
                            {
                                u = 0f;
                            }
                            if ( !float.TryParse( morceaux[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v ) )
                            {
                                v = 0f;
                            }
                        }
                        else
                        {
                            u = float.Parse( morceaux[1], NumberStyles.Float, CultureInfo.InvariantCulture );
                            v = float.Parse( morceaux[2], NumberStyles.Float, CultureInfo.InvariantCulture );
                        }
                        liste_uvs.Add( new Vector2( u, v ) );
                    }
                    else if ( ligne[1] != 'n' )
                    {
                        string[] morceaux = DecouperLigne( ligne );
                        // Positions are remapped as (x, y, z) to (y, z, -x). For example, "v 1 2
                        // 3" becomes (2, 3, -1).
                        if ( repere_unity )
                        {
                            float y = float.Parse( morceaux[2], NumberStyles.Float, CultureInfo.InvariantCulture );
                            float z = float.Parse( morceaux[3], NumberStyles.Float, CultureInfo.InvariantCulture );
                            float x = float.Parse( morceaux[1], NumberStyles.Float, CultureInfo.InvariantCulture );
                            liste_vertices.Add( new Vector3( y, z, -x ) );
                        }
                        else
                        {
                            float x = float.Parse( morceaux[1], NumberStyles.Float, CultureInfo.InvariantCulture );
                            float y = float.Parse( morceaux[2], NumberStyles.Float, CultureInfo.InvariantCulture );
                            float z = float.Parse( morceaux[3], NumberStyles.Float, CultureInfo.InvariantCulture );
                            liste_vertices.Add( new Vector3( x, y, z ) );
                        }
                    }
                }
            }
            ligne = lecteur.ReadLine();
        }
        lecteur.Close();

        // On this path uvs is returned as null even though vt lines were parsed; they are used
        // only to collect per-vertex colours.
        vertices = liste_vertices.ToArray();
        triangles = liste_triangles.ToArray();
        uvs = null;

        if ( couleurs_texture != null & calculer_couleurs )
        {
            // Chaque sommet prend la moyenne des pixels désignés par ses coordonnées uv
            couleurs = new Color[vertices.Length];
            // Vertices read after the last face line, or when there is no face line, get no uv
            // list; they keep the default all-zero colour.
            for ( int i = 0; uvs_par_vertex != null && i < uvs_par_vertex.Length; i++ )
            {
                Color somme = new Color( 0f, 0f, 0f, 0f );
                for ( int j = 0; j < uvs_par_vertex[i].Count; j++ )
                {
                    // Each uv of the vertex adds the texture colour at IndexPixel's index. The sum
                    // is then scaled by 1/count, so one red lookup and one black lookup give half
                    // red.
                    somme += couleurs_texture[IndexPixel( uvs_par_vertex[i][j], width, height )];
                }
                float facteur = 1f / uvs_par_vertex[i].Count;
                couleurs[i] = somme * facteur;
            }
        }
        else
        {
            couleurs = null;
        }
        return nb_octets_forme_lue;
    }


    private static string[] DecouperLigne( string ligne )
    {
        // Commas are turned into dots so that decimal commas parse under the invariant culture,
        // for example "0,5" becomes "0.5". The line is then trimmed and split on single spaces.
        return ligne.Replace( EncodedStringTable.bH(), EncodedStringTable.k() ).Replace( ',', '.' ).Trim().Split( ' ' );
    }


    /// <summary>
    /// Lit un sommet de face "v/vt/..." : renvoie l'index du sommet (base 0) et associe au sommet la coordonnée uv désignée, quand elle est valide.
    /// </summary>
    private static int LireSommetFace( string morceau, List<Vector2>[] uvs_par_vertex, List<Vector2> liste_uvs )
    {
        string[] indices = morceau.Split( '/' );
        // OBJ indices start at 1. For "3/7/2", sommet is 2 and the uv taken is liste_uvs[6]. The
        // parse of the vertex index is outside the try, so a malformed index throws to the caller.
        int sommet = int.Parse( indices[0] ) - 1;
        // A missing, unparsable or out-of-range uv index is silently skipped. The vertex index is
        // still returned, and that vertex just gets no uv for this corner.
        try
        {
            // An index outside the per-vertex array, such as -2 from "-1", adds no uv but is still
            // returned and stored in the triangle list.
            if ( indices.Length >= 2 && sommet < uvs_par_vertex.Length && sommet >= 0 )
            {
                uvs_par_vertex[sommet].Add( liste_uvs[int.Parse( indices[1] ) - 1] );
            }
        }
        catch
        {
            // coordonnée uv absente ou invalide : ignorée
        }
        return sommet;
    }







    /// <summary>
    /// Reads every mesh in the 3MF and returns element 0 of each result array. Any other meshes are
    /// discarded.
    /// </summary>
    public static int Read3MFFirstShape( string path, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height, out Color[] couleurs, bool duppliquer_vertices )
    {
        int resultat = ReadThreeMfMeshes( path, out Vector3[][] vertices_multiples, out int[][] triangles_multiples, out Vector2[][] uvs_multiples, out byte[][] raw_texture_multiples, out int[] width_multiples, out int[] height_multiples, out Color[][] couleurs_multiples, out string[] nomsMaillages, duppliquer_vertices );
        vertices = vertices_multiples[0];
        triangles = triangles_multiples[0];
        uvs = uvs_multiples[0];
        raw_texture = raw_texture_multiples[0];
        width = width_multiples[0];
        height = height_multiples[0];
        couleurs = couleurs_multiples[0];
        return resultat;
    }











    



    //----------------------  (%)  METHODES PRINCIPALES  (%)  .-. 




    

    private static bool IsZipWithinLimits ( string path )
    {
        // Any exception while opening or listing the archive returns false, which treats the file
        // as outside the limits.
        try
        {
            FileInfo fi = new FileInfo ( path );
            // The total file size is checked before the archive is opened, so large files are
            // never scanned.
            if ( fi.Length > _3mf_ancien_lecteur_octets_max_fichier )
            {
                return false;
            }

            using ( FileStream fs = new FileStream ( path, FileMode.Open, FileAccess.Read, FileShare.Read ) )
            {
                using ( ZipArchive zip = new ZipArchive ( fs, ZipArchiveMode.Read ) )
                {

                    // One entry whose compressed size is over the limit is enough to reject the
                    // whole archive.
                    foreach ( ZipArchiveEntry entry in zip.Entries )
                    {
                        if ( entry.CompressedLength > _3mf_ancien_lecteur_octets_max_compresses )
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }


    private static bool TryReadThreeMfArchive ( string path, out Vector3[][] vertices, out int[][] triangles, out string [] nomsMaillages, out int[] tab_couleurs, out Matrix4x4[] tab_transformees, out int nb_octets_forme_lue )
    {

        // An archive within the limits is read in strict mode, and the strict-mode failures below
        // make ReadThreeMfMeshes fall back.
        bool nouvelle_version_3mf = IsZipWithinLimits ( path );

        LoadState entrees = new LoadState { IsStrict = nouvelle_version_3mf };


        nb_octets_forme_lue = ReadModelFile ( path, entrees, out vertices, out triangles, out nomsMaillages, out tab_couleurs, out tab_transformees );

        // A fragment read in strict mode returns false so the caller uses the fallback loader. In
        // non-strict mode a warning is logged and the data read so far is kept.
        if ( entrees.IsFragment )
        {

            if ( nouvelle_version_3mf )
            {
                return false;
            }
            else
            {
                Debug.LogWarning( "Lecture d'un fichier 3mf d'une taille totale de " + (new FileInfo(path).Length / 1048576L ) + " octets" );
            }
        }



        // Each value in tab_couleurs is used as an index into triangles. The read counts as valid
        // only when one of them points at an array of at least three indices.
        bool un_tableau_avec_triangles_reels = false;
        for ( int ttr = 0; ttr < tab_couleurs.Length; ttr++ )
        {
            int mes = tab_couleurs[ttr];
            if ( mes >= 0 & mes < triangles.Length && triangles [ mes ] != null && triangles [ mes ].Length >= 3 )
            {
                un_tableau_avec_triangles_reels = true;
                break;
            }
        }
        // Without any real triangle the strict read fails. A non-strict read is accepted even with
        // no triangles.
        if ( !un_tableau_avec_triangles_reels & nouvelle_version_3mf )
        {
            return false;
        }
        


        return true;
    }


    private static int ReadThreeMfMeshes( string path, out Vector3[][] vertices, out int[][] triangles, out Vector2[][] uvs, out byte[][] raw_texture, out int[] width, out int[] height, out Color[][] couleurs, out string[] nomsMaillages, bool duppliquer_vertices )
    {

        // When the archive read fails, the whole file is loaded into memory and LoadModelData
        // fills every output, including uvs and textures.
        if (!TryReadThreeMfArchive( path, out Vector3[][] vertices_lus, out int[][] triangles_lus, out string[] noms_lus, out int[] tab_couleurs, out Matrix4x4 [] tab_transformees, out int nb_octets_lus ) )
        { 

            return LoadModelData ( File.ReadAllBytes ( path ), out vertices, out triangles, out uvs, out raw_texture, out width, out height, out couleurs, out nomsMaillages, duppliquer_vertices );
        
        }

        // The per-shape output arrays below are sized from the vertex array this call produces,
        // not from the raw read.
        Examiner_les_oltiples_triangles( vertices_lus, triangles_lus, noms_lus, tab_couleurs, tab_transformees, out vertices, out triangles, out nomsMaillages );

        int nb_formes = vertices.Length;

        uvs = new Vector2[nb_formes][];
        couleurs = new Color[nb_formes][];
        raw_texture = new byte[nb_formes][];
        width = new int[nb_formes];
        height = new int[nb_formes];
        // The archive path gives no texture data. Every shape gets empty uv and colour arrays, a
        // null texture and 0 by 0 dimensions.
        for ( int nb_f = 0; nb_f < nb_formes; nb_f++ )
        {
            uvs [ nb_f ] = new Vector2 [] { };
            couleurs [ nb_f ] = new Color [] { };
            raw_texture [ nb_f ] = null;
            width [ nb_f ] = 0;
            height [ nb_f ] = 0;
        }


        // The shared static field is set to the same count that is returned, as the OBJ parser
        // also does.
        nb_octets_forme_lue = nb_octets_lus;
        return nb_octets_lus;
    }




   
}

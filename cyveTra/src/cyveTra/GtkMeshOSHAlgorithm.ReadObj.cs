/*
 * Loads triangle meshes from Wavefront OBJ text, optionally with a JPEG, PNG or BMP texture, and
 * takes the first shape of a 3MF file, returning Unity vertex, index, UV and colour arrays. The
 * path-based ReadObj methods read the files and choose a ReadObj_contenu overload. With a texture,
 * ReadObj_contenu_private decodes it and collects, for each vertex, the UVs that face corners
 * reference. It then outputs one UV per vertex and, optionally, a colour averaged from the
 * texture. Without a texture, colours come from seven-token vertex lines. The shared static
 * _modifRepereUnity selects an axis remap with reversed winding, and nb_octets_forme_lue receives
 * the returned input size.
 */
#define _VERSION_COMPLEMENT_PARALLELE
#define _VERSION_COMPLEMENT_PARALLELE_2
#define _VERSION_COMPLEMENT_NEW_2
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System;
using System.IO;
using LightBuzz;
using LightBuzz.Jpeg;
using g3;
using System.Globalization;
using System.IO.Compression;
using static cyveTra.GtkMeshOSHAlgorithm;
namespace cyveTra
{
    public static partial class GtkMeshOSHAlgorithm
    {
        /// <summary>
        /// Parses OBJ text into vertices, triangle indices and per-vertex colours, ignoring normals
        /// and texture coordinates. Each line is tokenised by hand into reused buffers: mots1 for
        /// space-separated tokens and mots2 for slash-separated parts. Empty runs are skipped, so
        /// repeated spaces and slashes create no empty tokens. Colours are added only for vertex
        /// lines with exactly seven tokens. So couleurs lines up with vertices by index only when
        /// every vertex line carries a colour.
        /// </summary>
        public static int ReadObj_contenu(string contenu_fichier, out Vector3[] vertices, out int[] triangles, out Color[] couleurs)
        {
            // Stored in the shared static field and returned at the end. ASCII encoding counts one
            // byte per character, so for ASCII text this is its character count rather than its
            // UTF-8 size.
            nb_octets_forme_lue = Encoding.ASCII.GetByteCount(contenu_fichier);
            List<int> triangles_l = new List<int>();
            List<Vector3> vertices_l = new List<Vector3>();
            List<Color> couleurs_l = new List<Color>();

            // StringReader.ReadLine strips '\n', '\r' and "\r\n" terminators, so files with either
            // line ending are read the same way.
            var sr = new StringReader(contenu_fichier);
            var ligne = sr.ReadLine();
            // Offsets are counted back from the token count. With seven tokens they reach tokens
            // 4, 5 and 6 (the colour), and the same offsets minus three reach tokens 1, 2 and 3.
            // With four tokens they reach tokens 1, 2 and 3 directly.
            int numColors_offset = 3;
            int numZ_offset = 2, numY_offset = 1;
            // Float style with the invariant culture parses '.' as the decimal separator whatever
            // the machine locale. Vertex lines have ',' replaced by '.' before parsing.
            NumberStyles styles = NumberStyles.Float;
            CultureInfo culture = CultureInfo.InvariantCulture;
            float X, Y, Z;
            int num1, num2, num3, longueur;
            // Token buffers are reused across all lines and double in size when a line has more
            // tokens than fit. Entries past the current count keep stale values from earlier
            // lines, so only indices below pos_mot are read.
            string[] mots1 = new string[16];
            string[] mots2 = new string[8];
            // In the Unity branch, vertex (a, b, c) is stored as (b, c, -a) and each face's three
            // indices are emitted in reverse order. The else branch keeps both as written.
            if (_modifRepereUnity)
            {
                while (ligne != null)
                {
                    longueur = ligne.Length;
                    // Lines of two characters or fewer are skipped, which also makes ligne[1] safe
                    // to read in the 'v' case.
                    if (longueur > 2)
                    {
                        switch (ligne[0])
                        {
                            case 'f': //f 638/635/735 679/679/789 640/639/739
                                {
                                    // Split string based on spaces (" ")
                                    int pos_mot = 0, pos_precedente = 0; ;
                                    // Tokens are cut at each space. A run of spaces yields no
                                    // empty token, because a slice is kept only when it has at
                                    // least one character.
                                    longueur = ligne.Length;
                                    for (int i = 0; i < longueur; i++)
                                    {
                                        if (ligne[i] == ' ')
                                        {
                                            if (i > pos_precedente)
                                            {
                                                var nb = i - pos_precedente;

                                                if (nb > 0)
                                                {
                                                    // Doubles the buffer before writing past its end, so
                                                    // faces with many vertices still tokenise.
                                                    if (pos_mot >= mots1.Length)
                                                        System.Array.Resize(ref mots1, mots1.Length * 2);

                                                    mots1[pos_mot++] = ligne.Substring(pos_precedente, nb);
                                                }
                                            }
                                            // The next token starts just after this space.
                                            pos_precedente = i + 1;
                                        }
                                    }
                                    // Keeps the final token, which has no trailing space after it.
                                    if (pos_precedente < longueur)
                                    {
                                        var nb = longueur - pos_precedente;

                                        if (nb > 0)
                                        {
                                            if (pos_mot >= mots1.Length)
                                                System.Array.Resize(ref mots1, mots1.Length * 2);

                                            mots1[pos_mot++] = ligne.Substring(pos_precedente, nb);
                                        }
                                    }

                                    // Needs the 'f' token plus at least three vertex references.
                                    // Only the first three are used, so a quad yields a single
                                    // triangle and a shorter face adds nothing.
                                    if (pos_mot >= 4)
                                    {
                                        // Split string based on slashes ("/")
                                        pos_mot = 0; pos_precedente = 0;
                                        // Splits the first vertex reference on '/'. Empty parts
                                        // are skipped, so for '12//5' mots2 holds '12' then '5',
                                        // and mots2[0] is the vertex index. int.Parse throws
                                        // FormatException on a non-numeric index, and that ends
                                        // this method.
                                        longueur = mots1[1].Length;
                                        for (int i = 0; i < longueur; i++)
                                        {
                                            if (mots1[1][i] == '/')
                                            {
                                                if (i > pos_precedente)
                                                {
                                                    // Same empty-skipping rule as the space split: a
                                                    // slice is kept only when it is at least one
                                                    // character long.
                                                    var nb = i - pos_precedente;
                                                    if (nb > 0)
                                                    {
                                                        if (pos_mot >= mots2.Length)
                                                            System.Array.Resize(ref mots2, mots2.Length * 2);

                                                        mots2[pos_mot++] = mots1[1].Substring(pos_precedente, nb);
                                                    }
                                                }
                                                pos_precedente = i + 1;
                                            }
                                        }
                                        if (pos_precedente < longueur)
                                        {
                                            var nb = longueur - pos_precedente;

                                            if (nb > 0)
                                            {
                                                if (pos_mot >= mots2.Length)
                                                    System.Array.Resize(ref mots2, mots2.Length * 2);
                                                mots2[pos_mot++] = mots1[1].Substring(pos_precedente, nb);
                                            }
                                        }

                                        //Store triangle
                                        num1 = int.Parse(mots2[0]) - 1;

                                        // Same slash split for the second vertex reference. mots2
                                        // is overwritten from index 0, so nothing from the first
                                        // reference leaks in.
                                        pos_mot = 0; pos_precedente = 0;
                                        longueur = mots1[2].Length;
                                        for (int i = 0; i < longueur; i++)
                                        {
                                            if (mots1[2][i] == '/')
                                            {
                                                if (i > pos_precedente)
                                                {
                                                    var nb = i - pos_precedente;
                                                    if (nb > 0)
                                                    {
                                                        if (pos_mot >= mots2.Length)
                                                            System.Array.Resize(ref mots2, mots2.Length * 2);

                                                        mots2[pos_mot++] = mots1[2].Substring(pos_precedente, nb);
                                                    }
                                                }
                                                pos_precedente = i + 1;
                                            }
                                        }
                                        if (pos_precedente < longueur)
                                        {
                                            var nb = longueur - pos_precedente;

                                            if (nb > 0)
                                            {
                                                if (pos_mot >= mots2.Length)
                                                    System.Array.Resize(ref mots2, mots2.Length * 2);
                                                mots2[pos_mot++] = mots1[2].Substring(pos_precedente, nb);
                                            }
                                        }

                                        //Store triangle
                                        num2 = int.Parse(mots2[0]) - 1;

                                        // Same slash split for the third vertex reference.
                                        pos_mot = 0; pos_precedente = 0;
                                        longueur = mots1[3].Length;
                                        for (int i = 0; i < longueur; i++)
                                        {
                                            if (mots1[3][i] == '/')
                                            {
                                                if (i > pos_precedente)
                                                {
                                                    var nb = i - pos_precedente;
                                                    if (nb > 0)
                                                    {
                                                        if (pos_mot >= mots2.Length)
                                                            System.Array.Resize(ref mots2, mots2.Length * 2);

                                                        mots2[pos_mot++] = mots1[3].Substring(pos_precedente, nb);
                                                    }
                                                }
                                                pos_precedente = i + 1;
                                            }
                                        }
                                        if (pos_precedente < longueur)
                                        {
                                            var nb = longueur - pos_precedente;

                                            if (nb > 0)
                                            {
                                                if (pos_mot >= mots2.Length)
                                                    System.Array.Resize(ref mots2, mots2.Length * 2);
                                                mots2[pos_mot++] = mots1[3].Substring(pos_precedente, nb);
                                            }
                                        }
                                        //Store triangle
                                        num3 = int.Parse(mots2[0]) - 1;

                                        //line = 'f 638/35/735 679/79/789 640/39/739'
                                        triangles_l.Add(num3);
                                        // Indices were shifted from OBJ's 1-based numbering to
                                        // 0-based and are emitted third, second, first. For 'f
                                        // 638/635/735 679/679/789 640/639/739' the indices 637,
                                        // 678, 639 are stored as 639, 678, 637. Reversing the
                                        // order flips the face orientation, offsetting the mirror
                                        // caused by negating one axis.
                                        triangles_l.Add(num2);
                                        triangles_l.Add(num1);
                                    }
                                }
                                break;
                            // 'vn' and 'vt' lines are ignored here. Any other second character,
                            // including the space of a plain 'v' line, is read as a vertex.
                            case 'v':
                                switch (ligne[1])
                                {
                                    case 'n':
                                        break;
                                    case 't':
                                        break;
                                    default:
                                        {
                                            // '//' becomes a space and ',' becomes '.', so comma
                                            // decimals parse with the invariant culture.
                                            var mots = ligne.Replace("//", " ").Replace(',', '.');
                                                                                                  // Split string based on spaces (" ")
                                            int pos_mot = 0, pos_precedente = 0; ;
                                            // Same space tokenisation as for faces, written into
                                            // the shared mots1 buffer.
                                            longueur = mots.Length;
                                            for (int i = 0; i < longueur; i++)
                                            {
                                                if (mots[i] == ' ')
                                                {
                                                    if (i > pos_precedente)
                                                    {
                                                        var nb = i - pos_precedente;

                                                        if (nb > 0)
                                                        {
                                                            if (pos_mot >= mots1.Length)
                                                                System.Array.Resize(ref mots1, mots1.Length * 2);

                                                            mots1[pos_mot++] = mots.Substring(pos_precedente, nb);
                                                        }
                                                    }
                                                    pos_precedente = i + 1;
                                                }
                                            }
                                            if (pos_precedente < longueur)
                                            {
                                                var nb = longueur - pos_precedente;

                                                if (nb > 0)
                                                {
                                                    if (pos_mot >= mots1.Length)
                                                        System.Array.Resize(ref mots1, mots1.Length * 2);

                                                    mots1[pos_mot++] = mots.Substring(pos_precedente, nb);
                                                }
                                            }

                                            if (pos_mot == 7)//v 1347.75 5272.94 7799.87 0.999697 0.000230454 0.0244946
                                            {
                                                // With seven tokens, tokens 4 to 6 become the colour
                                                // (alpha 1), and the position is (token 2, token 3,
                                                // -token 1). For the sample line the colour is
                                                // (0.999697, 0.000230454, 0.0244946) and the vertex
                                                // is (5272.94, 7799.87, -1347.75). A value that
                                                // fails TryParse becomes 0.
                                                float.TryParse(mots1[pos_mot - numColors_offset], styles, culture, out X);
                                                float.TryParse(mots1[pos_mot - numZ_offset], styles, culture, out Y);
                                                float.TryParse(mots1[pos_mot - numY_offset], styles, culture, out Z);
                                                couleurs_l.Add(new Color(X, Y, Z));
                                                float.TryParse(mots1[pos_mot - numZ_offset - 3], styles, culture, out X);
                                                float.TryParse(mots1[pos_mot - numY_offset - 3], styles, culture, out Y);
                                                float.TryParse(mots1[pos_mot - numColors_offset - 3], styles, culture, out Z);
                                                vertices_l.Add(new Vector3(X, Y, -Z));
                                            }
                                            else
                                            {
                                                // Any other count reads the last three tokens, so 'v
                                                // 1 2 3' gives (2, 3, -1). A line with fewer than
                                                // three tokens after splitting would index below
                                                // zero and throw IndexOutOfRangeException.
                                                float.TryParse(mots1[pos_mot - numZ_offset], styles, culture, out X);
                                                float.TryParse(mots1[pos_mot - numY_offset], styles, culture, out Y);
                                                float.TryParse(mots1[pos_mot - numColors_offset], styles, culture, out Z);
                                                vertices_l.Add(new Vector3(X, Y, -Z));
                                            }
                                        }
                                        break;
                                }
                                break;
                        }
                    }
                    // ReadLine returns null after the last line, which ends the loop.
                    ligne = sr.ReadLine();
                }
            }
            else
            {
                // Same parsing without remapping: positions keep their written axis order and
                // faces keep their winding.
                while (ligne != null)
                {
                    longueur = ligne.Length;
                    if (longueur > 2)
                    {
                        switch (ligne[0])
                        {
                            case 'f': //f 638/635/735 679/679/789 640/639/739
                                {
                                    // Split string based on spaces (" ")
                                    int pos_mot = 0, pos_precedente = 0; ;
                                    longueur = ligne.Length;
                                    for (int i = 0; i < longueur; i++)
                                    {
                                        if (ligne[i] == ' ')
                                        {
                                            if (i > pos_precedente)
                                            {
                                                var nb = i - pos_precedente;

                                                if (nb > 0)
                                                {
                                                    if (pos_mot >= mots1.Length)
                                                        System.Array.Resize(ref mots1, mots1.Length * 2);

                                                    mots1[pos_mot++] = ligne.Substring(pos_precedente, nb);
                                                }
                                            }
                                            pos_precedente = i + 1;
                                        }
                                    }
                                    if (pos_precedente < longueur)
                                    {
                                        var nb = longueur - pos_precedente;

                                        if (nb > 0)
                                        {
                                            if (pos_mot >= mots1.Length)
                                                System.Array.Resize(ref mots1, mots1.Length * 2);

                                            mots1[pos_mot++] = ligne.Substring(pos_precedente, nb);
                                        }
                                    }

                                    // The vertex index is the part before the first '/', taken
                                    // with String.Split, which keeps empty parts. For '5//7' the
                                    // index is still 5, stored as 4.
                                    if (pos_mot >= 4)
                                    {
                                        //Store triangle
                                        num1 = int.Parse(mots1[1].Split(new char[] { '/' })[0]) - 1;
                                        num2 = int.Parse(mots1[2].Split(new char[] { '/' })[0]) - 1;
                                        num3 = int.Parse(mots1[3].Split(new char[] { '/' })[0]) - 1;
                                        //line = 'f 638/35/735 679/79/789 640/39/739'
                                        triangles_l.Add(num1);
                                        // Emitted in file order: the sample face gives 637, 678,
                                        // 639.
                                        triangles_l.Add(num2);
                                        triangles_l.Add(num3);
                                    }
                                }
                                break;
                            case 'v':
                                switch (ligne[1])
                                {
                                    case 'n':
                                        break;
                                    case 't':
                                        break;
                                    default:
                                        {
                                            var mots = ligne.Replace("//", " ").Replace(',', '.');
                                                                                                  // Split string based on spaces (" ")
                                            int pos_mot = 0, pos_precedente = 0; ;
                                            longueur = mots.Length;
                                            for (int i = 0; i < longueur; i++)
                                            {
                                                if (mots[i] == ' ')
                                                {
                                                    if (i > pos_precedente)
                                                    {
                                                        var nb = i - pos_precedente;

                                                        if (nb > 0)
                                                        {
                                                            if (pos_mot >= mots1.Length)
                                                                System.Array.Resize(ref mots1, mots1.Length * 2);

                                                            mots1[pos_mot++] = mots.Substring(pos_precedente, nb);
                                                        }
                                                    }
                                                    pos_precedente = i + 1;
                                                }
                                            }
                                            if (pos_precedente < longueur)
                                            {
                                                var nb = longueur - pos_precedente;

                                                if (nb > 0)
                                                {
                                                    if (pos_mot >= mots1.Length)
                                                        System.Array.Resize(ref mots1, mots1.Length * 2);

                                                    mots1[pos_mot++] = mots.Substring(pos_precedente, nb);
                                                }
                                            }

                                            // With seven tokens the colour comes from tokens 4 to
                                            // 6 and the position from tokens 1 to 3 unchanged. The
                                            // sample line gives (1347.75, 5272.94, 7799.87).
                                            if (pos_mot == 7)//v 1347.75 5272.94 7799.87 0.999697 0.000230454 0.0244946
                                            {
                                                float.TryParse(mots1[pos_mot - numColors_offset], styles, culture, out X);
                                                float.TryParse(mots1[pos_mot - numZ_offset], styles, culture, out Y);
                                                float.TryParse(mots1[pos_mot - numY_offset], styles, culture, out Z);
                                                couleurs_l.Add(new Color(X, Y, Z));
                                                float.TryParse(mots1[pos_mot - numColors_offset - 3], styles, culture, out X);
                                                float.TryParse(mots1[pos_mot - numZ_offset - 3], styles, culture, out Y);
                                                float.TryParse(mots1[pos_mot - numY_offset - 3], styles, culture, out Z);
                                                vertices_l.Add(new Vector3(X, Y, Z));
                                            }
                                            else
                                            {
                                                // Any other count reads the last three tokens in
                                                // order, so 'v 1 2 3' gives (1, 2, 3).
                                                float.TryParse(mots1[pos_mot - numColors_offset], styles, culture, out X);
                                                float.TryParse(mots1[pos_mot - numZ_offset], styles, culture, out Y);
                                                float.TryParse(mots1[pos_mot - numY_offset], styles, culture, out Z);
                                                vertices_l.Add(new Vector3(X, Y, Z));
                                            }
                                        }
                                        break;
                                }
                                break;
                        }
                    }

                    ligne = sr.ReadLine();
                }

            }
            // The lists are copied to exact-length arrays. Empty text yields no lines, so every
            // output is an empty array and the return value is 0.
            sr.Close();
            vertices = vertices_l.ToArray();
            triangles = triangles_l.ToArray();
            couleurs = couleurs_l.ToArray();
            return nb_octets_forme_lue;
        }

        /// <summary>
        /// Public entry for raw file bytes. It decodes them as text with the shared UTF-8 encoder
        /// and asks for both sampled per-vertex colours and per-vertex UVs, keeping the decoded
        /// texture.
        /// </summary>
        public static int ReadObj_contenu(byte[] contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height, out Vector2[] uvs, out Color[] tab_couleurs, enum_formatTexture formatTexture)
        {
            return ReadObj_contenu(encoderUTF8.GetString(contenu_fichier), contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, formatTexture);
        }
        /// <summary>
        /// Requests both outputs: per-vertex colours sampled from the texture, and one UV per
        /// vertex.
        /// </summary>
        private static int ReadObj_contenu(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height, out Vector2[] uvs, out Color[] tab_couleurs, enum_formatTexture formatTexture)
        {
            return ReadObj_contenu_private(contenu_fichier, contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, true, true, formatTexture);
        }
        /// <summary>
        /// Colour-only variant: the decoded texture, its size and the UVs are discarded, and only
        /// the sampled per-vertex colours are returned.
        /// </summary>
        private static int ReadObj_contenu(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out Color[] tab_couleurs, enum_formatTexture formatTexture)
        {
            byte[] raw_texture;
            int width, height;
            Vector2[] uvs;
            return ReadObj_contenu_private(contenu_fichier, contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, true, false, formatTexture);
        }
        /// <summary>
        /// Texture variant without colour sampling: returns the decoded texture and per-vertex UVs.
        /// The colour output, which is null when sampling is off, is dropped.
        /// </summary>
        private static int ReadObj_contenu(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height, out Vector2[] uvs, enum_formatTexture formatTexture)
        {
            Color[] tab_couleurs;
            return ReadObj_contenu_private(contenu_fichier, contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, false, true, formatTexture);
        }
        /// <summary>
        /// Decodes the texture into RGBA bytes plus a parallel Color array, then parses positions,
        /// 'vt' coordinates and faces. For each vertex index, tampons_uv collects every UV its face
        /// corners reference. convertir_en_couleur_aux_points turns those UVs into a colour
        /// averaged from the texture. conserver_texture keeps the first UV of each vertex in uvs.
        /// Colour tokens on vertex lines are not read by this parser.
        /// </summary>
        private static int ReadObj_contenu_private(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height, out Vector2[] uvs, out Color[] tab_couleurs, bool convertir_en_couleur_aux_points, bool conserver_texture, enum_formatTexture formatTexture)
        {
            nb_octets_forme_lue = Encoding.ASCII.GetByteCount(contenu_fichier);
            // One Color per pixel, row-major, used only for sampling below. raw_texture is the
            // byte copy handed to the caller.
            Color[] couleurs_texture;
            // JPEG: decoded to 4 bytes per pixel in RGBA order, then wrapped as one Color per
            // pixel.
            if (formatTexture == enum_formatTexture.jpg || formatTexture == enum_formatTexture.jpeg)
            {
                JpegDecoder decodeur = new JpegDecoder();
                raw_texture = decodeur.Decode(contenu_fichiertexture, PixelFormat.RGBA, Flag.FASTUPSAMPLE, out width, out height);
                decodeur.Dispose();
                // Each group of 4 bytes becomes one Color32, and the implicit conversion to Color
                // maps each 0–255 byte to 0–1.
                couleurs_texture = new Color[raw_texture.Length / 4];
                // i steps by 4, so a 131072-byte texture fills 32768 colours.
                for (int i = 0; i < raw_texture.Length; i += 4)
                {
                    couleurs_texture[i / 4] = new Color32(raw_texture[i], raw_texture[i + 1], raw_texture[i + 2], raw_texture[i + 3]);
                }
            }
            else
            if (formatTexture == enum_formatTexture.png)
            {
                // PNG: pixels are copied row by row starting from y = height - 1. So the buffer
                // begins with the image's last row, and the row index vv in the sampling below
                // counts from that end.
                var image = BigGustave.Png.Open(contenu_fichiertexture);
                width = image.Width;
                height = image.Height;
                // 4 bytes per pixel: a 256 by 128 image needs 131072 bytes.
                raw_texture = new byte[width * height * 4];
                int i = 0;
                // The output index i advances by 4 per pixel across the whole buffer, independent
                // of x and y.
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        BigGustave.Pixel pixel = image.GetPixel(x, y);
                        raw_texture[i] = pixel.R;
                        i++;
                        raw_texture[i] = pixel.G;
                        i++;
                        raw_texture[i] = pixel.B;
                        i++;
                        raw_texture[i] = pixel.A;
                        i++;
                    }
                }
                // Same byte-to-Color conversion as for JPEG.
                couleurs_texture = new Color[raw_texture.Length / 4];
                for (int j = 0; j < raw_texture.Length; j += 4)
                {
                    couleurs_texture[j / 4] = new Color32(raw_texture[j], raw_texture[j + 1], raw_texture[j + 2], raw_texture[j + 3]);
                }
            }
            else
            if (formatTexture == enum_formatTexture.bmp)
            {
                // BMP: the loader's pixel array supplies both the Color array and, in r, g, b, a
                // byte order, the raw buffer.
                var bmpImage = new cyveTra.ImageLoader.BMP.BMPLoader().LoadBMP(contenu_fichiertexture);
                var imageTexture = bmpImage.imageData;
                width = bmpImage.info.width;
                height = bmpImage.info.height;
                couleurs_texture = new Color[imageTexture.Length];
                raw_texture = new byte[imageTexture.Length * 4];
                // index2 advances 4 per pixel, keeping raw_texture at four times the pixel count.
                int index2 = 0;
                for (int j = 0; j < imageTexture.Length; j++)
                {
                    couleurs_texture[j] = imageTexture[j];

                    raw_texture[index2] = imageTexture[j].r;
                    index2++;
                    raw_texture[index2] = imageTexture[j].g;
                    index2++;
                    raw_texture[index2] = imageTexture[j].b;
                    index2++;
                    raw_texture[index2] = imageTexture[j].a;
                    index2++;
                }
            }
            else
            {
                // Any other format leaves no texture, a zero size and no texture colours. No
                // per-vertex colours are produced below, and tab_couleurs ends up null.
                raw_texture = null;
                width = 0;
                height = 0;
                couleurs_texture = null;
            }

            // tampons_uv holds one list of referenced UVs per vertex. It stays null until the
            // first face or the final resize.
            List<int> triangles_l = new List<int>();
            List<Vector3> vertices_l = new List<Vector3>();
            List<Vector2> uvs_l = new List<Vector2>();
            List<Vector2>[] tampons_uv = null;

            var sr = new StringReader(contenu_fichier);
            var ligne = sr.ReadLine();
            // Here the offsets are plain token indices 1, 2 and 3, taken after the line is trimmed
            // and split on single spaces.
            int numColors_offset = 1;
            int numZ_offset = 2, numY_offset = 3;
            NumberStyles styles = NumberStyles.Float;
            CultureInfo culture = CultureInfo.InvariantCulture;
            float X, Y, Z;
            int num1, num2, num3;
            string[] mots;
            // Records whether tampons_uv has been allocated, so the first face allocates it even
            // when no vertex has been read yet.
            bool tampons_uv_initialise = false;
            // The Unity branch applies the same remap as the string parser: vertex (a, b, c)
            // becomes (b, c, -a), and faces are emitted in reverse order.
            if (_modifRepereUnity)
            {
                while (ligne != null)
                {
                    if (ligne.Length > 2)
                    {
                        switch (ligne[0])
                        {
                            case 'f': //f 638/635/735 679/679/789 640/639/739
                                {
                                    // Split string based on spaces (" ")
                                    mots = ligne.Split(' ');
                                    // The UV buffers are sized from the vertices read so far, and
                                    // grow when later "v" lines add vertices. Indices beyond the
                                    // vertices read so far are skipped by the bounds check below.
                                    if (tampons_uv_initialise == false || tampons_uv.Length < vertices_l.Count)
                                    {
                                        // Grows the buffers to the current vertex count without
                                        // discarding lists already filled by earlier faces.
                                        AgrandirTamponsUv(ref tampons_uv, vertices_l.Count);
                                        tampons_uv_initialise = true;
                                    }     
                                    // String.Split keeps empty tokens, so a face must be written
                                    // with single spaces for its references to land at indices 1
                                    // to 3. Only the first three references are read.
                                    if (mots.Length >= 4)
                                    {
                                        //Store triangle
                                        var subMots = mots[1].Split(new char[] { '/' });
                                        // Vertex index part, 1-based in the file and stored
                                        // 0-based. A non-numeric part throws FormatException out
                                        // of this method.
                                        num1 = int.Parse(subMots[0]) - 1;
                                        // A reference with a UV part adds that UV to the vertex's
                                        // list. An empty UV part as in '5//7', a UV number not yet
                                        // defined by a 'vt' line, or an unparseable one makes the
                                        // lookup throw. The empty catch then skips only this UV,
                                        // and the triangle is still stored.
                                        try
                                        {
                                            // The bounds check keeps negative vertex indices, or
                                            // indices past the buffer, from reaching it. Such a
                                            // corner still gets its triangle entry.
                                            if (subMots.Length >= 2 && num1 < tampons_uv.Length && num1 >= 0)
                                                tampons_uv[num1].Add(uvs_l[int.Parse(subMots[1]) - 1]);
                                        }
                                        catch { }

                                        //Store triangle
                                        subMots = mots[2].Split(new char[] { '/' });
                                        // Same handling for the second corner.
                                        num2 = int.Parse(subMots[0]) - 1;
                                        try
                                        {
                                            if (subMots.Length >= 2 && num2 < tampons_uv.Length && num2 >= 0)
                                                tampons_uv[num2].Add(uvs_l[int.Parse(subMots[1]) - 1]);
                                        }
                                        catch { }

                                        //Store triangle
                                        subMots = mots[3].Split(new char[] { '/' });
                                        // Same handling for the third corner.
                                        num3 = int.Parse(subMots[0]) - 1;
                                        try
                                        {
                                            if (subMots.Length >= 2 && num3 < tampons_uv.Length && num3 >= 0)
                                                tampons_uv[num3].Add(uvs_l[int.Parse(subMots[1]) - 1]);
                                        }
                                        catch { }

                                        //line = 'f 638/35/735 679/79/789 640/39/739'
                                        triangles_l.Add(num3);
                                        // Reverse order, as in the string parser's Unity branch.
                                        triangles_l.Add(num2);
                                        triangles_l.Add(num1);
                                    }
                                }
                                break;
                            case 'v':
                                // 'vt' lines feed uvs_l in file order, so a face can only use
                                // texture coordinates defined earlier in the text.
                                switch (ligne[1])
                                {
                                    case 't':
                                        {
                                            mots = ligne.Replace("//", " ").Replace(',', '.').Trim().Split(' ');
                                            // In this branch a value that fails to parse becomes
                                            // 0.
                                            float.TryParse(mots[1], styles, culture, out X);
                                            float.TryParse(mots[2], styles, culture, out Y);
                                            uvs_l.Add(new Vector2(X, Y));
                                        }
                                        break;
                                    case 'n':
                                        break;
                                    default:
                                        {
                                            mots = ligne.Replace("//", " ").Replace(',', '.').Trim().Split(' ');
                                            // Vertex stored as (token 2, token 3, -token 1), so 'v
                                            // 1 2 3' gives (2, 3, -1). Extra tokens such as
                                            // colours are ignored, and an empty token from a
                                            // double space makes float.Parse throw.
                                            X = float.Parse(mots[numZ_offset], styles, culture);
                                            Y = float.Parse(mots[numY_offset], styles, culture);
                                            Z = -float.Parse(mots[numColors_offset], styles, culture);
                                            vertices_l.Add(new Vector3(X, Y, Z));
                                        }
                                        break;
                                }
                                break;
                        }
                    }

                    ligne = sr.ReadLine();
                }
            }
            else
            {
                // Same parsing without remapping. Here 'vt' values use float.Parse, so a malformed
                // one throws instead of becoming 0.
                while (ligne != null)
                {
                    if (ligne.Length > 2)
                    {
                        switch (ligne[0])
                        {
                            case 'f': //f 638/635/735 679/679/789 640/639/739
                                {
                                    // Same growth rule as in the Unity branch.
                                    if (tampons_uv_initialise == false || tampons_uv.Length < vertices_l.Count)
                                    {
                                        AgrandirTamponsUv(ref tampons_uv, vertices_l.Count);
                                        tampons_uv_initialise = true;
                                    }     

                                    mots = ligne.Split(' ');

                                    // Split string based on spaces (" ")
                                    if (mots.Length >= 4)
                                    {
                                        //Store triangle
                                        var subMots = mots[1].Split(new char[] { '/' });
                                        num1 = int.Parse(subMots[0]) - 1;
                                        try
                                        {
                                            if (subMots.Length >= 2 && num1 < tampons_uv.Length && num1 >= 0)
                                                tampons_uv[num1].Add(uvs_l[int.Parse(subMots[1]) - 1]);
                                        }
                                        catch { }

                                        //Store triangle
                                        subMots = mots[2].Split(new char[] { '/' });
                                        num2 = int.Parse(subMots[0]) - 1;
                                        try
                                        {
                                            if (subMots.Length >= 2 && num2 < tampons_uv.Length && num2 >= 0)
                                                tampons_uv[num2].Add(uvs_l[int.Parse(subMots[1]) - 1]);
                                        }
                                        catch { }

                                        //Store triangle
                                        subMots = mots[3].Split(new char[] { '/' });
                                        num3 = int.Parse(subMots[0]) - 1;
                                        try
                                        {
                                            if (subMots.Length >= 2 && num3 < tampons_uv.Length && num3 >= 0)
                                                tampons_uv[num3].Add(uvs_l[int.Parse(subMots[1]) - 1]);
                                        }
                                        catch { }

                                        // File order: the sample face gives 637, 678, 639.
                                        triangles_l.Add(num1);
                                        triangles_l.Add(num2);
                                        triangles_l.Add(num3);
                                    }
                                }
                                break;
                            case 'v':
                                switch (ligne[1])
                                {
                                    case 't':
                                        {
                                            mots = ligne.Replace("//", " ").Replace(',', '.').Trim().Split(' ');
                                            X = float.Parse(mots[1], styles, culture);
                                            Y = float.Parse(mots[2], styles, culture);
                                            uvs_l.Add(new Vector2(X, Y));
                                        }
                                        break;
                                    case 'n':
                                        break;
                                    default:
                                        {
                                            mots = ligne.Replace("//", " ").Replace(',', '.').Trim().Split(' ');
                                            // Vertex kept as (token 1, token 2, token 3).
                                            X = float.Parse(mots[numColors_offset], styles, culture);
                                            Y = float.Parse(mots[numZ_offset], styles, culture);
                                            Z = float.Parse(mots[numY_offset], styles, culture);
                                            vertices_l.Add(new Vector3(X, Y, Z));
                                        }
                                        break;
                                }
                                break;
                        }
                    }

                    ligne = sr.ReadLine();
                }

            }
            sr.Close();
            // The final resize gives every vertex a list, including vertices added after the last
            // face and the case with no faces at all. This lets the loops below index tampons_uv
            // for every vertex.
            AgrandirTamponsUv(ref tampons_uv, vertices_l.Count);
            vertices = vertices_l.ToArray();
            triangles = triangles_l.ToArray();
            // Colours are produced only when a texture was decoded and the caller asked for them.
            if (couleurs_texture != null && convertir_en_couleur_aux_points)
            {
                // Sized by the full vertex count, the same as the UV buffers. Vertices with no UV
                // reference keep the default colour (0, 0, 0, 0).
                tab_couleurs = new Color[vertices.Length];
                // With both outputs requested, UVs and colours are computed in one pass per
                // vertex.
                if (conserver_texture)
                {
                    // One UV per vertex. Vertices never referenced with a UV keep (0, 0).
                    uvs = new Vector2[tampons_uv.Length];
                    for (int i = 0; i < tampons_uv.Length; i++)
                    {
                        if (tampons_uv[i].Count > 0)
                        {
                            // The first UV recorded for the vertex is kept. A vertex on a seam,
                            // shared by faces with different UVs, keeps only its first UV here,
                            // while its colour averages all of them.
                            uvs[i].x = tampons_uv[i][0].x;
                            uvs[i].y = tampons_uv[i][0].y;

                            float totR, totG, totB, totA;
                            int pixel;
                            int uu, vv;
                            totR = 0; totG = 0; totB = 0; totA = 0;
                            // Sums the colour of every texel hit by this vertex's UVs.
                            for (int j = 0; j < tampons_uv[i].Count; j++)
                            {
                                // Wraps u into [0, 1) by whole steps, so 1.25 becomes 0.25 and
                                // -0.5 becomes 0.5. The loop runs once per unit, so the time taken
                                // grows with the magnitude of the value.
                                float u = tampons_uv[i][j].x;
                                while (u >= 1)
                                    u--;
                                while (u < 0)
                                    u++;
                                // Column: a wrapped u of 0.25 with width 512 gives 128.
                                uu = Mathf.FloorToInt(u * width);

                                float v = tampons_uv[i][j].y;
                                while (v >= 1)
                                    v--;
                                while (v < 0)
                                    v++;
                                vv = Mathf.FloorToInt(v * height);
                                // v is below 1 after wrapping, but v * height can round up to
                                // height in float arithmetic, so the row is pulled back to the
                                // last one.
                                if (vv >= height)
                                    vv--;
                                // Row-major index: width 512, height 256 and UV (1.25, -0.5) wrap
                                // to (0.25, 0.5), giving column 128, row 128 and pixel 128 * 512 +
                                // 128 = 65664.
                                pixel = vv * width + uu;

                                totR += couleurs_texture[pixel].r;
                                totG += couleurs_texture[pixel].g;
                                totB += couleurs_texture[pixel].b;
                                totA += couleurs_texture[pixel].a;
                            }
                            // Averages over every UV recorded for the vertex. A vertex whose two
                            // corners land on pure red and pure black gets red 0.5.
                            float unsurtot = 1f / tampons_uv[i].Count;
                            tab_couleurs[i].r = totR * unsurtot;
                            tab_couleurs[i].g = totG * unsurtot;
                            tab_couleurs[i].b = totB * unsurtot;
                            tab_couleurs[i].a = totA * unsurtot;
                        }
                    }
                }
                else
                {
                    // Colour only: no UVs are returned. Vertices without UV references are skipped
                    // and keep the default colour.
                    uvs = null;
                    for (int i = 0; i < tampons_uv.Length; i++)
                    {
                        if (tampons_uv[i].Count == 0)
                            continue;
                        float totR, totG, totB, totA;
                        int pixel;
                        int uu, vv;
                        totR = 0; totG = 0; totB = 0; totA = 0;
                        // Same wrapping, sampling and averaging as in the branch above.
                        for (int j = 0; j < tampons_uv[i].Count; j++)
                        {
                            float u = tampons_uv[i][j].x;
                            while (u >= 1)
                                u--;
                            while (u < 0)
                                u++;
                            uu = Mathf.FloorToInt(u * width);

                            float v = tampons_uv[i][j].y;
                            while (v >= 1)
                                v--;
                            while (v < 0)
                                v++;
                            vv = Mathf.FloorToInt(v * height);
                            if (vv >= height)
                                vv--;
                            pixel = vv * width + uu;

                            totR += couleurs_texture[pixel].r;
                            totG += couleurs_texture[pixel].g;
                            totB += couleurs_texture[pixel].b;
                            totA += couleurs_texture[pixel].a;
                        }
                        float unsurtot = 1f / tampons_uv[i].Count;
                        tab_couleurs[i].r = totR * unsurtot;
                        tab_couleurs[i].g = totG * unsurtot;
                        tab_couleurs[i].b = totB * unsurtot;
                        tab_couleurs[i].a = totA * unsurtot;
                    }
                }
            }
            else
            {
                // No sampled colours here, either because no texture was decoded or because the
                // caller did not ask for them.
                tab_couleurs = null;
                if (conserver_texture)
                {
                    // Still one UV per vertex, the first one recorded, with (0, 0) where none was
                    // recorded.
                    uvs = new Vector2[tampons_uv.Length];
                    for (int i = 0; i < tampons_uv.Length; i++)
                    {
                        if (tampons_uv[i].Count > 0)
                        {
                            uvs[i].x = tampons_uv[i][0].x;
                            uvs[i].y = tampons_uv[i][0].y;
                        }
                    }
                }
                else
                {
                    uvs = null;
                }
            }
            // Returns the input size stored at the start.
            return nb_octets_forme_lue;
        }
        /// <summary>
        /// Grows the per-vertex UV buffer array to nb entries, keeping existing lists and giving
        /// each new slot an empty list. It never shrinks. With 3 lists and nb 5, slots 3 and 4 get
        /// new lists; with null and nb 0, Array.Resize yields an empty array.
        /// </summary>
        private static void AgrandirTamponsUv(ref List<Vector2>[] tampons_uv, int nb)
        {
            int debut = tampons_uv == null ? 0 : tampons_uv.Length;
            if (tampons_uv != null && debut >= nb)
                return;
            System.Array.Resize(ref tampons_uv, nb);
            for (int i = debut; i < nb; i++)
                tampons_uv[i] = new List<Vector2>();
        }
        /// <summary>
        /// When the texture file exists, reads the OBJ and the texture bytes, picks the decoder
        /// from the texture path, and returns UVs, the raw texture and sampled per-vertex colours.
        /// Otherwise (File.Exists is also false for a null or empty path), the raw texture and UVs
        /// are null and width and height are -1, not the 0 used for an unsupported format. Colours
        /// then come from seven-token vertex lines instead.
        /// </summary>
        public static int ReadObj(string path, string pathTexture, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height, out Color[] tab_couleurs)
        {
            if (System.IO.File.Exists(pathTexture))
            {
                return ReadObj_contenu(System.IO.File.ReadAllText(path), System.IO.File.ReadAllBytes(pathTexture), out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, GetTextureFormatFromPath(pathTexture));
            }
            else
            {
                raw_texture = null;
                width = -1;
                height = -1;
                uvs = null;
                return ReadObj_contenu(System.IO.File.ReadAllText(path), out vertices, out triangles, out tab_couleurs);
            }
        }
        /// <summary>
        /// Colours only: sampled from the texture when it exists. Otherwise tab_couleurs is null
        /// and only geometry is parsed, so colours written on vertex lines are not returned.
        /// </summary>
        public static int ReadObj(string path, string pathTexture, out Vector3[] vertices, out int[] triangles, out Color[] tab_couleurs)
        {
            if (System.IO.File.Exists(pathTexture))
            {
                return ReadObj_contenu(System.IO.File.ReadAllText(path), System.IO.File.ReadAllBytes(pathTexture), out vertices, out triangles, out tab_couleurs, GetTextureFormatFromPath(pathTexture));
            }
            else
            {
                tab_couleurs = null;
                return ReadObj_contenu(System.IO.File.ReadAllText(path), out vertices, out triangles);
            }
        }
        /// <summary>
        /// Texture and UVs without colour sampling. A missing texture gives null outputs and -1
        /// sizes, as in the first overload.
        /// </summary>
        public static int ReadObj(string path, string pathTexture, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height)
        {
            if (System.IO.File.Exists(pathTexture))
            {
                return ReadObj_contenu(System.IO.File.ReadAllText(path), System.IO.File.ReadAllBytes(pathTexture), out vertices, out triangles, out raw_texture, out width, out height, out uvs, GetTextureFormatFromPath(pathTexture));
            }
            else
            {
                raw_texture = null;
                width = -1;
                height = -1;
                uvs = null;
                return ReadObj_contenu(System.IO.File.ReadAllText(path), out vertices, out triangles);
            }
        }
        /// <summary>
        /// Geometry only, from a path read as text.
        /// </summary>
        public static int ReadObj(string path, out Vector3[] vertices, out int[] triangles)
        {
            return ReadObj_contenu(System.IO.File.ReadAllText(path), out vertices, out triangles);
        }
        /// <summary>
        /// Geometry plus colours taken from seven-token vertex lines; no texture is involved.
        /// </summary>
        public static int ReadObj(string path, out Vector3[] vertices, out int[] triangles, out Color[] couleurs)
        {
            return ReadObj_contenu(System.IO.File.ReadAllText(path), out vertices, out triangles, out couleurs);
        }

        /// <summary>
        /// Reads the whole 3MF file into memory and parses it with the multi-shape routine. It
        /// returns only the index-0 entry of each per-shape array, passes duppliquer_vertices
        /// through, and returns the routine's count.
        /// </summary>
        public static int Read3MFFirstShape(string path, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height, out Color[] couleurs, bool duppliquer_vertices)
        {
            Vector3[][] tab_2d_vertices;
            int[][] tab_2d_triangles;
            Vector2[][] tab_2d_uvs;
            byte[][] tab_2d_raw_texture;
            int[] tab_width;
            int[] tab_height;
            Color[][] tab_2d_couleurs;
            string[] tab_paths;
            int nb = Read3MF_multiple_private(File.ReadAllBytes(path), out tab_2d_vertices, out tab_2d_triangles, out tab_2d_uvs, out tab_2d_raw_texture, out tab_width, out tab_height, out tab_2d_couleurs, out tab_paths, duppliquer_vertices);
            // Index 0 is the first shape returned by the routine. Any other shapes are parsed and
            // then dropped.
            vertices = tab_2d_vertices[0];
            triangles = tab_2d_triangles[0];
            uvs = tab_2d_uvs[0];
            raw_texture = tab_2d_raw_texture[0];
            width = tab_width[0];
            height = tab_height[0];
            couleurs = tab_2d_couleurs[0];
            return nb;
        }
    }
}

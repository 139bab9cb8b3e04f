/*
 * Turns a triangle mesh into nested XML elements and gives many overloads that load meshes back
 * from a file path or from bytes in memory. WriteMesh writes a vertex block, then a triangle
 * block, through the caller's XmlWriter. The static flag _modifRepereUnity decides both the axis
 * order of each vertex and the winding of each triangle. Every Read and ReadMultiple overload
 * turns its cle_enum into a short with GetKeyCode and passes it on, with locals taking the outputs
 * the caller did not ask for. The path-based ReadWithValueKey overloads read the whole file and
 * store its size in the shared static nb_octets_forme_lue. They then hand the bytes to the
 * byte-array parser.
 */
using System.IO;
using System.Globalization;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using UnityEngine;
using osh_callaza;
using System;

/// <summary>
/// Enregistre un mesh à l'aide de la forme maillée OSH (fichiers .osh; géométrie et propriétés de surface).
/// </summary>
public static partial class MeshCodec
{
    /// <summary>
    /// Writes one V element holding a B block, with one F child per vertex, and a T3 block, with
    /// one F child per triangle. The caller owns the writer and must have opened any enclosing
    /// elements; this method closes only the two it opens. The length of indices_new must be a
    /// multiple of 3, because every branch reads three indices per step and a partial last triangle
    /// would index past the end. Numbers are formatted with cultureinfo, so the caller decides the
    /// decimal separator that readers must expect.
    /// </summary>
    static void WriteMesh(ref XmlWriter xmlWriter, Vector3[] new_vertices, int[] indices_new, List<string> ens_grp, List<int[]> indices_correspondant_à_GRP, CultureInfo cultureinfo, int decalage = 0)
    {
        // V is opened first and B second, and they are closed in reverse order at the end, so the
        // vertex list always comes before the triangle list inside V.
        xmlWriter.WriteStartElement(OSH_NAME.V);              //-------------- v
        xmlWriter.WriteStartElement(OSH_NAME.B);              //                -- b 3 

        // With the flag set, each vertex (x, y, z) is written as U=-z, V_hex=x, W=y. For example,
        // (1, 2, 3) becomes U=-3, V_hex=1, W=2. Without the flag the same vertex is written
        // unchanged as 1, 2, 3.
        if (_modifRepereUnity)
        {
            for (int i = 0; i < new_vertices.Length; i++)
            {
                xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f u=z,v=x,w=y 
                // The negated z makes this mapping a mirror rather than a plain rotation. That is
                // why the triangle branches below reverse the index order under the same flag, so
                // faces keep pointing the same way.
                xmlWriter.WriteAttributeString(OSH_NAME.U, (-new_vertices[i].z).ToString(cultureinfo));
                xmlWriter.WriteAttributeString(OSH_NAME.V_hex, (new_vertices[i].x).ToString(cultureinfo));
                xmlWriter.WriteAttributeString(OSH_NAME.W, (new_vertices[i].y).ToString(cultureinfo));
                xmlWriter.WriteEndElement();                  //                 / f
            }
        }
        else
        {
            // No axis change: the vertex components go into U, V_hex and W in their own x, y, z
            // order.
            for (int i = 0; i < new_vertices.Length; i++)
            {
                xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f x,y,z 
                xmlWriter.WriteAttributeString(OSH_NAME.U, (new_vertices[i].x).ToString(cultureinfo));
                xmlWriter.WriteAttributeString(OSH_NAME.V_hex, (new_vertices[i].y).ToString(cultureinfo));
                xmlWriter.WriteAttributeString(OSH_NAME.W, (new_vertices[i].z).ToString(cultureinfo));
                xmlWriter.WriteEndElement();                  //                 / f 
            }
        }

        // Closes B before T3 opens, so the vertex and triangle lists are sibling elements inside
        // V.
        xmlWriter.WriteEndElement();                          //                / b
        xmlWriter.WriteStartElement(OSH_NAME.T3);             //                - t3
        // Group attributes are possible only when both lists are non-null and non-empty. ens_grp
        // is indexed by the same grpId as the per-face lists, so it needs at least as many entries
        // as indices_correspondant_à_GRP.
        bool estUn = indices_correspondant_à_GRP != null && indices_correspondant_à_GRP.Count > 0 && ens_grp != null && ens_grp.Count > 0;

        // A positive decalage takes precedence over groups: this branch writes no group attributes
        // even when estUn is true. A zero or negative decalage falls through to the group test.
        if (decalage > 0)
        {
            for (int i = 0; i < indices_new.Length; i += 3)
            {
                xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f
                // Under the flag, a and c are swapped, so indices (4, 5, 6) are written as a=6,
                // b=5, c=4. The middle index never moves, so swapping the ends is enough to
                // reverse the winding.
                int a = indices_new[i + (_modifRepereUnity ? 2 : 0)];
                int b = indices_new[i + 1];
                int c = indices_new[i + (_modifRepereUnity ? 0 : 2)];
                xmlWriter.WriteAttributeString(OSH_NAME.A, (a).ToString(cultureinfo));   //                   a=blue
                xmlWriter.WriteAttributeString(OSH_NAME.B_hex, (b).ToString(cultureinfo));   //                   b=verte
                xmlWriter.WriteAttributeString(OSH_NAME.C, (c).ToString(cultureinfo));   //                   c=red

                // Each face carries the offset D and repeats its own three indices in P, Q and R.
                // For the triangle above with decalage 10, that gives D=10, P=6, Q=5, R=4.
                xmlWriter.WriteAttributeString(OSH_NAME.D, (decalage).ToString(cultureinfo));   //                   d = decalage
                //providing absolut indice for new_vertices
                xmlWriter.WriteAttributeString(OSH_NAME.P, (a).ToString(cultureinfo));   //                   a=blue
                xmlWriter.WriteAttributeString(OSH_NAME.Q, (b).ToString(cultureinfo));   //                   b=verte
                xmlWriter.WriteAttributeString(OSH_NAME.R, (c).ToString(cultureinfo));   //                   c=red

                xmlWriter.WriteEndElement();                  //                 / f
            }
        }
        else if (estUn)
        {
            // nbFaces counts the triangles written so far. It serves as the row index into every
            // per-group array, so entry k of a group array belongs to the k-th triangle.
            int nbFaces = 0;
            if (_modifRepereUnity)
            {
                for (int i = 0; i < indices_new.Length; i += 3)
                {
                    xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f
                    xmlWriter.WriteAttributeString(OSH_NAME.A, (indices_new[i + 2]).ToString(cultureinfo));   //                   a=blue
                    xmlWriter.WriteAttributeString(OSH_NAME.B_hex, (indices_new[i + 1]).ToString(cultureinfo));   //                   b=verte
                    xmlWriter.WriteAttributeString(OSH_NAME.C, (indices_new[i]).ToString(cultureinfo));   //                   c=red

                    // Every group is checked for every face, so one face can carry several group
                    // attributes, one per group whose entry for it is positive.
                    for (int grpId = 0; grpId < indices_correspondant_à_GRP.Count; grpId++)
                    {
                        // An entry is written only if the face index is inside that group's array
                        // and the value is above zero. So a short array or a zero means "no
                        // attribute". Example: arrays [0,5] and [1]. Face 0 gets only group 1 with
                        // value 1. Face 1 gets only group 0 with value 5, since group 1's array
                        // has no entry at index 1.
                        if (nbFaces < indices_correspondant_à_GRP[grpId].Length && indices_correspondant_à_GRP[grpId][nbFaces] > 0)
                        {
                            // The group's name from ens_grp and the face's integer value,
                            // formatted with cultureinfo, are passed together so the attribute
                            // name comes from the group list rather than a fixed constant.
                            WriteAttributeWithPrefix(xmlWriter, ens_grp[grpId], indices_correspondant_à_GRP[grpId][nbFaces].ToString(cultureinfo));
                        }
                    }
                    xmlWriter.WriteEndElement();                  //                 / f
                    nbFaces++;
                }
            }
            else
            {
                // Here the counter advances inside the body, one step after each index is written.
                // It ends three further on, which matches the i += 3 of the flagged branch.
                for (int i = 0; i < indices_new.Length;)
                {
                    xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f
                    xmlWriter.WriteAttributeString(OSH_NAME.A, (indices_new[i]).ToString(cultureinfo));   //                   a=red
                    i++;
                    xmlWriter.WriteAttributeString(OSH_NAME.B_hex, (indices_new[i]).ToString(cultureinfo));   //                   b=verte
                    i++;
                    xmlWriter.WriteAttributeString(OSH_NAME.C, (indices_new[i]).ToString(cultureinfo));   //                   c=blue
                    i++;
                    // This group loop is the same as the flagged branch above, so only the
                    // triangle index order differs between the two.
                    for (int grpId = 0; grpId < indices_correspondant_à_GRP.Count; grpId++)
                    {
                        if (nbFaces < indices_correspondant_à_GRP[grpId].Length && indices_correspondant_à_GRP[grpId][nbFaces] > 0)
                        {
                            WriteAttributeWithPrefix(xmlWriter, ens_grp[grpId], indices_correspondant_à_GRP[grpId][nbFaces].ToString(cultureinfo));
                        }
                    }
                    xmlWriter.WriteEndElement();                  //                 / f
                    nbFaces++;
                }
            }
        }
        else if (_modifRepereUnity)
        {
            // This is the plain, flagged case with no offset and no groups: only a, b and c are
            // written, with the first and third indices swapped to reverse the winding.
            for (int i = 0; i < indices_new.Length; i += 3)
            {
                xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f
                xmlWriter.WriteAttributeString(OSH_NAME.A, (indices_new[i + 2]).ToString(cultureinfo));   //                   a=blue
                xmlWriter.WriteAttributeString(OSH_NAME.B_hex, (indices_new[i + 1]).ToString(cultureinfo));   //                   b=verte
                xmlWriter.WriteAttributeString(OSH_NAME.C, (indices_new[i]).ToString(cultureinfo));   //                   c=red
                xmlWriter.WriteEndElement();                  //                 / f
            }
        }
        else
        {
            // This is the plain, unflagged case: indices are written in stored order, with no
            // offset or group attributes.
            for (int i = 0; i < indices_new.Length;)
            {
                xmlWriter.WriteStartElement(OSH_NAME.F);      //                 - f
                xmlWriter.WriteAttributeString(OSH_NAME.A, (indices_new[i]).ToString(cultureinfo));   //                   a=red
                i++;
                xmlWriter.WriteAttributeString(OSH_NAME.B_hex, (indices_new[i]).ToString(cultureinfo));   //                   b=verte
                i++;
                xmlWriter.WriteAttributeString(OSH_NAME.C, (indices_new[i]).ToString(cultureinfo));   //                   c=blue
                i++;
                xmlWriter.WriteEndElement();                  //                 / f
            }
        }
        // Closes T3 and then V, matching the two elements opened around the lists. Any open
        // element the caller had is left open.
        xmlWriter.WriteEndElement();                          //                - /t3
        xmlWriter.WriteEndElement();                          //--------------- / v
    }

#region !! READ OSH MESH !!

    /// <summary>
    /// Ouvrir un fichier maillage.
    /// </summary>
    /// <param name="pathosh_in">Chemin d'accès au maillage</param>
    /// <param name="VERTICES_OUT">Liste des sommets du maillage</param>
    /// <param name="FACES_OUT">liste des triangles (indices enregistrés de 3 en 3) du maillage</param>
    /// <param name="CLE">clé démo</param>
    /// <returns>La clé reconnue.</returns>
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, cle_enum CLE = cle_enum.Libre)
    {
        // Names and other data the caller did not ask for are taken into a discarded local. The
        // key passed on is always the short from GetKeyCode, never the enum itself.
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out string t, GetKeyCode(CLE));
    }
    /// <summary>
    /// Same as the overload above, but the mesh name read from the data is returned to the caller.
    /// </summary>
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    /// <summary>
    /// Adds the dictionary of named Vector3 values to the outputs. The name is taken into a local
    /// and dropped.
    /// </summary>
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out string t, GetKeyCode(CLE));
    }
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    /// <summary>
    /// Adds per-vertex colours to the outputs, returned as a Color array. The name is dropped.
    /// </summary>
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out string t, GetKeyCode(CLE));
    }
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out string t, GetKeyCode(CLE));
    }
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    /// <summary>
    /// Returns colours, the dictionary, a type string and the name. UVs, texture bytes and texture
    /// size are read into locals and dropped.
    /// </summary>
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out string TYPE_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        // Texture-to-colour conversion is turned off, so colours come only from the data itself
        // and never from a texture.
        bool texToColor = false;
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out Vector2[] v, out byte[] t, out int w, out int h, texToColor, out nomMaillage, out TYPE_OUT, GetKeyCode(CLE));
    }
    /// <summary>
    /// The fullest single-mesh path overload: every output is returned, and the caller chooses
    /// whether a texture is turned into colours.
    /// </summary>
    public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, TexToColors, out nomMaillage, out TYPE_OUT, GetKeyCode(CLE));
    }

    /// <summary>
    /// Reads every mesh in the source, one inner array per mesh. Here only vertices and faces are
    /// kept, and colours, dictionaries and names go to discarded locals.
    /// </summary>
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, cle_enum CLE = cle_enum.Libre)
    {
        // The outer index matches across the outputs: VERTICES_OUT[k] and FACES_OUT[k] describe
        // the same mesh k.
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] c, out Dictionary<string, Vector3>[] t, out string[] n, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] c, out Dictionary<string, Vector3>[] t, out nomMaillage, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Dictionary<string, Vector3>[] DICO_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] c, out DICO_OUT, out string[] n, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] c, out DICO_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out Dictionary<string, Vector3>[] c, out string[] n, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out Dictionary<string, Vector3>[] c, out nomMaillage, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out string[] n, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    /// <summary>
    /// The fullest multi-mesh path overload. Each output array has one slot per mesh, including the
    /// texture bytes and their sizes. The trailing type string is dropped.
    /// </summary>
    public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT, out byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURES_OUT, out width, out height, TexToColors, out nomMaillage, out string t, GetKeyCode(CLE));
    }
    #region for WrapperOSH using Byte[] as input memory / file
    /// <summary>
    /// Byte-array overloads skip the file step and parse BYTES_IN directly. So they never update
    /// nb_octets_forme_lue themselves, and they need no file on disk.
    /// </summary>
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out string t, GetKeyCode(CLE));
    }
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out string t, GetKeyCode(CLE));
    }
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out string t, GetKeyCode(CLE));
    }
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OU, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out string t, GetKeyCode(CLE));
    }
    /// <summary>
    /// Returns a type string along with the geometry, colours and dictionary. Texture conversion is
    /// off, and the texture data goes to locals.
    /// </summary>
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OU, out string TYPE_OUT, cle_enum CLE = cle_enum.Libre)
    {
        bool texToColor = false;
        // The texture, its size and one more string output are discarded here; only TYPE_OUT
        // reaches the caller.
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out Vector2[] v, out byte[] t, out int w, out int h, texToColor, out TYPE_OUT, out string p, GetKeyCode(CLE));
    }
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS, out TEXTURE_OUT, out width, out height, TexToColors, out TYPE_OUT, out string nomMaillage, GetKeyCode(CLE));
    }
    public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS, out TEXTURE_OUT, out width, out height, TexToColors, out TYPE_OUT, out nomMaillage, GetKeyCode(CLE));
    }
    /// <summary>
    /// Each byte-array ReadMultiple overload passes false for texture conversion and takes every
    /// output it was not asked for into a local.
    /// </summary>
    public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, cle_enum CLE = cle_enum.Libre)
    {
        // Names and the two trailing strings are taken into locals; only the vertices and faces of
        // each mesh reach the caller.
        return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out Color[][] c, out Dictionary<string, Vector3>[] t, out Vector2[][] v, out byte[][] u, out int[] w, out int[] h, false, out string[] n, out string l, out string k, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Dictionary<string, Vector3>[] DICO_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out Color[][] c, out DICO_OUT, out Vector2[][] v, out byte[][] u, out int[] w, out int[] h, false, out string[] n, out string l, out string k, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out Dictionary<string, Vector3>[] c, out Vector2[][] v, out byte[][] u, out int[] w, out int[] h, false, out string[] n, out string l, out string k, GetKeyCode(CLE));
    }
    public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OU, cle_enum CLE = cle_enum.Libre)
    {
        return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out Vector2[][] v, out byte[][] u, out int[] w, out int[] h, false, out string[] n, out string l, out string k, GetKeyCode(CLE));
    }
    /// <summary>
    /// TEXTURES_OUT is not an out parameter. The caller supplies the array, and the textures are
    /// copied into it rather than returned as a new array.
    /// </summary>
    public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OU, out Vector2[][] UVS_OUT, byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
    {
        // The textures are first read into a local array, so they can be copied into the caller's
        // array after parsing.
        cle_enum cle = ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out UVS_OUT, out byte[][] textures, out width, out height, TexToColors, out nomMaillage, out string l, out string k, GetKeyCode(CLE));
        // Copies only as many slots as both arrays have. With 3 textures and a caller array of
        // length 2, slots 0 and 1 are filled and the third texture is not kept. The inner byte
        // arrays are copied by reference, not duplicated. If either array is null, nothing is
        // copied and the key is still returned.
        if (TEXTURES_OUT != null && textures != null)
            Array.Copy(textures, TEXTURES_OUT, Math.Min(textures.Length, TEXTURES_OUT.Length));
        return cle;
    }
    #endregion

    #region _________________________________ ReadWithValueKey ________________
    /// <summary>
    /// Ouvrir un fichier maillage.
    /// </summary>
    /// <param name="pathosh_in">Chemin d'accès au maillage</param>
    /// <param name="VERTICES_OUT">Liste des sommets du maillage</param>
    /// <param name="FACES_OUT">liste des triangles (indices enregistrés de 3 en 3) du maillage</param>
    /// <param name="CLE">clé démo</param>
    /// <returns>La clé reconnue.</returns>
    public static cle_enum ReadWithValueKey(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out string nomMaillage, short CLE = 0)
    {
        // A missing path does not throw. It gives empty outputs and cle_enum.None, so callers can
        // test the returned key for failure.
        if (File.Exists(pathosh_in))
        {
            // The whole file is loaded into memory before parsing. An I/O error while reading
            // still throws, because the existence check does not cover it.
            byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
            // Stores the byte count of the most recent file read through these path overloads. The
            // missing-file branch leaves the previous value in place.
            MeshCodec.nb_octets_forme_lue = BYTES_IN.Length;
            // Parsing and key checking are left to the byte-array overload with the same outputs,
            // so loading a file and loading bytes give the same result.
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out nomMaillage, CLE);
        }
        else
        {
            // The outputs are set to empty arrays and an empty name rather than null, so callers
            // can check Length straight away.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0]; nomMaillage = OSH_NAME.empty;
            return cle_enum.None;
        }
    }
    /// <summary>
    /// Same file check and hand-off as above, with the named-vector dictionary added. A missing
    /// file gives a new, empty dictionary.
    /// </summary>
    public static cle_enum ReadWithValueKey(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
            MeshCodec.nb_octets_forme_lue = BYTES_IN.Length;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out nomMaillage, CLE);
        }
        else
        {
            // Each output gets a fresh empty value, as the C# out rule requires, before
            // cle_enum.None is returned.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0];
            DICO_OUT = new Dictionary<string, Vector3>();
            nomMaillage = OSH_NAME.empty;
            return cle_enum.None;
        }
    }
    /// <summary>
    /// Same pattern for meshes with per-vertex colours. A missing file gives an empty Color array.
    /// </summary>
    public static cle_enum ReadWithValueKey(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out string nomMaillage, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
            MeshCodec.nb_octets_forme_lue = BYTES_IN.Length;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out nomMaillage, CLE);
        }
        else
        {
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0];
            COULEURS_OUT = new Color[0];
            nomMaillage = OSH_NAME.empty;
            return cle_enum.None;
        }
    }
    /// <summary>
    /// Same pattern with both colours and the dictionary. Each empty output matches the type the
    /// byte overload would fill.
    /// </summary>
    public static cle_enum ReadWithValueKey(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
            MeshCodec.nb_octets_forme_lue = BYTES_IN.Length;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, CLE);
        }
        else
        {
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0];
            COULEURS_OUT = new Color[0]; DICO_OUT = new Dictionary<string, Vector3>();
            nomMaillage = OSH_NAME.empty;
            return cle_enum.None;
        }
    }
    /// <summary>
    /// Full single-mesh path reader. texToColor is passed unchanged to the byte-array parser, which
    /// uses it when building colours.
    /// </summary>
    public static cle_enum ReadWithValueKey(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool texToColor, out string nomMaillage, short CLE = 0)
    {
        if (File.Exists(pathosh_in))
        {
            byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
            MeshCodec.nb_octets_forme_lue = BYTES_IN.Length;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, texToColor, out nomMaillage, CLE);
        }
        else
        {
            // On a missing file the texture size is set to 0 by 0, to match the empty texture byte
            // array.
            VERTICES_OUT = new Vector3[0]; FACES_OUT = new int[0];
            COULEURS_OUT = new Color[0];
            DICO_OUT = new Dictionary<string, Vector3>();
            UVS_OUT = new Vector2[0]; TEXTURE_OUT = new byte[0];
            nomMaillage = OSH_NAME.empty;
            width = 0; height = 0;
            return cle_enum.None;
        }
    }

    /////////////////
    public static cle_enum ReadMultipleWithValueKey(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, short CLE = 0)
    {
        // Multi-mesh path reader: it follows the same exists, read, store-size, hand-off order as
        // the single-mesh readers.
        if (File.Exists(pathosh_in))
        {
            byte[] BYTES_IN = File.ReadAllBytes(pathosh_in);
            MeshCodec.nb_octets_forme_lue = BYTES_IN.Length;

            // Texture conversion is fixed off here. UVs, textures, their sizes and two trailing
            // strings are read into locals and not returned.
            bool texToColor = false;
            return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out Vector2[][] tmp2, out byte[][] tmp, out int[] tmp3, out int[] tmp4, texToColor, out nomMaillage, out string tmp5, out string tmp6, CLE);
        }
        else
        {
            // A missing file gives outer arrays of length 0, which means no meshes, rather than
            // one empty mesh.
            VERTICES_OUT = new Vector3[0][]; FACES_OUT = new int[0][];
            COULEURS_OUT = new Color[0][];
            DICO_OUT = new Dictionary<string, Vector3>[0];
            nomMaillage = new string[0];
            return cle_enum.None;
        }
    }
    #endregion
#endregion
}

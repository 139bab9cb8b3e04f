using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.IO;
using System.IO.Compression;

#pragma warning disable 0162

namespace cyveTra
{
    public static partial class GtkMeshOSHAlgorithm
    {
        //appName à passer, car c'est unique par application et pas par dll
        public static string _appName = "";
        //nombre d'octets lus dans l'osh2 et la forme est encodé criptée
        public static int nb_octets_forme_lue = 0;


        //ecriture OSH

        private const int _version_osh5 = 6;//la version de ce projet ne peut pas écrire les vieilles versions

        private const int sizeInt32 = 4;//byte
        private const int sizeUInt16 = 2;//byte
        private const int sizeFloat = 4;//byte
        private const int nb_octets_par_vector3 = 12;//3 floats
        private const int nb_octets_par_vector2 = 8;//2 floats
        /// <summary>
        /// Colours are stored as UInt16 per channel, so a channel in [0,1] becomes round(c ×
        /// 65535); 0.5 gives about 32768.
        /// </summary>
        private const int val_max_couleurs = 65535;//UInt16.MaxValue - précision 1/65535
        /// <summary>
        /// UVs are stored as Int16 scaled to the range below: u = 2.5 gives 2.5 / 10 × 32767 ≈
        /// 8192, and values outside [-10,10] cannot be held.
        /// </summary>
        private const int val_max_uvs = 32767;//Int16.MaxValue - précision 1/32767
        private const float val_max_precision_uvs = 10f;//10f - [-10,10]

        /// <summary>
        /// Byte counts of each block, filled by the encoding helpers and read when building the
        /// header and when computing the plain-text prefix length.
        /// </summary>
        private static int _write_nb_bits_vertices = 0;
        private static int _write_nb_bits_faces = 0;
        private static int _write_nb_bits_header = 0;
        private static int _write_nb_bits_typeForme = 0;
        private static int _write_nb_bits_nomMaillage = 0;
        private static int _write_nb_bits_uvs = 0;
        private static int _write_nb_bits_texture = 0;


        private static bool _write_compression = true;
        /// <summary>
        /// Defaults are replaced on every Write call; they only matter if an encoding helper runs
        /// before any Write.
        /// </summary>
        private static short _write_verrouillage = short.MinValue;
        private static cle_enum _write_verrouillage_nomCle = cle_enum.Libre;
        /// <summary>
        /// -1 is the value every Write overload passes on by default through
        /// default_compression_triangles or the parameter default.
        /// </summary>
        private static int _write_compression_triangles = -1;


        //taille du buffer de lecture
        const int BufferSize = 8192;



        #region recherche cles writer
        /// <summary>
        /// Clé admin par defaut de la dll
        /// </summary>
        private static short getCleAdmin()
        {
            return -8021;
        }


        /// <summary>
        /// Initialise le dictionnaire des clés de verrouillage
        /// </summary>
        static void initDicoCles()
        {
            // Built once and kept for the process; later calls return at once.
            if (dico_cles_verrouillage != null)
                return;

            dico_cles_verrouillage = new Dictionary<cle_enum, short>{
                    {cle_enum.None,short.MinValue},//signifie pas de verrouillage
                    {cle_enum.Demo,BitConverter.ToInt16(Convert.FromBase64String("DIH//w=="),0)},
                    {cle_enum.Libre,BitConverter.ToInt16(Convert.FromBase64String("AAAAAA=="),0)},
                    {cle_enum.Modele,BitConverter.ToInt16(Convert.FromBase64String("FoH//w=="),0)},
                    {cle_enum.Power,BitConverter.ToInt16(Convert.FromBase64String("IYH//w=="),0)},
                    {cle_enum.Flex,BitConverter.ToInt16(Convert.FromBase64String("LIH//w=="),0)},
                    {cle_enum.Power_fabOrder,BitConverter.ToInt16(Convert.FromBase64String("LYH//w=="),0)},
                    {cle_enum.Flex_fabOrder,BitConverter.ToInt16(Convert.FromBase64String("LoH//w=="),0)},
                };
        }

        /// <summary>
        /// Recupère la valeur de la cle en short
        /// </summary>
        private static short getValueKey(cle_enum type)
        {
            initDicoCles();

            // Unknown keys give short.MinValue, the same value as None, meaning no lock.
            if (dico_cles_verrouillage.TryGetValue(type, out short cle))
                return cle;

            return short.MinValue;
        }

        /// <summary>
        /// Récupère la cle en cle_enum
        /// </summary>
        private static cle_enum getKey(short cle)
        {
            initDicoCles();

            // Reverse lookup by value; if two entries shared a value, the first in enumeration
            // order would be returned.
            foreach (KeyValuePair<cle_enum, short> keys in dico_cles_verrouillage)
            {
                if (keys.Value == cle)
                    return keys.Key;
            }

            // A value that matches no entry is read as None.
            return cle_enum.None;
        }
        #endregion


        /// <summary>
        /// Définit le nom de l'application
        /// </summary>
        public static void Set_App_Name(string _appName_in)
        {
            // The name is static and shared by every caller in the process, so the last
            // Set_App_Name call wins.
            _appName = _appName_in;
        }


        #region Write

        /// <summary>
        /// Permet d'écrire dans un fichier osh la géométrie d'entrées
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        /// <param name="path">".../forme.osh5"</param>
        public static int Write(string path, Vector3[] VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS = null, byte[] texture_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "")
        {
            byte[] content = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS, texture_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme);

            #region Si le chemin du fichier à écrire n'existe pas, créée le quoiqu'il arrive
            // The folder is created when missing; a bare file name gives an empty folder and
            // nothing is created.
            string dossier = Path.GetDirectoryName(path);
            if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
                Directory.CreateDirectory(dossier);
            #endregion

            // WriteAllBytes replaces any existing file at the path.
            File.WriteAllBytes(path, content);

            return content.Length;
        }

        /// <summary>
        /// Permet d'écrire dans un fichier osh la géométrie d'entrées des différents tableaux en paramètres.
        /// Si compression true alors compression indexée à la dernière forme entrée dans  
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        /// <param name="path">".../forme.osh5"</param>
        public static int WriteMultiple(string path, Vector3[][] VERTICES_IN, int[][] FACES_IN, Color[][] COULEURS_IN = null, Dictionary<string, Vector3>[] DICO_IN = null, Vector2[][] UVS_IN = null, byte[][] TEXTURES_IN_jpg = null, string HEADER_IN = null, string[] SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum[] CLE = null, string[] nom_forme = null)
        {
            byte[] content = WriteMultiple(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURES_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme);

            #region Si le chemin du fichier à écrire n'existe pas, créée le quoiqu'il arrive
            string dossier = Path.GetDirectoryName(path);
            if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
                Directory.CreateDirectory(dossier);
            #endregion

            File.WriteAllBytes(path, content);

            return content.Length;
        }

        /// <summary>
        /// Permet d'écrire dans un fichier osh la géométrie d'entrées
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static int Write(string path, List<Vector3> VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "")
        {
            byte[] content = Write(VERTICES_IN,FACES_IN,COULEURS_IN,DICO_IN,UVS_IN,TEXTURE_IN_jpg,HEADER_IN,SHAPE_TYPE_IN,SIDE_IN, compression, default_compression_triangles, CLE, nom_forme);

            #region Si le chemin du fichier à écrire n'existe pas, créée le quoiqu'il arrive
            string dossier = Path.GetDirectoryName(path);
            if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
                Directory.CreateDirectory(dossier);
            #endregion

            File.WriteAllBytes(path, content);

            return content.Length;
        }

        /// <summary>
        /// Permet d'écrire dans un fichier osh5 la géométrie d'entrées
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static int Write(string path, Vector3[] VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "")
        {
            byte[] content = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURE_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme);

            #region Si le chemin du fichier à écrire n'existe pas, créée le quoiqu'il arrive
            string dossier = Path.GetDirectoryName(path);
            if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
                Directory.CreateDirectory(dossier);
            #endregion

            File.WriteAllBytes(path, content);

            return content.Length;
        }

        /// <summary>
        /// Permet d'écrire dans un fichier osh5 la géométrie d'entrées
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static int Write(string path, List<Vector3> VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, cle_enum CLE = cle_enum.Libre, string nom_forme = "")
        {
            byte[] content = Write(VERTICES_IN, FACES_IN, COULEURS_IN, DICO_IN, UVS_IN, TEXTURE_IN_jpg, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, compression, default_compression_triangles, CLE, nom_forme);

            #region Si le chemin du fichier à écrire n'existe pas, créée le quoiqu'il arrive
            string dossier = Path.GetDirectoryName(path);
            if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
                Directory.CreateDirectory(dossier);
            #endregion

            File.WriteAllBytes(path, content);

            return content.Length;
        }


        /// <summary>
        /// Permet d'écrire un osh2V5 à partir des tableaux en entrée.
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static byte[] Write(Vector3[] VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "")
        {
            // None maps to no lock value, so it is replaced by Libre before the key is looked up.
            if (CLE == cle_enum.None)
                CLE = cle_enum.Libre;

            //valeur de compression
            _write_compression = compression;
            _write_compression_triangles = compression_triangles;

            //valeur de verrouillage
            _write_verrouillage = getValueKey(CLE);
            _write_verrouillage_nomCle = CLE;

            //compression des vertices
            byte[] content_vertex;
            content_vertex = Write_vertices_tab(ref VERTICES_IN);

            //compression des faces
            byte[] content_faces;
            char compression_face;
            // The vertex count is passed so the face encoder can pick an index width that fits
            // every vertex index.
            content_faces = Write_faces_tab(ref FACES_IN, VERTICES_IN.Length, out compression_face);


            //compression des UVs
            byte[] content_texture;
            content_texture = Write_uvs_tab(ref UVS_IN);//les texutres sont écrites en premier, dans les octets du fichier, avant les autres bloques

            //compression de la texture
            if (TEXTURE_IN_jpg == null)
            {
                // A null image is stored as an empty array so its length, 0, can still be written
                // and the reader sees no image.
                TEXTURE_IN_jpg = new byte[0];//signifie une image de 0 octets
            }
            byte[] content_texture_jpg = TEXTURE_IN_jpg;
            _write_nb_bits_texture = content_texture_jpg.Length;

            //Ecriture osh
            byte[] contentVersion2 = Write_suite(compression_face, ref content_vertex, ref content_faces, ref content_texture, ref content_texture_jpg, VERTICES_IN.Length, FACES_IN.Length, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);


            //compression verus forme de la géomtrie
            if (_write_compression)
            {
                //cryptage de forme! method zlib + 7zip
                contentVersion2 = Compress(contentVersion2, _write_nb_bits_header + 8 + 1 + 8);
            }

            //encryption of all forme et non des deux premier octets réservés à la taille literrale du fichier et le nombre de géométrie multiple
            byte[] encrypted_all = Encryption_GTR.Encrypt(contentVersion2, true, _write_nb_bits_header + 8 + 1 + 8);


            #region Ajout des deux blocs de 4 octets réservés au début du fichier pour la taille totale et la valeur de multiplicité
            // The size field holds the final encrypted length as a little-endian UInt32, for
            // example 1 000 bytes becomes E8 03 00 00; it is written last because the length is
            // only known after encryption.
            byte[] taille_fichier = BitConverter.GetBytes(Convert.ToUInt32(encrypted_all.Length));
            Array.Copy(taille_fichier, 0, encrypted_all, 0, taille_fichier.Length);

            byte[] multiplicity = BitConverter.GetBytes(Convert.ToUInt32(0));
            Array.Copy(multiplicity, 0, encrypted_all, taille_fichier.Length, multiplicity.Length);
            #endregion

            return encrypted_all;
        }


        /// <summary>
        /// Permet d'écrire un osh2V5 multiple à partir des tableaux en entrée.
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static byte[] WriteMultiple(Vector3[][] VERTICES_IN, int[][] FACES_IN, Color[][] COULEURS_IN = null, Dictionary<string, Vector3>[] DICO_IN = null, Vector2[][] UVS_IN = null, byte[][] TEXTURES_IN_jpg = null, string HEADER_IN = null, string[] SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum[] CLE = null, string[] nom_maillage = null)
        {
            #region cas d'une seule géométrie entrée
            // A null VERTICES_IN throws here, before the null checks below; an empty outer array
            // reaches Write with null vertices.
            if (VERTICES_IN.Length <= 1)
            {
                Vector3[] _VERTICES_IN = null;
                int[] _FACES_IN = null;
                Color[] _COULEURS_IN = null;
                Dictionary<string, Vector3> _DICO_IN = null;
                Vector2[] _UVS_IN = null;
                byte[] _TEXTURES_IN_jpg = null;
                string _SHAPE_TYPE_IN = null;
                string _nom_maillage = null;
                cle_enum _CLE = cle_enum.Libre;


                if (VERTICES_IN != null && VERTICES_IN.Length >= 1)
                    _VERTICES_IN = VERTICES_IN[0];
                if (FACES_IN != null && FACES_IN.Length >= 1)
                    _FACES_IN = FACES_IN[0];
                if (COULEURS_IN != null && COULEURS_IN.Length >= 1)
                    _COULEURS_IN = COULEURS_IN[0];
                if (DICO_IN != null && DICO_IN.Length >= 1)
                    _DICO_IN = DICO_IN[0];
                if (UVS_IN != null && UVS_IN.Length >= 1)
                    _UVS_IN = UVS_IN[0];
                if (TEXTURES_IN_jpg != null && TEXTURES_IN_jpg.Length >= 1)
                    _TEXTURES_IN_jpg = TEXTURES_IN_jpg[0];
                if (SHAPE_TYPE_IN != null && SHAPE_TYPE_IN.Length >= 1)
                    _SHAPE_TYPE_IN = SHAPE_TYPE_IN[0];
                if (CLE != null && CLE.Length >= 1)
                    _CLE = CLE[0];
                if (nom_maillage != null && nom_maillage.Length >= 1)
                    _nom_maillage = nom_maillage[0];


                return Write(_VERTICES_IN, _FACES_IN, _COULEURS_IN, _DICO_IN, _UVS_IN, _TEXTURES_IN_jpg, HEADER_IN, _SHAPE_TYPE_IN, SIDE_IN, compression, compression_triangles, _CLE, _nom_maillage);
            }
            #endregion

            //remplis les élements null
            if (CLE == null)
                CLE = new cle_enum[VERTICES_IN.Length];
            if (SHAPE_TYPE_IN == null)
                SHAPE_TYPE_IN = new string[VERTICES_IN.Length];
            if (COULEURS_IN == null)
                COULEURS_IN = new Color[VERTICES_IN.Length][];
            if (nom_maillage == null)
                nom_maillage = new string[VERTICES_IN.Length];
            if (DICO_IN == null)
                DICO_IN = new Dictionary<string, Vector3>[VERTICES_IN.Length];
            if (UVS_IN == null)
                UVS_IN = new Vector2[VERTICES_IN.Length][];
            if (TEXTURES_IN_jpg == null)
                TEXTURES_IN_jpg = new byte[VERTICES_IN.Length][];


            for (int i = 0; i < CLE.Length; i++)
                if (CLE[i] == cle_enum.None)
                    CLE[i] = cle_enum.Libre;//win les clés none en clé libre


            byte[][] list_all_content = new byte[CLE.Length][];

            //valeurs de compression
            compression_triangles = -1;
            _write_compression = compression;
            _write_compression_triangles = compression_triangles;

            //valeur de verrouillage de la géométrie du premier octet
            _write_verrouillage = getValueKey(CLE[0]);
            _write_verrouillage_nomCle = CLE[0];



            //compression des vertices de toutes les formes en premier
            byte[] content_vertex;
            content_vertex = Write_vertices_tab(ref VERTICES_IN[0]);


            //compression des faces de toutes les formes
            char compression_face;
            byte[] content_faces;
            content_faces = Write_faces_tab(ref FACES_IN[0], VERTICES_IN[0].Length, out compression_face);


            //compression des UVs
            byte[] content_texture;
            content_texture = Write_uvs_tab(ref UVS_IN[0]);//les texutres sont écrites en premier, dans les octets du fichier, avant les autres bloques

            //compression de la texture
            if (TEXTURES_IN_jpg[0] == null)
            {
                TEXTURES_IN_jpg[0] = new byte[0];//signifie une image de 0 octets
            }
            byte[] content_texture_jpg = TEXTURES_IN_jpg[0];
            _write_nb_bits_texture = content_texture_jpg.Length;

            //reecriture osh
            list_all_content[0] = Write_suite(compression_face, ref content_vertex, ref content_faces, ref content_texture, ref content_texture_jpg, VERTICES_IN[0].Length, FACES_IN.Length, COULEURS_IN[0], DICO_IN[0], HEADER_IN, SHAPE_TYPE_IN[0], SIDE_IN, nom_maillage[0]);


            //valeurs qui serviront à la compression zlib
            int taille_header = _write_nb_bits_header;
            int totalBytes = list_all_content[0].Length;

            //getcontent
            for (int i = 1; i < CLE.Length; i++)
            {
                if (VERTICES_IN[i] == null)
                    VERTICES_IN[i] = new Vector3[0];
                content_vertex = Write_vertices_tab(ref VERTICES_IN[i]);


                if (FACES_IN[i] == null)
                    FACES_IN[i] = new int[0];
                content_faces = Write_faces_tab(ref FACES_IN[i], VERTICES_IN[i].Length, out compression_face);


                if (UVS_IN[i] == null)
                    UVS_IN[i] = new Vector2[0];
                content_texture = Write_uvs_tab(ref UVS_IN[i]);//les texutres sont écrites en premier, dans les octets du fichier, avant les autres bloques

                if (TEXTURES_IN_jpg[i] == null)
                    TEXTURES_IN_jpg[i] = new byte[0];
                content_texture_jpg = TEXTURES_IN_jpg[i];
                _write_nb_bits_texture = content_texture_jpg.Length;

                // Shapes after the first use Write_suiteMultiple, which takes no header or side,
                // so those values are written once with the first shape.
                list_all_content[i] = Write_suiteMultiple(compression_face, ref content_vertex, ref content_faces, ref content_texture, ref content_texture_jpg, VERTICES_IN[i].Length, FACES_IN[i].Length, COULEURS_IN[i], DICO_IN[i], SHAPE_TYPE_IN[i], nom_maillage[i]);
                totalBytes += list_all_content[i].Length;
            }


            // Shape blocks are joined in input order with no separator; each block must carry its
            // own sizes for a reader to split them.
            byte[] contentVersion2 = new byte[totalBytes];

            //concaténation
            int position = 0;
            for (int i = 0; i < list_all_content.Length; i++)
            {
                Array.Copy(list_all_content[i], 0, contentVersion2, position, list_all_content[i].Length);
                position += list_all_content[i].Length;
            }


            //compression verus forme de la géomtrie
            if (_write_compression)
            {
                //cryptage de forme! method zlib + 7zip
                contentVersion2 = Compress(contentVersion2, taille_header + 8 + 1 + 8);
            }


            //cryptage de tout le header et de toute la forme/multiple forme ! mais pas les deux premier/4 octets réservés à la taille du fichier et la valeur de multiplicité
            byte[] encrypted_all = Encryption_GTR.Encrypt(contentVersion2, true, _write_nb_bits_header + 8 + 1 + 8);


            //ajout des deux premiers blocs réservés à un entier pour la taille totale du fichier, 4 octets, et la valeur entière de multiplicité
            //le contenu content sera le contenu binaire à écrire dans le fichier osh
            byte[] taille_fichier = BitConverter.GetBytes(Convert.ToUInt32(encrypted_all.Length));
            Array.Copy(taille_fichier, 0, encrypted_all, 0, taille_fichier.Length);

            // The count of shapes goes in the second 4-byte field; 0 marks a single-shape file, so
            // a reader can tell the two layouts apart.
            byte[] multiplicity = BitConverter.GetBytes(Convert.ToUInt32(CLE.Length));//écrit à 0 pour une forme uniquement, et à un entier strictement positif dans le cas ou les géométries de la listes sont ajoutées aux octets content à la suite
            Array.Copy(multiplicity, 0, encrypted_all, taille_fichier.Length, multiplicity.Length);

            return encrypted_all;
        }


        /// <summary>
        /// Permet d'écrire un osh2V5 à partir des listes en entrées.
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static byte[] Write(List<Vector3> VERTICES_IN, int[] FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "")
        {
            if (CLE == cle_enum.None)
                CLE = cle_enum.Libre;

            //valeur de compression
            _write_compression = compression;
            _write_compression_triangles = compression_triangles;

            //valeur de verrouillage
            _write_verrouillage = getValueKey(CLE);
            _write_verrouillage_nomCle = CLE;


            //compression des measures
            byte[] content_vertex;
            content_vertex = Write_vertices_liste(ref VERTICES_IN);


            //compression des texture
            byte[] content_texture;
            content_texture = Write_uvs_tab(ref UVS_IN);//les texutres sont écrites en premier, dans les octets du fichier, avant les autres bloques
            if (TEXTURE_IN_jpg == null)
            {
                TEXTURE_IN_jpg = new byte[0];//signifie une image de 0 octets
            }
            _write_nb_bits_texture = TEXTURE_IN_jpg.Length;

            //compression des faces en dernier car vertices et uvs doivent etre ecrit avant
            byte[] content_faces;
            char compression_face;
            content_faces = Write_faces_tab(ref FACES_IN, VERTICES_IN.Count, out compression_face);


            //écriture du fichier final
            byte[] contentVersion2 = Write_suite(compression_face, ref content_vertex, ref content_faces, ref content_texture, ref TEXTURE_IN_jpg, VERTICES_IN.Count,FACES_IN.Length, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);


            //forme compression
            if (_write_compression)
            {
                //cryptage de forme! method zlib + 7zip
                contentVersion2 = Compress(contentVersion2, _write_nb_bits_header + 8 + 1 + 8);
            }


            //cryptage de tout le header et de toute la forme! mais pas les deux premier octets réservés à la taille du fichier
            byte[] encrypted_all = Encryption_GTR.Encrypt(contentVersion2, true, _write_nb_bits_header + 8 + 1 + 8);


            //ajout des deux premiers blocs réservés à un entier pour la taille totale du fichier, 4 octets, et la valeur entière de multiplicité
            //le contenu content sera le contenu binaire à écrire dans le fichier osh
            byte[] taille_fichier = BitConverter.GetBytes(Convert.ToUInt32(encrypted_all.Length));
            Array.Copy(taille_fichier, 0, encrypted_all, 0, taille_fichier.Length);

            byte[] multiplicity = BitConverter.GetBytes(Convert.ToUInt32(0));
            Array.Copy(multiplicity, 0, encrypted_all, taille_fichier.Length, multiplicity.Length);

            return encrypted_all;
        }

        /// <summary>
        /// Permet d'écrire un osh2 à partir des tableaux en entrée.
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static byte[] Write(Vector3[] VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN_jpg = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "")
        {

            if (CLE == cle_enum.None)
                CLE = cle_enum.Libre;

            //valeur de compression
            _write_compression = compression;
            _write_compression_triangles = compression_triangles;

            //valeur de verrouillage
            _write_verrouillage = getValueKey(CLE);
            _write_verrouillage_nomCle = CLE;

            //compression des vertices de toutes les formes en premier
            byte[] content_vertex;
            content_vertex = Write_vertices_tab(ref VERTICES_IN);


            //compression des faces de toutes les formes
            char compression_face;
            byte[] content_faces;
            content_faces = Write_faces_liste(ref FACES_IN, VERTICES_IN.Length, out compression_face);


            //compression des UVs
            byte[] content_texture;
            content_texture = Write_uvs_tab(ref UVS_IN);//les texutres sont écrites en premier, dans les octets du fichier, avant les autres bloques

            //compression de la texture
            if (TEXTURE_IN_jpg == null)
            {
                TEXTURE_IN_jpg = new byte[0];//signifie une image de 0 octets
            }
            byte[] content_texture_jpg = TEXTURE_IN_jpg;
            _write_nb_bits_texture = content_texture_jpg.Length;

            //écriture de la forme
            byte[] contentVersion2 = Write_suite(compression_face, ref content_vertex, ref content_faces, ref content_texture, ref content_texture_jpg, VERTICES_IN.Length, -1, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);


            //forme compression
            if (_write_compression)
            {
                //cryptage de forme! method zlib + 7zip
                contentVersion2 = Compress(contentVersion2, _write_nb_bits_header + 8 + 1 + 8);
            }


            //encryption of all forme et non des deux premier octets de la taille du fichier et le nombre de géométrie multiple
            byte[] encrypted_all = Encryption_GTR.Encrypt(contentVersion2, true, _write_nb_bits_header + 8 + 1 + 8);


            //ajout des deux premiers blocs réservés à un entier pour la taille totale du fichier, 4 octets, et la valeur entière de multiplicité
            //le contenu content sera le contenu binaire à écrire dans le fichier osh
            byte[] taille_fichier = BitConverter.GetBytes(Convert.ToUInt32(encrypted_all.Length));
            Array.Copy(taille_fichier, 0, encrypted_all, 0, taille_fichier.Length);

            byte[] multiplicity = BitConverter.GetBytes(Convert.ToUInt32(0));
            Array.Copy(multiplicity, 0, encrypted_all, taille_fichier.Length, multiplicity.Length);

            return encrypted_all;
        }

        /// <summary>
        /// Permet d'écrire un osh2 à partir des listes en entrée.
        /// <para>Premier octets réservés à la taille totale du fichier, le second est réservé pour les géométries multiples</para>
        /// </summary>
        public static byte[] Write(List<Vector3> VERTICES_IN, List<int> FACES_IN, Color[] COULEURS_IN = null, Dictionary<string, Vector3> DICO_IN = null, Vector2[] UVS_IN = null, byte[] TEXTURE_IN = null, string HEADER_IN = null, string SHAPE_TYPE_IN = null, string SIDE_IN = null, bool compression = true, int compression_triangles = -1, cle_enum CLE = cle_enum.Libre, string nom_maillage = "")
        {
            if (CLE == cle_enum.None)
                CLE = cle_enum.Libre;

            //valeur de compression
            _write_compression = compression;
            _write_compression_triangles = compression_triangles;

            //valeur de verrouillage
            _write_verrouillage = getValueKey(CLE);
            _write_verrouillage_nomCle = CLE;


            //compression des measures
            byte[] content_vertex;
            content_vertex = Write_vertices_liste(ref VERTICES_IN);


            //compression des faces de toutes les formes
            char compression_face;
            byte[] content_faces;
            content_faces = Write_faces_liste(ref FACES_IN, VERTICES_IN.Count, out compression_face);


            //compression des texture
            byte[] content_texture;
            content_texture = Write_uvs_tab(ref UVS_IN);//les texutres sont écrites en premier, dans les octets du fichier, avant les autres bloques

            //compression de la texture
            if (TEXTURE_IN == null)
            {
                TEXTURE_IN = new byte[0];//signifie une image de 0 octets
            }
            byte[] content_texture_jpg = TEXTURE_IN;
            _write_nb_bits_texture = content_texture_jpg.Length;

            //écriture de la forme
            byte[] contentVersion2 = Write_suite(compression_face, ref content_vertex, ref content_faces, ref content_texture, ref content_texture_jpg, VERTICES_IN.Count, -1, COULEURS_IN, DICO_IN, HEADER_IN, SHAPE_TYPE_IN, SIDE_IN, nom_maillage);


            //forme compression
            if (_write_compression)
            {
                //cryptage de forme! method zlib + 7zip
                contentVersion2 = Compress(contentVersion2, _write_nb_bits_header + 8 + 1 + 8);
            }


            //encryption of all forme et non des deux premier octets réservés à la taille du fichier et la valeur de multiplicité
            byte[] encrypted_all = Encryption_GTR.Encrypt(contentVersion2, true, _write_nb_bits_header + 8 + 1 + 8);


            //ajout des deux premiers blocs réservés à un entier pour la taille totale du fichier, 4 octets, et la valeur entière de multiplicité
            //le contenu content sera le contenu binaire à écrire dans le fichier osh
            byte[] taille_fichier = BitConverter.GetBytes(Convert.ToUInt32(encrypted_all.Length));
            Array.Copy(taille_fichier, 0, encrypted_all, 0, taille_fichier.Length);

            byte[] multiplicity = BitConverter.GetBytes(Convert.ToUInt32(0));
            Array.Copy(multiplicity, 0, encrypted_all, taille_fichier.Length, multiplicity.Length);

            return encrypted_all;
        }
        #endregion


        #region export OSH2 / STL
        /// <summary>
        /// Permet d'écrire un osh2 (ancien format texte) avec vertices, triangles et landmarks
        /// </summary>
        public static int exportOSH2_OLD(string path_osh2, Vector3[] vertices, int[] faces, Dictionary<string, Vector3> dico)
        {
            StringBuilder contenu = new StringBuilder();
            // Text layout order is header, vertices, triangles, then landmarks; an empty landmark
            // block is still written when dico is null.
            contenu.Append(buidOSH2Header());
            contenu.Append(buildOSH2Vertices(vertices));
            contenu.Append(buildOSH2Triangles(faces));
            if (dico != null)
                contenu.Append(buidlOSH2Landmarks(dico));
            else
                contenu.Append(buidlOSH2Landmarks(new Dictionary<string, Vector3>()));

            // The UTF-8 text is wrapped by PlainToOsh2 before writing, so the file is not plain
            // text.
            byte[] content = PlainToOsh2(encoderUTF8.GetBytes(contenu.ToString()));

            #region Si le chemin du fichier à écrire n'existe pas, créée le quoiqu'il arrive
            string dossier = Path.GetDirectoryName(path_osh2);
            if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
                Directory.CreateDirectory(dossier);
            #endregion

            File.WriteAllBytes(path_osh2, content);

            return content.Length;
        }

        /// <summary>
        /// Permet d'exporter un tableaux de vertices et triangles en format stl
        /// </summary>
        public static int exportSTL(string path_stl, Vector3[] vertices, int[] faces)
        {
            byte[] content = exportSTL_byte(vertices, faces);
            File.WriteAllBytes(path_stl, content);

            return content.Length;
        }

        /// <summary>
        /// Permet d'exporter un tableaux de vertices, triangles et normales en format stl
        /// </summary>
        public static int exportSTL(string path_stl, Vector3[] vertices, int[] faces, Vector3[] normales)
        {
            byte[] content = exportSTL_byte(vertices, faces, normales);
            File.WriteAllBytes(path_stl, content);

            return content.Length;
        }

        /// <summary>
        /// Retourne le contenu stl d'un tableaux de vertices, triangles et normales
        /// </summary>
        public static byte[] exportSTL_byte(Vector3[] vertices, int[] faces, Vector3[] normales)
        {
            Vector3[] vertices_monde;
            int[] faces_monde;
            Vector3[] normales_monde;
            // When the Unity-to-world switch is set, the mesh is converted first, and face order
            // may change with the axis flip; otherwise the arrays go out unchanged.
            if (_modifRepereUnity)
            {
                Repere_unity_to_world(vertices, faces, normales, out vertices_monde, out faces_monde, out normales_monde);
            }
            else
            {
                vertices_monde = vertices;
                faces_monde = faces;
                normales_monde = normales;
            }

            return exportSTL(vertices_monde, faces_monde, normales_monde, "");
        }

        /// <summary>
        /// Retourne le contenu stl d'un tableaux de vertices et triangles, normales recalculées
        /// </summary>
        public static byte[] exportSTL_byte(Vector3[] vertices, int[] faces)
        {
            Vector3[] vertices_monde;
            int[] faces_monde;
            if (_modifRepereUnity)
            {
                Repere_unity_to_world(vertices, faces, out vertices_monde, out faces_monde);
            }
            else
            {
                vertices_monde = vertices;
                faces_monde = faces;
            }

            // Normals are computed after the axis change so they match the exported winding.
            Vector3[] normales = NormalSolver_osh5.RecalculateNormals(vertices_monde, faces_monde);
            return exportSTL(vertices_monde, faces_monde, normales, "");
        }
        #endregion


        #region export OBJ
        /* //http://en.wikipedia.org/wiki/Wavefront_.obj_file
         * vertex with possible colors Ex: v –2.0 1.0 –3.0 1.0 1.0 0.0 1.0
         * 
         *  Also, blender 3dmax maya allow for faces as being list of vertices with more than 3 vertices per faces
         * Ex: f v1(/vt1/vn1) v2(/vt2/vn2) v3(/vt3/vn3) (v4)... Triangle et polygones a plus de 3 vertices supportées
         */
        /// <summary>
        /// Permet d'exporter un tableaux de vertices et triangles en format obj
        /// </summary>
        public static int exportOBJ(string path_obj, Vector3[] vertices, int[] faces)
        {
            // A path whose fourth-last character is not a dot gets ".obj" added; "a.stl" is kept
            // as is, so any 3-letter extension passes.
            if (!(path_obj.Length > 4 && path_obj[path_obj.Length - 4] == '.'))
                path_obj += ".obj";

            string content = exportOBJ_content(vertices, faces);
            File.WriteAllText(path_obj, content);

            // The return value counts ASCII bytes, while WriteAllText writes UTF-8; they match
            // only for ASCII-only content.
            return System.Text.Encoding.ASCII.GetByteCount(content);
        }


        /// <summary>
        /// Permet d'exporter un tableaux de vertices et triangles en format obj
        /// </summary>
        public static int exportOBJ(string path_obj, Vector3[] vertices, int[] faces, Color[] couleurs)
        {
            if (!(path_obj.Length > 4 && path_obj[path_obj.Length - 4] == '.'))
                path_obj += ".obj";

            string content = exportOBJ_content(vertices, faces, couleurs);
            File.WriteAllText(path_obj, content);

            return System.Text.Encoding.ASCII.GetByteCount(content);
        }

        /// <summary>
        /// Permet d'exporter un tableaux de vertices et triangles en format obj la texture jpg passé en paramètren
        /// </summary>
        public static int exportOBJ(string path_obj, Vector3[] vertices, int[] faces, Vector2[] uvs, byte[] jpg_texture)
        {
            if (!(path_obj.Length > 4 && path_obj[path_obj.Length - 4] == '.'))
                path_obj += ".obj";

            string ext_file = Path.GetExtension(path_obj);//.obj
            // Replace swaps every match of the extension in the path, not only the last one, so a
            // folder name holding ".obj" would be changed too.
            string texturePath = path_obj.Replace(ext_file, ".jpg");

            //create le ficher mtl
            string content_mtl = exportOBJ_contentMTL_private(System.IO.Path.GetFileName(texturePath));
            File.WriteAllText(path_obj.Replace(ext_file, ".mtl"), content_mtl);



            string content = exportOBJ_content(vertices, faces, uvs);
            File.WriteAllText(path_obj, content);

            int cnt_size = System.Text.Encoding.ASCII.GetByteCount(content);



            // The image is written last; a null jpg_texture fails here after the .mtl and .obj are
            // already on disk.
            File.WriteAllBytes(texturePath, jpg_texture);

            return cnt_size;
        }
        #endregion export OBJ



        /// <summary>
        /// take Vertices and trianless and metadatasas file and return an ArrayByte containing the 3mf file
        /// </summary>
        public static byte[] export3MF(Vector3[] vertices, int[] triangles, string title, Vector3 worldPosition, Vector3 scale, List<string> trianglesProperty_name = null, List<int[]> triangleProperty_values = null, List<string> lstMetadatasFilenames = null, List<byte[]> lstMetadatascontent = null)
        {
            //generate model file content
            string model = Generate3DModelFile(vertices, triangles, title, worldPosition, scale, trianglesProperty_name, triangleProperty_values);

            //generate [Content_Type].xml content
            string content_Type = GeneratecontentTypeXMLFile(lstMetadatasFilenames, out bool has_thumbnail_png, out bool has_thumbnail_jpg, out bool texturesJpgMetadatas);

            //generate _rels/_rels content
            string content_rels = GenerateRelsFile(lstMetadatasFilenames,has_thumbnail_png,has_thumbnail_jpg,texturesJpgMetadatas);

            //write file 3mf
            MemoryStream memory = new MemoryStream();

            byte[] returnvalue;
            #region 3MF
            // The archive must be disposed before ToArray, since the zip central directory is
            // written only on dispose.
            using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                Stream ecrire;
                byte[] donnees;

                //1
                //Write _rel/.rel
                ecrire = archive.CreateEntry("_rels/.rels").Open();
                donnees = encoderUTF8.GetBytes(content_rels);
                ecrire.Write(donnees, 0, donnees.Length);
                ecrire.Close();
                

                //2
                //write /3D/3dmodel.model 
                donnees = encoderUTF8.GetBytes(model);
                ecrire = archive.CreateEntry("3D/3dmodel.model").Open();
                ecrire.Write(donnees, 0, donnees.Length);
                ecrire.Close();


                //3
                //write /[Content_Types].xml
                donnees = encoderUTF8.GetBytes(content_Type);
                ecrire = archive.CreateEntry("[Content_Types].xml").Open();
                ecrire.Write(donnees, 0, donnees.Length);
                ecrire.Close();

                //4
                //Write metadata jpg files
                if (lstMetadatasFilenames != null && lstMetadatasFilenames.Count > 0 && lstMetadatascontent != null && lstMetadatascontent.Count == lstMetadatasFilenames.Count)
                {
                    for (int i = 0; i < lstMetadatasFilenames.Count; i++)
                    {
                        if (lstMetadatascontent[i] != null && !string.IsNullOrEmpty(lstMetadatasFilenames[i]))
                        {
                            donnees = lstMetadatascontent[i];
                            ecrire = archive.CreateEntry("Metadata/" + lstMetadatasFilenames[i]).Open();
                            ecrire.Write(donnees, 0, donnees.Length);
                            ecrire.Close();
                        }
                    }
                }
            }

            // ToArray still works after the archive has closed the memory stream.
            returnvalue = memory.ToArray();
            memory.Dispose();
            #endregion

            return returnvalue;
        }
    }
}

/*
 * Moves triangle meshes between files and flat arrays. The reader methods load an OSH, 3MF or OBJ
 * file through gtkMeshOSHReader or GtkMeshOSHAlgorithm. They flatten vertices to x,y,z doubles,
 * triangles to index triples and feature points to x,y,z doubles, and return the feature labels as
 * one comma-joined string. The writer methods run the reverse path: they rebuild a g3 DMesh3, a
 * label-to-point dictionary and a key enum from such arrays, configure a gtkMeshOSHWriter and call
 * Update last. The numbered variants add channels such as feature points, the key name, shape
 * type, per-shape counts and colors, and the key names the writers accept are spelled as the later
 * readers append them. gtkMeshOSHReader5 and gtkMeshOSHReader6 set the static
 * GtkMeshOSHAlgorithm._modifRepereUnity to false, and it stays false for later library calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using cyveTra;
using g3;
using UnityEngine;
using System.IO;


namespace ExportIO
{
    /// <summary>
    /// Every member is static and the class keeps no fields, so calls share nothing here except the
    /// static flag they set inside GtkMeshOSHAlgorithm.
    /// </summary>
    public class IOGeometry
    {

        /// <summary>
        /// Test Invoke
        /// </summary>
        public static void TestInvoke2()
        {
            // Writes a marker, then blocks on Console.ReadLine until the console supplies a line
            // or reaches end of input, then writes the marker again. The caller can see that the
            // call arrived and can choose when it returns.
            Console.WriteLine("!!!! TestInvoke 2 !!!");
            Console.ReadLine();
            Console.WriteLine("!!!! TestInvoke 2 !!!");
        }

        /// <summary>
        /// Returns the result of the framework's NetworkInterface.GetIsNetworkAvailable check as a
        /// bool, and no host is contacted by this method itself.
        /// </summary>
        public static bool GetIsNetworkAvailable([Optional]int timeoutMs)
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Test Invoke
        /// </summary>
        public static void TestInvoke3(string inputLabel)
        {
            // Blocks on console input between the opening marker and the printed details, just as
            // TestInvoke2 does.
            Console.WriteLine("!!!! TestInvoke 3 !!!");
            Console.ReadLine();
            // Count() here is the LINQ count of the string's characters, so "abc" prints 3; a null
            // inputLabel throws at this point, after the ReadLine has already returned.
            Console.WriteLine("Test count = " + (inputLabel.Count()));
            Console.WriteLine("Test name  = " + inputLabel);
            Console.WriteLine("!!!! TestInvoke 3 !!!");
        }

        /// <summary>
        /// Reads only the header of an OSH file and returns the application name stored there,
        /// while the shape count and format version come back through the two ref parameters.
        /// </summary>
        public static string  gtkOSHReadHeader(string  fname, ref int nb_formes, ref int versionOSH)
        {
            // Both refs are zeroed before the library call so that a caller reading them after an
            // exception inside Read_header sees 0 rather than whatever it passed in.
            nb_formes = 0;
            versionOSH = 0;
            // The remaining header fields (file name, save quality, date and info text) are read
            // into locals and dropped when the method returns.
            string   nom_app, nom_fic_osh, qualite_save, info_osh;
            DateTime  date;
            GtkMeshOSHAlgorithm.Read_header(fname, out nb_formes, out nom_app, out nom_fic_osh, out qualite_save, out versionOSH, out date, out info_osh);
            return nom_app;
        }

        /// <summary>
        /// Loads an OSH mesh without setting the reader's coordinate-system flag, then copies the
        /// g3 mesh's raw vertex and triangle buffers into new arrays the caller owns.
        /// </summary>
        public static void gtkMeshOSHReader(string fname, out double[] outputPoints, out int[]  outputTriangles)
        {
            Console.WriteLine("!!!! gtkOSHReader !!!");
            // The reader is configured first, Update performs the read, and GetOutput is only
            // meaningful after Update has run.
            gtkMeshOSHReader reader = new gtkMeshOSHReader();
            reader.SetFileName(fname);
            reader.Update();

            DMesh3 mesh = new DMesh3(true, false, false, false);
            mesh = reader.GetOutput();

            // g3 stores three doubles per vertex in VerticesBuffer, so this counts doubles rather
            // than vertices: a 4-vertex mesh gives 12, and outputPoints is laid out x0,y0,z0,x1,…
            // The triangle buffer likewise holds three vertex indices per triangle.
            int nb_vertex   = mesh.VerticesBuffer.Length;
            int nb_triangle = mesh.TrianglesBuffer.Length;
            outputPoints    = new double[nb_vertex];
            outputTriangles = new int[nb_triangle];

            for(int i=0;i<nb_vertex;i++)
            {
                outputPoints[i] = mesh.VerticesBuffer[i];
            }
            for (int i = 0; i < nb_triangle; i++)
            {
                outputTriangles[i] = mesh.TrianglesBuffer[i];
            }
        }



        /// <summary>
        /// Console test of string passing that logs the incoming name, logs a replacement and
        /// returns a fixed array.
        /// </summary>
        public static string[] passString(string fname)
        {
            Console.WriteLine("------------------\nPass string\n------------------");
            Console.WriteLine(" - Pass 0 : "+fname);
            // Reassigning the parameter only rebinds the local copy of the reference, so the
            // caller's string is unchanged and only the second log line shows the new value.
            fname = "toto";
            Console.WriteLine(" - Pass 1 : "+fname);


            // The returned three-entry array does not depend on the input, which lets a caller
            // check that it receives a string array intact.
            return new string[]{"Paul Durand", "Marc Leroy", "Anne Moreau"};


        }





        /// <summary>
        /// Reads an OSH mesh with feature points. It returns vertices and triangles as in
        /// gtkMeshOSHReader, the feature coordinates packed three doubles per feature, and the
        /// feature labels joined by commas in the same order.
        /// </summary>
        public static string gtkMeshOSHReader2(string fname, out double[] outputPoints, out int[] outputTriangles, out double[] featurePoints)
        {
            gtkMeshOSHReader reader = new gtkMeshOSHReader();
            reader.SetFileName(fname);
            // The coordinate-system flag is set before Update, the call that reads the file and
            // produces the output.
            reader.SetUnityCoordinateSystem(false);
            reader.Update();

            DMesh3 mesh = new DMesh3(true, false, false, false);
            mesh = reader.GetOutput();

            //Get points 
            int nb_vertex   = mesh.VerticesBuffer.Length;
            int nb_triangle = mesh.TrianglesBuffer.Length;
            outputPoints = new double[nb_vertex];
            outputTriangles = new int[nb_triangle];

            for (int i = 0; i < nb_vertex; i++)
            {
                outputPoints[i] = mesh.VerticesBuffer[i];
            }
            for (int i = 0; i < nb_triangle; i++)
            {
                outputTriangles[i] = mesh.TrianglesBuffer[i];
            }


            //Get feature points
            Dictionary<string, Vector3> dict_features = reader.GetFeaturePoints();
            // The feature dictionary is exposed by the same reader instance after Update, so no
            // second read of the file happens.
            int nb_features = dict_features.Count;
            // Three doubles per feature: two features give an array of length 6, and an empty
            // dictionary gives an empty array.
            featurePoints = new double[nb_features*3];
            List<string> names = new List<string>();

            int index = 0;
            // Points and labels are written in the dictionary's enumeration order, so label k
            // pairs with featurePoints[3k..3k+2]. For example {A:(1,2,3), B:(4,5,6)} yields
            // [1,2,3,4,5,6] and the string "A,B".
            foreach (KeyValuePair<string, Vector3> entry in dict_features)
            {
                string state_name = entry.Key;
                Vector3 v = entry.Value;

                featurePoints[index] = v.x;
                featurePoints[index + 1] = v.y;
                featurePoints[index + 2] = v.z;
                names.Add(state_name);
                index = index + 3;
            }

            // With no features the result is the empty string. A label containing a comma would be
            // split into two labels by the writers' Split(',').
            string all_names = string.Join(",", names.ToArray());




            return all_names;
        }


        /// <summary>
        /// Same reading as gtkMeshOSHReader2, but the reader's key is appended to the returned
        /// string as a final comma-separated field after the feature labels.
        /// </summary>
        public static string gtkMeshOSHReader4(string fname, out double[] outputPoints, out int[] outputTriangles, out double[] featurePoints)
        {
            Console.WriteLine("!!!! gtkMeshOSHReader2 !!!");
            gtkMeshOSHReader reader = new gtkMeshOSHReader();
            reader.SetFileName(fname);
            reader.SetUnityCoordinateSystem(false);
            reader.Update();

            DMesh3 mesh = new DMesh3(true, false, false, false);
            mesh = reader.GetOutput();

            //Get points 
            int nb_vertex = mesh.VerticesBuffer.Length;
            int nb_triangle = mesh.TrianglesBuffer.Length;
            outputPoints = new double[nb_vertex];
            outputTriangles = new int[nb_triangle];

            for (int i = 0; i < nb_vertex; i++)
            {
                outputPoints[i] = mesh.VerticesBuffer[i];
            }
            for (int i = 0; i < nb_triangle; i++)
            {
                outputTriangles[i] = mesh.TrianglesBuffer[i];
            }


            //Get feature points
            Dictionary<string, Vector3> dict_features = reader.GetFeaturePoints();
            int nb_features = dict_features.Count;
            featurePoints = new double[nb_features * 3];
            List<string> names = new List<string>();

            int index = 0;
            foreach (KeyValuePair<string, Vector3> entry in dict_features)
            {
                string state_name = entry.Key;
                Vector3 v = entry.Value;

                featurePoints[index] = v.x;
                featurePoints[index + 1] = v.y;
                featurePoints[index + 2] = v.z;
                names.Add(state_name);
                index = index + 3;
            }

            //Get le code key
            GtkMeshOSHAlgorithm.cle_enum cle = reader.GetKey();
            // The key name always comes last: labels "A,B" with a Demo key give "A,B,Demo", and a
            // file without features returns just "Demo". Any key other than Demo, None or Modele
            // is reported as "Libre".
            if (cle == GtkMeshOSHAlgorithm.cle_enum.Demo)
            {
                names.Add("Demo");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.None)
            {
                names.Add("None");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Modele)
            {
                names.Add("Modele");
            }
            else
            {
                names.Add("Libre");
            }
            string all_names = string.Join(",", names.ToArray());




            return all_names;

        }


        /// <summary>
        /// Reads every shape in a file (or one shape for 3MF) and concatenates them into flat
        /// arrays. nbCountTable records per shape how many points, triangle indices and feature
        /// points belong to it, so a caller can split the arrays back apart.
        /// </summary>
        public static string gtkMeshOSHReader5(string fname, out int[] nbCountTable, out double[] outputPoints, out int[] outputTriangles, out double[] featurePoints)
        {
            Vector3[][] outputPoints_array;
            int[][] outputTriangles_array;
            Color[][] color_array = null;
            Dictionary<string, Vector3>[] dict_features;
            string[] names_of_file;

            // This is a static field on GtkMeshOSHAlgorithm, so setting it here also affects any
            // later library call in the same process until something changes it again.
            GtkMeshOSHAlgorithm._modifRepereUnity = false;  //Utile pour unity si true, sinon on sera aberant dans unity, pour osh, faux par defaut
            // Libre is the default key; the 3MF branch does not replace it, so 3MF input reports
            // "Libre" at the end of the returned string.
            GtkMeshOSHAlgorithm.cle_enum cle = GtkMeshOSHAlgorithm.cle_enum.Libre;

            string extension = System.IO.Path.GetExtension(fname);

            // GetExtension includes the dot, and the test is a substring match on lower-case or
            // upper-case "3mf" only; mixed casing such as ".3Mf" falls through to the multi-shape
            // reader.
            if (extension.Contains("3mf") || extension.Contains("3MF"))
            {
                Vector2[] uv_array;           //array de uvs
                byte[] raw_texture;
                int large;   //largeur de texture
                int haute;  //hauteur de texture
                bool duppliquer_vertices = true;
                Vector3[] outputPoints_tmp;
                int[] outputTriangles_tmp;
                int nb_vertices = 0;
                Color[] color_tmp;
                int nb_formes_lues = 0;
                bool forcer_couleur_aux_points = true;
                // Points, triangles and per-point colors are the outputs carried forward from this
                // combined 3MF read; vertices are duplicated and colors forced onto points by the
                // two flags passed.
                GtkMeshOSHAlgorithm.Read3MFCombined(fname, out outputPoints_tmp, out outputTriangles_tmp, out uv_array, out raw_texture, out large, out haute, out color_tmp,out nb_formes_lues, duppliquer_vertices, forcer_couleur_aux_points);

                // The 3MF content is treated as one shape labelled "3mf", so the per-shape arrays
                // below have length 1.
                int nb_index = 1;
                names_of_file = new string[nb_index];
                names_of_file[0] = "3mf";

                outputPoints_array   = new Vector3[nb_index][];
                outputPoints_array[0] = outputPoints_tmp.ToArray();
                outputTriangles_array = new int[nb_index][];
                outputTriangles_array[0] = outputTriangles_tmp.ToArray();
                color_array = new Color[nb_index][];
                color_array[0] = color_tmp;

                nb_vertices = outputPoints_tmp.Count();
                int nb_index_f = nb_vertices;
                // Every entry is an empty dictionary, so 3MF input contributes no feature points.
                dict_features = new Dictionary<string, Vector3>[nb_index_f];
                for (int i=0;i< nb_index_f;i++)
                {
                    dict_features[i] = new Dictionary<string, Vector3>();
                }

            }
            else
            {
                // Fills one array entry per shape for points, triangles, colors, features and
                // names, and returns the key that decides the suffix appended at the end.
                cle = GtkMeshOSHAlgorithm.ReadMultipleWithValueKey(fname, out outputPoints_array, out outputTriangles_array, out color_array, out dict_features, out names_of_file
                                                                        , -8021);
            }


            //count number of values
            int count_shapes      = outputPoints_array.Count();
            // The first pass only sums sizes across shapes so that each flat output array can be
            // allocated once at its exact length before copying.
            int count_pointsTotal = 0;
            int count_triTotal    = 0;
            int count_fPointTotal = 0;
            int count_colorTotal  = 0;

            for (int j=0;j<count_shapes;j++)
            {
                count_pointsTotal += outputPoints_array[j].Count();
                count_triTotal    += outputTriangles_array[j].Count();
                count_fPointTotal += dict_features[j].Count();
                count_colorTotal  += color_array[j].Count();
            }

            // Three ints per shape: point count, triangle index count and feature count. Two
            // shapes with 4 and 6 points, 6 and 12 indices, and 1 and 0 features give
            // [4,6,1,6,12,0].
            nbCountTable  = new int[count_shapes*3];

            // Points take three doubles each, so the example above needs 30 doubles, while
            // triangles are already stored as indices and are copied one int per entry.
            outputPoints     = new double[count_pointsTotal*3];
            outputTriangles  = new int[count_triTotal];
            featurePoints    = new double[count_fPointTotal*3];

            List<string> names = new List<string>();
            outputTriangles = new int[count_triTotal];

            int counterPointsArray = 0;
            int counterTriArray = 0;
            int counterFeatPointsArray = 0;            

            // The first line prints the number of per-shape color arrays and the second prints the
            // total color count; this method does not return colors.
            Console.WriteLine("Number of color points total = " + color_array.Count());
            Console.WriteLine("Number of color points total = " + count_colorTotal);

            // The copy loop is bounded by the number of names, so it relies on the reader
            // returning one name per shape.
            for (int pos_shape = 0; pos_shape < names_of_file.Count(); pos_shape++)
            {
                //points
                Vector3[] points = outputPoints_array[pos_shape];
                // The running counter is not reset between shapes, so each shape's points start
                // right after the previous shape's last z value.
                int nbPts        = points.Count();
                for (int i=0;i<nbPts;i++)
                {
                    outputPoints[counterPointsArray]     = points[i].x; 
                    outputPoints[counterPointsArray + 1] = points[i].y;
                    outputPoints[counterPointsArray + 2] = points[i].z;
                    counterPointsArray = counterPointsArray + 3;
                }

                //triangle
                int[] tris = outputTriangles_array[pos_shape];
                // Indices are copied exactly as the reader produced them, with no offset added for
                // vertices of earlier shapes.
                int nbTri  = tris.Count();
                for (int i = 0; i < nbTri; i++)
                {
                    outputTriangles[counterTriArray] = tris[i];
                    counterTriArray++;
                }

                //feature points
                foreach (KeyValuePair<string, Vector3> entry in dict_features[pos_shape])
                {
                    string label = entry.Key;
                    Vector3 v    = entry.Value;
                    featurePoints[counterFeatPointsArray] = v.x; ;
                    featurePoints[counterFeatPointsArray + 1] = v.y; ;
                    featurePoints[counterFeatPointsArray + 2] = v.z; ;
                    // Labels from all shapes accumulate in one list in shape order; the feature
                    // counts in nbCountTable show which labels belong to which shape.
                    names.Add(label);
                    counterFeatPointsArray = counterFeatPointsArray + 3;
                }


                //add info
                nbCountTable[pos_shape*3]   = points.Count();
                // The triplet for shape k sits at nbCountTable[3k], [3k+1] and [3k+2], matching
                // the order in which its data was appended to the flat arrays.
                nbCountTable[pos_shape*3+1] = tris.Count();
                nbCountTable[pos_shape*3+2] = dict_features[pos_shape].Count() ;


            }

            // The key is appended after all feature labels. Demo, None, Modele, Power and Flex
            // keep their names, and any other value is reported as "Libre".
            if (cle == GtkMeshOSHAlgorithm.cle_enum.Demo)
            {
                names.Add("Demo");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.None)
            {
                names.Add("None");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Modele)
            {
                names.Add("Modele");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Power)
            {
                names.Add("Power");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Flex)
            {
                names.Add("Flex");
            }
            else
            {
                names.Add("Libre");
            }


            // For example, features "nose" and "chin" with a Power key return "nose,chin,Power".
            string all_names = string.Join(",", names.ToArray());




            return all_names;

        }



        /// <summary>
        /// Extends gtkMeshOSHReader5 with OBJ input and per-point colors. nbCountTable here holds
        /// four ints per shape, and colors come back as r,g,b doubles.
        /// </summary>
        public static string gtkMeshOSHReader6(string fname, out int[] nbCountTable, out double[] outputPoints, out int[] outputTriangles, out double[] featurePoints,out double[] outputColors)
        {
            Vector3[][] outputPoints_array;
            int[][]     outputTriangles_array;
            Color[][]   color_array = null;
            Dictionary<string, Vector3>[] dict_features;
            string[] names_of_file;

            // The same static flag as in gtkMeshOSHReader5, shared with every other caller of
            // GtkMeshOSHAlgorithm.
            GtkMeshOSHAlgorithm._modifRepereUnity = false;  //Utile pour unity si true, sinon on sera aberant dans unity, pour osh, faux par defaut
            GtkMeshOSHAlgorithm.cle_enum cle = GtkMeshOSHAlgorithm.cle_enum.Libre;
            string extension = System.IO.Path.GetExtension(fname);
            // The extension test is the same case-limited substring match as in gtkMeshOSHReader5.
            if (extension.Contains("3mf") || extension.Contains("3MF"))
            {
                Vector2[] uv_array;           //array de uvs
                byte[] raw_texture;              //texture RGBA
                int large;                    //largeur de texture
                int haute;                    //hauteur de texture
                bool duppliquer_vertices = true;
                Vector3[] outputPoints_tmp;
                int[] outputTriangles_tmp;

                //Input colors
                color_array = new Color[1][];

                bool forcer_couleur_aux_points = true;
                int nb_formes_lues = 0;
                // The colors are written straight into the single slot of color_array, which must
                // therefore be allocated before this call.
                GtkMeshOSHAlgorithm.Read3MFCombined(fname, out outputPoints_tmp, out outputTriangles_tmp, out uv_array, out raw_texture, out large, out haute, out color_array[0],out nb_formes_lues,duppliquer_vertices, forcer_couleur_aux_points);



                names_of_file    = new string[1];
                names_of_file[0] = "3mf";

                outputPoints_array    = new Vector3[1][];
                outputPoints_array[0] = outputPoints_tmp.ToArray();
                outputTriangles_array = new int[1][];
                outputTriangles_array[0] = outputTriangles_tmp.ToArray();


                // Unlike gtkMeshOSHReader5, 3MF input here reports the key "None".
                cle = GtkMeshOSHAlgorithm.cle_enum.None;

                // One shape, one empty feature dictionary, so 3MF input adds no feature points.
                int nb_index_f = 1;  //1 forme pour le moment
                dict_features  = new Dictionary<string, Vector3>[nb_index_f];
                for (int i = 0; i < nb_index_f; i++)
                {
                    dict_features[i] = new Dictionary<string, Vector3>();
                }
                
                                

            }
            else if(extension.Contains("obj") || extension.Contains("OBJ"))
            {
                //get le nom avec le png
                string directory = System.IO.Path.GetDirectoryName(fname);
                // The texture search works from the OBJ's directory and base name. A companion
                // .mtl file is consulted first, and without one, image files with the same base
                // name are tried.
                string name      = System.IO.Path.GetFileNameWithoutExtension(fname);
                string texturePath = "";
                // Backslashes become slashes and each "//" pair is collapsed. For example, a
                // directory "C:\models" and name "cup" give "C:/models/cup.mtl".
                string mtl_file  = directory + "/" + name + ".mtl";
                mtl_file = mtl_file.Replace('\\', '/').Replace("//", 
                    "/");

                if (File.Exists(mtl_file))
                {

                    // The material file is scanned one line at a time until a texture that exists
                    // on disk is found or the file ends.
                    StreamReader sr = new StreamReader(mtl_file);
                    string line = sr.ReadLine();

                    // Read lines from the file until an existing texture
                    // is found or the end of the file is reached.
                    while (line != null)
                    {                        
                        // Any line that mentions one of these image extensions in lower or upper
                        // case is treated as a texture reference, whatever keyword starts it.
                        if(line.Contains(".jpg") || line.Contains(".jpeg") || line.Contains(".png") || line.Contains(".bmp")
                            || line.Contains(".JPG") || line.Contains(".JPEG") || line.Contains(".PNG") || line.Contains(".BMP"))
                        {
                            // Every occurrence of the first space-separated token is removed and
                            // quotes are stripped. "map_Kd tex/wood.png" becomes "tex/wood.png",
                            // and then directory + "/tex/wood.png"; spaces inside the remaining
                            // path are kept.
                            string[] splitSpace = line.Trim().Split(' ');
                            line        = line.Replace(splitSpace[0],"").Replace("\"","").Trim();
                            texturePath = directory + "/" + line;
                            texturePath = texturePath.Replace('\\', '/').Replace("//", "/");
                            // The first reference that exists on disk wins. Missing references are
                            // reset to empty so that a later line can still supply the texture.
                            if (File.Exists(texturePath))
                            {
                                break;
                            }
                            else
                            {
                                texturePath = "";
                            }
                            

                        }
                        line = sr.ReadLine();
                    }
                    // Closed once scanning ends, whether it stopped on a found texture or at end
                    // of file.
                    sr.Close();


                }
                else
                {
                    // Without a .mtl file, images with the OBJ's base name are probed. The loop
                    // does not stop at a hit, so a later match in jpg, jpeg, png, bmp order wins:
                    // if both cup.jpg and cup.png exist, cup.png is used.
                    string path1 = directory + "/" + name + ".jpg";
                    string path2 = directory + "/" + name + ".jpeg";
                    string path3 = directory + "/" + name + ".png";
                    string path4 = directory + "/" + name + ".bmp";
                    string[] path_array = new string[4];
                    path_array[0] = path1.Replace('\\', '/').Replace("//", "/"); ;
                    path_array[1] = path2.Replace('\\', '/').Replace("//", "/"); ;
                    path_array[2] = path3.Replace('\\', '/').Replace("//", "/"); ;
                    path_array[3] = path4.Replace('\\', '/').Replace("//", "/"); ;
                    for (int i = 0; i < 4; i++)
                    {
                        if (File.Exists(path_array[i]))
                        {
                            texturePath = path_array[i];
                        }
                    }
                }

                
                // When nothing was found, or the result is four characters or fewer, the path
                // falls back to base name plus ".jpg". From here on texturePath is non-empty.
                if (String.IsNullOrEmpty(texturePath) || (texturePath.Length <= 4))
                {
                    //va drop En JPG
                    texturePath = directory + "/" + name+".jpg";
                    texturePath = texturePath.Replace('\\', '/').Replace("//","/");
                    
                } 



                Vector2[] uv_array = null;        //array de uvs
                byte[] raw_texture = null;           //texture RGBA
                int large    = -1;                //largeur de texture
                int haute    = -1;                //hauteur de texture


                // Whether the chosen texture file exists decides the overload: the textured
                // ReadObj also produces UVs, raw texture bytes and size, while the plain one reads
                // geometry and colors only.
                if (!String.IsNullOrEmpty(texturePath))
                {
                    if (File.Exists(texturePath))
                    {
                        outputPoints_array    = new Vector3[1][];
                        outputTriangles_array = new int[1][];
                        color_array           = new Color[1][];
                         
                        dict_features = new Dictionary<string, Vector3>[1];
                         
                        names_of_file = new string[1];

                        // The one-element arrays are created first because ReadObj writes each
                        // output directly into element [0].
                        GtkMeshOSHAlgorithm.ReadObj(fname, texturePath,out outputPoints_array[0], out outputTriangles_array[0], out uv_array, out raw_texture, out large, out haute,out color_array[0]);
                        cle = GtkMeshOSHAlgorithm.cle_enum.None;
                        dict_features[0] = new Dictionary<string, Vector3>();
                        names_of_file[0] = "";
                    }
                    else
                    {
                        outputPoints_array = new Vector3[1][];
                        outputTriangles_array = new int[1][];
                        color_array = new Color[1][];
                        
                        dict_features = new Dictionary<string, Vector3>[1];
                        
                        names_of_file = new string[1];

                        GtkMeshOSHAlgorithm.ReadObj(fname, out outputPoints_array[0], out outputTriangles_array[0], out color_array[0]);
                        cle = GtkMeshOSHAlgorithm.cle_enum.None;
                        dict_features[0] = new Dictionary<string, Vector3>();
                        names_of_file[0] = "";
                    }

                }
                else
                {
                    outputPoints_array    = new Vector3[1][];
                    outputTriangles_array = new int[1][];
                    color_array           = new Color[1][];
                    
                    dict_features = new Dictionary<string, Vector3>[1];
                    names_of_file = new string[1];
                    GtkMeshOSHAlgorithm.ReadObj(fname, out outputPoints_array[0], out outputTriangles_array[0], out color_array[0]);
                    cle = GtkMeshOSHAlgorithm.cle_enum.None;
                    
                    dict_features[0] = new Dictionary<string, Vector3>();
                    names_of_file[0] = "";
                }

                

                // Whichever overload ran, the single OBJ shape is labelled "obj" and reported with
                // key None.
                names_of_file    = new string[1];
                names_of_file[0] = "obj";
                cle              = GtkMeshOSHAlgorithm.cle_enum.None;
                

            }
            else
            {
                Console.WriteLine("--------------------------");
                 // Other extensions go to the multi-shape reader, which also supplies the key.
                 cle = GtkMeshOSHAlgorithm.ReadMultipleWithValueKey(fname, out outputPoints_array, out outputTriangles_array, out color_array, out dict_features, out names_of_file
                                                                         , -8021);
            }
            
            


            //count number of values
            int count_shapes        = outputPoints_array.Count();
            // As in gtkMeshOSHReader5, sizes are summed first so that every flat array, including
            // colors, is allocated once at its exact length.
            int count_pointsTotal   = 0;
            int count_triTotal      = 0;
            int count_fPointTotal   = 0;
            int count_colorTotal    = 0;

            for (int j = 0; j < count_shapes; j++)
            {
                count_pointsTotal += outputPoints_array[j].Count();
                count_triTotal    += outputTriangles_array[j].Count();
                count_fPointTotal += dict_features[j].Count();
                count_colorTotal  += color_array[j].Count();
            }

           

            // Four ints per shape: points, triangle indices, features and colors. One shape with
            // 100 points, 588 indices, no features and 100 colors gives [100,588,0,100] and a
            // 300-double color array.
            nbCountTable = new int[count_shapes * 4];

            outputPoints    = new double[count_pointsTotal * 3];
            outputTriangles = new int[count_triTotal];
            featurePoints   = new double[count_fPointTotal * 3];
            // Three doubles per color; alpha is not carried.
            outputColors    = new double[count_colorTotal*3];

            List<string> names = new List<string>();

            int counterPointsArray     = 0;
            int counterTriArray        = 0;
            int counterFeatPointsArray = 0;
            int counterColorArray      = 0;

            // As in gtkMeshOSHReader5, the copy loop relies on one name per shape.
            for (int pos_shape = 0; pos_shape < names_of_file.Count(); pos_shape++)
            {
                //points
                Vector3[] points = outputPoints_array[pos_shape];
                int nbPts = points.Count();
                for (int i = 0; i < nbPts; i++)
                {
                    outputPoints[counterPointsArray] = points[i].x;
                    outputPoints[counterPointsArray + 1] = points[i].y;
                    outputPoints[counterPointsArray + 2] = points[i].z;
                    counterPointsArray = counterPointsArray + 3;
                }

                //tri  
                int[] tris = outputTriangles_array[pos_shape];
                int nbTri = tris.Count();
                for (int i = 0; i < nbTri; i++)
                {
                    outputTriangles[counterTriArray] = tris[i];
                    counterTriArray++;
                }   



                //feature points
                foreach (KeyValuePair<string, Vector3> entry in dict_features[pos_shape])
                {
                    string label = entry.Key;
                    Vector3 v    = entry.Value;
                    featurePoints[counterFeatPointsArray]     = v.x; ;
                    featurePoints[counterFeatPointsArray + 1] = v.y; ;
                    featurePoints[counterFeatPointsArray + 2] = v.z; ;
                    names.Add(label);
                    counterFeatPointsArray = counterFeatPointsArray + 3;
                }




                // Each Unity Color contributes its float r, g and b, widened to double and written
                // in that order. The counter runs on across shapes like the other counters.
                Color[] current_color_array = color_array[pos_shape];
                for (int i = 0; i < current_color_array.Count(); i++)
                {

                    var g = current_color_array[i].g;
                    var b = current_color_array[i].b;
                    var r = current_color_array[i].r;
                    outputColors[counterColorArray] = r;
                    outputColors[counterColorArray+1] = g;
                    outputColors[counterColorArray+2] = b;
                    counterColorArray = counterColorArray + 3;
                }


                //add info
                nbCountTable[pos_shape * 4] = points.Count();
                // The color count recorded in the fourth slot is the length of this shape's color
                // array, which need not equal its point count.
                nbCountTable[pos_shape * 4+1] = outputTriangles_array[pos_shape].Count();
                nbCountTable[pos_shape * 4+2] = dict_features[pos_shape].Count() ;
                nbCountTable[pos_shape * 4+3] = current_color_array.Count();
            }

            // Same suffix rule as gtkMeshOSHReader5, extended with Power_fabOrder and
            // Flex_fabOrder; any other value is reported as "Libre".
            if (cle == GtkMeshOSHAlgorithm.cle_enum.Demo)
            {
                names.Add("Demo");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.None)
            {
                names.Add("None");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Modele)
            {
                names.Add("Modele");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Power)
            {
                names.Add("Power");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Flex)
            {
                names.Add("Flex");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Power_fabOrder)
            {
                names.Add("Power_fabOrder");
            }
            else if (cle == GtkMeshOSHAlgorithm.cle_enum.Flex_fabOrder)
            {
                names.Add("Flex_fabOrder");
            }
            else
            {
                names.Add("Libre");
            }


            // Labels from all shapes are followed by exactly one key name, so the key is always
            // the last comma field.
            string all_names = string.Join(",", names.ToArray());
            return all_names;

        }

        /// <summary>
        /// Rebuilds a g3 mesh from flat arrays and writes it as an OSH file under the given
        /// application name. Only vertex positions are stored, since normals, colors and UVs are
        /// disabled in the mesh.
        /// </summary>
        public static void gtkMeshOSHWriter(string fname, string aname, ref bool unitySystem, double[] inputPoints, int[] inputTriangles)
        {
            DMesh3 mesh = new DMesh3(true, /*vertices*/
                                      false,/*normals*/
                                      false,/*colors*/
                                      false /*uv's*/);

            // Vertices are appended in array order, so on this fresh mesh vertex k comes from
            // inputPoints[3k..3k+2]. The array length is expected to be a multiple of 3, otherwise
            // the last step reads past its end.
            for (int i = 0; i < inputPoints.Count(); i = i + 3)
            {
                Vector3d v      = new Vector3d(inputPoints[i], inputPoints[i+1], inputPoints[i+2]);
                NewVertexInfo p = new NewVertexInfo { v = v };
                mesh.AppendVertex(p);
            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                // Each consecutive triple of indices forms one triangle that refers to the vertex
                // order above. The indices are used as given, so they must be zero-based into the
                // point triplets.
                mesh.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2]);
            }


            // All settings are applied before Update, which performs the write.
            gtkMeshOSHWriter writer = new gtkMeshOSHWriter();
            writer.SetInput(mesh);
            writer.SetFileName(fname);
            writer.SetApplicationName(aname);
            // The ref flag is only read here and passed on to the writer.
            writer.SetUnityCoordinateSystem(unitySystem);

            writer.Update();

        }


        /// <summary>
        /// Like gtkMeshOSHWriter, and also attaches labelled feature points parsed from a flat
        /// x,y,z array and a comma-separated label string.
        /// </summary>
        public static void gtkMeshOSHWriter2(string fname, string aname, ref bool unitySystem, double[] inputPoints, int[] inputTriangles, double[] fPoints, string fLabels)
        {
            Console.WriteLine(" - unitySystem = "+unitySystem);

            DMesh3 mesh = new DMesh3(true, /*vertices*/
                                      false,/*normals*/
                                      false,/*colors*/
                                      false /*uv's*/);

            for (int i = 0; i < inputPoints.Count(); i = i + 3)
            {
                Vector3d v = new Vector3d(inputPoints[i], inputPoints[i + 1], inputPoints[i + 2]);
                NewVertexInfo p = new NewVertexInfo { v = v };
                mesh.AppendVertex(p);
            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                mesh.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2]);
            }

            // Stays null, so no features are handed on, unless the labels and point triplets line
            // up one to one.
            Dictionary<string, Vector3> featurePointsDict = null;
            // Split on a non-null string returns at least one element, so an empty fLabels still
            // gives one empty label, and the count match below does the real filtering. A null
            // fLabels throws here.
            var featLabels = fLabels.Split(',').ToList();
            if (featLabels.Count > 0)
            {
                // With "A,B" and six doubles the counts match (2 == 6/3), and A gets the first
                // triplet and B the second. With "" and no points the check fails (1 != 0) and no
                // dictionary is built.
                if (fPoints != null && featLabels.Count == fPoints.Count() / 3)
                {
                    featurePointsDict = new Dictionary<string, Vector3>();
                    int i = 0;
                    for (int j = 0; j < fPoints.Count(); j = j + 3)
                    {
                        Vector3 featPt = new Vector3((float)fPoints[j],
                                                    (float)fPoints[j + 1],
                                                    (float)fPoints[j + 2]);
                        String label = featLabels[i];
                        // A repeated label makes Dictionary.Add throw ArgumentException before the
                        // writer is created, so no file is written. Coordinates are narrowed from
                        // double to float.
                        featurePointsDict.Add(label, featPt);
                        i++;
                    }
                }
            }

            // The writer receives either the full dictionary or null.
            gtkMeshOSHWriter writer = new gtkMeshOSHWriter();
            writer.SetInput(mesh);
            writer.SetFileName(fname);
            writer.SetApplicationName(aname);
            writer.SetUnityCoordinateSystem(false);
            writer.SetFeaturePoints(featurePointsDict);

            writer.Update();

        }




        /// <summary>
        /// Like gtkMeshOSHWriter2, and also stores a key chosen from a name string.
        /// </summary>
        public static void gtkMeshOSHWriter4(string fname, string aname, ref bool unitySystem, string key, double[] inputPoints, int[] inputTriangles, double[] fPoints, string fLabels)
        {
            DMesh3 mesh = new DMesh3(true, /*vertices*/
                                      false,/*normals*/
                                      false,/*colors*/
                                      false /*uv's*/);

            for (int i = 0; i < inputPoints.Count(); i = i + 3)
            {
                Vector3d v = new Vector3d(inputPoints[i], inputPoints[i + 1], inputPoints[i + 2]);
                NewVertexInfo p = new NewVertexInfo { v = v };
                mesh.AppendVertex(p);
            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                mesh.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2]);
            }

            Dictionary<string, Vector3> featurePointsDict = null;
            var featLabels = fLabels.Split(',').ToList();
            if (featLabels.Count > 0)
            {
                if (fPoints != null && featLabels.Count == fPoints.Count() / 3)
                {
                    featurePointsDict = new Dictionary<string, Vector3>();
                    int i = 0;
                    for (int j = 0; j < fPoints.Count(); j = j + 3)
                    {
                        Vector3 featPt = new Vector3((float)fPoints[j], 
                                                    (float)fPoints[j + 1],
                                                    (float)fPoints[j + 2]);
                        String label = featLabels[i];
                        featurePointsDict.Add(label,featPt);
                        i++;
                    }
                }
            }

            GtkMeshOSHAlgorithm.cle_enum cle_passing;
            // Matching is exact and case-sensitive against the names the readers append; any other
            // string, including "demo", maps to None.
            if (key == "Demo")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Demo;
            }
            else if(key=="Libre")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Libre;
            }
            else if (key == "Modele")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Modele;
            }
            else if (key == "Flex")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Flex;
            }
            else if (key == "Power")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Power;
            }
            else
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.None;
            }

            // The key is set together with the other settings before Update writes the file.
            gtkMeshOSHWriter writer = new gtkMeshOSHWriter();
            writer.SetInput(mesh);
            writer.SetFileName(fname);
            writer.SetApplicationName(aname);
            writer.SetUnityCoordinateSystem(false);
            writer.SetFeaturePoints(featurePointsDict);
            writer.SetKey( cle_passing);

            writer.Update();

        }



        /// <summary>
        /// Like gtkMeshOSHWriter4, and also passes a shape type string to the writer.
        /// </summary>
        public static void gtkMeshOSHWriter5(string fname, string aname, ref bool unitySystem, string key, double[] inputPoints, int[] inputTriangles, double[] fPoints, string fLabels, string shapeType)
        {

            Console.WriteLine("!!!! gtkMeshOSHWriter 5 !!!");
            Console.WriteLine(" - fname = "+shapeType);
            DMesh3 mesh = new DMesh3(true, /*vertices*/
                                      false,/*normals*/
                                      false,/*colors*/
                                      false /*uv's*/);

            for (int i = 0; i < inputPoints.Count(); i = i + 3)
            {
                Vector3d v = new Vector3d(inputPoints[i], inputPoints[i + 1], inputPoints[i + 2]);
                NewVertexInfo p = new NewVertexInfo { v = v };
                mesh.AppendVertex(p);
            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                mesh.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2]);
            }

            Dictionary<string, Vector3> featurePointsDict = null;
            var featLabels = fLabels.Split(',').ToList();
            if (featLabels.Count > 0)
            {
                if (fPoints != null && featLabels.Count == fPoints.Count() / 3)
                {
                    featurePointsDict = new Dictionary<string, Vector3>();
                    int i = 0;
                    for (int j = 0; j < fPoints.Count(); j = j + 3)
                    {
                        Vector3 featPt = new Vector3((float)fPoints[j],
                                                    (float)fPoints[j + 1],
                                                    (float)fPoints[j + 2]);
                        String label = featLabels[i];
                        featurePointsDict.Add(label, featPt);
                        i++;
                    }
                }
            }

            GtkMeshOSHAlgorithm.cle_enum cle_passing;
            if (key == "Demo")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Demo;
            }
            else if (key == "Libre")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Libre;
            }
            else if (key == "Modele")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Modele;
            }
            else if (key == "Flex")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Flex;
            }
            else if (key == "Power")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Power;
            }
            else
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.None;
            }

            gtkMeshOSHWriter writer = new gtkMeshOSHWriter();
            writer.SetInput(mesh);
            writer.SetFileName(fname);
            writer.SetApplicationName(aname);
            writer.SetUnityCoordinateSystem(false);
            writer.SetFeaturePoints(featurePointsDict);
            writer.SetKey(cle_passing);
            // The shape type is passed through unchanged, with no validation here.
            writer.SetShapeType(shapeType);
            writer.Update();

        }

        /// <summary>
        /// Like gtkMeshOSHWriter5, and also attaches per-vertex colors given as flat r,g,b doubles,
        /// which is the layout gtkMeshOSHReader6 returns.
        /// </summary>
        public static void gtkMeshOSHWriter6(string fname, string aname, ref bool unitySystem, string key, double[] inputPoints, int[] inputTriangles,double[] inputColors, double[] fPoints, string fLabels, string shapeType)
        {
            DMesh3 mesh = new DMesh3(true, /*vertices*/
                                      false,/*normals*/
                                      false,/*colors*/
                                      false /*uv's*/);

            for (int i = 0; i < inputPoints.Count(); i = i + 3)
            {
                Vector3d v = new Vector3d(inputPoints[i], inputPoints[i + 1], inputPoints[i + 2]);
                NewVertexInfo p = new NewVertexInfo { v = v };
                mesh.AppendVertex(p);
            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                mesh.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2]);
            }

            Dictionary<string, Vector3> featurePointsDict = null;
            var featLabels = fLabels.Split(',').ToList();
            if (featLabels.Count > 0)
            {
                if (fPoints != null && featLabels.Count == fPoints.Count() / 3)
                {
                    featurePointsDict = new Dictionary<string, Vector3>();
                    int i = 0;
                    for (int j = 0; j < fPoints.Count(); j = j + 3)
                    {
                        Vector3 featPt = new Vector3((float)fPoints[j],
                                                    (float)fPoints[j + 1],
                                                    (float)fPoints[j + 2]);
                        String label = featLabels[i];
                        featurePointsDict.Add(label, featPt);
                        i++;
                    }
                }
            }

            //input Vertex color
            Color[] colors = null;
            // Colors are built only when the array holds more than one value, so an empty array
            // leaves colors null. The count is truncated: 7 values give 2 colors and the seventh
            // value is ignored. A null inputColors throws here.
            if (inputColors.Count() > 1)
            {
                int nbCol = inputColors.Count()/3;
                colors = new Color[nbCol];
                int j = 0;
                for (int i = 0; i < nbCol; i++)
                {  
                    // The three-argument Unity Color constructor sets alpha to 1, and each channel
                    // is narrowed to float.
                    Color col = new Color((float)inputColors[j], (float)inputColors[j + 1], (float)inputColors[j + 2]);
                    colors[i] = col;
                    j = j + 3;
                }
            }


            // Same exact, case-sensitive name-to-key mapping as gtkMeshOSHWriter4, with None for
            // anything unrecognised.
            GtkMeshOSHAlgorithm.cle_enum cle_passing;
            if (key == "Demo")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Demo;
            }
            else if (key == "Libre")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Libre;
            }
            else if (key == "Modele")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Modele;
            }
            else if (key == "Flex")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Flex;
            }
            else if (key == "Power")
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.Power;
            }
            else
            {
                cle_passing = GtkMeshOSHAlgorithm.cle_enum.None;
            }

            gtkMeshOSHWriter writer = new gtkMeshOSHWriter();
            writer.SetInput(mesh);
            writer.SetFileName(fname);
            writer.SetApplicationName(aname);
            writer.SetUnityCoordinateSystem(false);
            writer.SetFeaturePoints(featurePointsDict);
            writer.SetKey(cle_passing);
            writer.SetShapeType(shapeType);
            // Colors are assigned through the property before Update and remain null when fewer
            // than two values were supplied.
            writer.Colors = colors;
            writer.Update();

        }




    }
}

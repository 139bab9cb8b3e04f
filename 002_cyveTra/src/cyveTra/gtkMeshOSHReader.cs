using System.Collections.Generic;
using System.IO;
using g3;
using UnityEngine;

namespace cyveTra
{
    public class gtkMeshOSHReader {

        private bool UnityCoordinateSystem;
        private Vector3[][] points;
        private int[][] triangles;
        private Color[][] colorPoints;
        private Dictionary<string, Vector3>[] FeaturePoints;
        private string[] nameMesh;

        /// <summary>
        /// new mesh ===> lecture multiple et sepeparation des mesh
        /// </summary>
        public int Update()
        {
            // Returns -1 with no state changed when no file name is set; 0 otherwise.
            if (string.IsNullOrEmpty(FileName))
            {
                return -1;
            }
            // Static flag, so it must be set before reading and applies to every reader.
            GtkMeshOSHAlgorithm._modifRepereUnity = UnityCoordinateSystem;
            System.Console.WriteLine("this.FileName = " + FileName);
            string extFilename = Path.GetExtension(FileName);
            // Only all-lower or all-upper case extensions take the 3MF path; others are read as
            // OSH.
            if (extFilename.Contains("3mf") || extFilename.Contains("3MF"))
            {
                Vector2[][] UVs;
                byte[][] propPoints;
                int[] PatchVertices;
                int[] PatchTopologies;
                Color[][] colPoints;
                string[] nameMesh;
                bool hasError = false;

                System.Console.WriteLine(" - READ 3MF file 0 ");
                GtkMeshOSHAlgorithm.Read3MFMultiple(FileName, out points, out triangles, out UVs, out propPoints, out PatchVertices, out PatchTopologies, out colPoints, out nameMesh, hasError);
                System.Console.WriteLine(" - READ 3MF file 1 ");
            }
            else
            {
                System.Console.WriteLine(" - READ OSH file 0 ");
                Key = GtkMeshOSHAlgorithm.ReadMultipleWithValueKey(FileName, out points, out triangles, out colorPoints,
                    out FeaturePoints, out nameMesh, (short)(-8021));
                System.Console.WriteLine(" - READ OSH file 1 ");

            }
            // Replaces any name given through SetApplicationName with the one left by the last
            // read.
            ApplicationName = GtkMeshOSHAlgorithm._appName;
            return 0;
        }

        public DMesh3 GetOutput()
        {
            return new DMesh3();
        }

        public void SetFileName(string path)
        {
            FileName = path;
        }
        public void SetApplicationName(string name)
        {
            ApplicationName = name;
        }
        /// <summary>
        /// Throws unless an OSH read has filled FeaturePoints; returns only the first mesh's
        /// points.
        /// </summary>
        public Dictionary<string, Vector3> GetFeaturePoints()
        {
            return FeaturePoints[0];
        }

        public void SetUnityCoordinateSystem(bool useCoordSystem)
        {
            UnityCoordinateSystem = useCoordSystem;
        }
        public GtkMeshOSHAlgorithm.cle_enum GetKey ()
        {
            return Key;
        }
        private string ApplicationName = "";
        private string FileName = "";
        /// <summary>
        /// Stays Libre until an OSH read; a 3MF read leaves it unchanged.
        /// </summary>
        private GtkMeshOSHAlgorithm.cle_enum Key = GtkMeshOSHAlgorithm.cle_enum.Libre;
    }
}

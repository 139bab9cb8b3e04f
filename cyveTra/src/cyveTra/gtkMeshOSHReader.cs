/*
 * Reads a mesh file into per-mesh arrays and exposes the first mesh. Callers set the file name
 * (and optionally the coordinate flag) first. They then call Update, which picks the 3MF reader or
 * the other reader by extension. Only after that do they read results through GetOutput,
 * GetFeaturePoints or GetKey. Update writes a static flag on GtkMeshOSHAlgorithm, which every
 * reader instance shares.
 */
using System.Collections.Generic;
using System.IO;
using g3;
using UnityEngine;

namespace cyveTra
{
    public class gtkMeshOSHReader {

        private bool UnityCoordinateSystem;
        /// <summary>
        /// Parallel arrays with one slot per mesh read by Update; GetOutput and GetFeaturePoints
        /// use slot 0 only.
        /// </summary>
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
            // With no file name it returns -1 and keeps any earlier results.
            if (string.IsNullOrEmpty(FileName))
            {
                return -1;
            }
            // This is a static setting, so it must be set before the read, and it affects other
            // reader instances too.
            GtkMeshOSHAlgorithm._modifRepereUnity = UnityCoordinateSystem;
            System.Console.WriteLine("this.FileName = " + FileName);
            string extFilename = Path.GetExtension(FileName);
            // The extension test matches only all-lower or all-upper case: "a.3MF" takes this
            // branch, while "a.3Mf" goes to the other reader.
            if (extFilename.Contains("3mf") || extFilename.Contains("3MF"))
            {
                Vector2[][] UVs;
                byte[][] propPoints;
                int[] PatchVertices;
                int[] PatchTopologies;
                bool hasError = false;

                System.Console.WriteLine(" - READ 3MF file 0 ");
                GtkMeshOSHAlgorithm.Read3MFMultiple(FileName, out points, out triangles, out UVs, out propPoints, out PatchVertices, out PatchTopologies, out colorPoints, out nameMesh, hasError);
                // A 3MF file holds no feature points: one empty set per mesh read.
                FeaturePoints = new Dictionary<string, Vector3>[points.Length];
                for (int i = 0; i < points.Length; i++) FeaturePoints[i] = new Dictionary<string, Vector3>();
                System.Console.WriteLine(" - READ 3MF file 1 ");
            }
            else
            {
                System.Console.WriteLine(" - READ OSH file 0 ");
                // Key is set only on this path, so after a 3MF read it keeps its previous value.
                Key = GtkMeshOSHAlgorithm.ReadMultipleWithValueKey(FileName, out points, out triangles, out colorPoints,
                    out FeaturePoints, out nameMesh, (short)(-8021));
                System.Console.WriteLine(" - READ OSH file 1 ");

            }
            // This replaces any name passed to SetApplicationName.
            ApplicationName = GtkMeshOSHAlgorithm._appName;
            return 0;
        }

        /// <summary>
        /// The first mesh that Update read; an empty mesh when it read none.
        /// </summary>
        public DMesh3 GetOutput()
        {
            DMesh3 mesh = new DMesh3();
            if (points == null || points.Length == 0) return mesh;
            foreach (Vector3 p in points[0]) mesh.AppendVertex(new NewVertexInfo { v = new Vector3d(p.x, p.y, p.z) });
            // Triangles are flat index triples that refer to the vertices appended above, in the
            // same order.
            for (int i = 0; i < triangles[0].Length; i += 3) mesh.AppendTriangle(triangles[0][i], triangles[0][i + 1], triangles[0][i + 2]);
            return mesh;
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
        /// Throws unless a read has found a mesh; returns only the first mesh's points (none for
        /// 3MF).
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
        /// Stays Libre until a non-3MF read sets it.
        /// </summary>
        private GtkMeshOSHAlgorithm.cle_enum Key = GtkMeshOSHAlgorithm.cle_enum.Libre;
    }
}

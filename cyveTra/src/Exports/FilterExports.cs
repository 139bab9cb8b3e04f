/*
 * Converts flat mesh arrays (x,y,z per vertex, three vertex indices per triangle) into g3 or Unity
 * vector structures and passes them to geometry routines. DoResurface and DoResurfaceSelection
 * build a DMesh3 and drive gtkFiltersCore.ResurfaceAlgorithm through SetInput,
 * SetTargetEdgeLength, optionally SetSelection, then Update and GetOutput. They then flatten the
 * resulting mesh back into arrays.
 */
using g3;
using System;
using System.Linq;
using Vector = UnityEngine.Vector3;

namespace Exports
{
    public class FilterExports
    {
		/// <summary>
		/// Copies inPoints and contourPoints into UnityEngine Vector3 arrays, narrowing each
		/// coordinate from double to float. Both inputs are read as whole X,Y,Z triples, so their
		/// lengths must be multiples of three.
		/// </summary>
		public static void gtkMeshLattices(double[] inPoints, int[] inTriangles, double[] contourPoints, out double[] outPoints, out int[] outTriangles )
		{
			Console.WriteLine("---- gtkMeshLattices ----");

			//Convert Points to Vector3
			int inputPointSize = inPoints.Length;
			int inputTriangleSize = inTriangles.Length;
			Vector[] pointsVector = new Vector[(int)(inputPointSize / 3)];
			for (int i = 0; i < inputPointSize; i += 3)
			{
				pointsVector[(int)(i / 3)] = new Vector((float)inPoints[i], (float)inPoints[i + 1], (float)inPoints[i + 2]);
			}

			// Convert the Contour Points to VEctor3
			Vector[] contourPointsVector = new Vector[(int)(contourPoints.Length / 3)];
			for (int i = 0; i < contourPoints.Length; i += 3)
			{
				contourPointsVector[(int)(i / 3)] = new Vector((float)contourPoints[i], (float)contourPoints[i + 1], (float)contourPoints[i + 2]);
			}

			outPoints = new double[2];
			outTriangles = new int[2];
		}

		

		public static void DoResurface(double[] inputPoints, int[] inputTriangles, ref double TargetEdgeLength, out double[] outputPoints, out int[] outputTriangles)
        {

            // Create a DMesh to deal with
            DMesh3 m = new DMesh3(true, false, false, false);

            // Vertices are appended in input order, so in a fresh mesh their ids equal the input
            // indices i / 3 that the triangle indices below refer to.
            for (int i = 0; i < inputPoints.Count(); i = i + 3)
            {
                g3.Vector3d v = new g3.Vector3d((inputPoints[i]), (inputPoints[i + 1]), (inputPoints[i + 2]));
                NewVertexInfo vertex = new NewVertexInfo() { v = v };
                m.AppendVertex(vertex);

            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                // Each triangle gets group id -1, and its three indices must name vertices
                // appended above.
                m.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2], -1);
            }

            Console.WriteLine("Procces Preparation");

            // Create algorithm
            gtkFiltersCore.ResurfaceAlgorithm algoRef = new gtkFiltersCore.ResurfaceAlgorithm();
            // The algorithm is configured, then run by Update, and only then asked for its output;
            // this method only reads TargetEdgeLength.
            algoRef.SetInput(m);
            algoRef.SetTargetEdgeLength(TargetEdgeLength);

            // Update Process
            algoRef.Update();

            // Get Output
            m = algoRef.GetOutput();

            // Produce the new arrays
            int outputVertexCount = m.VerticesBuffer.Length;
            int outputTrianglesCount = m.TrianglesBuffer.Length;

            // The output arrays take the lengths of the mesh's underlying vertex and triangle
            // buffers and are copied element for element, three doubles per vertex slot and three
            // ints per triangle slot.
            outputPoints = new double[outputVertexCount];
            outputTriangles = new int[outputTrianglesCount];

            for (int i = 0; i < outputVertexCount; i++)
            {
                outputPoints[i] = m.VerticesBuffer[i];
            }
            for (int i = 0; i < outputTrianglesCount; i++)
            {
                outputTriangles[i] = m.TrianglesBuffer[i];
            }
            Console.WriteLine("Procces Done");

        }

        public static void DoResurfaceSelection(double[] inputPoints, int[] inputTriangles, int[] inputSelection, ref double TargetEdgeLength, out double[] outputPoints,out int[] outputTriangles) {

            // Create a DMesh to deal with
            DMesh3 m = new DMesh3(true, false, false, false);

            for (int i = 0; i < inputPoints.Count(); i = i+3)
            {
                g3.Vector3d v = new g3.Vector3d((inputPoints[i]), (inputPoints[i + 1]), (inputPoints[i + 2]));
                NewVertexInfo vertex = new NewVertexInfo() { v = v };
                m.AppendVertex(vertex);

            }
            for (int i = 0; i < inputTriangles.Count(); i = i + 3)
            {
                m.AppendTriangle(inputTriangles[i], inputTriangles[i + 1], inputTriangles[i + 2],-1);
            }

            // The selection is copied into a new array, so the algorithm receives this copy rather
            // than the caller's array.
            int[] selectionTriangles = new int[inputSelection.Count()];
            for (int i = 0; i < inputSelection.Count(); i++)
            {
                selectionTriangles[i] = inputSelection[i];
            }

            Console.WriteLine("Procces Preparation");

            // Create algorithm
            gtkFiltersCore.ResurfaceAlgorithm algoRef = new gtkFiltersCore.ResurfaceAlgorithm();
            algoRef.SetInput(m);
            algoRef.SetTargetEdgeLength(TargetEdgeLength);
            algoRef.SetSelection(selectionTriangles);

            // Update Process
            algoRef.Update();

            // Get Output 
            m = algoRef.GetOutput();

            // Produce the new arrays 
            int outputVertexCount = m.VertexCount;
            // Output is sized from VertexCount and TriangleCount, so 100 vertices and 50 triangles
            // give 300 doubles and 150 ints.
            int outputTrianglesCount = m.TriangleCount;

            outputPoints = new double[outputVertexCount * 3];
            outputTriangles = new int[outputTrianglesCount * 3];

            for (int i = 0; i < outputVertexCount; i++)
            {
                // Reads vertex ids 0 to VertexCount - 1 and writes X, Y and Z at index i * 3 + j.
                g3.Vector3d v = m.GetVertex(i);
                for (int j = 0; j < 3; j++) {
                    int index = i * 3 + j;
                    outputPoints[index] = v[j];
                }
            }           
            int outputTrianglesCounter = 0;
            // Triangles() yields each triangle's three vertex ids, which are written in
            // enumeration order at outputTrianglesCounter * 3 + j.
            foreach (Index3i triangles in m.Triangles()) {
                for (int j = 0; j < 3; j++) {
                    int index = outputTrianglesCounter * 3 + j;
                    outputTriangles[index] = triangles.array[j];
                }
                outputTrianglesCounter += 1;
            }

            Console.WriteLine("Procces Done");

        }



    }
}

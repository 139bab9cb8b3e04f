/*
 * Exports a mesh to a file through GtkMeshOSHAlgorithm. Callers fill the writer with setters,
 * where SetInput flattens a g3 DMesh3 into Unity vertex and triangle-index arrays, and then call
 * Update. Update copies the application name and coordinate flag into GtkMeshOSHAlgorithm's static
 * state and picks the OBJ exporter or Write by file extension.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;
using g3;

namespace cyveTra {
	public class gtkMeshOSHWriter {
		private string ApplicationName = "";
		private string FileName = "";
		private bool UnityCoordinateSystem;

        private Dictionary<string, Vector3> FeaturePoints = new Dictionary<string, Vector3>();
		
		private string ShapeType = "indefini";
		
		public GtkMeshOSHAlgorithm.cle_enum Key;
		
		private Vector3[] Points = null;
		private int[] Triangles = null;
		public Color[] Colors = null;
		
		//-------------------------------------------------------------------------
		/// <summary>
		/// Calculez la sortie de ce nœud et propagez-la vers le graphique en aval.
		/// </summary>
		/// <returns>
		///  0 si tout se passe bien.
		/// -1 en cas de problèmes lors de l'acquisition des données d'entrée.
		/// </returns>
		//=========================================================================
		public int Update() {
			// Returns -1 before touching any static state, so nothing is written when no path was
			// set.
			if (String.IsNullOrEmpty(FileName)) return -1;

			GtkMeshOSHAlgorithm.Set_App_Name(ApplicationName);
            
            // These static fields are shared by every writer, so they are assigned just before
            // exporting to carry this instance's settings.
            GtkMeshOSHAlgorithm._modifRepereUnity = this.UnityCoordinateSystem;
            
            Vector2[] UVs = null;

            byte[] EmbeddedPhoto = null;
            string Epaisseurs = null;
            
			string ext = Path.GetExtension(FileName);
            // The test is case-sensitive on two spellings: ".obj" and ".OBJ" take the OBJ branch,
            // while ".Obj" goes to Write.
            if (ext.Contains("obj") || ext.Contains("OBJ")) {
                GtkMeshOSHAlgorithm.exportOBJ(FileName, Points, Triangles, Colors);
            } else {
                GtkMeshOSHAlgorithm.Write(FileName, Points, Triangles, Colors, FeaturePoints, UVs, EmbeddedPhoto, Epaisseurs, ShapeType, null, true, Key, "");
            }
            
			return 0;
		}
		//=========================================================================
		public void SetInput(DMesh3 input) {
			// Null or vertex-less input returns early and keeps any arrays from an earlier call.
			if (input == null) return;
			if (input.VertexCount == 0) return;
			
			int nbPoints = input.VertexCount;
			int nbFaces = input.TriangleCount;

			this.Points = new Vector3[nbPoints];

			this.Triangles = new int[nbFaces*3];
			
			// Les points
			for (int i = 0; i < input.VertexCount; ++i) {
				Vector3d v = input.GetVertex(i);
				this.Points[i].x = (float)v.x;
				this.Points[i].y = (float)v.y;
				this.Points[i].z = (float)v.z;
			}
			
			// Les faces
			int k = 0;
			foreach (Index3i indices in input.Triangles()) {
				for (int j = 0; j < 3; ++j) {
					// Triangle k fills slots 3k to 3k+2, so the third triangle (k = 2) lands in
					// indices 6, 7 and 8.
					int index = k * 3 + j;
					this.Triangles[index] = indices.array[j];
				}
				k++;
			}
		}
		//=========================================================================
		public void SetFileName(string path) {
			this.FileName = path;
		}
		//=========================================================================
		public void SetApplicationName(string name) {
			this.ApplicationName = name;
		}
		//=========================================================================
		public void SetUnityCoordinateSystem(bool useCoordSystem) {
			this.UnityCoordinateSystem = useCoordSystem;
		}
		//=========================================================================
		public void SetFeaturePoints(Dictionary<string, Vector3> dico) {
			if (dico != null) {
				// A copy, so later changes to the caller's dictionary leave the export unchanged;
				// null keeps the current points.
				this.FeaturePoints = new Dictionary<string, Vector3>(dico);
			}
		}
		//=========================================================================
		public void SetKey(GtkMeshOSHAlgorithm.cle_enum k) {
			this.Key = k;
		}
        //=========================================================================
        public void SetShapeType(string name) {
            this.ShapeType = name;
        }
    }
}

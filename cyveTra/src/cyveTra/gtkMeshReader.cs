using System;
using System.Collections.Generic;
using UnityEngine;
using g3;

namespace cyveTra {
	public class gtkMeshReader {
		private string FileName = "";
		private DMesh3 Output = null;

		//-------------------------------------------------------------------------
		/// <summary>
		/// Calculez la sortie de ce nœud et propagez-la vers le graphique en aval.
		/// </summary>
		/// <returns>
		/// 0 si tout se passe bien.
		/// -1 en cas de problèmes lors de l'acquisition des données d'entrée.
		/// -2 problème lors de la lecture du fichier d'entrée : type non géré par exemple
		/// -3 Le fichier peut être lu mais est vide
		/// </returns>
		//=========================================================================
		public int Update() {
			if (String.IsNullOrEmpty(FileName)) return -1;
			
			DMesh3Builder builder = new DMesh3Builder();
			StandardMeshReader reader = new StandardMeshReader(true);
			reader.MeshBuilder = builder;
			
			ReadOptions options = new ReadOptions();
			IOReadResult readResult = reader.Read(FileName, options);

			// Any nonzero read code maps to -2, and Output keeps its previous value.
			if (readResult.code!=0) {
				return -2;
			}
			
			List<DMesh3> meshes = builder.Meshes;
			if (meshes.Count == 0) return -3;
                        
			// Only the first mesh read is kept; any further meshes in the file are ignored.
			this.Output = new DMesh3(meshes[0], false, true, true, true);
			
			return 0;
		}
		//=========================================================================
		public DMesh3 GetOutput() {
			return this.Output;
		}
		//=========================================================================
		public void SetFileName(string path) {
			this.FileName = path;
		}
	}
}

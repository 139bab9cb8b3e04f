/*
 * Decodes mesh data into Unity vertex, triangle, colour, UV and texture arrays from three sources:
 * a versioned container format, binary or text STL, and OBJ text. The container readers call
 * ReadHeader to get the version and mesh count, then hand off to a decoder for that version. Older
 * versions are read in sequence, with one offset moved forward through the block, colour, name,
 * string and UV readers. Every reader stores the size of its input in the shared static
 * nb_octets_forme_lue. The OBJ readers scan lines into token buffers that are reused from line to
 * line, and _modifRepereUnity decides whether positions get their axes swapped and triangle
 * winding reversed.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using App.Encoding;

public static partial class MeshCodec {

	#region lecture OpenScad 5 avec CLE couleur

	/// <summary>
	/// Reads every mesh in a container into parallel arrays indexed by mesh, one slot per mesh
	/// counted by the header. It also returns the decoded instances when their count matches the
	/// one the header text announces. plus_de_2_Gio is set only when instances were expected but
	/// could not be matched.
	/// </summary>
	private static cle_enum ReadAllLayers(byte[] ct, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT,
										 out Vector2[][] UVS_OUT,
										 out byte[][] TEXTURES_OUT, out int[] width_out, out int[] height_out, bool TexToColors,
										 out string[] nom_mesh_OUT,
										 out string type_out_entier, out string password_out_chiffre, out osh_instance[] liste_instances_OUT, out bool plus_de_2_Gio, short CLE = 0) {

		// Starting values that the branches below keep unless the instance check replaces them.
		liste_instances_OUT = null;
		plus_de_2_Gio = false;

		short CLE_intern = CLE;

		nb_octets_forme_lue = ct.Length;

		bool lecture_complete;
		cle_enum OUT_CLE;
		int nb_couleurs = 0;
		int longueur_dico = 0;
		int offset = 0;
		int nb_matrices = 0;
		bool has_tansform = true;
		int indice_debut = 0;
		bool volume_mesh;
		int cle_corr = -1;
		int version_OSH;
		int nb_mesh;

		// ReadHeader returns the format version, and the values it fills by ref carry over into
		// DecodeBlock. The offset is shared by ref with every later reader, so each one continues
		// from where the previous one stopped.
		version_OSH = ReadHeader(ref ct, out password_out_chiffre, ref nb_couleurs, ref longueur_dico, ref offset, ref nb_matrices,
						ref has_tansform, ref indice_debut, out volume_mesh, out cle_corr, out nb_mesh);

		int indice_osh8;
		// A version 8 section can be found even when the header reports another version, and then
		// its index replaces indice_debut as the starting point.
		bool is_osh8 = FindOsh8Header(ct, nb_matrices, version_OSH, out indice_osh8);

		if(version_OSH == 8 | is_osh8) {
			bool has_instances;
			cle_enum cle_lue = ReadAllSections(ref ct, is_osh8 ? indice_osh8 : indice_debut, nb_mesh, CLE_intern, TexToColors,
				out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURES_OUT,
				out width_out, out height_out, out nom_mesh_OUT, out type_out_entier, out liste_instances_OUT, out has_instances);

			// The expected count is the integer at the end of password_out_chiffre. Example: if
			// the text ends in 3 and three instances were decoded, they are kept. If two were
			// decoded, the list is dropped and plus_de_2_Gio is set. If the ending gives zero or
			// less, the list is dropped without setting the flag.
			if(has_instances) {
				int nb_attendu = ParseTrailingInteger(password_out_chiffre);
				if(nb_attendu <= 0) {
					liste_instances_OUT = null;
				} else if(liste_instances_OUT == null || liste_instances_OUT.Length != nb_attendu) {
					liste_instances_OUT = null;
					plus_de_2_Gio = true;
				}
			} else {
				liste_instances_OUT = null;
			}
			return cle_lue;
		}

		// Version 7 is decoded as a whole file, and its instances go through the same count check
		// as version 8.
		if(version_OSH == 7) {
			bool has_instances;
			cle_enum cle_lue = DecodeFileSafely(ref ct, indice_debut, nb_mesh, CLE_intern, volume_mesh, TexToColors,
				out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURES_OUT,
				out width_out, out height_out, out nom_mesh_OUT, out type_out_entier, out liste_instances_OUT, out has_instances);

			if(has_instances) {
				int nb_attendu = ParseTrailingInteger(password_out_chiffre);
				if(nb_attendu <= 0) {
					liste_instances_OUT = null;
				} else if(liste_instances_OUT == null || liste_instances_OUT.Length != nb_attendu) {
					liste_instances_OUT = null;
					plus_de_2_Gio = true;
				}
			} else {
				liste_instances_OUT = null;
			}
			return cle_lue;
		}

		// Slot 0 of each array is filled by the version branches below, and slots 1 and up by the
		// section loop.
		VERTICES_OUT = new Vector3[nb_mesh][];
		FACES_OUT = new int[nb_mesh][];
		COULEURS_OUT = new Color[nb_mesh][];
		DICO_OUT = new Dictionary<string, Vector3>[nb_mesh];
		UVS_OUT = new Vector2[nb_mesh][];
		TEXTURES_OUT = new byte[nb_mesh][];
		width_out = new int[nb_mesh];
		height_out = new int[nb_mesh];
		nom_mesh_OUT = new string[nb_mesh];

		if(version_OSH >= 3) {
			try {
				// Decodes the first mesh's positions and faces. lecture_complete reports whether
				// the rest of that mesh's data follows and can be read.
				OUT_CLE = DecodeBlock(ref ct, out VERTICES_OUT[0], out FACES_OUT[0], ref nb_couleurs, ref longueur_dico, ref offset, ref nb_matrices,
							ref has_tansform, ref indice_debut, volume_mesh, CLE_intern, out lecture_complete, version_OSH, cle_corr);

				// The order is colours, names, strings, then UVs, because each reader starts at
				// the offset the previous one left behind.
				if(lecture_complete) {
					COULEURS_OUT[0] = ReadColors(ref ct, true, ref offset, ref nb_couleurs, VERTICES_OUT[0].Length, version_OSH);
					DICO_OUT[0] = ReadNames(ref ct, true, ref offset, ref longueur_dico);
					ReadStrings(ref ct, ref offset, out type_out_entier, out nom_mesh_OUT[0]);

					// UV and texture data are read only from version 5 on, and only when bytes
					// remain. Otherwise they are set to empty arrays and a size of zero.
					if(ct.Length > offset && version_OSH >= 5) {
						ReadUvs(ref ct, ref offset, out UVS_OUT[0], out TEXTURES_OUT[0], out width_out[0], out height_out[0], ref COULEURS_OUT[0], TexToColors, version_OSH);
					} else {
						UVS_OUT[0] = new Vector2[0];
						TEXTURES_OUT[0] = new byte[0];
						width_out[0] = 0;
						height_out[0] = 0;
					}
				} else {
					COULEURS_OUT[0] = new Color[0];
					DICO_OUT[0] = new Dictionary<string, Vector3>(0);
					nom_mesh_OUT[0] = EncodedStringTable.a();
					UVS_OUT[0] = new Vector2[0];
					TEXTURES_OUT[0] = new byte[0];
					width_out[0] = 0;
					height_out[0] = 0;
					type_out_entier = EncodedStringTable.a();
				}
			} catch when(volume_mesh) {
				VERTICES_OUT[0] = new Vector3[0];
				FACES_OUT[0] = new int[0];
				COULEURS_OUT[0] = new Color[0];
				DICO_OUT[0] = new Dictionary<string, Vector3>(0);
				lecture_complete = true;
				OUT_CLE = cle_enum.None;
				nom_mesh_OUT[0] = EncodedStringTable.a();
				UVS_OUT[0] = new Vector2[0];
				TEXTURES_OUT[0] = new byte[0];
				width_out[0] = 0;
				height_out[0] = 0;
				type_out_entier = EncodedStringTable.a();
			}

			// Each further mesh is read in turn from the running offset. Its type string is thrown
			// away because only the first mesh's type is returned.
			for(int i = 1; i < nb_mesh; i++) {
				string type_ignore;
				ReadSection(CLE, ref ct, ref offset, out VERTICES_OUT[i], out FACES_OUT[i], out COULEURS_OUT[i], out DICO_OUT[i],
					out UVS_OUT[i], out TEXTURES_OUT[i], out width_out[i], out height_out[i], TexToColors, out type_ignore, out nom_mesh_OUT[i], version_OSH);
			}

			// Instances are read only after a complete first mesh. TryDeserializeInstances
			// receives the whole buffer and the mesh count.
			if(lecture_complete) {
				int nb_attendu = ParseTrailingInteger(password_out_chiffre);
				if(nb_attendu > 0 && (!TryDeserializeInstances(ct, nb_mesh, out liste_instances_OUT) || liste_instances_OUT == null || liste_instances_OUT.Length != nb_attendu)) {
					liste_instances_OUT = null;
					plus_de_2_Gio = true;
				}
			}
		} else if(version_OSH >= 0) {
			// Versions 0 to 2 are read from decrypted text and hold a single mesh, with no UVs or
			// texture.
			ParseMetadata(ReadEncryptedText(ct), out VERTICES_OUT[0], out FACES_OUT[0], out DICO_OUT[0]);
			// For volume meshes the whole colour array is set to null; otherwise only slot 0 is.
			if(volume_mesh)
				COULEURS_OUT = null;
			else
				COULEURS_OUT[0] = null;
			lecture_complete = true;
			OUT_CLE = cle_enum.Libre;
			nom_mesh_OUT[0] = EncodedStringTable.a();
			UVS_OUT[0] = new Vector2[0];
			TEXTURES_OUT[0] = new byte[0];
			width_out[0] = 0;
			height_out[0] = 0;
			type_out_entier = EncodedStringTable.a();
		} else {
			// A negative version gives empty geometry arrays and key None.
			VERTICES_OUT = new Vector3[0][];
			FACES_OUT = new int[0][];
			COULEURS_OUT = new Color[0][];
			DICO_OUT = new Dictionary<string, Vector3>[0];
			lecture_complete = true;
			OUT_CLE = cle_enum.None;
			nom_mesh_OUT[0] = EncodedStringTable.a();
			UVS_OUT[0] = new Vector2[0];
			TEXTURES_OUT[0] = new byte[0];
			width_out[0] = 0;
			height_out[0] = 0;
			type_out_entier = EncodedStringTable.a();
		}

		return OUT_CLE;
	}

	/// <summary>
	/// Reads only the first mesh of a container into single arrays. Versions 7 and 8 go to their
	/// first-mesh decoders, and older versions follow the same sequence as ReadAllLayers.
	/// </summary>
	public static cle_enum ReadWithValueKey(byte[] BYTES_IN,
			out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT,
			out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT,
			out string nomMaillage, short CLE = 0
		) {
		short CLE_intern = CLE;
		nb_octets_forme_lue = BYTES_IN.Length;

		bool lecture_complete;
		cle_enum OUT_CLE;

		int nb_couleurs = 0;
		int longueur_dico = 0;
		int offset = 0; // obligatoirement mis à 0 !!!!!!!!!!!!!
		int nb_matrices = 0;
		bool has_tansform = true;
		int indice_debut = 0;
		bool volume_mesh;
		int cle_corr = -1;
		string type_out;
		int version_OSH;
		int nb_mesh;

		version_OSH = ReadHeader(ref BYTES_IN, out type_out, ref nb_couleurs, ref longueur_dico, ref offset, ref nb_matrices,
			ref has_tansform, ref indice_debut, out volume_mesh, out cle_corr, out nb_mesh);

		int indice_osh8;
		bool is_osh8 = FindOsh8Header(BYTES_IN, nb_matrices, version_OSH, out indice_osh8);

		// Version 8, or a version 8 section found anywhere in the data, is handed to the
		// first-section reader starting at the matching index.
		if(version_OSH == 8 | is_osh8) {
			return ReadFirstSection(ref BYTES_IN, is_osh8 ? indice_osh8 : indice_debut, nb_mesh, CLE_intern, TexToColors,
				out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT,
				out width, out height, out nomMaillage, out TYPE_OUT);
		}

		if(version_OSH == 7) {
			return DecodeFirstFile(ref BYTES_IN, indice_debut, nb_mesh, CLE_intern, volume_mesh, TexToColors,
				out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT,
				out width, out height, out nomMaillage, out TYPE_OUT);
		}

		if(version_OSH >= 3) {
			try {
				OUT_CLE = DecodeBlock(ref BYTES_IN, out VERTICES_OUT, out FACES_OUT, ref nb_couleurs, ref longueur_dico, ref offset, ref nb_matrices,
							ref has_tansform, ref indice_debut, volume_mesh, CLE_intern, out lecture_complete, version_OSH, cle_corr);

				if(lecture_complete) {
					COULEURS_OUT = ReadColors(ref BYTES_IN, true, ref offset, ref nb_couleurs, VERTICES_OUT.Length, version_OSH);
					DICO_OUT = ReadNames(ref BYTES_IN, true, ref offset, ref longueur_dico);

					// The type and mesh name are read only if bytes remain after the names.
					// Otherwise defaults from EncodedStringTable are used.
					if(BYTES_IN.Length > offset) {
						ReadStrings(ref BYTES_IN, ref offset, out TYPE_OUT, out nomMaillage);

						if(BYTES_IN.Length > offset && version_OSH >= 5) {
							ReadUvs(ref BYTES_IN, ref offset, out UVS_OUT, out TEXTURE_OUT, out width, out height, ref COULEURS_OUT, TexToColors, version_OSH);
						} else {
							UVS_OUT = new Vector2[0];
							TEXTURE_OUT = new byte[0];
							width = 0; height = 0;
						}
					} else {
						nomMaillage = EncodedStringTable.a();
						TYPE_OUT = EncodedStringTable.bd();
						UVS_OUT = new Vector2[0];
						TEXTURE_OUT = new byte[0];
						width = 0; height = 0;
					}
				} else {
					COULEURS_OUT = new Color[0];
					DICO_OUT = new Dictionary<string, Vector3>(0);
					TYPE_OUT = EncodedStringTable.bE();
					nomMaillage = EncodedStringTable.a();
					UVS_OUT = new Vector2[0];
					TEXTURE_OUT = new byte[0];
					width = 0; height = 0;
				}
			} catch when(volume_mesh) {
				VERTICES_OUT = new Vector3[0];
				FACES_OUT = new int[0];
				COULEURS_OUT = new Color[0];
				DICO_OUT = new Dictionary<string, Vector3>(0);
				TYPE_OUT = EncodedStringTable.a();
				lecture_complete = true;
				OUT_CLE = cle_enum.None;
				nomMaillage = EncodedStringTable.a();
				UVS_OUT = new Vector2[0];
				TEXTURE_OUT = new byte[0];
				width = 0; height = 0;
			}
		} else if(version_OSH >= 0) {
			// Versions 0 to 2 have no colours, so COULEURS_OUT is null rather than an empty array.
			ParseMetadata(ReadEncryptedText(BYTES_IN), out VERTICES_OUT, out FACES_OUT, out DICO_OUT);
			COULEURS_OUT = null;
			TYPE_OUT = EncodedStringTable.bd();
			nomMaillage = EncodedStringTable.a();
			UVS_OUT = new Vector2[0];
			TEXTURE_OUT = new byte[0];
			width = 0; height = 0;
			lecture_complete = true;
			OUT_CLE = cle_enum.Libre;
		} else {
			VERTICES_OUT = new Vector3[0];
			FACES_OUT = new int[0];
			COULEURS_OUT = new Color[0];
			DICO_OUT = new Dictionary<string, Vector3>(0);
			TYPE_OUT = EncodedStringTable.a();
			lecture_complete = true;
			OUT_CLE = cle_enum.None;
			nomMaillage = EncodedStringTable.a();
			UVS_OUT = new Vector2[0];
			TEXTURE_OUT = new byte[0];
			width = 0; height = 0;
		}

		return OUT_CLE;

	}

	#endregion

	/// <summary>
	/// Tries binary STL first. The layout is an 80-byte header, a 4-byte face count, then 50 bytes
	/// per face. If the size does not match, it tries text STL, then chained binary blocks, and
	/// finally a checked binary read.
	/// </summary>
	public static int ReadStl(byte[] BYTES_IN, out Vector3[] vertices, out int[] triangles) {
		int index = 0;

		int longueur_totale = BYTES_IN.Length;

		nb_octets_forme_lue = longueur_totale;

		index = index + 80; // skip the 80 header

		// A buffer shorter than 84 bytes gives a face count of zero.
		int nb_faces = longueur_totale >= index + 4 ? ByteArrayToInt32_fast(BYTES_IN, index) : 0;
		index = index + 4;

		// The count is multiplied as a long so that a large count read from the file cannot
		// overflow int. Example: 12 faces give 84 + 600 = 684 bytes.
		long longueur_usuelle = index + nb_faces * 50L;

		// A file whose length exactly matches the face count is read with no further checks.
		if(longueur_totale == longueur_usuelle) {
			return ReadMeshUnsafe(BYTES_IN, out vertices, out triangles, nb_faces, ref index);
		}

		//besoin de savoir si c'est ascii ou non
		int testascii = ReadMeshFromText(BYTES_IN, out vertices, out triangles);

		// A positive result means the text parser accepted the data.
		if(testascii > 0) {
			return testascii;
		}

		// When the text parser returns -1 and the first block fits, further blocks are read after
		// it. Each one has its own 4-byte face count, and reading stops at the end of the data, at
		// a count that does not fit, or after 10000 blocks.
		if(testascii == -1 && nb_faces >= 0 && longueur_usuelle <= longueur_totale) {
			int nb_mesh = ReadMeshUnsafe(BYTES_IN, out vertices, out triangles, nb_faces, ref index);
			List<Vector3[]> vertices_temp_liste = new List<Vector3[]>();
			List<int[]> triangles_temp_liste = new List<int[]>();
			int iboucle = 10000;
			int cpcheck = 0;
			int cpvertices = vertices.Length;
			int cptriangles = triangles.Length;
			while((long)index + 4 <= BYTES_IN.Length && cpcheck < iboucle) {
				nb_faces = ByteArrayToInt32_fast(BYTES_IN, index);
				index = index + 4;
				if(nb_faces < 0 || index + nb_faces * 50L > BYTES_IN.Length)
					break;
				Vector3[] vertices_tempo;
				int[] triangles_tempo;
				nb_mesh = ReadMeshUnsafe(BYTES_IN, out vertices_tempo, out triangles_tempo, nb_faces, ref index);
				cpvertices = cpvertices + vertices_tempo.Length;
				cptriangles = cptriangles + triangles_tempo.Length;
				vertices_temp_liste.Add(vertices_tempo);
				triangles_temp_liste.Add(triangles_tempo);
				cpcheck++;
			}

			// The blocks' vertices are joined in the order they were read, starting with the first
			// block.
			Vector3[] ArrayVertice_sortie = new Vector3[cpvertices];
			Array.Copy(vertices, ArrayVertice_sortie, vertices.Length);
			int cpvertices2 = vertices.Length;
			for(int i = 0; i < vertices_temp_liste.Count; i++) {
				Array.Copy(vertices_temp_liste[i], 0, ArrayVertice_sortie, cpvertices2, vertices_temp_liste[i].Length);
				cpvertices2 = cpvertices2 + vertices_temp_liste[i].Length;
			}

			int[] ArrayTriangle_sortie = new int[cptriangles];
			Array.Copy(triangles, ArrayTriangle_sortie, triangles.Length);
			cpvertices2 = triangles.Length;

			// Each block's triangle indices are shifted by the number of vertices before it.
			// Example: if the first block has 36 vertices, the second block's indices 0 to 11
			// become 36 to 47.
			int yyyy = vertices.Length;

			for(int i = 0; i < triangles_temp_liste.Count; i++) {
				int[] zterte = triangles_temp_liste[i];
				for(int j = 0; j < zterte.Length; j++) {
					ArrayTriangle_sortie[j + cpvertices2] = zterte[j] + yyyy;
				}
				yyyy = yyyy + vertices_temp_liste[i].Length;
				cpvertices2 = cpvertices2 + triangles_temp_liste[i].Length;
			}
			vertices = ArrayVertice_sortie;
			triangles = ArrayTriangle_sortie;

			return nb_mesh;
		}

		// Used when the size matches neither layout and the text parse did not succeed.
		return ReadMeshSafe(BYTES_IN, out vertices, out triangles, nb_faces, ref index);
	}

	/// <summary>
	/// A null or empty path returns 0 and null arrays, and resets the shared byte count.
	/// </summary>
	public static int ReadStl(string path, out Vector3[] vertices, out int[] triangles) {
		if(string.IsNullOrEmpty(path)) {
			vertices = null;
			triangles = null;
			nb_octets_forme_lue = 0;
			return 0;
		}

		return LoadMesh(path, out vertices, out triangles);
	}

	public static int ReadObj_contenu(byte[] contenu_fichier, out Vector3[] vertices, out int[] triangles) {
		// Decodes the bytes with TextEncoding, then parses them as OBJ text without colours.
		return ReadObj_contenu(TextEncoding.GetString(contenu_fichier), out vertices, out triangles);
	}

	public static int ReadObj_contenu(string contenu_fichier, out Vector3[] vertices, out int[] triangles) {
		Color[] couleurs;
		return ReadObj_contenu(contenu_fichier, out vertices, out triangles, out couleurs);
	}

	public static int ReadObj_contenu(string contenu_fichier, out Vector3[] vertices, out int[] triangles, out Color[] couleurs) {

		// This count is also the return value.
		nb_octets_forme_lue = Encoding.ASCII.GetByteCount(contenu_fichier);

		//convenient lists
		List<int> lstTriangles = new List<int>();
		List<Vector3> lstVertices = new List<Vector3>();
		List<Color> lstcouleurs = new List<Color>();

		//definition
		int argb = 3;
		int argbr = 2;
		int argbl = 1;

		NumberStyles nbst = NumberStyles.Float;
		CultureInfo cltr = CultureInfo.InvariantCulture;
		float col1;
		float col2;
		float col3;
		int tri1, tri2, tri3;

		// Token start and length buffers, plus a line buffer. They are reused for every line and
		// grow when a line needs more room.
		int[] casesDeb = new int[16];
		int[] casesTaille = new int[16];
		char[] lineChars = new char[256];

		string s = contenu_fichier;
		int len = s.Length;
		int pos = 0;
		// The axis flag is read once so that the whole file uses the same setting.
		bool modifRefUnity = _modifRepereUnity;

		while(pos < len) {
			// find the end of the line
			int eol = pos;
			while(eol < len) {
				char ch = s[eol];
				if(ch == '\n' || ch == '\r') break;
				eol++;
			}

			int start = pos;
			int length = eol - pos;

			// A CRLF pair counts as one line end, and a lone CR or LF also ends a line.
			if(eol >= len)
				pos = len; else if(s[eol] == '\r' && eol + 1 < len && s[eol + 1] == '\n')
				pos = eol + 2; else
				pos = eol + 1;

			// Lines of two characters or fewer cannot hold a record and are skipped.
			if(length <= 2) continue;

			int charId = s[start];
			if(charId == 'v') {
				int charId2 = s[start + 1];
				// Normal (vn) and texture-coordinate (vt) lines are skipped here.
				if(charId2 == 'n' || charId2 == 't') {
					continue;
				}

				// vertex definition
				if(lineChars.Length < length)
					lineChars = new char[Math.Max(length, lineChars.Length * 2)];

				// Builds a cleaned copy of the line in which "//" becomes one space and commas
				// become dots, so that decimal commas parse with the invariant culture.
				int newLength_pour_coloration = 0;
				for(int i = 0; i < length; i++) {
					char ch = s[start + i];
					// treat a double '/' as a space
					if(ch == '/' && i + 1 < length && s[start + i + 1] == '/') {
						lineChars[newLength_pour_coloration++] = ' ';
						i++;
					} else // treat comma as a dot
						lineChars[newLength_pour_coloration++] = ch == ',' ? '.' : ch;
				}


				// split parts and convert
				int nbParts = SplitTokens(lineChars, newLength_pour_coloration, ' ', ref casesDeb, ref casesTaille);

				// A seven-token line is read as a keyword, three coordinates and three colour
				// values. Colours come from tokens 4 to 6 and the position from tokens 1 to 3.
				// When the axis flag is set, the position is built as (token 2, token 3, minus
				// token 1).
				if(nbParts == 7) {
					if(modifRefUnity) {

						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argb), nbst, cltr, out col1);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbr), nbst, cltr, out col2);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbl), nbst, cltr, out col3);
						lstcouleurs.Add(new Color(col1, col2, col3));

						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbr - 3), nbst, cltr, out col1);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbl - 3), nbst, cltr, out col2);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argb - 3), nbst, cltr, out col3);

						lstVertices.Add(new Vector3(col1, col2, -col3));

					} else {

						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argb), nbst, cltr, out col1);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbr), nbst, cltr, out col2);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbl), nbst, cltr, out col3);
						lstcouleurs.Add(new Color(col1, col2, col3));

						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argb - 3), nbst, cltr, out col1);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbr - 3), nbst, cltr, out col2);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbl - 3), nbst, cltr, out col3);

						lstVertices.Add(new Vector3(col1, col2, col3));
					}
				} else {

					// Other vertex lines use their last three tokens. Example: "v 1 2 3" gives (1,
					// 2, 3), or (2, 3, -1) when the axis flag is set. Values that fail TryParse
					// become 0.
					if(modifRefUnity) {
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbr), nbst, cltr, out col1);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbl), nbst, cltr, out col2);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argb), nbst, cltr, out col3);
						lstVertices.Add(new Vector3(col1, col2, -col3));
					} else {
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argb), nbst, cltr, out col1);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbr), nbst, cltr, out col2);
						float.TryParse(SliceToken(lineChars, casesDeb, casesTaille, nbParts - argbl), nbst, cltr, out col3);
						lstVertices.Add(new Vector3(col1, col2, col3));
					}
				}
			} else if(charId == 'f') {
				// face definition
				if(lineChars.Length < length)
					lineChars = new char[Math.Max(length, lineChars.Length * 2)];

				// Face lines are copied as they are, with no "//" or comma replacement.
				for(int i = 0; i < length; ++i)
					lineChars[i] = s[start + i];

				int nParts = SplitTokens(lineChars, length, ' ', ref casesDeb, ref casesTaille);

				// Only the first three vertex references are read, and each is turned from a
				// 1-based index to a 0-based one.
				if(nParts >= 4) {
					// When the axis flag is set, the order of the three indices is reversed to
					// flip the winding, and a different index parser is used.
					if(modifRefUnity) {
						tri1 = ParseFaceIndex(lineChars, casesDeb[1], casesTaille[1]);
						tri2 = ParseFaceIndex(lineChars, casesDeb[2], casesTaille[2]);
						tri3 = ParseFaceIndex(lineChars, casesDeb[3], casesTaille[3]);

						lstTriangles.Add(tri3);
						lstTriangles.Add(tri2);
						lstTriangles.Add(tri1);
					} else {

						tri1 = ParseVertexIndex(lineChars, casesDeb[1], casesTaille[1]);
						tri2 = ParseVertexIndex(lineChars, casesDeb[2], casesTaille[2]);
						tri3 = ParseVertexIndex(lineChars, casesDeb[3], casesTaille[3]);

						lstTriangles.Add(tri1);
						lstTriangles.Add(tri2);
						lstTriangles.Add(tri3);
					}
				}
			}
		}

		vertices = lstVertices.ToArray();
		triangles = lstTriangles.ToArray();
		couleurs = lstcouleurs.ToArray();

		return nb_octets_forme_lue;
	}

	/// <summary>
	/// Splits the first nbchars characters on the delimiter and returns the number of non-empty
	/// tokens, with their starts and lengths stored in the ref arrays. Example: "v 1 2 3" gives
	/// starts 0, 2, 4, 6, each of length 1. Runs of delimiters produce no empty tokens, and the
	/// arrays double in size whenever they are full.
	/// </summary>
	private static int SplitTokens(char[] allChars, int nbchars, char delimiter, ref int[] casesDeb, ref int[] casesTaille) {
		int wordCase = 0;
		int prevWordCase = 0;

		for(int i = 0; i < nbchars; i++) {
			if(allChars[i] == delimiter) {
				if(i > prevWordCase) {
					if(wordCase >= casesDeb.Length) {
						Array.Resize(ref casesDeb, casesDeb.Length * 2);
						Array.Resize(ref casesTaille, casesTaille.Length * 2);
					}

					casesDeb[wordCase] = prevWordCase;

					casesTaille[wordCase] = i - prevWordCase;

					wordCase++;
				}
				prevWordCase = i + 1;
			}
		}

		if(prevWordCase < nbchars) {
			if(wordCase >= casesDeb.Length) {
				Array.Resize(ref casesDeb, casesDeb.Length * 2);
				Array.Resize(ref casesTaille, casesTaille.Length * 2);
			}

			casesDeb[wordCase] = prevWordCase;
			casesTaille[wordCase] = nbchars - prevWordCase;
			wordCase++;
		}

		return wordCase;
	}

	private static string SliceToken(char[] allChars, int[] casesDeb, int[] casesTaille, int i) {
		int casedeb = casesDeb[i];
		return new string(allChars, casedeb, casesTaille[i]);
	}

	/// <summary>
	/// Parses with the current culture, unlike the float parsing above, which uses the invariant
	/// culture.
	/// </summary>
	private static int ParseIntSlice(char[] allChars, int ideb, int ltaille) {
		return int.Parse(new string(allChars, ideb, ltaille), NumberStyles.Integer, CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// Returns the first non-empty part of a slash-separated reference, minus one. Leading slashes
	/// are skipped. Example: "5/2/3" gives 4 and "/7" gives 6. A reference made only of slashes
	/// throws.
	/// </summary>
	private static int ParseFaceIndex(char[] allChars, int ideb, int ltaille) {
		int slashIndex = 0;

		for(int i = 0; i < ltaille; i++) {
			if(allChars[ideb + i] == '/') {
				if(i > slashIndex) {
					return ParseIntSlice(allChars, ideb + slashIndex, i - slashIndex) - 1;
				} else {
					slashIndex = i + 1;
				}
			}
		}

		if(slashIndex < ltaille) {
			return ParseIntSlice(allChars, ideb + slashIndex, ltaille - slashIndex) - 1;
		}

		throw new IndexOutOfRangeException(EncodedStringTable.be());
	}

	/// <summary>
	/// Reads up to the first slash, minus one. Example: "5/2/3" gives 4. A reference that starts
	/// with a slash leaves an empty string, and the parse then fails.
	/// </summary>
	private static int ParseVertexIndex(char[] allChars, int casedeb, int taille) {
		int cptpos = casedeb;
		int deb = casedeb + taille;

		while(cptpos < deb) {
			if(allChars[cptpos] == '/')
				break;
			cptpos++;
		}
		return ParseIntSlice(allChars, casedeb, cptpos - casedeb) - 1;
	}

	public static int ReadObj_contenu(byte[] contenu_fichier, byte[] contenu_fichiertexture,
			out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height,
			out Vector2[] uvs, out Color[] tab_couleurs, enum_formatTexture formatTexture) {
		// Decodes the bytes with TextEncoding and reads geometry together with texture, UVs and
		// colours.
		return ReadObjFull(TextEncoding.GetString(contenu_fichier), contenu_fichiertexture,
			out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, formatTexture);
	}

	static int ReadObjFull(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height,
					out Vector2[] uvs, out Color[] tab_couleurs, enum_formatTexture formatTexture) {
		return ParseObjWithTexture(contenu_fichier, contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, true, true, formatTexture);
	}

	/// <summary>
	/// The three wrappers differ only in the two flags they pass to ParseObjWithTexture, and each
	/// throws away the outputs its signature does not return.
	/// </summary>
	static int ReadObjColored(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out Color[] tab_couleurs, enum_formatTexture formatTexture) {
		byte[] raw_texture;
		int width;
		int height;
		Vector2[] uvs;
		return ParseObjWithTexture(contenu_fichier, contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, true, false, formatTexture);
	}

	static int ReadObjUvTexture(string contenu_fichier, byte[] contenu_fichiertexture, out Vector3[] vertices, out int[] triangles, out byte[] raw_texture, out int width, out int height, out Vector2[] uvs, enum_formatTexture formatTexture) {
		Color[] tab_couleurs;
		return ParseObjWithTexture(contenu_fichier, contenu_fichiertexture, out vertices, out triangles, out raw_texture, out width, out height, out uvs, out tab_couleurs, false, true, formatTexture);
	}

	/// <summary>
	/// Samples one RGBA colour for each UV from a row-major buffer with four bytes per pixel, whose
	/// length must equal width × height × 4. Coordinates outside 0 to 1 wrap around, and NaN or
	/// infinite values throw.
	/// </summary>
	public static Color[] CouleursDepuisTexture(byte[] rgba, int width, int height, Vector2[] uvs) {
		if(rgba == null || width <= 0 || height <= 0 || (long)width * height * 4 != rgba.Length || uvs == null) {
			throw new ArgumentException(EncodedStringTable.bF());
		}

		Color[] tab_couleurs_men = new Color[uvs.Length];

		for(int ij = 0; ij < uvs.Length; ij++) {
			float u = uvs[ij].x;
			float v = uvs[ij].y;

			if(float.IsNaN(u) || float.IsInfinity(u) || float.IsNaN(v) || float.IsInfinity(v))
				throw new InvalidDataException(EncodedStringTable.bf());

			// The whole-number part is removed to wrap the coordinate, and the result is clamped
			// to the last pixel. Example: with width 4 and height 2, u = 1.25 gives x = 1 and v =
			// -0.5 gives row 1. The pixel index is then 1 × 4 + 1 = 5, so bytes 20 to 23 are read.
			int x = Math.Min(width - 1, (int)((u - Math.Floor(u)) * width));
			int y = Math.Min(height - 1, (int)((v - Math.Floor(v)) * height)) * width + x;

			// modulos for u and v
			tab_couleurs_men[ij] = new Color32(
				rgba[4 * y],
				rgba[4 * y + 1],
				rgba[4 * y + 2],
				rgba[4 * y + 3]);
		}

		return tab_couleurs_men;
	}

	/// <summary>
	/// Turns an OBJ index into a 0-based index. Positive values are 1-based, and negative values
	/// count back from the end. Example: with taille 10, "3" gives 2 and "-1" gives 9. Zero, or
	/// anything outside the list, throws.
	/// </summary>
	static int ResolveIndex(string pattern_id, int taille) {
		int val = int.Parse(pattern_id, CultureInfo.InvariantCulture);

		// correct for negative and positive indexing
		val = val < 0 ? taille + val : val - 1;

		if(val < 0 || val >= taille)
			throw new InvalidDataException(EncodedStringTable.bG());

		return val;
	}

	/// <summary>
	/// Reads positions, UVs and faces. Each distinct pair of position and UV becomes its own output
	/// vertex, so one position can appear several times with different UVs.
	/// </summary>
	static void ReadObjUvs(string contenu_fichier, out Vector3[] vertices, out int[] triangles, out Vector2[] UVS_OUT) {
		// definition
		List<Vector3> vertices_intern = new List<Vector3>();
		List<Vector2> uvvv = new List<Vector2>();
		List<Vector3> lstVertices_so = new List<Vector3>();
		List<Vector2> lstUV_so = new List<Vector2>();
		List<int> lstTriangles = new List<int>();
		Dictionary<long, int> map_sommets = new Dictionary<long, int>();
		List<int> indicesCorners = new List<int>();
		CultureInfo cltr = CultureInfo.InvariantCulture;

		using(StringReader rd = new StringReader(contenu_fichier)) {
			string line;
			while((line = rd.ReadLine()) != null) {
				// Text from "#" onward is removed before the line is split.
				int indComment = line.IndexOf('#');

				if(indComment >= 0)
					line = line.Substring(0, indComment);

				// A null separator array splits on any whitespace, and empty entries are dropped.
				string[] lineparts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

				if(lineparts.Length == 0) continue;

				// Records are identified by their first token, compared with keys from
				// EncodedStringTable, and must have enough parts for the values that follow.
				if(lineparts[0] == EncodedStringTable.ae() && lineparts.Length >= 4) {
					float valx = float.Parse(lineparts[1], cltr);
					float valy = float.Parse(lineparts[2], cltr);
					float valz = float.Parse(lineparts[3], cltr);
					vertices_intern.Add(_modifRepereUnity
						? new Vector3(valy, valz, -valx)
						: new Vector3(valx, valy, valz));
				} else if(lineparts[0] == EncodedStringTable.bg() && lineparts.Length >= 3) {
					uvvv.Add(new Vector2(float.Parse(lineparts[1], cltr), float.Parse(lineparts[2], cltr)));
				} else if(lineparts[0] == EncodedStringTable.l() && lineparts.Length >= 4) {
					// Each reference may have the form "v", "v/t", "v//n" or "v/t/n". An empty or
					// missing UV part gives -1.
					indicesCorners.Clear();
					for(int i = 1; i < lineparts.Length; i++) {
						string[] indStrs = lineparts[i].Split('/');
						int vi = ResolveIndex(indStrs[0], vertices_intern.Count);
						int uvi = (indStrs.Length > 1 && indStrs[1].Length > 0) ? ResolveIndex(indStrs[1], uvvv.Count) : -1;

						// The position index goes in the upper 32 bits and UV index + 1 in the
						// lower bits. A corner with no UV (-1) is stored as 0, which keeps it
						// distinct from UV index 0, stored as 1.
						long corner = (((long)vi) << 32) | ((uint)(uvi + 1));
						int vInd;
						if(!map_sommets.TryGetValue(corner, out vInd)) {
							vInd = lstVertices_so.Count;
							map_sommets.Add(corner, vInd);

							lstVertices_so.Add(vertices_intern[vi]);
							lstUV_so.Add(uvi < 0 ? Vector2.zero : uvvv[uvi]);
						}
						indicesCorners.Add(vInd);
					}

					// Polygons are split into a fan from the first corner. A quad a b c d gives
					// (a, b, c) and (a, c, d), with the order reversed when _modifRepereUnity is
					// set.
					for(int i = 1; i + 1 < indicesCorners.Count; i++) {
						lstTriangles.Add(_modifRepereUnity ? indicesCorners[i + 1] : indicesCorners[0]);
						lstTriangles.Add(indicesCorners[i + 0]);
						lstTriangles.Add(_modifRepereUnity ? indicesCorners[0] : indicesCorners[i + 1]);

					}
				}
			}
		}

		vertices = lstVertices_so.ToArray();
		triangles = lstTriangles.ToArray();
		// When the file has no UV records at all, an empty array is returned instead of a
		// zero-filled one.
		UVS_OUT = uvvv.Count == 0 ? new Vector2[0] : lstUV_so.ToArray();

		return;
	}
}

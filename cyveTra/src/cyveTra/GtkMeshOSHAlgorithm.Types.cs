/*
 * Holds the fixed parts of a static helper class for three jobs: writing a landmark text section,
 * encrypting plain OSH2 bytes, and building tube meshes for beam lattices, along with the classes
 * that store parsed 3MF data. PlainToOsh2 calls cutHeader to split off everything up to the
 * bracketed marker, encrypts the rest and joins the two pieces with a newline. TubeMesh.CreerTubes
 * fills vertex and index arrays from a beamLattice_3mf and a shared position list, and create_Mesh
 * turns such arrays into a GameObject. The 3MF classes are plain holders; group_3mf and
 * textureRef_3mf override close() to finish their data once reading is done.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using System.IO.Compression;
using System.Xml.Serialization;

using UnityEngine;
using UnityEngine.Serialization;

using LightBuzz.Jpeg;

using System.Net.Http;

namespace cyveTra
{
	public static partial class GtkMeshOSHAlgorithm
	{
		/// <summary>
		/// When true, buidlOSH2Landmarks writes each point as (-z, x, y) instead of (x, y, z).
		/// </summary>
		public static bool _modifRepereUnity = true;

		public static bool _OptimizeOshSize = false;

        private static System.Text.Encoding encoderUTF8 = System.Text.Encoding.UTF8;
        public static int default_compression_triangles = -1;
  
        // cache fast +-
        private static Dictionary<cle_enum , short> dico_cles_verrouillage = null ;


        /// <summary>
        /// StringWriter reports UTF-16 as its Encoding by default, so a writer such as an XML
        /// serializer writing through it would declare UTF-16. Overriding the property makes the
        /// declared encoding match the one passed in.
        /// </summary>
        private class StringWriterWithEncoding : StringWriter
        {
            private readonly Encoding m_Encoding;
            public StringWriterWithEncoding(StringBuilder sb, Encoding encoding) : base(sb)
            {
                m_Encoding = encoding;
            }

            public override Encoding Encoding
            {
                get { return m_Encoding; }
            }
        }


        #region OSH algo


        /// <summary>
        /// Builds the landmark section as lines of key=value text, one IdLdmk/XYZ/amer group per
        /// entry, in the dictionary's enumeration order. Numbers use the invariant culture, so '.'
        /// is the decimal separator whatever the machine locale is.
        /// </summary>
        private static string buidlOSH2Landmarks(Dictionary<string, Vector3> land)
        {
            StringBuilder strBui = new StringBuilder();
            strBui.Append("[LANDMARKS]\n");
            // An empty dictionary still produces the section header plus "NbLdmk=0", so the
            // section is never missing.
            if (land.Count == 0)
            {
                strBui.Append("NbLdmk=0\n");
            }
            else
            {
                strBui.Append("NbLdmk=" + land.Count + "\n");
                foreach (var lan in land)
                {
                    strBui.Append("IdLdmk=" + lan.Key.ToString() + "\n");
                    // Remaps the axes to the file's frame. For example, the Unity point (1, 2, 3)
                    // is written as "XYZ=-3 1 2".
                    if(_modifRepereUnity)
                    {
                        strBui.Append("XYZ=" + (-lan.Value.z).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".")
                            + " " + lan.Value.x.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".")
                            + " " + lan.Value.y.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".")
                            + "\n");
                    }
                    else
                    {
                        strBui.Append("XYZ=" + lan.Value.x.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".")
                            + " " + lan.Value.y.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".")
                            + " " + lan.Value.z.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".")
                            + "\n");
                    }

                    // Every landmark is written with amer=0; no field in the dictionary can change
                    // it.
                    strBui.Append("amer=0\n");
                }
            }

            return strBui.ToString();

        }



		/// <summary>
		/// The output is the header bytes, then one "\n", then the encrypted body. The header is
		/// never encrypted, so a reader can find the marker before it decrypts anything.
		/// </summary>
		public static byte[] PlainToOsh2(byte[] plain)
		{
			// cutHeader replaces plain with the body after the marker. Because of the ref
			// parameter, this call must run before Encrypt sees the buffer.
			byte[] osh_header = cutHeader(ref plain);
			byte[] encrypted = Encryption_GTR.Encrypt(plain, false, 0, -1); // cryptage plain text OSH2
			List<byte> lstb_end = new List<byte>();
			lstb_end.AddRange(osh_header);
			// This newline takes the place of the byte that cutHeader skipped just after the
			// marker.
			lstb_end.AddRange(encoderUTF8.GetBytes("\n"));
			lstb_end.AddRange(encrypted);
			byte[] encr_osh = lstb_end.ToArray();
			return encr_osh;
		}

		/// <summary>
		/// The extension is lowercased first, so ".PNG" and ".png" both map to png.
		/// </summary>
		static GtkMeshOSHAlgorithm.enum_formatTexture GetTextureFormatFromPath(string str_path)
		{
			string str_ext = System.IO.Path.GetExtension(str_path).ToLowerInvariant();

			if (str_ext.Equals(".jpeg"))
				return enum_formatTexture.jpeg;

			if (str_ext.Equals(".png"))
				return enum_formatTexture.png;

			if (str_ext.Equals(".bmp"))
				return enum_formatTexture.bmp;

			// Any other extension falls through to jpg, including ".jpg" itself, an empty
			// extension and unknown types.
			return enum_formatTexture.jpg;
		}

		/// <summary>
		/// Scans b_text byte by byte for the ASCII marker "[CRYPTED]". Bytes before the marker,
		/// plus the marker itself, are returned as the header. b_text is replaced by what comes
		/// after the marker, minus one more byte. If the marker never occurs, the whole buffer
		/// comes back as the header and b_text keeps its full content, because cut_position stays
		/// 0.
		/// </summary>
		static byte[] cutHeader(ref byte[] b_text)
		{
			// The marker is compared byte for byte, so it must appear in exactly this case and
			// with no bytes in between.
			byte[] entete = new byte[9] { (byte)'[', (byte)'C', (byte)'R', 
											(byte)'Y', (byte)'P', (byte)'T', 
											(byte)'E', (byte)'D', (byte)']' };
			List<byte> osh = new List<byte>();
			int cut_position = 0;

			// cut header
			for (int i = 0; i < b_text.Length; i++)
			{
				// check entête
				int step = 0;
				bool match = true;
				// The check c >= b_text.Length stops a marker that starts near the end from
				// reading past the buffer; that case counts as no match.
				for (int c = i; c < i + entete.Length; c++)
				{
					if (c >= b_text.Length || b_text[c] != entete[step])
					{
						match = false;
						break;
					}
					step++;
				}

				// if match than cut
				if (match)
				{
					osh.AddRange(entete);
					// The extra +1 also drops the single byte after the marker. For a marker at
					// index 5, the body starts at 5 + 9 + 1 = 15.
					cut_position = i + entete.Length + 1;
					break;
				}

				// Bytes are copied only until the first match, so any later marker stays in the
				// body.
				osh.Add(b_text[i]);
			}

			// cut from original buffer
			List<byte> l_body = b_text.ToList<byte>();
			// RemoveRange(0, 0) is a no-op, which is why the no-marker case leaves the buffer
			// whole.
			l_body.RemoveRange(0, cut_position);
			b_text = l_body.ToArray();

			return osh.ToArray();
		}

		#endregion

        public static partial class NormalSolver_osh5
        {
            private static Vector3 current_normale;
            private static float longueur_inv;

        }

        //============================================="
        // TUBEMESH ============================================"
        // TUBEMESH ============================================"
        // TUBEMESH ============================================"

        private static class TubeMesh
        {

			/// <summary>
			/// Sizes both output arrays up front, then lets each beam write into them at the
			/// running offsets stepVert and stepTri. Each beam takes two rings of nb_pts_par_centre
			/// vertices and one ring-to-ring band of 6 indices per ring point. For example, 3 beams
			/// with 8 points give 48 vertices and 144 indices.
			/// </summary>
			public static void CreerTubes(ref beamLattice_3mf beam_lattice, ref List<Vector3> lst_positions,out Vector3[] verticesTube, out int[] trianglesTube, int nb_pts_par_centre = 8)
            {

				int stepVert = 0;
				int stepTri = 0;
				// These sizes hold only because the tube call passes spline_ferme = false and
				// leaves pointille off. With a closing band, each beam would need twice as many
				// indices as allocated here.
				stepVert = beam_lattice.lst_beam.Count * 2 * nb_pts_par_centre;
				stepTri = beam_lattice.lst_beam.Count * nb_pts_par_centre * 6;
				verticesTube = new Vector3[stepVert];
				trianglesTube = new int[stepTri];
				stepVert = 0;
				stepTri = 0;
				for (int i = 0; i < beam_lattice.lst_beam.Count; i++)
				{
					// stepVert and stepTri are passed by ref and advanced inside the call, so each
					// beam appends right after the previous one. The beam's v1 and v2 index into
					// lst_positions.
					creerTubeMeshSansCouleurs(ref verticesTube, ref trianglesTube, ref stepVert, ref stepTri, beam_lattice.lst_beam[i], ref lst_positions, false, nb_pts_par_centre, beam_lattice.radius, beam_lattice.radius);

				}

            }

            //--------- créer tube à partir liste de vertices
            private static void creerTubeMeshSansCouleurs(ref Vector3[] new_verticesOUT, ref int[] facesOUT, ref int pointeurVertices, ref int pointeurFaces,
                Beam_3mf as_triangle_beamlattice, ref List<Vector3> lstpts_in, bool spline_ferme = true, int nb_pts_par_centre = 8, float rayon_depart = 0.5f, float rayon_fin = float.MinValue,
                 float ratio_hauteur = 1f, bool pointille = false)
            {
                // Builds one tube section: one ring of vertices around each end point, then a band
                // of triangles joining consecutive rings. The vertices and indices are written
                // from the ref pointers onward. step_circulaire is the fraction of a turn between
                // ring points, so stepc is 2π / nb_pts_par_centre; with 8 points that is 45°
                // apart.
                float step_circulaire = ((1f / nb_pts_par_centre));

                // Only the beam's two end points are used. This fixes nb_pts_3d_a_creer at 2 and
                // the number of segments at 1.
                Vector3[] pos_new = new Vector3[2] { lstpts_in[as_triangle_beamlattice.v1], lstpts_in[as_triangle_beamlattice.v2] };

                // A non-negative per-beam r1 overrides the lattice radius passed in. r2 is used
                // only when it is also non-negative; otherwise the tube keeps the same radius r1
                // at both ends.
                if (as_triangle_beamlattice.r1 >= 0f)
                {
				// if the radius1 is a valid value, use it for better spheres joints
					rayon_depart = as_triangle_beamlattice.r1;
					if (as_triangle_beamlattice.r2 >= 0f)
						rayon_fin = as_triangle_beamlattice.r2;
					else
						rayon_fin = as_triangle_beamlattice.r1;
				}

                int nb_pts_3d_a_creer = pos_new.Length;
                int nb_fin = nb_pts_3d_a_creer - 1;
                // steplong comes out as the ring point count again; it bounds the inner loop that
                // places the points.
                float stepc = 2 * Mathf.PI * step_circulaire;
                int steplong = (int)(1 / step_circulaire);
                if (rayon_fin == float.MinValue) rayon_fin = rayon_depart;
                float stepr;
                if (rayon_depart == rayon_fin) stepr = 0;
                else stepr = rayon_fin - rayon_depart;
                // With two end points this is half the radius difference, and ring i gets
                // rayon_depart + diviseur*(i+1). For r1=1 and r2=3, the first ring has radius 2
                // and the second radius 3.
                float diviseur = 1f / nb_pts_3d_a_creer * stepr;
                Vector3 delta = Vector3.zero;
                Vector3 pos;
                Vector3 delta_mult = new Vector3();
                // The first vertex index of this tube is recorded so the triangle pass can address
                // its rings no matter where the tube sits in the shared array.
                int pointeurMultDepart = pointeurVertices;
                //--------------------------------------creer vertices
                if (ratio_hauteur != 1)
                {
                    // This branch flattens the ring. The offset's y is scaled by ratio_hauteur,
                    // and the ring's z is fixed at the centre's z.
                    for (int i = 0; i < pos_new.Length; i++)
                    {
                        float r = rayon_depart + diviseur * (i + 1f);
                        pos = pos_new[i];
                        int k;
                        // delta adds up the vectors to the previous and next points to get the
                        // tube direction at this centre. With an open tube, the first point only
                        // sees its next neighbour and the last point only sees its previous one.
                        if (i > 0)
                        {
                            k = i - 1;
                            delta.x = pos.x - pos_new[k].x;
                            delta.y = pos.y - pos_new[k].y;
                            delta.z = pos.z - pos_new[k].z;
                        }
                        else

                        if (spline_ferme)
                        {
                            k = pos_new.Length - 1;
                            delta.x = pos.x - pos_new[k].x; ;
                            delta.y = pos.y - pos_new[k].y;
                            delta.z = pos.z - pos_new[k].z;
                        }
                        // At the last point of an open tube, nothing is added here, so both rings
                        // follow the single beam direction.
                        if (i < nb_fin)
                        {
                            k = i + 1;
                            delta.x += pos_new[k].x - pos.x;
                            delta.y += pos_new[k].y - pos.y;
                            delta.z += pos_new[k].z - pos.z;
                        }
                        else

                        if (spline_ferme)
                        {
                            delta.x += pos_new[0].x - pos.x;
                            delta.y += pos_new[0].y - pos.y;
                            delta.z += pos_new[0].z - pos.z;
                        }
                        Quaternion rot;
                        // A zero direction, as in a beam whose two ends coincide, falls back to
                        // the identity rotation. The ring then lies flat in the XY plane.
                        if (delta.x != 0 || delta.y != 0 || delta.z != 0)
                            rot = Quaternion.LookRotation(delta, delta);
                        else rot = Quaternion.identity;
                        float val = 0f;
                        // The circle is built in the local XY plane and then rotated so that local
                        // Z points along delta. This makes the ring perpendicular to the tube.
                        delta.z = 0;
                        delta_mult.z = 0;
                        for (int j = 0; j < steplong; j++)
                        {
                            // The angle is advanced before it is used, so the first ring point
                            // sits at stepc rather than at 0.
                            val += stepc;
                            delta.x = Mathf.Cos(val) * r;
                            delta.y = Mathf.Sin(val) * r;
                            delta_mult = rot * delta;
						// The y offset is scaled after rotation, so it is measured along the world
						// Y axis.
						delta_mult.y *= ratio_hauteur;
                            new_verticesOUT[pointeurVertices].x = pos.x + delta_mult.x;
                            new_verticesOUT[pointeurVertices].y = pos.y + delta_mult.y;
                            // Unlike the other branch, the z offset is dropped, which keeps every
                            // ring point at the centre's depth.
                            new_verticesOUT[pointeurVertices].z = pos.z;
                            pointeurVertices++;
                        }



                    }
                }
                else
                {

                    for (int i = 0; i < pos_new.Length; i++)
                    {
                        // This is the same ring construction without flattening, so the offset is
                        // applied on all three axes.
                        float r = rayon_depart + diviseur * (i + 1f);
                        pos = pos_new[i];
                        int k;
                        if (i > 0)
                        {
                            k = i - 1;
                            delta.x = pos.x - pos_new[k].x;
                            delta.y = pos.y - pos_new[k].y;
                            delta.z = pos.z - pos_new[k].z;
                        }
                        else

                        if (spline_ferme)
                        {
                            k = pos_new.Length - 1;
                            delta.x = pos.x - pos_new[k].x; ;
                            delta.y = pos.y - pos_new[k].y;
                            delta.z = pos.z - pos_new[k].z;
                        }
                        if (i < nb_fin)
                        {
                            k = i + 1;
                            delta.x += pos_new[k].x - pos.x;
                            delta.y += pos_new[k].y - pos.y;
                            delta.z += pos_new[k].z - pos.z;
                        }
                        else

                        if (spline_ferme)
                        {
                            delta.x += pos_new[0].x - pos.x;
                            delta.y += pos_new[0].y - pos.y;
                            delta.z += pos_new[0].z - pos.z;
                        }
                        Quaternion rot;
                        if (delta.x != 0 || delta.y != 0 || delta.z != 0)
                            rot = Quaternion.LookRotation(delta, delta);
                        else rot = Quaternion.identity;
                        float val = 0f;
                        delta.z = 0;
                        delta_mult.z = 0;
                        for (int j = 0; j < steplong; j++)
                        {
                            val += stepc;
                            delta.x = Mathf.Cos(val) * r;
                            delta.y = Mathf.Sin(val) * r;
                            delta_mult = rot * delta;
						new_verticesOUT[pointeurVertices].x = pos.x + delta_mult.x;
                            new_verticesOUT[pointeurVertices].y = pos.y + delta_mult.y;
                            new_verticesOUT[pointeurVertices].z = pos.z + delta_mult.z;
                            pointeurVertices++;
                        }



                    }
                }
                //-----------------------------------------------créer triangles

                int fin = pos_new.Length - 1;
				// Each segment between ring i and ring i+1 is split into nb_pts_par_centre quads,
				// with two triangles per quad. For a tube starting at vertex 0 with 8 points, j=7
				// wraps p1 back to 0 and gives the triangles (0,15,7) and (15,0,8).
				if (!pointille)
				{
					for (int i = 0; i < fin; i++)
					{
						// Rings are stored one after another, so ring i starts at
						// pointeurMultDepart + i * nb_pts_par_centre.
						int debut = pointeurMultDepart + i * nb_pts_par_centre;
						int debut_next = debut + nb_pts_par_centre;
						for (int j = 0; j < nb_pts_par_centre; j++)
						{
							int d1 = debut + j;
							int d2 = debut_next + j;
							int p1;
							// The last point of a ring wraps to the ring's first vertex to close
							// the band all the way around.
							if (j < nb_pts_par_centre - 1) p1 = d1 + 1;
							else p1 = debut;
							int p2 = p1 + nb_pts_par_centre;
							//triangle 1
							facesOUT[pointeurFaces] = p1; pointeurFaces++;
							facesOUT[pointeurFaces] = d2; pointeurFaces++;
							facesOUT[pointeurFaces] = d1; pointeurFaces++;
							//triangle 2
							facesOUT[pointeurFaces] = d2; pointeurFaces++;
							facesOUT[pointeurFaces] = p1; pointeurFaces++;
							facesOUT[pointeurFaces] = p2; pointeurFaces++;

						}
					}
					// For a closed path, one extra band joins the last ring back to the first.
					// Here p2 wraps on its own ring, because the first ring is not simply p1 +
					// nb_pts_par_centre.
					if (spline_ferme)
					{
						int debut = pointeurMultDepart + fin * nb_pts_par_centre;
						int debut_next = pointeurMultDepart;
						for (int j = 0; j < nb_pts_par_centre; j++)
						{
							int d1 = debut + j;
							int d2 = debut_next + j;
							int p1;
							int p2;
							if (j < nb_pts_par_centre - 1) p1 = d1 + 1;
							else p1 = debut;
							if (j < nb_pts_par_centre - 1) p2 = d2 + 1;
							else p2 = debut_next;
							//triangle 1
							facesOUT[pointeurFaces] = p1; pointeurFaces++;
							facesOUT[pointeurFaces] = d2; pointeurFaces++;
							facesOUT[pointeurFaces] = d1; pointeurFaces++;
							//triangle 2
							facesOUT[pointeurFaces] = d2; pointeurFaces++;
							facesOUT[pointeurFaces] = p1; pointeurFaces++;
							facesOUT[pointeurFaces] = p2; pointeurFaces++;

						}
					}
				}
				else
				{
					// The dashed mode fills only every other segment (i += 2), leaving gaps
					// between the filled bands. Writes are skipped once the index array is full.
					for (int i = 0; i < fin; i += 2)
					{
						int debut = pointeurMultDepart + i * nb_pts_par_centre;
						int debut_next = debut + nb_pts_par_centre;
						for (int j = 0; j < nb_pts_par_centre; j++)
						{
							int d1 = debut + j;
							int d2 = debut_next + j;
							int p1;
							if (j < nb_pts_par_centre - 1) p1 = d1 + 1;
							else p1 = debut;
							int p2 = p1 + nb_pts_par_centre;
							//triangle 1
							if (pointeurFaces < facesOUT.Length)
							{
								facesOUT[pointeurFaces] = p1; pointeurFaces++;
								facesOUT[pointeurFaces] = d2; pointeurFaces++;
								facesOUT[pointeurFaces] = d1; pointeurFaces++;
								//triangle 2
								facesOUT[pointeurFaces] = d2; pointeurFaces++;
								facesOUT[pointeurFaces] = p1; pointeurFaces++;
								facesOUT[pointeurFaces] = p2; pointeurFaces++;
							}

						}
					}
					if (spline_ferme)
					{
						// The closing band is written only when its 6 * nb_pts_par_centre indices
						// fit in the remaining space.
						if (pointeurFaces + 6 * nb_pts_par_centre < facesOUT.Length)
						{
							int debut = pointeurMultDepart + fin * nb_pts_par_centre;
							int debut_next = pointeurMultDepart;
							for (int j = 0; j < nb_pts_par_centre; j++)
							{
								int d1 = debut + j;
								int d2 = debut_next + j;
								int p1;
								int p2;
								if (j < nb_pts_par_centre - 1) p1 = d1 + 1;
								else p1 = debut;
								if (j < nb_pts_par_centre - 1) p2 = d2 + 1;
								else p2 = debut_next;
								//triangle 1
								facesOUT[pointeurFaces] = p1; pointeurFaces++;
								facesOUT[pointeurFaces] = d2; pointeurFaces++;
								facesOUT[pointeurFaces] = d1; pointeurFaces++;
								//triangle 2
								facesOUT[pointeurFaces] = d2; pointeurFaces++;
								facesOUT[pointeurFaces] = p1; pointeurFaces++;
								facesOUT[pointeurFaces] = p2; pointeurFaces++;

							}
						}
					}
				}
			}

            /// <summary>
            /// Wraps the given arrays in a new GameObject with a MeshFilter and a MeshRenderer. The
            /// material is loaded from the Resources path "Material/bodyTexture". Normals are
            /// recalculated from the triangles. faces needs at least three entries, because the
            /// mesh name reads faces[0..2].
            /// </summary>
            public static GameObject create_Mesh(Vector3[] vertices, int[] faces, string nom = "", int layer = 0, GameObject parent = null, bool afficher_vertices = false, bool creer_surface_inv = false)
            {
                GameObject go = new GameObject();
                MeshFilter mf = go.AddComponent<MeshFilter>();
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                Mesh m = mf.mesh;
                mr.material = Resources.Load<Material>("Material/bodyTexture");
                // 16-bit indices can address only 65,536 vertices, so larger meshes switch to
                // 32-bit indices.
                if (vertices.Length > 65534) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                else m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
                m.vertices = vertices;
                m.SetTriangles(faces, 0);
                m.RecalculateNormals();
                m.name = "tri 0 => " + faces[0] + " " + faces[1] + " " + faces[2];
                go.layer = layer;
                go.name = "mesh_" + nom +" nb v : "+vertices.Length+" nb f : "+faces.Length/3;
                if (parent != null) { go.transform.parent = parent.transform; }
				// affiche sphères sur vertices
				if (afficher_vertices)
				{
					// The loop runs vertices.Length / 20 times, which puts debug spheres on the
					// first twentieth of the vertex array, not on every vertex. For example, 400
					// vertices give 20 spheres at indices 0 to 19.
					for (int i = 0;i < vertices.Length / 20; i ++)
					{
						create_sphere(vertices[i], "vertice " + i, 0.1f, go);
					}
				}
				// affiche h_mesh inversé 
				if (creer_surface_inv)
				{
					// Adds a child mesh that shares the same vertices but has every triangle's
					// winding reversed. Together the two meshes show both sides of the surface.
					GameObject goInv = new GameObject();
					goInv.transform.parent = go.transform;
					mf = goInv.AddComponent<MeshFilter>();
					mr = goInv.AddComponent<MeshRenderer>();
					m = mf.mesh;
					mr.material = Resources.Load<Material>("Material/bodyTexture");
					if (vertices.Length > 65534) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
					else m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
					m.vertices = vertices;

				
					int nb = faces.Length;
					int[] newFace = new int[nb];
					for (int i = 0;i < nb; i += 3)
					{
						// The first and third indices of each triangle are swapped to flip its
						// facing. For example, (0,15,7) becomes (7,15,0).
						newFace[i] = faces[i + 2];
						newFace[i + 1] = faces[i + 1];
						newFace[i + 2] = faces[i];

					}
					m.SetTriangles(newFace, 0);
					m.RecalculateNormals();
					m.name = "tri 0 => " + newFace[0] + " " + newFace[1] + " " + newFace[2];
					goInv.layer = layer;
					goInv.name = "meshINV_" + nom + " nb v : " + vertices.Length + " nb f : " + newFace.Length / 3;
				}
                return go;
            }


			/// <summary>
			/// Builds a primitive sphere as a position marker. Shadows and dynamic occlusion are
			/// turned off on it, and it is parented when a parent is given.
			/// </summary>
			public static GameObject create_sphere(Vector3 vert, string nom = "", float size = 1f, GameObject parent = null)
			{
				GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
				go.transform.position = vert;
				go.transform.localScale = new Vector3(size, size, size);
				go.name = nom;
				MeshRenderer mr = go.GetComponent<MeshRenderer>();
				mr.receiveShadows = false;
				mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				mr.allowOcclusionWhenDynamic = false;
				if (parent != null)
				{
					go.transform.parent = parent.transform;
				}
				// A MeshCollider is disabled only if one is found on the sphere; if none is found,
				// nothing happens.
				MeshCollider mc = go.GetComponent<MeshCollider>();
				if (mc != null) mc.enabled = false;
				return go;

			}
		}


		/// <summary>
		/// Holds one beam lattice: a default radius and the list of beams. TubeMesh uses radius and
		/// lst_beam; the other fields are just stored.
		/// </summary>
		private class beamLattice_3mf
		{
			public float radius;
			public float minLength;
			public int clipping;
			public int clippingMesh;
			public string cap;
			public System.Collections.Generic.List<Beam_3mf> lst_beam;

		}

		/// <summary>
		/// One beam between two vertex indices. A negative r1 tells the tube builder to use the
		/// lattice radius instead of per-beam radii.
		/// </summary>
		private class Beam_3mf
		{
			public int v1;
			public int v2;
			public float r1;
			public float r2;


			public Beam_3mf()
			{

			}

			/// <summary>
			/// With r1 set to -1, a beam made this way always takes the lattice's radius in
			/// creerTubeMeshSansCouleurs.
			/// </summary>
			public Beam_3mf(int V1, int V2)
			{
				v1 = V1; v2 = V2;
				r1 = -1; r1 = -1;
			}

			/// <summary>
			/// The radii arrive as int and are stored as float, so fractional radii cannot be
			/// passed through this constructor.
			/// </summary>
			public Beam_3mf(int V1, int V2, int R1, int R2)
			{
				v1 = V1; v2 = V2;
				r1 = R1; r2 = R2;
			}


		}
		#region 3mf
		/// <summary>
		/// This is the base for the elements read from a 3MF file. type_element takes one of the
		/// Type constants, and each subclass sets it in its constructor. The three lists record
		/// which components, materials and color groups should use this element.
		/// </summary>
		private class BaseElement_3mf
		{
			public static class Type
			{
				/// <summary>
				/// These codes are the only values ToString names; any other value prints as
				/// "inconnu".
				/// </summary>
				public const int objetBase = 0, group = 1, texture = 2, basematerials = 3;
			}
			public int id;  // Id global sur le fichier 3mf
			public int type_element;
			// liste des composants qui doivent utiliser ce élément 3mf en tant que.
			public List<int> lst_composants_a_appliquer;
			public List<int> lst_materiaux_a_appliquer;
			public List<int> lst_colorGroup_a_appliquer;
			public override string ToString()
			{
				StringBuilder str = new StringBuilder ("elem id "+id+"   ");
				if (type_element == Type.objetBase)
					str.AppendLine("type_element : object (" + type_element + ")");
				else if (type_element == Type.group)
					str.AppendLine("type_element : colorGroup (" + type_element + ")");
				else if (type_element == Type.texture)
					str.AppendLine("type_element : texture (" + type_element + ")");
				else if (type_element == Type.basematerials)
					str.AppendLine("type_element : basematerials (" + type_element + ")");
				else str.AppendLine("type_element : inconnu (" + type_element + ")");
				if (lst_composants_a_appliquer != null)
				{
					str.Append("lst_composants_a_appliquer : " + lst_composants_a_appliquer.Count+".");
					for (int i = 0; i < lst_composants_a_appliquer.Count; i++)
						str.Append (" ID "+ lst_composants_a_appliquer[i] +"   ");
					str.Append("\n");
						
						
				}
				else str.AppendLine("lst_composants_a_appliquer : null");
				if (lst_materiaux_a_appliquer != null)
				{
					str.Append("lst_materiaux_a_appliquer : " + lst_materiaux_a_appliquer.Count + ".");
					for (int i = 0; i < lst_materiaux_a_appliquer.Count; i++)
						str.Append(" IDMAT " + lst_materiaux_a_appliquer[i] + "   ");
					str.Append("\n");
				}
				else str.AppendLine("lst_materiaux_a_appliquer : null");
				if (lst_colorGroup_a_appliquer != null)
				{
					str.Append("lst_colorGroup_a_appliquer : " + lst_colorGroup_a_appliquer.Count + ".");
					for (int i = 0; i < lst_colorGroup_a_appliquer.Count; i++)
						str.Append(" ICOLORGROUP " + lst_colorGroup_a_appliquer[i] + "   ");
					str.Append("\n");
				}
				else str.AppendLine("lst_colorGroup_a_appliquer : null");
				
				return str.ToString();

			}
			/// <summary>
			/// This hook does nothing in the base class. Subclasses override it to turn temporary
			/// data from reading into its final form, so it should run after all of an element's
			/// data has been read.
			/// </summary>
			public virtual void close() { }
		}

		/// <summary>
		/// Stands for one build entry. The constructor sets objectid to -1 and matrice_presente to
		/// false; these stay until a reader assigns an object and a matrix.
		/// </summary>
		private class build_item_3mf
		{
			public int objectid;
			public Matrix4x4 matrice;
			public bool matrice_presente;
			public build_item_3mf()
			{
				// -1 means no object has been assigned yet.
				objectid = -1;
				matrice_presente = false;
			}
		}
		

		/// <summary>
		/// Stores a color or texture-coordinate group. Colors and UVs are collected in lists while
		/// the file is read, and close() copies the UVs into uvs_traites.
		/// </summary>
		private class group_3mf : BaseElement_3mf
		{
			public List<Color> lst_couleurs_tmp; // in lecture 3mf, stockage des colors princpales non traités
			public List<Vector2> lst_uvs_tmp; // in lecture 3mf, stockage des uvs non traités
			public Vector2[] uvs_traites;       // in lecture 3mf ,  uvs traités
			public int textureID;
			public int displaypropertiesid;
			public string nom;
			/// <summary>
			/// If no UVs were collected, uvs_traites stays null. Otherwise it gets one entry per
			/// collected UV, in the same order.
			/// </summary>
			public override void close()
			{
				base.close();
				if (lst_uvs_tmp != null)
				{
					uvs_traites = new Vector2[lst_uvs_tmp.Count];
					for (int i = 0;i < uvs_traites.Length;i ++)
					{
						uvs_traites[i].x = lst_uvs_tmp[i].x;
						uvs_traites[i].y = lst_uvs_tmp[i].y;
					}
				}

			}
			public group_3mf()
			{
				type_element = Type.group;
			}
			public override string ToString()
			{
				StringBuilder str = new StringBuilder (base.ToString()+"\n");
				str.AppendLine("textureID : " + textureID);
				str.AppendLine("displaypropertiesid : " + displaypropertiesid);
				if (lst_couleurs_tmp != null)
					str.AppendLine("lst_couleurs_tmp : " + lst_couleurs_tmp.Count );
				else  str.AppendLine("lst_couleurs_tmp : null");
				if (uvs_traites != null)
					str.AppendLine("uvs_traites : " + uvs_traites.Length);
				else str.AppendLine("uvs_traites : null");
				return str.ToString ();
			}
		}

		private class basematerials_3mf : BaseElement_3mf
		{
			public List<Color> lst_couleurs_material;
			public List<string> lst_noms_material;
			public int displaypropertiesid;
			public string nom;
			public basematerials_3mf()
			{
				type_element = Type.basematerials;
			}
			public override string ToString()
			{
				StringBuilder str = new StringBuilder(base.ToString() + "\n");
				if (lst_couleurs_material != null)
					str.AppendLine("lst_couleurs_material : " + lst_couleurs_material.Count);
				else str.AppendLine("lst_couleurs_material : null");
				if (lst_noms_material != null)
					str.AppendLine("lst_noms_material : " + lst_noms_material.Count);
				else str.AppendLine("lst_noms_material : null");
				str.AppendLine("nom : " + nom);
				str.AppendLine("displaypropertiesid : " + displaypropertiesid);
				return str.ToString();
			}
		}
		/// <summary>
		/// Refers to a texture file inside the package. close() rewrites path into the form used
		/// for the package's texture entries, so the two can be compared.
		/// </summary>
		private class textureRef_3mf : BaseElement_3mf
		{
			public string path;
			public string contentType;
			public string tilestyleu;
			public string tilestylev;
			public textureRef_3mf()
			{
				type_element = Type.texture;
			}
			public override void close()
			{
				base.close();
				// norme le dossier sur '/', et sur "texture/" comme les noms des textures du paquet
				string newPath = path.Replace('\\', '/').Replace("//", "/").Replace("textures/", "texture/");
				// After backslashes become '/', "//" is collapsed and "textures/" is renamed to
				// "texture/", a leading '/' is removed, and the whole path is lowercased. For
				// example, "/3D/textures/Skin.PNG" becomes "3d/texture/skin.png".
				if (newPath[0] == '/')
				{
					newPath = newPath.Substring(1);
				}
				path = newPath.ToLowerInvariant();
			}
			public override string ToString()
			{
				StringBuilder str = new StringBuilder(base.ToString() + "\n");

				str.AppendLine("path : " + path);
				str.AppendLine("contentType : " + contentType);
				str.AppendLine("tilestyleu : " + tilestyleu);
				str.AppendLine("tilestylev : " + tilestylev);

				return str.ToString();
			}
		}

		/// <summary>
		/// Stores one object: its mesh lists with per-triangle property ids, an optional beam
		/// lattice, its component object ids with their transforms, and any build entries with
		/// their transforms and the flags that say whether to apply them.
		/// </summary>
		private class object_3mf: BaseElement_3mf
		{
			public List<Vector3> lst_vertices;
			public List<int> lst_triangles;
			public List<int> lst_triangles_pid;
			public List<int> lst_triangles_properties;

			public string name;
			public string type;
			public int pid;

			public int pindex;
			/// <summary>
			/// This is null unless a lattice is read; TubeMesh.CreerTubes needs a lattice whose
			/// lst_beam is set.
			/// </summary>
			public beamLattice_3mf beamLattice;


			public List<int> objectids;
			public List<Matrix4x4> transforms;



			public List<int> build_objectids;
			public List<Matrix4x4> build_transforms;
			public List<bool> build_transforms_a_appliquer;

			public List<int> lst_idGroups_a_appliquer;
			public override string ToString()
			{
				StringBuilder str = new StringBuilder(base.ToString() + "\n");

				if (lst_vertices != null)
					str.AppendLine("lst_vertices : " + lst_vertices.Count);
				else str.AppendLine("lst_vertices : null");
				if (lst_triangles != null)
					str.AppendLine("lst_triangles : " + lst_triangles.Count);
				else str.AppendLine("lst_triangles : null");
				if (lst_triangles_pid != null)
					str.AppendLine("lst_triangles_pid : " + lst_triangles_pid.Count);
				else str.AppendLine("lst_triangles_pid : null");
				if (lst_triangles_properties != null)
					str.AppendLine("lst_triangles_properties : " + lst_triangles_properties.Count);
				else str.AppendLine("lst_triangles_properties : null");
				str.AppendLine("name : " + name);
				str.AppendLine("type : " + type);
				str.AppendLine("pid : " + pid);
				str.AppendLine("pindex : " + pindex);
				if (objectids != null)
				{
					str.Append("objectids : " + objectids.Count+" => ");
					for (int i = 0; i < objectids.Count; i++)
						str.Append("  "+ objectids[i]);
					str.Append ("\n");
				}
				else str.AppendLine("objectids : null");
				if (transforms != null)
					str.AppendLine("transforms : " + transforms.Count);
				else str.AppendLine("transforms : null");
				if (build_objectids != null)
				{
					str.Append("build_objectids : " + build_objectids.Count+" => ");
					for (int i = 0; i < build_objectids.Count; i++)
					 str.Append("   "+ build_objectids[i]);
					str.Append("\n");
				}
				else str.AppendLine("build_objectids : null");
				if (build_transforms != null)
					str.AppendLine("build_transforms : " + build_transforms.Count);
				else str.AppendLine("build_transforms : null");
				if (build_transforms_a_appliquer != null)
					str.AppendLine("build_transforms_a_appliquer : " + build_transforms_a_appliquer.Count);
				else str.AppendLine("build_transforms_a_appliquer : null");
				if (lst_idGroups_a_appliquer != null)
					str.AppendLine("lst_idGroups_a_appliquer : " + lst_idGroups_a_appliquer.Count);
				else str.AppendLine("lst_idGroups_a_appliquer : null");
				return str.ToString();
			}
			public object_3mf()
			{
				type_element = Type.objetBase;
				// id still holds its default of 0 at this point, so the name starts as "object 0"
				// until it is set later.
				name = "object "+id;
			}
		}
	# endregion
	}
}

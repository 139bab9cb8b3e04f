/*
 * Imports a .3mf package: it unzips the archive, decodes its texture images into RGBA byte arrays
 * keyed by a normalised path, and parses the .model XML into per-layer vertex, triangle, UV and
 * colour arrays. Read3MFModelFile reads the XML in one forward pass into a dictionary keyed by
 * resource id, then links build items and components to the objects they name, walks component
 * chains upward to gather transforms and inherited colours, and emits one layer per placement.
 * Read3MF_multiple_private attaches to each layer the decoded texture whose key equals that
 * layer's texture name. Read3MFMultiple hands those layers back for a file path. Read3MFCombined
 * merges them into single arrays and can bake texture colours into vertex colours. The helpers at
 * the end pad arrays, turn RGBA bytes into colours and map a uv to a pixel index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using UnityEngine;
using LightBuzz.Jpeg;

namespace cyveTra
{
	/// <summary>
	/// Utilitaire permettant d'offrir des fonctions d'import et d'export de modèles géométriques.<br />
	/// Ajout de support d'import de fichiers au format <b>.3mf</b>
	/// </summary>
	public static partial class GtkMeshOSHAlgorithm
	{
		/// <summary>
		/// Works in four stages that share the resource dictionary: parse every element, attach
		/// build items to their objects, link component-only objects to their children, then build
		/// arrays for each object that owns vertices. The out arrays are first sized from the count
		/// of closed mesh elements. At the end they are replaced by arrays with one entry per
		/// placement. Placements come from the build items of the object and of its component
		/// ancestors, so an object that no build item reaches, directly or through at most six
		/// component levels, yields no layer.
		/// </summary>
		private static void Read3MFModelFile(byte[] content, out Vector3[][] vertices, out int[][] triangles, out Vector2[][] uvs, out string[] nom_textures,
			out Color[][] couleurs, out string[] nomMaillages, int limite_lecture_nb_models, Boolean duppliquer_vertices)
		{
			#region Lecture/liaisons du fichier .3mf

			// The whole model part is decoded to one string, and the XML reader parses it from a
			// StringReader rather than from the raw bytes.
			String content_str = encoderUTF8.GetString(content);
			// During parsing this counts closing mesh tags and sizes the intermediate arrays. It
			// is then reset to zero and reused as the index of the object being converted.
			Int32 nbMeshes = 0;
			// Objects, colour groups, texture groups, textures and base material sets all land
			// here under their id attribute. The indexer assignment means a later resource with
			// the same id replaces the earlier one instead of throwing.
			Dictionary<Int32, BaseElement_3mf> lst_id_elements = new Dictionary<int, BaseElement_3mf>();
			// Items are only stored while parsing. They are applied after the loop, once every
			// object they may name has been read.
			List<build_item_3mf> lst_build_elements = new List<build_item_3mf>();
			using (XmlTextReader reader3MF = new XmlTextReader(new StringReader(content_str)))
			{
				// DTD declarations are skipped, and with no resolver no external resource is
				// fetched while reading.
				reader3MF.DtdProcessing = DtdProcessing.Ignore;
				reader3MF.XmlResolver = null;

				// Components are accepted only while an object is open. The flag is set on an
				// object start tag and cleared on its end tag.
				bool lecture_composants = true;
				// Starts true, so item elements met before any build element are also recorded.
				// After a closing build tag, later items are ignored until another build starts.
				bool lecture_build = true;
				// Base elements count only between a basematerials start and end tag, so an
				// unrelated element named base elsewhere is ignored.
				Boolean _basematerials = false;
				// Every vertex, triangle, component and beam is appended to whichever object was
				// opened last. This instance only collects data met before the first object start
				// tag.
				object_3mf objetActuel = new object_3mf();
				textureRef_3mf texture2dTemp = null;
				// Shared by colour groups and texture coordinate groups: m:color and m:tex2coord
				// entries go into the group opened last. Their order sets the property index that
				// triangles use later.
				group_3mf pile_groupActuel = new group_3mf();
				basematerials_3mf basematerialsTemp = new basematerials_3mf();
				Color color_temp;

                // The transform strings are parsed with the invariant culture, so the decimal
                // point is read the same way whatever the machine locale is.
                NumberStyles style = NumberStyles.Float;
                CultureInfo culture = CultureInfo.InvariantCulture;

                // Turns a two-digit hex channel into 0..1. For example "FF" gives 255 * (1/255) =
                // 1.0 and "80" gives 128/255 ≈ 0.502.
                float value_conversion = 1.0f / 255;

				// Each start tag, end tag and text node passes through this chain. The element is
				// chosen by Name alone, and NodeType is tested only for container elements whose
				// end tag triggers storage.
				while (reader3MF.Read())
				{
					// Each triangle adds three indices, one pid entry and three property entries.
					// Later, u/3 picks the triangle's pid and u, u+1, u+2 pick each corner's
					// property. The counts 3, 5 and 7 are read by position, as v1 v2 v3 [pid p1
					// [p2 p3]], so attribute order matters for them.
					if (reader3MF.Name == "triangle")
					{
						if (reader3MF.AttributeCount == 3)
						{
							reader3MF.MoveToAttribute(0);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(1);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(2);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							// With only vertex indices, pid -1 is stored. The per-triangle
							// colouring later skips such a triangle. The object's own pid is used
							// as a default only in the name-matching branch below.
							objetActuel.lst_triangles_pid.Add(-1);
							objetActuel.lst_triangles_properties.Add(-1);
							objetActuel.lst_triangles_properties.Add(-1);
							objetActuel.lst_triangles_properties.Add(-1);
						}
						else if (reader3MF.AttributeCount == 5)
						{
							reader3MF.MoveToAttribute(0);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(1);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(2);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(3);
							objetActuel.lst_triangles_pid.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(4);
							// With five attributes the single p1 value is copied to all three
							// corners, giving the triangle one flat colour or uv.
							Int32 prop = reader3MF.ReadContentAsInt();
							objetActuel.lst_triangles_properties.Add(prop);
							objetActuel.lst_triangles_properties.Add(prop);
							objetActuel.lst_triangles_properties.Add(prop);
						}
						else if (reader3MF.AttributeCount == 7)
						{
							reader3MF.MoveToAttribute(0);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(1);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(2);
							objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(3);
							objetActuel.lst_triangles_pid.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(4);
							objetActuel.lst_triangles_properties.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(5);
							objetActuel.lst_triangles_properties.Add(reader3MF.ReadContentAsInt());
							reader3MF.MoveToAttribute(6);
							objetActuel.lst_triangles_properties.Add(reader3MF.ReadContentAsInt());
						}
						else
						{
							// Other attribute counts are matched by name. If no pid attribute
							// appears, the object's pid is stored, so there is still one pid per
							// triangle. A triangle here without p1..p3 adds fewer than three
							// properties. The property count then no longer equals the index
							// count, and the per-corner colour and uv stage is skipped for the
							// whole object.
							int nb_pid_avant = objetActuel.lst_triangles_pid.Count;
							for (int ia = 0; ia < reader3MF.AttributeCount; ia++)
							{
								reader3MF.MoveToAttribute(ia);

								if (reader3MF.Name == "v1" || reader3MF.Name == "v2" || reader3MF.Name == "v3")
								{
									objetActuel.lst_triangles.Add(reader3MF.ReadContentAsInt());
								}
								else if (reader3MF.Name == "pid")
								{
									objetActuel.lst_triangles_pid.Add(reader3MF.ReadContentAsInt());
								}

								if (reader3MF.Name == "p1" || reader3MF.Name == "p2" || reader3MF.Name == "p3")
								{
									objetActuel.lst_triangles_properties.Add(reader3MF.ReadContentAsInt());
								}
							}
							if (objetActuel.lst_triangles_pid.Count == nb_pid_avant)
							{
								objetActuel.lst_triangles_pid.Add(objetActuel.pid);
							}
						}
					}
					else if (reader3MF.Name == "vertex")
					{
						// The first three attributes are taken as x, y, z by position and any
						// further ones are ignored. A vertex with fewer than three attributes is
						// not added and takes no index.
						if (reader3MF.AttributeCount >= 3)
						{
							reader3MF.MoveToAttribute(0);
							float posX = reader3MF.ReadContentAsFloat();
							reader3MF.MoveToAttribute(1);
							float posY = reader3MF.ReadContentAsFloat();
							reader3MF.MoveToAttribute(2);
							float posZ = reader3MF.ReadContentAsFloat();
							objetActuel.lst_vertices.Add(new Vector3(posX, posY, posZ));
						}
					}
					else if (lecture_composants && reader3MF.Name == "component")
					{
						// Each objectid is appended at once. Its transform, or an identity added
						// below, keeps objectids[i] and transforms[i] paired for the upward walk
						// later.
						Int32 newCurrentId = -1;
						for (Int32 ia = 0; ia < reader3MF.AttributeCount; ia++)
						{
							reader3MF.MoveToAttribute(ia);
							if (reader3MF.Name == "objectid")
							{
								newCurrentId = reader3MF.ReadContentAsInt();
								objetActuel.objectids.Add(newCurrentId);
							}
							else if (reader3MF.Name == "transform")
							{
								// The twelve space-separated numbers fill m00..m32 row by row, so
								// the translation sits in m30, m31 and m32. That is why the matrix
								// is transposed before MultiplyPoint3x4, which reads translation
								// from the last column.
								String[] res = reader3MF.ReadContentAsString().Split(' ');
								Matrix4x4 matTemp = new Matrix4x4();
								if (res.Length >= nb_octets_par_vector3)
								{
									matTemp.m00 = float.Parse(res[0], style, culture);
									matTemp.m01 = float.Parse(res[1], style, culture);
									matTemp.m02 = float.Parse(res[2], style, culture);
									matTemp.m10 = float.Parse(res[3], style, culture);
									matTemp.m11 = float.Parse(res[4], style, culture);
									matTemp.m12 = float.Parse(res[5], style, culture);
									matTemp.m20 = float.Parse(res[6], style, culture);
									matTemp.m21 = float.Parse(res[7], style, culture);
									matTemp.m22 = float.Parse(res[8], style, culture);
									matTemp.m30 = float.Parse(res[9], style, culture);
									matTemp.m31 = float.Parse(res[10], style, culture);
									matTemp.m32 = float.Parse(res[11], style, culture);
								}
								// The last column is forced to 0, 0, 0, 1 whatever was parsed, so
								// only the three rotation and scale rows and the translation row
								// come from the file.
								matTemp.m03 = 0;
								matTemp.m13 = 0;
								matTemp.m23 = 0;
								matTemp.m33 = 1; // Inutile derriere.
								objetActuel.transforms.Add(matTemp);
							}
						}
						// A component with no transform attribute gets an identity here, so both
						// lists keep the same length.
						if (objetActuel.transforms.Count < objetActuel.objectids.Count)
						{
							objetActuel.transforms.Add(Matrix4x4.identity);
						}
					}
					else if (reader3MF.Name == "m:color")
					{
						// Reads "#RRGGBB" or "#RRGGBBAA"; the substrings start at 1 to skip the
						// '#'. Alpha is 1 unless at least nine characters are present. For example
						// "#FF000080" gives r 1, g 0, b 0, a ≈ 0.502.
						String colortmp = reader3MF.GetAttribute("color");
						if (!String.IsNullOrEmpty(colortmp))
						{
							color_temp.r = int.Parse(colortmp.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							color_temp.g = int.Parse(colortmp.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							color_temp.b = int.Parse(colortmp.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							if (colortmp.Length >= 9)
							{
								color_temp.a = int.Parse(colortmp.Substring(7, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							}
							else
							{
								color_temp.a = 1;
							}
							pile_groupActuel.lst_couleurs_tmp.Add(color_temp);
						}
					}
					else if (reader3MF.Name == "m:tex2coord")
					{
						// The first two attributes are read as u and v by position. Coordinates
						// append to the current group in order, so a triangle property p later
						// selects the p-th pair.
						if (reader3MF.AttributeCount >= 2)
						{
							reader3MF.MoveToAttribute(0);
							float u = reader3MF.ReadContentAsFloat();
							reader3MF.MoveToAttribute(1);
							float v = reader3MF.ReadContentAsFloat();
							pile_groupActuel.lst_uvs_tmp.Add(new Vector2(u, v));
						}
					}
					// Support pour les extensions volumétriques comme beamLattices !!!
					else if (reader3MF.Name == "b:beam")
					{
						// With two attributes only the end indices are read and r1 is set to -1.
						// With four, both radii are read too, by position. Beams with any other
						// attribute count are not stored.
						if (reader3MF.AttributeCount == 2)
						{
							Beam_3mf beamTemp = new Beam_3mf();
							reader3MF.MoveToAttribute(0);
							beamTemp.v1 = reader3MF.ReadContentAsInt();
							reader3MF.MoveToAttribute(1);
							beamTemp.v2 = reader3MF.ReadContentAsInt();
							beamTemp.r1 = -1f;
							objetActuel.beamLattice.lst_beam.Add(beamTemp);
						}
						else if (reader3MF.AttributeCount == 4)
						{
							Beam_3mf beamTemp = new Beam_3mf();
							reader3MF.MoveToAttribute(0);
							beamTemp.v1 = reader3MF.ReadContentAsInt();
							reader3MF.MoveToAttribute(1);
							beamTemp.v2 = reader3MF.ReadContentAsInt();
							reader3MF.MoveToAttribute(2);
							beamTemp.r1 = reader3MF.ReadContentAsFloat();
							reader3MF.MoveToAttribute(3);
							beamTemp.r2 = reader3MF.ReadContentAsFloat();
							objetActuel.beamLattice.lst_beam.Add(beamTemp);
						}
					}
					else if (reader3MF.Name == "object")
					{
						// The object enters the dictionary only when its end tag is read, after
						// close() has run on it. An object that is never closed is not stored.
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							objetActuel.close();

							lst_id_elements[objetActuel.id] = objetActuel;

							lecture_composants = false;
						}
						else
						{
							// A fresh object begins with pid -1, meaning it has no default
							// property. id, name, type, pid and pindex are matched by name, so
							// their order does not matter.
							objetActuel = new object_3mf();
							objetActuel.pid = -1;
							lecture_composants = true;
							for (Int32 ia = 0; ia < reader3MF.AttributeCount; ia++)
							{
								reader3MF.MoveToAttribute(ia);
								if (reader3MF.Name == "id")
								{
									objetActuel.id = reader3MF.ReadContentAsInt();
								}
								else if (reader3MF.Name == "name")
								{
									objetActuel.name = reader3MF.ReadContentAsString();
								}
								else if (reader3MF.Name == "type")
								{
									objetActuel.type = reader3MF.ReadContentAsString();
								}
								else if (reader3MF.Name == "pid")
								{
									objetActuel.pid = reader3MF.ReadContentAsInt();
								}
								else if (reader3MF.Name == "pindex")
								{
									objetActuel.pindex = reader3MF.ReadContentAsInt();
								}
							}
						}
					}
					else if (reader3MF.Name == "mesh")
					{
						// Opening a mesh allocates the four lists. Objects without a mesh keep
						// lst_vertices null, and the later linking pass uses that null to tell
						// assemblies made only of components from real meshes.
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							nbMeshes++;
						}
						else
						{
							objetActuel.lst_triangles = new List<int>();
							objetActuel.lst_vertices = new List<Vector3>();
							// Attention c'est dans un autre conteneur il me semble + <triangle pid="5" p1="35" p2="35" p3="35"/>
							objetActuel.lst_triangles_pid = new List<int>();
							objetActuel.lst_triangles_properties = new List<int>();
						}
					}
					// Pris en charge des texture2dgroup
					else if (reader3MF.Name == "m:colorgroup")
					{
						// A colour group is stored when it closes. Its id is taken from the first
						// attribute by position, and textureID -1 marks it as a group without a
						// texture.
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							pile_groupActuel.close();
							lst_id_elements[pile_groupActuel.id] = pile_groupActuel;
						}
						else
						{
							pile_groupActuel = new group_3mf();
							pile_groupActuel = new group_3mf();
							pile_groupActuel.textureID = -1;
							reader3MF.MoveToAttribute(0);
							pile_groupActuel.id = reader3MF.ReadContentAsInt();
							pile_groupActuel.lst_couleurs_tmp = new List<Color>();
						}
					}
					else if (reader3MF.Name == "m:texture2dgroup")
					{
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							pile_groupActuel.close();
							lst_id_elements[pile_groupActuel.id] = pile_groupActuel;
						}
						else
						{
							pile_groupActuel = new group_3mf();
							// Texture coordinate groups read id, texid and displaypropertiesid by
							// name; any of the last two that is missing becomes -1. Only the uv
							// list is allocated for this kind of group.
							reader3MF.MoveToAttribute("id");
							pile_groupActuel.id = reader3MF.ReadContentAsInt();
							if (reader3MF.MoveToAttribute("texid"))
							{
								pile_groupActuel.textureID = reader3MF.ReadContentAsInt();
							}
							else
							{
								pile_groupActuel.textureID = -1;
							}
							if (reader3MF.MoveToAttribute("displaypropertiesid"))
							{
								pile_groupActuel.displaypropertiesid = reader3MF.ReadContentAsInt();
							}
							else
							{
								pile_groupActuel.displaypropertiesid = -1;
							}
							pile_groupActuel.lst_uvs_tmp = new List<Vector2>();
						}
					}
					else if (reader3MF.Name == "m:texture2d")
					{
						// A texture is registered on its end tag, or when the next texture starts
						// while one is still pending, or after the loop. A self-closing texture2d
						// produces no end tag, so without the last two paths it would never be
						// stored.
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							texture2dTemp.close();
							lst_id_elements[texture2dTemp.id] = texture2dTemp;
							texture2dTemp = null;
						}
						else
						{
							if (texture2dTemp != null && !String.IsNullOrEmpty(texture2dTemp.path))
							{
								texture2dTemp.close();
								lst_id_elements[texture2dTemp.id] = texture2dTemp;
								texture2dTemp = null;
							}
							texture2dTemp = new textureRef_3mf();
							reader3MF.MoveToAttribute("id");
							texture2dTemp.id = reader3MF.ReadContentAsInt();
							reader3MF.MoveToAttribute("path");
							texture2dTemp.path = reader3MF.ReadContentAsString();
							// The optional attributes are looked up only when at least three
							// attributes exist. id and path are read first, by name.
							if (reader3MF.AttributeCount >= 3)
							{
								if (reader3MF.MoveToAttribute("contenttype"))
								{
									texture2dTemp.contentType = reader3MF.ReadContentAsString();
								}
								if (reader3MF.MoveToAttribute("tilestyleu"))
								{
									texture2dTemp.tilestyleu = reader3MF.ReadContentAsString();
								}
								if (reader3MF.MoveToAttribute("tilestylev"))
								{
									texture2dTemp.tilestylev = reader3MF.ReadContentAsString();
								}
							}
						}
					}
					else if (reader3MF.Name == "components")
					{
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
						}
						else
						{
							// These lists exist only on objects that contain a components element.
							// The linking pass reads objectids only for objects whose lst_vertices
							// stayed null.
							objetActuel.objectids = new List<Int32>();
							objetActuel.transforms = new List<Matrix4x4>();
						}
					}
					else if (reader3MF.Name == "basematerials")
					{
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							basematerialsTemp.close();
							lst_id_elements[basematerialsTemp.id] = basematerialsTemp;
							_basematerials = false;
						}
						else
						{
							// Names and display colours are kept in two parallel lists. A base
							// without displaycolor adds a name but no colour, and triangle
							// properties index the colour list.
							basematerialsTemp = new basematerials_3mf();
							_basematerials = true;
							reader3MF.MoveToAttribute("id");
							basematerialsTemp.id = reader3MF.ReadContentAsInt();
							if (reader3MF.MoveToAttribute("displaypropertiesid"))
							{
								basematerialsTemp.displaypropertiesid = reader3MF.ReadContentAsInt();
							}
							else
							{
								basematerialsTemp.displaypropertiesid = -1;
							}
							basematerialsTemp.lst_couleurs_material = new List<Color>();
							basematerialsTemp.lst_noms_material = new List<String>();
						}
					}
					else if (_basematerials && reader3MF.Name == "base")
					{
						reader3MF.MoveToAttribute("name");
						basematerialsTemp.lst_noms_material.Add(reader3MF.ReadContentAsString());
						String colortmp = reader3MF.GetAttribute("displaycolor");
						if (!String.IsNullOrEmpty(colortmp))
						{
							color_temp.r = int.Parse(colortmp.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							color_temp.g = int.Parse(colortmp.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							color_temp.b = int.Parse(colortmp.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							if (colortmp.Length >= 9)
							{
								color_temp.a = int.Parse(colortmp.Substring(7, 2), System.Globalization.NumberStyles.HexNumber, culture) * value_conversion;
							}
							else
							{
								color_temp.a = 1;
							}
							basematerialsTemp.lst_couleurs_material.Add(color_temp);
						}
					}
					else if (reader3MF.Name == "b:beamlattice")
					{
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
						}
						else
						{
							// The lattice attributes are matched by name. For clipping, only the
							// lower-cased value "inside" changes anything, setting clipping to 0;
							// other values leave it unchanged.
							objetActuel.beamLattice = new beamLattice_3mf();
							objetActuel.beamLattice.lst_beam = new List<Beam_3mf>();
							for (Int32 ia = 0; ia < reader3MF.AttributeCount; ia++)
							{
								reader3MF.MoveToAttribute(ia);
								if (reader3MF.Name == "radius")
								{
									objetActuel.beamLattice.radius = reader3MF.ReadContentAsFloat();
								}
								else if (reader3MF.Name == "minlength")
								{
									objetActuel.beamLattice.minLength = reader3MF.ReadContentAsFloat();
								}
								else if (reader3MF.Name == "clipping")
								{
									String valtmpClip = reader3MF.ReadContentAsString();
									if (!String.IsNullOrEmpty(valtmpClip))
									{
										valtmpClip = valtmpClip.ToLowerInvariant();
										if (valtmpClip == "inside")
										{
											objetActuel.beamLattice.clipping = 0;
										}
									}
								}
								else if (reader3MF.Name == "clippingmesh")
								{
									objetActuel.beamLattice.clippingMesh = reader3MF.ReadContentAsInt();
								}
								else if (reader3MF.Name == "cap")
								{
									objetActuel.beamLattice.cap = reader3MF.ReadContentAsString();
								}
							}
						}
					}
					else if (reader3MF.Name == "build")
					{
						// Toggles whether item elements are recorded. Items are not tied to any
						// object while parsing; they only hold an object id to resolve later.
						if (reader3MF.NodeType == XmlNodeType.EndElement)
						{
							lecture_build = false;
						}
						else
						{
							lecture_build = true;
						}
					}
					else if (reader3MF.Name == "item")
					{
						if (lecture_build)
						{
							// objectid stays -1 when absent, and such an item is skipped when
							// build items are applied. matrice_presente records whether a
							// transform was given, so an item without one leaves the vertices
							// untouched later.
							build_item_3mf toAdd = new build_item_3mf();
							Int32 newCurrentId = -1;
							for (Int32 ia = 0; ia < reader3MF.AttributeCount; ia++)
							{
								reader3MF.MoveToAttribute(ia);
								if (reader3MF.Name == "objectid")
								{
									newCurrentId = reader3MF.ReadContentAsInt();
									toAdd.objectid = newCurrentId;
								}
								else if (reader3MF.Name == "transform")
								{
									String[] res = reader3MF.ReadContentAsString().Split(' ');
									Matrix4x4 matTemp = new Matrix4x4();
									if (res.Length >= nb_octets_par_vector3)
									{
										matTemp.m00 = float.Parse(res[0], style, culture);
										matTemp.m01 = float.Parse(res[1], style, culture);
										matTemp.m02 = float.Parse(res[2], style, culture);
										matTemp.m10 = float.Parse(res[3], style, culture);
										matTemp.m11 = float.Parse(res[4], style, culture);
										matTemp.m12 = float.Parse(res[5], style, culture);
										matTemp.m20 = float.Parse(res[6], style, culture);
										matTemp.m21 = float.Parse(res[7], style, culture);
										matTemp.m22 = float.Parse(res[8], style, culture);
										matTemp.m30 = float.Parse(res[9], style, culture);
										matTemp.m31 = float.Parse(res[10], style, culture);
										matTemp.m32 = float.Parse(res[11], style, culture);
									}
									matTemp.m03 = 0;
									matTemp.m13 = 0;
									matTemp.m23 = 0;
									matTemp.m33 = 1;
									toAdd.matrice = matTemp;
									toAdd.matrice_presente = true;
								}
							}
							lst_build_elements.Add(toAdd);
						}
					}



				}

				// A last texture that had neither an end tag nor a following texture is registered
				// here.
				if (texture2dTemp != null && !String.IsNullOrEmpty(texture2dTemp.path))
				{
					texture2dTemp.close();
					lst_id_elements[texture2dTemp.id] = texture2dTemp;
					texture2dTemp = null;
				}
			}


			#endregion

			#region Application des transformations pour les objets build

			// Each build item becomes one entry in three parallel lists on its object. An object
			// named by two items gets two entries and therefore two output layers, for example
			// "Cube" and "Cube_1". The object id must already be in the dictionary and must name
			// an object, or the lookup or the cast throws.
			for (int ia = 0; ia < lst_build_elements.Count; ia++)
			{
				if (lst_build_elements[ia].objectid >= 0)
				{
					object_3mf t = (object_3mf)lst_id_elements[lst_build_elements[ia].objectid];
					if (t.build_transforms == null)
					{
						t.build_transforms = new List<Matrix4x4>();
					}
					if (t.build_transforms_a_appliquer == null)
					{
						t.build_transforms_a_appliquer = new List<Boolean>();
					}
					if (t.build_objectids == null)
					{
						t.build_objectids = new List<int>();
					}
					if (lst_build_elements[ia].matrice_presente)
					{
						// Only transforms that were read are transposed. The flag travels next to
						// the matrix, and at output time a false flag means the vertices are used
						// as they are.
						lst_build_elements[ia].matrice = Transpose_osh(lst_build_elements[ia].matrice);
					}
					t.build_transforms.Add(lst_build_elements[ia].matrice);
					t.build_transforms_a_appliquer.Add(lst_build_elements[ia].matrice_presente);
					t.build_objectids.Add(lst_build_elements[ia].objectid);
				}
			}

			#endregion

			#region Récupérations des matériaux pour les objets



			// Component-only objects, those with null lst_vertices, register themselves on every
			// child they reference. This builds upward links from child to parent. For example,
			// object 3 with components 1 and 2 leaves [3] in lst_composants_a_appliquer of objects
			// 1 and 2.
			foreach (KeyValuePair<int, BaseElement_3mf> element in lst_id_elements)
			{
				if (element.Value.type_element == BaseElement_3mf.Type.objetBase)
				{
					object_3mf temp = (object_3mf)element.Value;
					// Application des references aux objects contenu par référence ! très bien !!
					if (temp.lst_vertices == null)
					{
						for (int ia = 0; ia < temp.objectids.Count; ia++)
						{
							if (temp.objectids[ia] >= 0)
							{
								object_3mf pileMe = (object_3mf)lst_id_elements[temp.objectids[ia]];
								if (pileMe.lst_composants_a_appliquer == null)
								{
									pileMe.lst_composants_a_appliquer = new List<int>() { temp.id };
								}
								else
								{
									pileMe.lst_composants_a_appliquer.Add(temp.id);
								}
							}
						}
						// An assembly's own pid is remembered for its descendants. A material set
						// counts only when it has at least one name and one colour, and a colour
						// group only when the assembly has a pindex of 0 or more.
						if (temp.pid >= 0)
						{
							BaseElement_3mf ptmpidelement = lst_id_elements[temp.pid];
							if (ptmpidelement.type_element == BaseElement_3mf.Type.basematerials)
							{
								basematerials_3mf t = (basematerials_3mf)ptmpidelement;
								if (t.lst_couleurs_material != null && t.lst_noms_material != null &&
									t.lst_couleurs_material.Count > 0 && t.lst_noms_material.Count > 0)
								{
									if (temp.lst_materiaux_a_appliquer == null)
									{
										temp.lst_materiaux_a_appliquer = new List<int>() { ptmpidelement.id };
									}
									else
									{
										temp.lst_materiaux_a_appliquer.Add(ptmpidelement.id);
									}
								}
							}
							else if (ptmpidelement.type_element == BaseElement_3mf.Type.group)
							{
								group_3mf t = (group_3mf)ptmpidelement;
								if (temp.pindex >= 0 && t.lst_couleurs_tmp != null && t.lst_couleurs_tmp != null)
								{
									if (temp.lst_colorGroup_a_appliquer == null)
									{
										temp.lst_colorGroup_a_appliquer = new List<int>() { ptmpidelement.id };
									}
									else
									{
										temp.lst_colorGroup_a_appliquer.Add(ptmpidelement.id);
									}
								}
							}
						}
					}
				}
			}

			#endregion

			#region Decomposition des composants & des matrices en tableaux pour les maillages

			// These arrays are indexed by the object being converted. They are replaced wholesale
			// by the placement lists at the end of the method.
			vertices = new Vector3[nbMeshes][];
			uvs = new Vector2[nbMeshes][];
			triangles = new Int32[nbMeshes][];
			couleurs = new Color[nbMeshes][];
			nomMaillages = new String[nbMeshes];
			nom_textures = new String[nbMeshes];
			nbMeshes = 0;

			// One entry per placement. Several placements of one object share the same triangle,
			// uv and colour arrays but may have their own vertex array.
			List<Vector3[]> new_triangles = new List<Vector3[]>();
			List<Vector2[]> new_triangles_uvs = new List<Vector2[]>();
			List<int[]> new_triangles_triangles = new List<int[]>();
			List<Color[]> new_triangles_colors = new List<Color[]>();
			List<String> new_triangles_noms = new List<string>();
			List<String> new_textures_noms = new List<string>();


			// The dictionary is enumerated again. Every object with at least one vertex advances
			// nbMeshes, whether it becomes a mesh, a tube lattice or an empty layer.
			foreach (KeyValuePair<int, BaseElement_3mf> element in lst_id_elements)
			{
				if (element.Value.type_element == BaseElement_3mf.Type.objetBase)
				{
					object_3mf temp = (object_3mf)element.Value;

					if (temp.lst_vertices != null && temp.lst_vertices.Count > 0)
					{
						// These accumulate an object-level colour from ancestor materials and
						// colour groups and from the object's own pid. The sums are divided by
						// l_value before they are blended into the vertex colours.
						float r_value, v_value, b_value, a_value;
						r_value = 0;
						v_value = 0;
						b_value = 0;
						a_value = 0;
						int l_value = 0;
						// Collects every placement matrix with its flag. Ancestor build transforms
						// come first, then the object's own.
						List<Matrix4x4> transforms_group = new List<Matrix4x4>();
						List<Boolean> appliquer_build_transforms = new List<Boolean>();
						int[] count_test;

						if (temp.lst_triangles.Count > 0)
						{
							nomMaillages[nbMeshes] = temp.name;
							// Parent ids recorded by the linking pass. An object that is not a
							// component of any assembly gets an empty list and skips the upward
							// walk.
							List<int> couchesA = temp.lst_composants_a_appliquer;
							List<Matrix4x4> enCoursTransform = new List<Matrix4x4>();
							List<int> enCoursTransformIds = new List<int>();
							// Ajout de transformations !!!!
							if (couchesA == null)
							{
								couchesA = new List<Int32>();
							}
							else
							{
								// Walks up the assembly tree one level per pass, at most six
								// levels. backupcouches holds the parents at this level and
								// backupcouches_ids, in parallel, the child each parent was
								// reached from. Only component entries pointing at that child are
								// used. Example: mesh 1 sits in 3 with transform T, and 3 sits in
								// 5 with U. The first pass takes T from 3, the second takes U from
								// 5, giving [T, U] with ids [3, 5].
								List<int> backupcouches = new List<int>();
								backupcouches.AddRange(couchesA);
								List<int> backupcouches_ids = new List<int>(backupcouches.Count);
								for (int ih = 0; ih < backupcouches.Count; ih++)
								{
									backupcouches_ids.Add(temp.id);
								}
								int iter_superiors = 0;
								Boolean _complementaire_forcer_necessite = false;

								// A mesh whose own name is empty, at most two characters long, or
								// contains "body" may take the name of the first ancestor that has
								// materials and a name longer than three characters. For example,
								// "body1" under a coloured "Wheel" becomes "Wheel".
								if (string.IsNullOrEmpty(nomMaillages[nbMeshes]) || nomMaillages[nbMeshes].Length <= 2 || nomMaillages[nbMeshes].Contains("body"))
								{
								}
								else
								{
									_complementaire_forcer_necessite = true;
								}
								while (backupcouches.Count > 0 && iter_superiors < 6)
								{
									List<Int32> backupcouches_temp = new List<Int32>();
									List<int> backupcouches_ids_temp = new List<int>();
									for (int ih = 0; ih < backupcouches.Count; ih++)
									{
										object_3mf anexexttmp = (object_3mf)lst_id_elements[backupcouches[ih]];
										if (anexexttmp.transforms != null)
										{
											for (int iz = 0; iz < anexexttmp.transforms.Count; iz++)
											{
												// When a parent references the same child twice,
												// both transforms are collected under the same
												// parent id. The vertex stage turns that repeated id
												// into separate copies.
												if (anexexttmp.objectids[iz] == backupcouches_ids[ih])
												{
													enCoursTransform.Add(anexexttmp.transforms[iz]);
													enCoursTransformIds.Add(anexexttmp.id);
												}
											}
										}
										// An ancestor's build placements become placements of this
										// mesh. A part inside an assembly that is built twice is
										// therefore emitted twice.
										if (anexexttmp.build_transforms != null)
										{
											for (int iz = 0; iz < anexexttmp.build_transforms.Count; iz++)
											{
												transforms_group.Add(anexexttmp.build_transforms[iz]);
												appliquer_build_transforms.Add(anexexttmp.build_transforms_a_appliquer[iz]);
											}
										}
										// The parent's own parents are queued for the next level,
										// each paired with this parent's id so the next pass can
										// find the right component entries.
										if (anexexttmp.lst_composants_a_appliquer != null)
										{
											backupcouches_temp.AddRange(anexexttmp.lst_composants_a_appliquer);
											for (int iz = 0; iz < anexexttmp.lst_composants_a_appliquer.Count; iz++)
											{
												backupcouches_ids_temp.Add(backupcouches[ih]);
											}
										}
										if (anexexttmp.lst_materiaux_a_appliquer != null && anexexttmp.lst_materiaux_a_appliquer.Count >= 1)
										{
											// Only the first colour of each referenced material
											// set is added, whatever pindex the ancestor has.
											for (int iz = 0; iz < anexexttmp.lst_materiaux_a_appliquer.Count; iz++)
											{
												basematerials_3mf toana = (basematerials_3mf)(lst_id_elements[anexexttmp.lst_materiaux_a_appliquer[iz]]);
												r_value = r_value + toana.lst_couleurs_material[0].r;
												v_value = v_value + toana.lst_couleurs_material[0].g;
												b_value = b_value + toana.lst_couleurs_material[0].b;
												a_value = a_value + toana.lst_couleurs_material[0].a;
												l_value++;
											}
											if (!_complementaire_forcer_necessite && !String.IsNullOrEmpty(anexexttmp.name) && anexexttmp.name.Length > 3)
											{
												nomMaillages[nbMeshes] = anexexttmp.name;
												_complementaire_forcer_necessite = true;
											}
										}
										if (anexexttmp.lst_colorGroup_a_appliquer != null && anexexttmp.lst_colorGroup_a_appliquer.Count >= 1)
										{
											for (int iz = 0; iz < anexexttmp.lst_colorGroup_a_appliquer.Count; iz++)
											{
												group_3mf toana = (group_3mf)(lst_id_elements[anexexttmp.lst_colorGroup_a_appliquer[iz]]);
												// For a colour group, the ancestor's pindex chooses
												// a single colour, and only when it lies inside the
												// group's colour list.
												if (anexexttmp.pindex >= 0 && anexexttmp.pindex < toana.lst_couleurs_tmp.Count)
												{
													r_value = r_value + toana.lst_couleurs_tmp[anexexttmp.pindex].r;
													v_value = v_value + toana.lst_couleurs_tmp[anexexttmp.pindex].g;
													b_value = b_value + toana.lst_couleurs_tmp[anexexttmp.pindex].b;
													a_value = a_value + toana.lst_couleurs_tmp[anexexttmp.pindex].a;
													l_value++;
												}
											}
										}
									}
									backupcouches = backupcouches_temp;
									backupcouches_ids = backupcouches_ids_temp;
									iter_superiors++;
								}
							}


							// Without duplication each source vertex stays one output vertex and
							// all its corner colours are averaged. The other branch splits
							// vertices whose corners need different colours or uvs.
							if (!duppliquer_vertices)
							{
								triangles[nbMeshes] = temp.lst_triangles.ToArray();
								// Per-vertex colours and uvs are built only when there is one
								// property entry for every corner index.
								if (temp.lst_triangles_pid != null && temp.lst_triangles_properties.Count == triangles[nbMeshes].Length)
								{
									// Colour sums are stored with shifted components: w holds red,
									// x green, y blue and z alpha. count_test counts the coloured
									// corners that touched each vertex.
									Vector4[] tempvectest = new Vector4[temp.lst_vertices.Count];

									count_test = new int[tempvectest.Length];
									for (int ibo = 0; ibo < tempvectest.Length; ibo++)
									{
										count_test[ibo] = 0;
									}
									Vector2[] uv_tmp3mf = new Vector2[temp.lst_vertices.Count];
									for (int ibo = 0; ibo < tempvectest.Length; ibo++)
									{
										uv_tmp3mf[ibo].Set(0, 0);
									}
									int[] uv_count = new int[tempvectest.Length];
									// Find textures :

									int ind_temp = -1;
									group_3mf couleur_uvs_temp;
									Boolean couleurs_temp_presente = false;
									// Each triangle's pid selects its resource. Colour groups and
									// material sets add their corner colours to the vertex sums.
									// Texture coordinate groups set the layer's texture and the
									// vertex uvs.
									for (int u = 0; u < triangles[nbMeshes].Length; u += 3)
									{
										Int32 ind = u / 3;
										int val = temp.lst_triangles_pid[ind];
										if (val >= 0)
										{
											if (lst_id_elements[val].type_element == BaseElement_3mf.Type.group)
											{
												couleur_uvs_temp = (group_3mf)(lst_id_elements[val]);
												int e = u + 1;
												int f = u + 2;
												if (couleur_uvs_temp.lst_couleurs_tmp != null)
												{
													couleurs_temp_presente = true;
													tempvectest[triangles[nbMeshes][u]].w = tempvectest[triangles[nbMeshes][u]].w +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[u]].r;
													tempvectest[triangles[nbMeshes][u]].x = tempvectest[triangles[nbMeshes][u]].x +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[u]].g;
													tempvectest[triangles[nbMeshes][u]].y = tempvectest[triangles[nbMeshes][u]].y +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[u]].b;
													tempvectest[triangles[nbMeshes][u]].z = tempvectest[triangles[nbMeshes][u]].z +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[u]].a;

													tempvectest[triangles[nbMeshes][e]].w = tempvectest[triangles[nbMeshes][e]].w +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[e]].r;
													tempvectest[triangles[nbMeshes][e]].x = tempvectest[triangles[nbMeshes][e]].x +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[e]].g;
													tempvectest[triangles[nbMeshes][e]].y = tempvectest[triangles[nbMeshes][e]].y +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[e]].b;
													tempvectest[triangles[nbMeshes][e]].z = tempvectest[triangles[nbMeshes][e]].z +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[e]].a;

													tempvectest[triangles[nbMeshes][f]].w = tempvectest[triangles[nbMeshes][f]].w +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[f]].r;
													tempvectest[triangles[nbMeshes][f]].x = tempvectest[triangles[nbMeshes][f]].x +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[f]].g;
													tempvectest[triangles[nbMeshes][f]].y = tempvectest[triangles[nbMeshes][f]].y +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[f]].b;
													tempvectest[triangles[nbMeshes][f]].z = tempvectest[triangles[nbMeshes][f]].z +
														couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[f]].a;
													// count_test
													count_test[triangles[nbMeshes][u]] = count_test[triangles[nbMeshes][u]] + 1;
													count_test[triangles[nbMeshes][e]] = count_test[triangles[nbMeshes][e]] + 1;
													count_test[triangles[nbMeshes][f]] = count_test[triangles[nbMeshes][f]] + 1;
												}
												else if (couleur_uvs_temp.uvs_traites != null)
												{
													// The first texture group met decides the layer's
													// texture name. If that group has no texture id,
													// ind_temp stays -1 and the next textured triangle
													// tries again.
													if (ind_temp < 0)
													{
														ind_temp = couleur_uvs_temp.textureID;
														if (ind_temp >= 0)
														{
															textureRef_3mf textururef = (textureRef_3mf)lst_id_elements[ind_temp];
															nom_textures[nbMeshes] = textururef.path;
														}
														else
														{
															ind_temp = -1;
														}
													}

													// A vertex takes a corner's uv only while its own uv
													// is still (0, 0). The first corner therefore wins,
													// and a uv that is exactly (0, 0) can be replaced by
													// a later corner.
													if (uv_tmp3mf[triangles[nbMeshes][u]].x == 0 && uv_tmp3mf[triangles[nbMeshes][u]].y == 0)
													{
														uv_tmp3mf[triangles[nbMeshes][u]].x = couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[u]].x;
														uv_tmp3mf[triangles[nbMeshes][u]].y = couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[u]].y;
														uv_count[triangles[nbMeshes][u]] = uv_count[triangles[nbMeshes][u]] + 1;
													}

													if (uv_tmp3mf[triangles[nbMeshes][e]].x == 0 && uv_tmp3mf[triangles[nbMeshes][e]].y == 0)
													{
														uv_tmp3mf[triangles[nbMeshes][e]].x = couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[e]].x;
														uv_tmp3mf[triangles[nbMeshes][e]].y = couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[e]].y;
														uv_count[triangles[nbMeshes][e]] = uv_count[triangles[nbMeshes][e]] + 1;
													}

													if (uv_tmp3mf[triangles[nbMeshes][f]].x == 0 && uv_tmp3mf[triangles[nbMeshes][f]].y == 0)
													{
														uv_tmp3mf[triangles[nbMeshes][f]].x = couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[f]].x;
														uv_tmp3mf[triangles[nbMeshes][f]].y = couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[f]].y;
														uv_count[triangles[nbMeshes][f]] = uv_count[triangles[nbMeshes][f]] + 1;
													}
												}

											}
											else if (lst_id_elements[val].type_element == BaseElement_3mf.Type.basematerials)
											{
												// Same summing as for colour groups, but the colours
												// come from the material set's display colours,
												// indexed by each corner's property.
												basematerials_3mf couleur_materiaux_temp = (basematerials_3mf)(lst_id_elements[val]);
												int e = u + 1;
												int f = u + 2;
												couleurs_temp_presente = true;

												tempvectest[triangles[nbMeshes][u]].w = tempvectest[triangles[nbMeshes][u]].w +
												couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[u]].r;
												tempvectest[triangles[nbMeshes][u]].x = tempvectest[triangles[nbMeshes][u]].x +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[u]].g;
												tempvectest[triangles[nbMeshes][u]].y = tempvectest[triangles[nbMeshes][u]].y +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[u]].b;
												tempvectest[triangles[nbMeshes][u]].z = tempvectest[triangles[nbMeshes][u]].z +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[u]].a;

												tempvectest[triangles[nbMeshes][e]].w = tempvectest[triangles[nbMeshes][e]].w +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[e]].r;
												tempvectest[triangles[nbMeshes][e]].x = tempvectest[triangles[nbMeshes][e]].x +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[e]].g;
												tempvectest[triangles[nbMeshes][e]].y = tempvectest[triangles[nbMeshes][e]].y +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[e]].b;
												tempvectest[triangles[nbMeshes][e]].z = tempvectest[triangles[nbMeshes][e]].z +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[e]].a;

												tempvectest[triangles[nbMeshes][f]].w = tempvectest[triangles[nbMeshes][f]].w +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[f]].r;
												tempvectest[triangles[nbMeshes][f]].x = tempvectest[triangles[nbMeshes][f]].x +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[f]].g;
												tempvectest[triangles[nbMeshes][f]].y = tempvectest[triangles[nbMeshes][f]].y +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[f]].b;
												tempvectest[triangles[nbMeshes][f]].z = tempvectest[triangles[nbMeshes][f]].z +
													couleur_materiaux_temp.lst_couleurs_material[temp.lst_triangles_properties[f]].a;
												// count_test

												count_test[triangles[nbMeshes][u]] = count_test[triangles[nbMeshes][u]] + 1;
												count_test[triangles[nbMeshes][e]] = count_test[triangles[nbMeshes][e]] + 1;
												count_test[triangles[nbMeshes][f]] = count_test[triangles[nbMeshes][f]] + 1;
											}
										}
									}

									couleurs[nbMeshes] = new Color[temp.lst_vertices.Count];
									uvs[nbMeshes] = new Vector2[temp.lst_vertices.Count];
									// Each colour is the sum divided by the corner count. For
									// example, a vertex shared by a red (1,0,0,1) and a blue
									// (0,0,1,1) corner sums to (1,0,1,2), and times 1/2 gives
									// (0.5,0,0.5,1). Uncoloured vertices become black, and their
									// count becomes -1 so the object colour replaces them later.
									for (int iu = 0; iu < tempvectest.Length; iu++)
									{
										if (count_test[iu] >= 1)
										{
											float valtest = 1 / (float)count_test[iu];
											couleurs[nbMeshes][iu].r = tempvectest[iu].w * valtest;
											couleurs[nbMeshes][iu].g = tempvectest[iu].x * valtest;
											couleurs[nbMeshes][iu].b = tempvectest[iu].y * valtest;
											couleurs[nbMeshes][iu].a = tempvectest[iu].z * valtest;
										}
										else
										{
											couleurs[nbMeshes][iu] = Color.black;
											count_test[iu] = -1;
										}
										if (uv_count[iu] >= 1)
										{
											uvs[nbMeshes][iu].x = uv_tmp3mf[iu].x;
											uvs[nbMeshes][iu].y = uv_tmp3mf[iu].y;
										}
										else
										{
											uvs[nbMeshes][iu].x = 0;
											uvs[nbMeshes][iu].y = 0;
										}
									}

									// The colour array is emptied when no triangle was coloured,
									// or when every vertex ended up exactly opaque white.
									// Uncoloured vertices became black, so a partly coloured mesh
									// keeps its colours.
									if (!couleurs_temp_presente)
									{
										couleurs[nbMeshes] = new Color[0];
									}
									else
									{
										couleurs_temp_presente = false;
										for (int iz = 0; iz < couleurs[nbMeshes].Length; iz++)
										{
											if (couleurs[nbMeshes][iz].r != 1 || couleurs[nbMeshes][iz].g != 1 ||
												couleurs[nbMeshes][iz].b != 1 || couleurs[nbMeshes][iz].a != 1)
											{
												couleurs_temp_presente = true;
												break;
											}
										}
										if (!couleurs_temp_presente)
										{
											couleurs[nbMeshes] = new Color[0];
										}

									}
									// Uvs are kept only when a texture name was found for this
									// layer.
									if (ind_temp < 0)
									{
										uvs[nbMeshes] = new Vector2[0];
									}


								}
								else
								{
									// Without per-corner properties the layer has no colours or
									// uvs, and count_test is null so the object colour is blended
									// uniformly.
									couleurs[nbMeshes] = new Color[0];
									uvs[nbMeshes] = new Vector2[0];
									count_test = null;
								}
								if (couchesA == null || enCoursTransform.Count == 0)
								{
									vertices[nbMeshes] = temp.lst_vertices.ToArray();
								}
								else
								{
									// Ancestor transforms are composed in order while consecutive
									// ids differ. A repeated id closes the current copy and starts
									// a new copy from the untransformed vertices with that matrix
									// alone. Example: [T(3), U(5)] gives one copy, U·T·v. [T1(3),
									// T2(3)] gives two copies, T1·v and T2·v.
									List<Vector3[]> new_vertices = new List<Vector3[]>();
									Vector3[] new_vertices_item = new Vector3[temp.lst_vertices.Count];
									for (int iz = 0; iz < temp.lst_vertices.Count; iz++)
									{
										new_vertices_item[iz] = temp.lst_vertices[iz];
									}

									int id_build_enCours = -1;
									for (int iz = 0; iz < enCoursTransform.Count; iz++)
									{
										// The component matrices were stored in row layout when
										// read, so each one is transposed here before
										// MultiplyPoint3x4.
										Matrix4x4 matrice_temp = Transpose_osh(enCoursTransform[iz]);
										if (enCoursTransformIds[iz] != id_build_enCours)
										{
											for (int iu = 0; iu < temp.lst_vertices.Count; iu++)
											{
												new_vertices_item[iu] = matrice_temp.MultiplyPoint3x4(new_vertices_item[iu]);
											}
										}
										else
										{
											new_vertices.Add(new_vertices_item);
											new_vertices_item = new Vector3[temp.lst_vertices.Count];
											for (int iu = 0; iu < new_vertices_item.Length; iu++)
											{
												new_vertices_item[iu] = matrice_temp.MultiplyPoint3x4(temp.lst_vertices[iu]);
											}
										}
										id_build_enCours = enCoursTransformIds[iz];
									}
									new_vertices.Add(new_vertices_item);
									if (new_vertices.Count == 1)
									{
										vertices[nbMeshes] = new_vertices[0];
									}
									else
									{
										// Copies are concatenated. Each copy's triangle indices
										// are shifted by the number of vertices before it, and its
										// uvs, colours and counts are repeated. Example: 4
										// vertices and 2 copies give 8 vertices, and index 0 of
										// the second copy becomes 4.
										int i_count = new_vertices.Count;
										int tmp_count = new_vertices[0].Length;
										Vector3[] tmpvertices = new Vector3[new_vertices[0].Length * i_count];
										int[] tmptriangles = new int[triangles[nbMeshes].Length * i_count];
										Vector2[] tmpuvs = new Vector2[uvs[nbMeshes].Length * i_count];
										Color[] tmpcolors = new Color[couleurs[nbMeshes].Length * i_count];
										int[] tmpcolors_test = new int[(count_test != null ? count_test.Length : 0) * i_count];

										int val_cumu_1 = 0;
										int val_cumu_2 = 0;

										for (int iz = 0; iz < i_count; iz++)
										{
											System.Array.Copy(new_vertices[iz], 0, tmpvertices, val_cumu_1, tmp_count);
											for (int iu = 0; iu < triangles[nbMeshes].Length; iu++)
											{
												tmptriangles[val_cumu_2] = triangles[nbMeshes][iu] + val_cumu_1;
												val_cumu_2++;
											}
											// At this point uvs and colours are either empty or
											// hold one entry per vertex, so copying tmp_count
											// entries per copy stays aligned with the vertices.
											if (tmpuvs.Length != 0)
											{
												System.Array.Copy(uvs[nbMeshes], 0, tmpuvs, val_cumu_1, tmp_count);
											}
											if (tmpcolors.Length != 0)
											{
												System.Array.Copy(couleurs[nbMeshes], 0, tmpcolors, val_cumu_1, tmp_count);
												System.Array.Copy(count_test, 0, tmpcolors_test, val_cumu_1, tmp_count);
											}
											val_cumu_1 += tmp_count;
										}
										vertices[nbMeshes] = tmpvertices;
										triangles[nbMeshes] = tmptriangles;
										uvs[nbMeshes] = tmpuvs;
										couleurs[nbMeshes] = tmpcolors;
										count_test = tmpcolors_test;
									}
								}
							}
							else
							{
								// Duplicating branch. For each source vertex, material_consigne
								// lists (property, output index) pairs for colours and materials.
								// material_consigne_index lists (property, output index, group id)
								// for uvs. material_consigne_material holds the group of each
								// entry, or null for a material set.
								// material_consigne_material_seul holds the vertex's material set.
								if (temp.lst_triangles_pid != null && temp.lst_triangles_properties.Count == temp.lst_triangles.Count)
								{
									int nb_vertices_base = temp.lst_vertices.Count;

									List<Int32[]>[] material_consigne =
										new List<Int32[]>[nb_vertices_base];
									// Ca je ne sais pas si c'est utile :
									List<Int32[]>[] material_consigne_index =
										new List<Int32[]>[nb_vertices_base];

									List<group_3mf>[] material_consigne_material =
										new List<group_3mf>[nb_vertices_base];

									basematerials_3mf[] material_consigne_material_seul =
										new basematerials_3mf[nb_vertices_base];

									for (int iz = 0; iz < material_consigne.Length; iz++)
									{
										material_consigne[iz] = new List<Int32[]>();
										material_consigne_material[iz] =
											new List<group_3mf>();
										material_consigne_index[iz] = new List<Int32[]>();
									}

									// supp counts the extra vertices placed after the
									// nb_vertices_base source vertices. The array_vertices_supp
									// lists hold, for each extra vertex, its source index, uv,
									// colour and flag.
									int supp= 0;
									
									List<int> array_vertices_supp  = new List<int>();
									// concerne la detection d'un element uv :
									List<Vector2> array_vertices_supp_uvs  = new List<Vector2>();
									List<Color> array_vertices_supp_c = new List<Color>();
									// Ceci permet de gerer la particularité UV :
									// Si == -1 il n'y a pas de value d'uv, si == 0 il n'y a pas de valeur de couleur, si ==1 il y a une valeur associée !
									List<int> array_vertices_supp_values = new List<int>();
									
									
									// The texture id of the first group that has both uvs and a
									// texture. Only uv groups using this same texture split
									// vertices, so a layer carries a single texture.
									Int32 compteur_textures = -1;
									group_3mf textureMere = null;
									Int32 temp_value_idx = -1;
									Int32 temp_value_idy = -1;
									Int32 temp_value_idz = -1;
									triangles[nbMeshes] = new int[temp.lst_triangles.Count];
									Boolean couleurs_temp_presente = false;
									for (int u = 0; u < temp.lst_triangles.Count; u += 3)
									{
										int ind = u / 3;
										int val = temp.lst_triangles_pid[ind];
										int e = u + 1;
										int f = u + 2;
										if (val >= 0)
										{
											if (lst_id_elements[val].type_element == BaseElement_3mf.Type.group)
											{
												group_3mf couleur_uvs_temp = (group_3mf)(lst_id_elements[val]);
												if (compteur_textures < 0)
												{
													if (couleur_uvs_temp.uvs_traites != null && couleur_uvs_temp.textureID >= 0)
													{
														compteur_textures = couleur_uvs_temp.textureID;
														textureRef_3mf texterer = (textureRef_3mf)(lst_id_elements[compteur_textures]);
														nom_textures[nbMeshes] = texterer.path;
														textureMere = couleur_uvs_temp;
													}
												}
												if (couleur_uvs_temp.lst_couleurs_tmp != null)
												{
													couleurs_temp_presente = true;
													// The first use of a source vertex claims its own
													// index. A later use with the same property and
													// group reuses the recorded index. Any other
													// combination appends a vertex at nb_vertices_base +
													// supp. Example: with 10 vertices, vertex 4 used as
													// red, then blue, keeps 4 for red, and the blue
													// corner is redirected to new vertex 10.
													if (material_consigne[temp.lst_triangles[u]].Count == 0 && material_consigne_material[temp.lst_triangles[u]].Count == 0)
													{
														temp_value_idx = temp.lst_triangles[u];
														material_consigne[temp_value_idx].Add(new int[] { temp.lst_triangles_properties[u], temp_value_idx });
														material_consigne_material[temp_value_idx].Add(couleur_uvs_temp);
													}
													else
													{
														// The claim test also looks at
														// material_consigne_material, which uv entries
														// share. A vertex first claimed by a uv group
														// therefore gets a new vertex on its first colour
														// use.
														temp_value_idx = -1;
														for (int iz = 0; iz < material_consigne[temp.lst_triangles[u]].Count; iz++)
														{
															if (iz < material_consigne_material[temp.lst_triangles[u]].Count)
															{
																group_3mf checkcolor = material_consigne_material[temp.lst_triangles[u]][iz];
																if (temp.lst_triangles_properties[u] == material_consigne[temp.lst_triangles[u]][iz][0] && 
																    checkcolor != null && checkcolor.id == couleur_uvs_temp.id)
																{
																	temp_value_idx =  material_consigne[temp.lst_triangles[u]][iz][1];
																	break;
																}
															}
														}
														if(temp_value_idx<0)
														{
															temp_value_idx = supp + nb_vertices_base;
															array_vertices_supp.Add(temp.lst_triangles[u]);
															array_vertices_supp_values.Add(1);
															array_vertices_supp_c.Add(couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[u]]);
															array_vertices_supp_uvs.Add(Vector2.zero);
															material_consigne[temp.lst_triangles[u]].Add(new int[] { temp.lst_triangles_properties[u], temp_value_idx });
															material_consigne_material[temp.lst_triangles[u]].Add(couleur_uvs_temp);
															supp++;
														}
													}

													// The second and third corners go through the same
													// claim-or-reuse-or-append steps, each with its own
													// temp_value variable.
													if (material_consigne[temp.lst_triangles[e]].Count == 0 && material_consigne_material[temp.lst_triangles[e]].Count == 0)
													{
														temp_value_idy = temp.lst_triangles[e];
														material_consigne[temp_value_idy].Add(new int[] { temp.lst_triangles_properties[e], temp_value_idy });
														material_consigne_material[temp_value_idy].Add(couleur_uvs_temp);
													}
													else
													{
														temp_value_idy = -1;
														for (int iz = 0; iz < material_consigne[temp.lst_triangles[e]].Count; iz++)
														{
															if (iz < material_consigne_material[temp.lst_triangles[e]].Count)
															{
																group_3mf checkcolor = material_consigne_material[temp.lst_triangles[e]][iz];
																if (temp.lst_triangles_properties[e] == material_consigne[temp.lst_triangles[e]][iz][0] && 
																    checkcolor != null && checkcolor.id == couleur_uvs_temp.id)
																{
																	temp_value_idy = material_consigne[temp.lst_triangles[e]][iz][1];
																	break;
																}
															}
														}
														if(temp_value_idy < 0)
														{
															temp_value_idy = supp + nb_vertices_base;
															array_vertices_supp.Add(temp.lst_triangles[e]);
															array_vertices_supp_values.Add(1);
															array_vertices_supp_c.Add(couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[e]]);
															array_vertices_supp_uvs.Add(Vector2.zero);
															material_consigne[temp.lst_triangles[e]].Add(new int[] { temp.lst_triangles_properties[e], temp_value_idy });
															material_consigne_material[temp.lst_triangles[e]].Add(couleur_uvs_temp);
															supp++;
														}
													}

													if (material_consigne[temp.lst_triangles[f]].Count == 0 && material_consigne_material[temp.lst_triangles[f]].Count == 0)
													{
														temp_value_idz = temp.lst_triangles[f];
														material_consigne[temp_value_idz].Add(new int[] { temp.lst_triangles_properties[f], temp_value_idz });
														material_consigne_material[temp_value_idz].Add(couleur_uvs_temp);
													}
													else
													{
														temp_value_idz = -1;
														for (int iz = 0; iz < material_consigne[temp.lst_triangles[f]].Count; iz++)
														{
															if (iz < material_consigne_material[temp.lst_triangles[f]].Count)
															{
																group_3mf checkcolor = material_consigne_material[temp.lst_triangles[f]][iz];
																if (temp.lst_triangles_properties[f] == material_consigne[temp.lst_triangles[f]][iz][0] &&
																    checkcolor != null && checkcolor.id == couleur_uvs_temp.id)
																{
																	temp_value_idz = material_consigne[temp.lst_triangles[f]][iz][1];
																	break;
																}
															}
														}
														if(temp_value_idz < 0)
														{
															temp_value_idz = supp + nb_vertices_base;
															array_vertices_supp.Add(temp.lst_triangles[f]);
															array_vertices_supp_values.Add(1);
															array_vertices_supp_c.Add(couleur_uvs_temp.lst_couleurs_tmp[temp.lst_triangles_properties[f]]);
															array_vertices_supp_uvs.Add(Vector2.zero);
															material_consigne[temp.lst_triangles[f]].Add(new int[] { temp.lst_triangles_properties[f], temp_value_idz });
															material_consigne_material[temp.lst_triangles[f]].Add(couleur_uvs_temp);
															supp++;
														}
													}



												}
												else if (couleur_uvs_temp.uvs_traites != null)
												{
													// A uv group with a different texture gives no split
													// and no uv. The triangle keeps its source indices.
													if (couleur_uvs_temp.textureID != compteur_textures)
													{
														// Hop là c'est une couleur qui ne fera jamais l'affaire :
														temp_value_idx = temp.lst_triangles[u];
														temp_value_idy = temp.lst_triangles[e];
														temp_value_idz = temp.lst_triangles[f];
													}
													else
													{
														// The same claim-or-reuse-or-append rule for uvs.
														// The group id is stored in slot 2, so two texture
														// groups that share a property index still get
														// different vertices.
														if (material_consigne_index[temp.lst_triangles[u]].Count == 0 && material_consigne_material[temp.lst_triangles[u]].Count == 0)
														{
															temp_value_idx = temp.lst_triangles[u];
															material_consigne_index[temp_value_idx].Add(new int[] { temp.lst_triangles_properties[u], temp_value_idx, couleur_uvs_temp.id });
															material_consigne_material[temp_value_idx].Add(couleur_uvs_temp);
														}
														else
														{
															temp_value_idx = -1;
															for (int iz = 0; iz < material_consigne_index[temp.lst_triangles[u]].Count; iz++)
															{
																if (temp.lst_triangles_properties[u] == material_consigne_index[temp.lst_triangles[u]][iz][0] &&
																		material_consigne_index[temp.lst_triangles[u]][iz][2] == couleur_uvs_temp.id)
																{
																	temp_value_idx = material_consigne_index[temp.lst_triangles[u]][iz][1];
																	break;
																}
															}
															if (temp_value_idx < 0)
															{
																temp_value_idx = supp + nb_vertices_base;
																array_vertices_supp.Add(temp.lst_triangles[u]);
																array_vertices_supp_c.Add(Color.black);
																array_vertices_supp_values.Add(-1);
																array_vertices_supp_uvs.Add(couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[u]]);
																material_consigne_index[temp.lst_triangles[u]].Add(new int[] { temp.lst_triangles_properties[u], temp_value_idx, couleur_uvs_temp.id });
																material_consigne_material[temp.lst_triangles[u]].Add(couleur_uvs_temp);
																supp++;
															}
														}

														if (material_consigne_index[temp.lst_triangles[e]].Count == 0 && material_consigne_material[temp.lst_triangles[e]].Count == 0)
														{
															temp_value_idy = temp.lst_triangles[e];
															material_consigne_index[temp_value_idy].Add(new int[] { temp.lst_triangles_properties[e], temp_value_idy, couleur_uvs_temp.id });
															material_consigne_material[temp_value_idy].Add(couleur_uvs_temp);
														}
														else
														{
															temp_value_idy = -1;
															for (int iz = 0; iz < material_consigne_index[temp.lst_triangles[e]].Count; iz++)
															{
																if (temp.lst_triangles_properties[e] == material_consigne_index[temp.lst_triangles[e]][iz][0] &&
																		material_consigne_index[temp.lst_triangles[e]][iz][2] == couleur_uvs_temp.id)
																{
																	temp_value_idy = material_consigne_index[temp.lst_triangles[e]][iz][1];
																	break;
																}
															}
															if (temp_value_idy == -1)
															{
																temp_value_idy = supp + nb_vertices_base;
																array_vertices_supp.Add(temp.lst_triangles[e]);
																array_vertices_supp_c.Add(Color.black);
																array_vertices_supp_values.Add(-1);
																array_vertices_supp_uvs.Add(couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[e]]);
																material_consigne_index[temp.lst_triangles[e]].Add(new int[] { temp.lst_triangles_properties[e], temp_value_idy, couleur_uvs_temp.id });
																material_consigne_material[temp.lst_triangles[e]].Add(couleur_uvs_temp);
																supp++;
															}
														}

														if (material_consigne_index[temp.lst_triangles[f]].Count == 0 && material_consigne_material[temp.lst_triangles[f]].Count == 0)
														{
															temp_value_idz = temp.lst_triangles[f];
															material_consigne_index[temp_value_idz].Add(new int[] { temp.lst_triangles_properties[f], temp_value_idz, couleur_uvs_temp.id });
															material_consigne_material[temp_value_idz].Add(couleur_uvs_temp);
														}
														else
														{
															temp_value_idz = -1;
															for (int iz = 0; iz < material_consigne_index[temp.lst_triangles[f]].Count; iz++)
															{
																if (temp.lst_triangles_properties[f] == material_consigne_index[temp.lst_triangles[f]][iz][0] &&
																		material_consigne_index[temp.lst_triangles[f]][iz][2] == couleur_uvs_temp.id)
																{
																	temp_value_idz = material_consigne_index[temp.lst_triangles[f]][iz][1];
																	break;
																}
															}
															if (temp_value_idz == -1)
															{
																temp_value_idz = supp + nb_vertices_base;
																array_vertices_supp.Add(temp.lst_triangles[f]);
																array_vertices_supp_c.Add(Color.black);
																array_vertices_supp_values.Add(-1);
																array_vertices_supp_uvs.Add(couleur_uvs_temp.uvs_traites[temp.lst_triangles_properties[f]]);
																material_consigne_index[temp.lst_triangles[f]].Add(new int[] { temp.lst_triangles_properties[f], temp_value_idz, couleur_uvs_temp.id });
																material_consigne_material[temp.lst_triangles[f]].Add(couleur_uvs_temp);
																supp++;
															}
														}
													}
												}
											}
											else if (lst_id_elements[val].type_element == BaseElement_3mf.Type.basematerials)
											{
												// Material sets never split vertices: the corners
												// keep their source indices. A corner's property is
												// appended only when the vertex belongs to the same
												// set, so the averaging below covers one set. The
												// null entry marks a material set rather than a
												// colour group.
												couleurs_temp_presente = true;
												basematerials_3mf couleur_uvs_temp =
													(basematerials_3mf)(lst_id_elements[val]);

												temp_value_idx = temp.lst_triangles[u];
												temp_value_idy = temp.lst_triangles[e];
												temp_value_idz = temp.lst_triangles[f];

												if (material_consigne[temp_value_idx].Count == 0)
												{
													material_consigne[temp_value_idx].Add(new int[] { temp.lst_triangles_properties[u], temp_value_idx });
													// Al différence avec le jeu couleurs !
													material_consigne_material[temp_value_idx].Add(null);
													material_consigne_material_seul[temp_value_idx] = couleur_uvs_temp;
												}
												else if (material_consigne_material_seul[temp_value_idx] == couleur_uvs_temp)
												{
													material_consigne[temp_value_idx].Add(new int[] { temp.lst_triangles_properties[u], temp_value_idx });
												}

												if (material_consigne[temp_value_idy].Count == 0)
												{
													material_consigne[temp_value_idy].Add(new int[] { temp.lst_triangles_properties[e], temp_value_idy });
													// Al différence avec le jeu couleurs !
													material_consigne_material[temp_value_idy].Add(null);
													material_consigne_material_seul[temp_value_idy] = couleur_uvs_temp;
												}
												else if (material_consigne_material_seul[temp_value_idy] == couleur_uvs_temp)
												{
													material_consigne[temp_value_idy].Add(new int[] { temp.lst_triangles_properties[e], temp_value_idy });
												}

												if (material_consigne[temp_value_idz].Count == 0)
												{
													material_consigne[temp_value_idz].Add(new int[] { temp.lst_triangles_properties[f], temp_value_idz });
													// Al différence avec le jeu couleurs !
													material_consigne_material[temp_value_idz].Add(null);
													material_consigne_material_seul[temp_value_idz] = couleur_uvs_temp;
												}
												else if (material_consigne_material_seul[temp_value_idz] == couleur_uvs_temp)
												{
													material_consigne[temp_value_idz].Add(new int[] { temp.lst_triangles_properties[f], temp_value_idz });
												}




											}
											else
											{
												// Unknown resource types, and triangles with pid -1,
												// keep their source indices and add no colour or uv.
												temp_value_idx = temp.lst_triangles[u];
												temp_value_idy = temp.lst_triangles[e];
												temp_value_idz = temp.lst_triangles[f];
											}
										}
										else
										{
											temp_value_idx = temp.lst_triangles[u];
											temp_value_idy = temp.lst_triangles[e];
											temp_value_idz = temp.lst_triangles[f];
										}

										triangles[nbMeshes][u] = temp_value_idx;
										triangles[nbMeshes][e] = temp_value_idy;
										triangles[nbMeshes][f] = temp_value_idz;
									}

									// count_test marks each output vertex: positive when it got a
									// colour, negative when it stayed black. Extra vertices take
									// their flag from array_vertices_supp_values: 1 for a colour,
									// -1 for a uv only.
									vertices[nbMeshes] = new Vector3[nb_vertices_base + supp];
									uvs[nbMeshes] = new Vector2[nb_vertices_base + supp];
									couleurs[nbMeshes] = new Color[nb_vertices_base + supp];
									count_test = new int[couleurs[nbMeshes].Length];
									for (int iz = 0; iz < nb_vertices_base; iz++)
									{
										if (temp.lst_vertices.Count >= nb_vertices_base)
										{
											vertices[nbMeshes][iz] = temp.lst_vertices[iz];
										}
										// A source vertex takes the uv of its first uv entry, when
										// that entry's group has processed uvs.
										if (material_consigne_index[iz].Count >= 1)
										{
											if (material_consigne_material[iz][0] != null)
											{
												if (material_consigne_material[iz][0].uvs_traites != null)
												{
													uvs[nbMeshes][iz] = material_consigne_material[iz][0].uvs_traites[material_consigne_index[iz][0][0]];
												}
												else
												{
													uvs[nbMeshes][iz] = Vector2.zero;
												}
											}
											else
											{
												uvs[nbMeshes][iz] = Vector2.zero;
											}
										}
										else
										{
											uvs[nbMeshes][iz] = Vector2.zero;
										}

										// A colour-group vertex takes the colour of its first
										// recorded property. A material vertex takes its single
										// property's colour, or the average of all its properties.
										// Example: properties 0, 0, 1 of a set {white, black} give
										// (2·white + black)/3 ≈ (0.667, 0.667, 0.667, 1).
										if (material_consigne[iz].Count >= 1)
										{
											if (material_consigne_material[iz].Count > 0 && material_consigne_material[iz][0] != null)
											{
												if (material_consigne_material[iz][0] != null && material_consigne_material[iz][0].lst_couleurs_tmp != null)
												{
													couleurs[nbMeshes][iz] =
															material_consigne_material[iz][0].lst_couleurs_tmp[material_consigne[iz][0][0]];
													count_test[iz] = count_test[iz] + 1;
												}
												else
												{
													couleurs[nbMeshes][iz] = Color.black;
													count_test[iz] = count_test[iz] - 1;
												}
											}
											else
											{
												if (material_consigne[iz].Count == 1)
												{
													couleurs[nbMeshes][iz] = material_consigne_material_seul[iz].lst_couleurs_material[material_consigne[iz][0][0]];
												}
												else
												{
													float o_count_0 = 0;
													float o_count_1 = 0;
													float o_count_2 = 0;
													float o_count_3 = 0;
													for (int iu = 0; iu < material_consigne[iz].Count; iu++)
													{
														o_count_0 += material_consigne_material_seul[iz].lst_couleurs_material[material_consigne[iz][iu][0]].r;
														o_count_1 += material_consigne_material_seul[iz].lst_couleurs_material[material_consigne[iz][iu][0]].g;
														o_count_2 += material_consigne_material_seul[iz].lst_couleurs_material[material_consigne[iz][iu][0]].b;
														o_count_3 += material_consigne_material_seul[iz].lst_couleurs_material[material_consigne[iz][iu][0]].a;
													}
													couleurs[nbMeshes][iz].r = o_count_0 / material_consigne[iz].Count;
													couleurs[nbMeshes][iz].g = o_count_1 / material_consigne[iz].Count;
													couleurs[nbMeshes][iz].b = o_count_2 / material_consigne[iz].Count;
													couleurs[nbMeshes][iz].a = o_count_3 / material_consigne[iz].Count;
												}

												count_test[iz] = count_test[iz] + 1;
											}
										}
										else
										{
											couleurs[nbMeshes][iz] = Color.black;
											count_test[iz] = count_test[iz] - 1;
										}

									}

									// Each extra vertex copies its position from its source vertex
									// and takes the uv, colour and flag recorded when it was
									// created.
									if (supp > 0)
									{
										for (int iz = 0; iz < array_vertices_supp.Count; iz++)
										{
											int pilieu = iz + nb_vertices_base;
											vertices[nbMeshes][pilieu] = temp.lst_vertices[array_vertices_supp[iz]];
											uvs[nbMeshes][pilieu] = array_vertices_supp_uvs[iz];
											couleurs[nbMeshes][pilieu] = array_vertices_supp_c[iz];
											count_test[pilieu] = array_vertices_supp_values[iz];
										}
									}

									// As in the other branch, colours are dropped when no coloured
									// triangle was found or when the test below finds every vertex
									// white.
									if (!couleurs_temp_presente)
									{
										couleurs[nbMeshes] = new Color[0];
									}
									else
									{
										couleurs_temp_presente = false;
										for (int iz = 0; iz < couleurs[nbMeshes].Length;iz++)
										{
											if((count_test[iz] > 0 && couleurs[nbMeshes][iz].r != 1) || couleurs[nbMeshes][iz].g != 1 ||
												couleurs[nbMeshes][iz].b != 1 || couleurs[nbMeshes][iz].a != 1)
											{
												couleurs_temp_presente = true;
												break;
											}
										}
										if (!couleurs_temp_presente)
										{
											couleurs[nbMeshes] = new Color[0];
										}
									}
									// Without a chosen texture the uvs are dropped, even for
									// vertices that were split for uv reasons.
									if (compteur_textures < 0)
									{
										uvs[nbMeshes] = new Vector2[0];
									}
								}
								else
								{
									// Without one property per corner the mesh is passed through
									// as it is, with no colours or uvs.
									triangles[nbMeshes] = temp.lst_triangles.ToArray();
									couleurs[nbMeshes] = new Color[0];
									uvs[nbMeshes] = new Vector2[0];
									vertices[nbMeshes] = temp.lst_vertices.ToArray();
									count_test = null;
								}


								if (couchesA != null || enCoursTransform.Count >= 0)
								{
									// The ancestor transforms are applied to the vertex array as
									// it stands after splitting, with the same copy and
									// concatenation rules as in the non-duplicating branch.
									List<Vector3[]> new_vertices = new List<Vector3[]>();
									Vector3[] new_vertices_item = new Vector3[vertices[nbMeshes].Length];

									System.Array.Copy(vertices[nbMeshes], new_vertices_item, new_vertices_item.Length);

									int id_build_enCours = -1;
									for (int iz = 0; iz < enCoursTransform.Count; iz++)
									{
										Matrix4x4 matrice_temp = Transpose_osh(enCoursTransform[iz]);
										if (enCoursTransformIds[iz] != id_build_enCours)
										{
											for (int iu = 0; iu < vertices[nbMeshes].Length; iu++)
											{
												new_vertices_item[iu] = matrice_temp.MultiplyPoint3x4(new_vertices_item[iu]);
											}
										}
										else
										{
											new_vertices.Add(new_vertices_item);
											new_vertices_item = new Vector3[vertices[nbMeshes].Length];
											for (int iu = 0; iu < new_vertices_item.Length; iu++)
											{
												new_vertices_item[iu] = matrice_temp.MultiplyPoint3x4(vertices[nbMeshes][iu]);
											}
										}
										id_build_enCours = enCoursTransformIds[iz];
									}
									new_vertices.Add(new_vertices_item);
									if (new_vertices.Count == 1)
									{
										vertices[nbMeshes] = new_vertices[0];
									}
									else
									{
										int i_count = new_vertices.Count;
										int tmp_count = new_vertices[0].Length;
										Vector3[] tmpvertices = new Vector3[vertices[nbMeshes].Length * i_count];
										int[] tmptriangles = new int[triangles[nbMeshes].Length * i_count];
										Vector2[] tmpuvs = new Vector2[uvs[nbMeshes].Length * i_count];
										Color[] tmpcolors = new Color[couleurs[nbMeshes].Length * i_count];
										int[] tmpcolors_test = new int[(count_test != null ? count_test.Length : 0) * i_count];

										int val_cumu_1 = 0;
										int val_cumu_2 = 0;

										for (int iz = 0; iz < i_count; iz++)
										{
											System.Array.Copy(new_vertices[iz], 0, tmpvertices, val_cumu_1, tmp_count);
											for (int iu = 0; iu < triangles[nbMeshes].Length; iu++)
											{
												tmptriangles[val_cumu_2] = triangles[nbMeshes][iu] + val_cumu_1;
												val_cumu_2++;
											}
											if (tmpuvs.Length != 0)
											{
												System.Array.Copy(uvs[nbMeshes], 0, tmpuvs, val_cumu_1, tmp_count);
											}
											if (tmpcolors.Length != 0)
											{
												System.Array.Copy(couleurs[nbMeshes], 0, tmpcolors, val_cumu_1, tmp_count);
												System.Array.Copy(count_test, 0, tmpcolors_test, val_cumu_1, tmp_count);
											}
											val_cumu_1 += tmp_count;
										}
										vertices[nbMeshes] = tmpvertices;
										triangles[nbMeshes] = tmptriangles;
										uvs[nbMeshes] = tmpuvs;
										couleurs[nbMeshes] = tmpcolors;
										count_test = tmpcolors_test;
									}
								}
							}

							// The object's own pid adds to the object colour. A colour group adds
							// every one of its colours to the average. A material set adds only
							// the colour at pindex, and only when pindex is in range.
							if (temp.pid >= 0)
							{
								if (lst_id_elements.TryGetValue(temp.pid, out BaseElement_3mf index_temp_01))
								{
									if (index_temp_01.type_element == BaseElement_3mf.Type.group)
									{
										group_3mf toana = (group_3mf)(index_temp_01);
										if (toana.lst_couleurs_tmp != null)
										{
											for (int iz = 0; iz < toana.lst_couleurs_tmp.Count; iz++)
											{
												r_value = r_value + toana.lst_couleurs_tmp[iz].r;
												v_value = v_value + toana.lst_couleurs_tmp[iz].g;
												b_value = b_value + toana.lst_couleurs_tmp[iz].b;
												a_value = a_value + toana.lst_couleurs_tmp[iz].a;
												l_value++;
											}
										}
									}
									else if (index_temp_01.type_element == BaseElement_3mf.Type.basematerials)
									{
										basematerials_3mf toana = (basematerials_3mf)(index_temp_01);
										if (toana.lst_couleurs_material != null && temp.pindex >= 0 && temp.pindex < toana.lst_couleurs_material.Count)
										{
											r_value = r_value + toana.lst_couleurs_material[temp.pindex].r;
											v_value = v_value + toana.lst_couleurs_material[temp.pindex].g;
											b_value = b_value + toana.lst_couleurs_material[temp.pindex].b;
											a_value = a_value + toana.lst_couleurs_material[temp.pindex].a;
											l_value++;
										}
									}
								}
							}




						}
						else if (temp.beamLattice != null)
						{
							// Beam lattices become tube geometry built by TubeMesh.CreerTubes from
							// the lattice and the object's vertices, with no colours or uvs.
							nomMaillages[nbMeshes] = temp.name;
							GtkMeshOSHAlgorithm.TubeMesh.CreerTubes(ref temp.beamLattice, ref temp.lst_vertices,
								out Vector3[] lst_vertices_tempFinal, out int[] lst_triangles_tempFinal, 8);
							couleurs[nbMeshes] = new Color[0];
							count_test = null;
							uvs[nbMeshes] = new Vector2[0];
							triangles[nbMeshes] = lst_triangles_tempFinal;
							vertices[nbMeshes] = lst_vertices_tempFinal;
						}
						else
						{
							// An object with vertices but no triangles and no lattice still gives
							// one empty layer per placement, so the layer count does not depend on
							// geometry.
							couleurs[nbMeshes] = new Color[0];
							uvs[nbMeshes] = new Vector2[0];
							triangles[nbMeshes] = new int[0];
							vertices[nbMeshes] = new Vector3[0];
							count_test = null;
						}


						// The object colour O is blended with the vertex colours. A count of 1
						// mixes 50/50. A count n > 1 weights the vertex n/(n+1) and O 1/(n+1).
						// Other vertices take O. Example: n = 3, vertex (1,0,0,1), O = (0,0,1,1)
						// gives (0.75, 0, 0.25, 1).
						if (l_value > 0)
						{
							r_value /= l_value;
							v_value /= l_value;
							b_value /= l_value;
							a_value /= l_value;
							if (couleurs[nbMeshes] != null && couleurs[nbMeshes].Length == vertices[nbMeshes].Length)
							{
								float save_r = r_value;
								float save_v = v_value;
								float save_b = b_value;
								float save_a = a_value;
								r_value *= 0.5f;
								v_value *= 0.5f;
								b_value *= 0.5f;
								a_value *= 0.5f;
								if (count_test != null && count_test.Length != 0)
								{
									float poids_sommet;
									float poids_objet;
									for (int iz = 0; iz < couleurs[nbMeshes].Length; iz++)
									{
										if (count_test[iz] == 1)
										{
											couleurs[nbMeshes][iz].r = couleurs[nbMeshes][iz].r * 0.5f + r_value;
											couleurs[nbMeshes][iz].g = couleurs[nbMeshes][iz].g * 0.5f + v_value;
											couleurs[nbMeshes][iz].b = couleurs[nbMeshes][iz].b * 0.5f + b_value;
											couleurs[nbMeshes][iz].a = couleurs[nbMeshes][iz].a * 0.5f + a_value;
										}
										else if (count_test[iz] > 1)
										{
											poids_sommet = ((float)(count_test[iz]) / (float)(count_test[iz] + 1));
											poids_objet = 1 - poids_sommet;
											couleurs[nbMeshes][iz].r = couleurs[nbMeshes][iz].r * poids_sommet + save_r * poids_objet;
											couleurs[nbMeshes][iz].g = couleurs[nbMeshes][iz].g * poids_sommet + save_v * poids_objet;
											couleurs[nbMeshes][iz].b = couleurs[nbMeshes][iz].b * poids_sommet + save_b * poids_objet;
											couleurs[nbMeshes][iz].a = couleurs[nbMeshes][iz].a * poids_sommet + save_a * poids_objet;
										}
										else
										{
											couleurs[nbMeshes][iz].r = save_r;
											couleurs[nbMeshes][iz].g = save_v;
											couleurs[nbMeshes][iz].b = save_b;
											couleurs[nbMeshes][iz].a = save_a;
										}
									}
								}

								else
								{
									// Without per-vertex counts every vertex is mixed 50/50 with
									// the object colour.
									for (int i = 0; i < couleurs[nbMeshes].Length; i++)
									{
										couleurs[nbMeshes][i].r = couleurs[nbMeshes][i].r * 0.5f + r_value;
										couleurs[nbMeshes][i].g = couleurs[nbMeshes][i].g * 0.5f + v_value;
										couleurs[nbMeshes][i].b = couleurs[nbMeshes][i].b * 0.5f + b_value;
										couleurs[nbMeshes][i].a = couleurs[nbMeshes][i].a * 0.5f + a_value;
									}
								}
							}
							else
							{
								// A mesh without vertex colours is filled with the object colour,
								// unless that colour is exactly opaque white.
								if (r_value != 1 || v_value != 1 || b_value != 1 || a_value != 1)
								{
									couleurs[nbMeshes] = new Color[vertices[nbMeshes].Length];
									for (int i = 0; i < couleurs[nbMeshes].Length; i++)
									{
										couleurs[nbMeshes][i].r = r_value;
										couleurs[nbMeshes][i].g = v_value;
										couleurs[nbMeshes][i].b = b_value;
										couleurs[nbMeshes][i].a = a_value;
									}
								}
							}
						}


						// Swapping the first and third index of each triangle reverses its
						// winding. This happens once, before the triangle array is shared by every
						// placement, and pairs with the Repere_world_to_unity conversion applied
						// to the vertices at the end.
						if (_modifRepereUnity)
						{
							Int32 temporarieTri;
							for (int ia = 0; ia < triangles[nbMeshes].Length; ia += 3)
							{
								temporarieTri = triangles[nbMeshes][ia];
								triangles[nbMeshes][ia] = triangles[nbMeshes][ia + 2];
								triangles[nbMeshes][ia + 2] = temporarieTri;
							}
						}


						// The object's own build items are appended after those of its ancestors.
						if (temp.build_transforms != null)
						{
							for (int ia = 0; ia < temp.build_transforms.Count; ia++)
							{
								transforms_group.Add(temp.build_transforms[ia]);
								appliquer_build_transforms.Add(temp.build_transforms_a_appliquer[ia]);
							}
						}

						Int32[] pileTriangles = triangles[nbMeshes];
						Vector2[] pileUvs = uvs[nbMeshes];
						Color[] pileCouleurs = couleurs[nbMeshes];
						String pileTexture = nom_textures[nbMeshes];
						// Every placement gets a new entry. Transformed placements get a new
						// vertex array, and untransformed ones reuse the same vertex array.
						// Triangles, uvs, colours and texture name are shared references across
						// all placements of the object.
						for (int ii = 0; ii < transforms_group.Count; ii++)
						{
							String name_surligne;
							// The first placement keeps the mesh name and later ones get a suffix,
							// for example "Cube", "Cube_1", "Cube_2".
							if (ii == 0)
							{
								name_surligne = nomMaillages[nbMeshes];
							}
							else
							{
								name_surligne = nomMaillages[nbMeshes] + "_" + ii;
							}
							Vector3[] vv;
							if (appliquer_build_transforms[ii])
							{
								vv = new Vector3[vertices[nbMeshes].Length];
								for (int ie = 0; ie < vertices[nbMeshes].Length; ie++)
								{
									// Build matrices were already transposed when attached to the
									// object, so they go straight to MultiplyPoint3x4.
									vv[ie] = transforms_group[ii].MultiplyPoint3x4(vertices[nbMeshes][ie]);
								}
							}
							else
							{
								vv = vertices[nbMeshes];
							}

							new_triangles.Add(vv);
							new_triangles_uvs.Add(pileUvs);
							new_triangles_triangles.Add(pileTriangles);
							new_triangles_colors.Add(pileCouleurs);
							new_triangles_noms.Add(name_surligne);
							new_textures_noms.Add(pileTexture);
						}

						// Advances once per object, not once per placement, because the
						// intermediate arrays are indexed by object.
						nbMeshes++;
					}
				}
			}

			// The returned arrays are rebuilt from the placement lists, so their length is the
			// number of placements. With the frame change, every placement gets its own converted
			// vertex array, even where a vertex array was shared before.
			vertices = new Vector3[new_triangles.Count][];
			if (_modifRepereUnity)
			{
				for (int ia = 0; ia < new_triangles.Count; ia++)
				{
					vertices[ia] = new Vector3[new_triangles[ia].Length];
					for (int ib = 0; ib < vertices[ia].Length; ib++)
					{
						vertices[ia][ib] = Repere_world_to_unity(new_triangles[ia][ib]);
					}
				}
			}
			else
			{
				for (int ia = 0; ia < new_triangles.Count; ia++)
				{
					vertices[ia] = new_triangles[ia];
				}
			}
			uvs = new_triangles_uvs.ToArray();
			triangles = new_triangles_triangles.ToArray();
			couleurs = new_triangles_colors.ToArray();
			nomMaillages = new_triangles_noms.ToArray();
			nom_textures = new_textures_noms.ToArray();

			#endregion
		}
	        /// <summary>
	        /// Unzips the package, decodes every image under a directory whose name contains
	        /// "texture", and takes the entry with the .model extension as the model. It then
	        /// parses the model and gives each layer the pixels, width and height of the texture
	        /// that its texture name points to.
	        /// </summary>
	        private static int Read3MF_multiple_private(byte[] inputData, out Vector3[][] poly_couches, out int[][] poly_tris,
            out Vector2[][] poly_uvs, out byte[][] tex, out int[] tex_w, out int[] tex_h,
            out Color[][] poly_couleurs,
            out string[] noms_couches, bool duppliquer_vertices = true)
        {
            // The input length is stored in a static field and returned unchanged at the end, so
            // the return value is the number of bytes read, not a shape count.
            nb_octets_forme_lue = inputData.Length;

            List<string> nomsEntries;
            List<byte[]> dataEntries;
            unzip(inputData, out nomsEntries, out dataEntries);
            string extension;
            // Le fichier du modèle 3D, aucune forme/texture si nul
            byte[] donnees_modele = new byte[0];
        
            Dictionary<string, byte[]> tex_dico = new Dictionary<string, byte[]>();
            Dictionary<string, int[]> tex_wh_dico = new Dictionary<string, int[]>();
            string[] noms_textures;

            for (int si = 0; si < nomsEntries.Count; si++)
            {
                // The extension is taken from the entry name before normalisation and lower-cased,
                // so ".JPG" and ".jpg" are handled alike.
                extension = Path.GetExtension(nomsEntries[si]).ToLowerInvariant();

                //Lire une texture
                if (Path.GetDirectoryName(nomsEntries[si]).ToLowerInvariant().Contains("texture"))
                {
                    // Keys are normalised to forward slashes, a singular "texture/" folder, no
                    // leading slash and lower case, so they can match the names Read3MFModelFile returns
                    // in noms_textures.
                    nomsEntries[si] = nomsEntries[si].Replace('\\', '/').Replace("textures/", "texture/");
                    if (nomsEntries[si].Length > 1 && nomsEntries[si][0] == '/')
                        nomsEntries[si] = nomsEntries[si].Substring(1);
                    nomsEntries[si] = nomsEntries[si].ToLowerInvariant();

                    if (extension == ".jpeg" || extension == ".jpg")
                    {


                        JpegDecoder jpegDecoder = new JpegDecoder();
                        byte[] jpegBytes = dataEntries[si];
                        byte[] bitmapData = null;
                        int width = -1, height = -1;
                        try
                        {
                            // The JPEG is decoded to RGBA bytes. If decoding throws, the catch
                            // retries the same bytes as a BMP and flattens its Color32 pixels to
                            // r, g, b, a bytes in imageData order.
                            bitmapData = jpegDecoder.Decode(jpegBytes, PixelFormat.RGBA, Flag.NONE, out width, out height);
                        }
                        catch
                        {
                            UnityEngine.Color32[] uids1;
                            ImageLoader.BMP.BMPLoader loader = new ImageLoader.BMP.BMPLoader();
                            ImageLoader.BMP.BMPImage bmpImg = loader.LoadBMP(dataEntries[si]);
                            uids1 = bmpImg.imageData;
                            width = bmpImg.info.width;
                            height = bmpImg.info.height;

                            //Convertir du Unity color32 vers byte[]
                            bitmapData = new byte[uids1.Length * 4];
                            int i2 = 0;
                            for (int i = 0; i < uids1.Length; i++)
                            {
                                bitmapData[i2] = uids1[i].r;
                                i2 += 1;
                                bitmapData[i2] = uids1[i].g;
                                i2 += 1;
                                bitmapData[i2] = uids1[i].b;
                                i2 += 1;
                                bitmapData[i2] = uids1[i].a;
                                i2 += 1;
                            }
                        }

                        //Nettoyer ce décodeur de jpeg
                        try
                        {
                            // Errors thrown while disposing the decoder are swallowed, so a failed
                            // dispose cannot cancel a texture that was already decoded.
                            if (jpegDecoder != null)
                                jpegDecoder.Dispose();
                        }
                        catch { }

                        // Only images with data and a positive size are stored. Dictionary.Add
                        // throws on a repeated key, for example when "Textures/a.png" and
                        // "texture/a.png" both normalise to "texture/a.png".
                        if (bitmapData != null && bitmapData.Length > 0 && width > 0 && height > 0)
                        {
                            tex_dico.Add(nomsEntries[si], bitmapData);
                            tex_wh_dico.Add(nomsEntries[si], new int[] { width, height });
                        }
                    }
                    else if (extension == ".bmp")
                    {
                        byte[] jpegBytes = null;
                        UnityEngine.Color32[] uids;
                        // BMP pixels are flattened to four bytes each, r, g, b, a, in the order
                        // the loader returns them, the same layout the JPEG path produces.
                        ImageLoader.BMP.BMPLoader loader = new ImageLoader.BMP.BMPLoader();
                        ImageLoader.BMP.BMPImage bmpImg = loader.LoadBMP(dataEntries[si]);
                        uids = bmpImg.imageData;
                        int width = bmpImg.info.width;
                        int height = bmpImg.info.height;


                        //Convertir du Unity color32 vers byte[]
                        jpegBytes = new byte[uids.Length * 4];
                        int i2 = 0;
                        for (int i = 0; i < uids.Length; i++)
                        {
                            jpegBytes[i2] = uids[i].r;
                            i2 += 1;
                            jpegBytes[i2] = uids[i].g;
                            i2 += 1;
                            jpegBytes[i2] = uids[i].b;
                            i2 += 1;
                            jpegBytes[i2] = uids[i].a;
                            i2 += 1;
                        }

                        if (jpegBytes != null && jpegBytes.Length > 0 && width > 0 && height > 0)
                        {
                            tex_dico.Add(nomsEntries[si], jpegBytes);
                            tex_wh_dico.Add(nomsEntries[si], new int[] { width, height });
                        }
                    }
                    else if (extension == ".png")
                    {
                        byte[] jpegBytes = null;
                        int width = -1, height = -1;

                        // Lire le PNG à cet index et chercher ses dimensions + texels individuels
                        BigGustave.Png png = BigGustave.Png.Open(dataEntries[si]);
                        width = png.Width;
                        height = png.Height;
                        // Rows are written from y = height-1 down to 0, so the first bytes hold
                        // the bottom row of the image. The size check keeps width·height·4 within
                        // int range. For example, 30000 × 30000 × 4 = 3.6e9 fails it, and the
                        // image is not stored.
                        if (width > 0 && height > 0 && (long)width * height * 4 <= int.MaxValue)
                        {
                            jpegBytes = new byte[width * height * 4];
                            int i2 = 0;
                            for (int y = height - 1; y >= 0; y--)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    BigGustave.Pixel pix = png.GetPixel(x, y);
                                    jpegBytes[i2] = pix.R;
                                    i2 += 1;
                                    jpegBytes[i2] = pix.G;
                                    i2 += 1;
                                    jpegBytes[i2] = pix.B;
                                    i2 += 1;
                                    jpegBytes[i2] = pix.A;
                                    i2 += 1;
                                }
                            }
                        }

                        if (jpegBytes != null && jpegBytes.Length > 0 && width > 0 && height > 0)
                        {
                            tex_dico.Add(nomsEntries[si], jpegBytes);
                            tex_wh_dico.Add(nomsEntries[si], new int[] { width, height });
                        }
                    }


                }

                else if (extension == ".model")
                {
                    // When several .model entries exist, the last one wins. When there are none,
                    // an empty array is parsed.
                    donnees_modele = dataEntries[si];
                }
            }

            // The -1 argument and duppliquer_vertices are passed straight through; noms_textures gets
            // one texture name per layer, in the same order as poly_couches.
            Read3MFModelFile(
                donnees_modele, out poly_couches, out poly_tris,
                out poly_uvs, out noms_textures, out poly_couleurs,
                out noms_couches, -1, duppliquer_vertices);




            //Extraire les textures L, W, H de la liste en paramètre
            tex = new byte[poly_couches.Length][];
            // A layer whose texture name matches a decoded image gets its pixels and size. A layer
            // without a texture name keeps a null texture and a size of 0. A layer whose name
            // matches no image loses its uvs and gets -1 for width and height.
            tex_w = new int[poly_couches.Length];
            tex_h = new int[poly_couches.Length];
            for (int couche = 0; couche < poly_couches.Length; couche++)
            {
                if (!string.IsNullOrEmpty(noms_textures[couche]))
                {
                    if (tex_dico.TryGetValue(noms_textures[couche], out byte[] pixels))
                    {
                        tex[couche] = pixels;
                        int[] taille = tex_wh_dico[noms_textures[couche]];
                        tex_w[couche] = taille[0];
                        tex_h[couche] = taille[1];
                    }
                    else
                    {
                        StringBuilder s = new StringBuilder("Read3MF_multiple_private : Erreur Couche " + couche + " Texture " + noms_textures[couche] +
                            " à l'index " + tex_dico.Count + " manquante. Liste des textures disponibles:\n");
                        foreach (KeyValuePair<string, byte[]> ss in tex_dico)
                        {
                            s.AppendLine("-" + ss.Key);
                        }
                        poly_uvs[couche] = new Vector2[] { };
                        tex[couche] = null;
                        tex_w[couche] = -1;
                        tex_h[couche] = -1;
                    }
                }
            }

            return nb_octets_forme_lue;
        }

        /// <summary>
        /// Lit toutes les formes d'un fichier .3mf.
        /// </summary>
        public static int Read3MFMultiple ( string path, out Vector3[][] vertices, out int[][] triangles, out Vector2[][] uvs, out byte[][] raw_texture, out int[] width, out int[] height, out Color[][] couleurs, out string[] nomsMaillages, bool duppliquer_vertices )
        {
           // Reads the whole file into memory and forwards every output from the package reader
           // unchanged.
           return Read3MF_multiple_private ( File.ReadAllBytes ( path ), out vertices, out triangles, out uvs, out raw_texture, out width, out height, out couleurs, out nomsMaillages, duppliquer_vertices );
        }

        /// <summary>
        /// Merges all layers of a package into single arrays. With forcer_couleur_aux_points,
        /// texture colours are sampled at each vertex uv into vertex colours and the texture is
        /// dropped. Without it, only the first texture is kept. The return value is the byte count
        /// from the package reader, and nb_formes receives the layer count.
        /// </summary>
        public static int Read3MFCombined( string path, out Vector3[] vertices, out int[] triangles, out Vector2[] uvs, out byte[] raw_texture, out int width, out int height, out Color[] couleurs, out int nb_formes, bool duppliquer_vertices, bool forcer_couleur_aux_points )
        {
            //--------> toutes les formes sont jointes tout ce qui a de commun dans un tableau unique
            // Charger l'intégralité du fichier depuis le disque en une fois
            byte[] donnees = File.ReadAllBytes(path);


            // Layer names are discarded. nb_formes counts placements, so one object built twice
            // counts as two shapes.
            int nb_formes_locales = Read3MF_multiple_private(donnees, out Vector3[][] vertices_depuis_zip, out int[][] triangles_depuis_zip, out Vector2[][] uvs_depuis_zip, out byte[][] raw_texture_depuis_zip, out int[] width_depuis_zip, out int[] height_depuis_zip, out Color[][] couleurs_depuis_zip, out _, duppliquer_vertices);
            nb_formes = vertices_depuis_zip.Length;




            // Si aucune forme n'a été lue, il faut quitter cette fonction
            if ( nb_formes == 0 )
            {
                // With no layer at all, every array is null and the size is -1.
                vertices = null;
                triangles = null;
                uvs = null;
                raw_texture = null;
                width = -1;
                height = -1;
                couleurs = null;
                return ( nb_formes_locales );
            }
            // Sinon, si fichier composé d'une seule forme, quitter aussi tout de suite mais en piochant dans les tableaux 2D localement déclarés les informations utiles
            else if (nb_formes==1)
            {
                vertices = vertices_depuis_zip[0];
                triangles = triangles_depuis_zip[0];
                // A single shape with a decoded texture either keeps the texture or bakes it into
                // vertex colours.
                if (raw_texture_depuis_zip != null && raw_texture_depuis_zip.Length !=0 && raw_texture_depuis_zip[0] !=null)
                {
                    if (forcer_couleur_aux_points) {
                        // The colour list follows the texture bytes pixel for pixel, so a pixel
                        // index from u, v addresses it directly.
                        Color [] toutesLesCouleurs = CouleursDepuisOctets(raw_texture_depuis_zip[0]);


                        int u_bb, v_bb;
                        // When the layer has no colour for every vertex, a new array is filled
                        // with the texture colour alone.
                        if (couleurs_depuis_zip[0]==null || couleurs_depuis_zip[0].Length != vertices_depuis_zip[0].Length)
                        {

                            couleurs_depuis_zip[0] = new Color[vertices_depuis_zip[0].Length];


                            for (int i = 0; i< vertices_depuis_zip[0].Length; i++)
                            {

                                float u = uvs_depuis_zip[0][i].x;
                                // Wraps u into [0, 1): 1.25 becomes 0.25 and -0.25 becomes 0.75.
                                // The column is floor(u · width), which stays below width.
                                while (u >= 1)
                                {
                                    u -= 1;
                                }
                                while (u < 0)
                                {
                                    u += 1;
                                }
                                u_bb = Mathf.FloorToInt(u * width_depuis_zip[0]);
                                float v = uvs_depuis_zip[0][i].y;
                                while (v >= 1)
                                {
                                    v -= 1;
                                }
                                while (v < 0)
                                {
                                    v += 1;
                                }
                            
                                v_bb = Mathf.FloorToInt(v * height_depuis_zip[0]);
                                // v below 1 can still give v · height equal to height after float
                                // rounding. This keeps the row inside the image.
                                if (v_bb >= height_depuis_zip[0])
                                {
                                    v_bb -= 1;
                                }

                                // Row-major index: with width 4, u = 0.6 and v = 0.3 give column 2
                                // and row 1, so index 6. PNG rows were stored bottom-up, so v = 0
                                // reads the bottom row of the image.
                                int index = (v_bb * width_depuis_zip[0] + u_bb);
                                couleurs_depuis_zip[0][i].r = toutesLesCouleurs[index].r;
                                couleurs_depuis_zip[0][i].g = toutesLesCouleurs[index].g;
                                couleurs_depuis_zip[0][i].b = toutesLesCouleurs[index].b;
                                couleurs_depuis_zip[0][i].a = toutesLesCouleurs[index].a;
                            

                            }
                        }
                        else
                        {
                            for (int i = 0; i < vertices_depuis_zip[0].Length; i++)
                            {
                                float u = uvs_depuis_zip[0][i].x;
                                while (u >= 1)
                                {
                                    u -= 1;
                                }
                                while (u < 0)
                                {
                                    u += 1;
                                }
                                u_bb = Mathf.FloorToInt(u * width_depuis_zip[0]);
                                float v = uvs_depuis_zip[0][i].y;
                                while (v >= 1)
                                {
                                    v -= 1;
                                }
                                while (v < 0)
                                {
                                    v += 1;
                                }
                                v_bb = Mathf.FloorToInt(v * height_depuis_zip[0]);
                                if (v_bb >= height_depuis_zip[0])
                                {
                                    v_bb -= 1;
                                }
                                int index = (v_bb * width_depuis_zip[0] + u_bb);
                                // Vertices left uncoloured by the parser are opaque black and take
                                // the texture colour alone. Any other colour is averaged 50/50
                                // with it.
                                if (couleurs_depuis_zip[0][i].r != 0 || couleurs_depuis_zip[0][i].g != 0 || couleurs_depuis_zip[0][i].b != 0 || couleurs_depuis_zip[0][i].a != 1)
                                {
                                    couleurs_depuis_zip[0][i].r = (toutesLesCouleurs[index].r + couleurs_depuis_zip[0][i].r )*0.5f;
                                    couleurs_depuis_zip[0][i].g = (toutesLesCouleurs[index].g + couleurs_depuis_zip[0][i].g) * 0.5f;
                                    couleurs_depuis_zip[0][i].b = (toutesLesCouleurs[index].b + couleurs_depuis_zip[0][i].b) * 0.5f;
                                    couleurs_depuis_zip[0][i].a = (toutesLesCouleurs[index].a + couleurs_depuis_zip[0][i].a) * 0.5f;

                                }
                                else
                                {
                                    couleurs_depuis_zip[0][i].r = toutesLesCouleurs[index].r;
                                    couleurs_depuis_zip[0][i].g = toutesLesCouleurs[index].g;
                                    couleurs_depuis_zip[0][i].b = toutesLesCouleurs[index].b;
                                    couleurs_depuis_zip[0][i].a = toutesLesCouleurs[index].a;
 
                                }
                            

                            }


                        }

                        // On efface les données de texture qui ne serviront plus
                        raw_texture_depuis_zip[0] = null;
                        uvs_depuis_zip[0] = null;
                        width_depuis_zip[0] = -1;
                        height_depuis_zip[0] = -1;

                        // After baking, the caller gets no texture, no uvs and a size of -1, only
                        // the vertex colours.
                        raw_texture = null;
                        width = -1;
                        height = -1;
                        uvs = null;
                        couleurs = couleurs_depuis_zip[0];
                    }
                    else
                    {
                        // Without baking, the shape's uvs, texture and colours are returned as the
                        // parser and texture lookup produced them.
                        uvs = uvs_depuis_zip[0];

                        raw_texture = raw_texture_depuis_zip[0];
                        width = width_depuis_zip[0];
                        height = height_depuis_zip[0];
                        couleurs = couleurs_depuis_zip[0];
                    }
                    
                }
                else
                {

                    // A single shape with no texture returns its colours, empty uvs and texture and a
                    // size of 0, where the paths with no shapes return null and -1.
                    uvs = new Vector2[0];
                    raw_texture = new byte [0];
                    width = 0;
                    height = 0;
                    couleurs = couleurs_depuis_zip[0];
                }

                return ( nb_formes_locales );
            }


            // Plusieurs formes : fusion dans des tableaux uniques (seule la première texture est conservée)
            int vertices_sum = 0;
            // First pass: count vertices, indices, colours and uvs, and pick the texture. When
            // baking, uvs are never counted, so the merged mesh carries no uv array.
            int couleurs_sum = 0;
            int triangles_sum = 0;
            int uvs_sum = 0;
            int nb_textures = 0;
            raw_texture = new byte[0];
            width = -1;
            height = -1;
            Vector2 uv_par_defaut = Vector2.zero;
            for (int i = 0; i < nb_formes; i++)
            {
                vertices_sum += vertices_depuis_zip[i].Length;
                triangles_sum += triangles_depuis_zip[i].Length;
                if (!forcer_couleur_aux_points)
                {
                    uvs_sum += uvs_depuis_zip[i].Length;
                }

                // A shape counts as textured only when its image was decoded with a positive size.
                // A shape whose texture lookup failed has a null texture and -1 size.
                if (raw_texture_depuis_zip[i] != null && raw_texture_depuis_zip[i].Length != 0 && width_depuis_zip[i] > 0 && height_depuis_zip[i] > 0)
                {
                    if (forcer_couleur_aux_points)
                    {
                        Color[] toutesLesCouleurs = CouleursDepuisOctets(raw_texture_depuis_zip[i]);

                        // Les couleurs déjà présentes (autres que le noir opaque) sont mélangées à celles de la texture
                        bool melanger = couleurs_depuis_zip[i] != null && couleurs_depuis_zip[i].Length == vertices_depuis_zip[i].Length;
                        // Without a colour for each vertex, a fresh array is made and every vertex
                        // takes the pure texture colour.
                        if (!melanger)
                        {
                            couleurs_depuis_zip[i] = new Color[vertices_depuis_zip[i].Length];
                        }
                        for (int j = 0; j < vertices_depuis_zip[i].Length; j++)
                        {
                            Color couleur_texture = toutesLesCouleurs[IndexPixel(uvs_depuis_zip[i][j], width_depuis_zip[i], height_depuis_zip[i])];
                            Color couleur = couleurs_depuis_zip[i][j];
                            if (melanger && (couleur.r != 0 || couleur.g != 0 || couleur.b != 0 || couleur.a != 1))
                            {
                                couleurs_depuis_zip[i][j] = (couleur_texture + couleur) * 0.5f;
                            }
                            else
                            {
                                couleurs_depuis_zip[i][j] = couleur_texture;
                            }
                        }

                        // On efface les données de texture qui ne serviront plus
                        raw_texture_depuis_zip[i] = null;
                        uvs_depuis_zip[i] = null;
                        width_depuis_zip[i] = -1;
                        height_depuis_zip[i] = -1;

                        // Baking any shape clears the returned texture. A texture kept earlier for
                        // another shape is discarded too, while the uvs of other shapes still
                        // count toward uvs_sum.
                        raw_texture = null;
                        width = -1;
                        height = -1;
                    }
                    else
                    {
                        if (nb_textures == 0)
                        {
                            raw_texture = raw_texture_depuis_zip[i];
                            width = width_depuis_zip[i];
                            height = height_depuis_zip[i];
                            // The default uv is the centre of pixel 0. For a 256-pixel-wide
                            // texture, u = 1/256 · 0.5 ≈ 0.00195.
                            uv_par_defaut = new Vector2(1f / width * 0.5f, 1f / height * 0.5f);
                        }
                        nb_textures++;
                    }
                }
                // A shape without colours adds 0 here. One coloured shape is enough to give every
                // shape a colour array below.
                couleurs_sum += couleurs_depuis_zip[i].Length;
            }

            // Initialiser maintenant les tableaux de fusion
            Vector3[] _vertices = new Vector3[vertices_sum];
            // The merged colour and uv arrays are either empty or hold exactly one entry per
            // merged vertex.
            Color[] _couleurs = couleurs_sum > 0 ? new Color[vertices_sum] : new Color[0];
            Vector2[] _uvs = uvs_sum > 0 ? new Vector2[vertices_sum] : new Vector2[0];
            int[] _triangles = new int[triangles_sum];

            int place_vertices = 0;
            int place_triangles = 0;
            for (int i = 0; i < nb_formes; i++)
            {
                Array.Copy(vertices_depuis_zip[i], 0, _vertices, place_vertices, vertices_depuis_zip[i].Length);

                if (couleurs_sum > 0)
                {
                    // A shape with missing or short colours is padded with white. A shape with
                    // missing uvs is padded with the default uv, so uncoloured or untextured parts
                    // stay neutral.
                    couleurs_depuis_zip[i] = CompleterTableau(couleurs_depuis_zip[i], vertices_depuis_zip[i].Length, Color.white);
                    Array.Copy(couleurs_depuis_zip[i], 0, _couleurs, place_vertices, couleurs_depuis_zip[i].Length);
                }

                if (uvs_sum > 0)
                {
                    uvs_depuis_zip[i] = CompleterTableau(uvs_depuis_zip[i], vertices_depuis_zip[i].Length, uv_par_defaut);
                    Array.Copy(uvs_depuis_zip[i], 0, _uvs, place_vertices, uvs_depuis_zip[i].Length);
                }

                // Les indices de triangles sont décalés du nombre de vertices déjà ajoutés
                for (int j = 0; j < triangles_depuis_zip[i].Length; j++)
                {
                    // Example: with a first shape of 8 vertices, index 0 of the second shape
                    // becomes 8 and index 3 becomes 11.
                    _triangles[place_triangles] = triangles_depuis_zip[i][j] + place_vertices;
                    place_triangles++;
                }

                place_vertices += vertices_depuis_zip[i].Length;
            }

            // Le premier pixel, visé par l'uv par défaut, est rendu blanc pour les formes sans coordonnées uv
            if (uvs_sum > 0 && raw_texture != null && raw_texture.Length > 4)
            {
                // Bytes 0 to 3 are pixel 0 in RGBA order. By the row-major mapping, the default
                // uv, half a pixel in from u = 0 and v = 0, lands on index 0. This writes into the
                // same array that holds the decoded texture.
                raw_texture[0] = 255;
                raw_texture[1] = 255;
                raw_texture[2] = 255;
                raw_texture[3] = 255;
            }

            vertices = _vertices;
            triangles = _triangles;
            uvs = _uvs;
            couleurs = _couleurs;

            return ( nb_formes_locales );
        }

        /// <summary>
        /// Crée le tableau s'il manque, ou le redimensionne à la longueur voulue ; les cases ajoutées reçoivent la valeur donnée.
        /// </summary>
        private static T[] CompleterTableau<T>( T[] tableau, int longueur, T valeur )
        {
            int debut;
            // A null array becomes a new array filled entirely with the given value.
            if ( tableau == null )
            {
                tableau = new T[longueur];
                debut = 0;
            }
            else if ( tableau.Length != longueur )
            {
                // Growing keeps the existing entries and fills from the old length. For example,
                // length 3 → 5 fills indices 3 and 4. Shrinking truncates and fills nothing,
                // because the loop start is past the end.
                debut = tableau.Length;
                Array.Resize( ref tableau, longueur );
            }
            else
            {
                return tableau;
            }
            for ( int i = debut; i < longueur; i++ )
            {
                tableau[i] = valeur;
            }
            return tableau;
        }

        private static Color[] CouleursDepuisOctets( byte[] octets )
        {
            // Each group of four bytes, r, g, b, a, becomes a Color32, and the implicit conversion
            // to Color scales 0..255 to 0..1. For example, (255, 128, 0, 255) becomes (1, ≈0.502,
            // 0, 1).
            Color[] couleurs = new Color[octets.Length / 4];
            for ( int i = 0; i < octets.Length; i += 4 )
            {
                couleurs[i / 4] = new Color32( octets[i], octets[i + 1], octets[i + 2], octets[i + 3] );
            }
            return couleurs;
        }

        /// <summary>
        /// Index du pixel désigné par une coordonnée uv ramenée dans [0, 1[.
        /// </summary>
        private static int IndexPixel( Vector2 uv, int width, int height )
        {
            float u = uv.x;
            // Same wrapping as the inline code: u = -0.25 becomes 0.75. With width 4 that gives
            // column floor(3.0) = 3.
            while ( u >= 1f )
            {
                u -= 1f;
            }
            while ( u < 0f )
            {
                u += 1f;
            }
            int colonne = Mathf.FloorToInt( u * width );

            float v = uv.y;
            while ( v >= 1f )
            {
                v -= 1f;
            }
            while ( v < 0f )
            {
                v += 1f;
            }
            int rangee = Mathf.FloorToInt( v * height );
            // Guards against float rounding pushing v · height up to height for a v just below 1.
            if ( rangee >= height )
            {
                rangee -= 1;
            }
            return rangee * width + colonne;
        }
	}
}

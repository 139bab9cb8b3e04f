/*
 * Turns mesh files into vertex, triangle, colour, landmark, UV and texture arrays for Unity. It
 * handles three inputs: ASCII STL text, the bracket-sectioned text layout, and the binary layout.
 * For the binary layout, Analyse_version_osh reads the plain prefix and header first and leaves a
 * shared byte cursor at the start of the payload. Readosh4_decryptage_data_vertices_faces then
 * decrypts and decompresses the payload and reads the first mesh. After that, the colour,
 * landmark, type/name and UV/texture readers are meant to be called in file order, each moving the
 * same ref cursor. ReadMultiple_osh5_maillagesSuivant reads each later mesh, or skips it with
 * Sauter_blocs_maillage when the key does not allow reading.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace cyveTra
{
	public static partial class GtkMeshOSHAlgorithm 
	{
        //lire un fichier binaire stl en ascii
        private static int ReadStlContent_ASCII(byte[] BYTES_IN, out Vector3[] vertices, out int[] triangles)
        {
            // Maps each distinct position to its output index. Repeated corners across facets
            // therefore share one vertex, and cptvertices always equals the dictionary count.
            Dictionary<Vector3, int> dicoPtsExistants = new Dictionary<Vector3, int>();
            int cptvertices = 0;
            // nbsize keeps the input length for the success return value. Setting BYTES_IN to null
            // only drops this method's reference, because the parameter is not ref, so the
            // caller's array is untouched.
            string contenu_fichier = encoderUTF8.GetString(BYTES_IN);
            int nbsize = BYTES_IN.Length;
            BYTES_IN = null;
            // Text beginning with this 27-character marker is treated as binary STL and rejected
            // with -1 before any line parsing.
            if (contenu_fichier.Length >= 27 && contenu_fichier.Substring(0, 27) == "MESHMIXER-STL-BINARY-FORMAT")
            {
                vertices = new Vector3[0];
                triangles = new int[0];
                return -1;//verification of text binary header
            }
            else
            {
                try
                {
                    StringReader shReader = new StringReader(contenu_fichier);

                    // For empty text, ReadLine returns null, so Trim throws. The catch then turns
                    // that into the -2 result.
                    string shLine = shReader.ReadLine().Trim();
                    NumberStyles style = NumberStyles.Float;
                    CultureInfo culture = CultureInfo.InvariantCulture;
                    int prochainepoint = 0;
                    Vector3 p0 = new Vector3(0.0f, 0.0f, 0.0f), p1 = new Vector3(0.0f, 0.0f, 0.0f), p2 = new Vector3(0.0f, 0.0f, 0.0f);
                    List<int> listeTri = new List<int>();
                    string[] splits;
                    // Both loops read facets the same way. This branch maps file (x, y, z) to (y,
                    // z, x), and z is negated when the vertices are written out, which turns the
                    // data into Unity's left-handed frame.
                    if (_modifRepereUnity)
                    {
                        while (shLine != null)
                        {//tant qu'il y a des lignes à analyser
                            // Lines of five characters or fewer are skipped. "endloop" and "facet
                            // normal" lines pass this test, but only a line starting with 'v' can
                            // start a triangle, so normals are never read as points.
                            if (shLine.Length > 5)
                            {
                                splits = shLine.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                                // prochainepoint is a three-state counter: 0 waits for the first
                                // vertex line of a facet, 1 and 2 read the next two corners, and
                                // state 2 emits the triangle and goes back to 0.
                                if (prochainepoint == 0 && splits[0][0] == 'v')
                                {//parsage de la normal est hors jeu

                                    // TryParse leaves a component at 0 when a field does not
                                    // parse. A line with fewer than four fields throws on the
                                    // index and ends in -2.
                                    float.TryParse(splits[2], style, culture, out p0.x);
                                    float.TryParse(splits[3], style, culture, out p0.y);
                                    float.TryParse(splits[1], style, culture, out p0.z);
                                    if (!dicoPtsExistants.ContainsKey(p0))
                                    {
                                        dicoPtsExistants[p0] = cptvertices;
                                        cptvertices++;
                                    }
                                    prochainepoint = 1;
                                }
                                else if (prochainepoint == 1)
                                {
                                    float.TryParse(splits[2], style, culture, out p1.x);
                                    float.TryParse(splits[3], style, culture, out p1.y);
                                    float.TryParse(splits[1], style, culture, out p1.z);
                                    if (!dicoPtsExistants.ContainsKey(p1))
                                    {
                                        dicoPtsExistants[p1] = cptvertices;
                                        cptvertices++;
                                    }
                                    prochainepoint = 2;
                                }
                                else if (prochainepoint == 2)
                                {
                                    float.TryParse(splits[2], style, culture, out p2.x);
                                    float.TryParse(splits[3], style, culture, out p2.y);
                                    float.TryParse(splits[1], style, culture, out p2.z);
                                    if (!dicoPtsExistants.ContainsKey(p2))
                                    {
                                        dicoPtsExistants[p2] = cptvertices;
                                        cptvertices++;
                                    }
                                    // Indices are added in reverse order (p2, p1, p0) to flip the
                                    // winding along with the frame change. Example: "vertex 1 2 3"
                                    // is stored under key (2,3,1) and becomes output vertex
                                    // (2,3,-1).
                                    listeTri.Add(dicoPtsExistants[p2]);
                                    listeTri.Add(dicoPtsExistants[p1]);
                                    listeTri.Add(dicoPtsExistants[p0]);
                                    prochainepoint = 0;
                                }
                            }
                            shLine = shReader.ReadLine();
                        }
                    }
                    else
                    {//pas local : active modifRepere en Math
                        while (shLine != null)
                        {
                            if (shLine.Length > 5)
                            {
								splits = shLine.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
								if (prochainepoint == 0 && splits[0][0] == 'v')
                                {
                                    float.TryParse(splits[1], style, culture, out p0.x);
                                    float.TryParse(splits[2], style, culture, out p0.y);
                                    float.TryParse(splits[3], style, culture, out p0.z);
                                    if (!dicoPtsExistants.ContainsKey(p0))
                                    {
                                        dicoPtsExistants[p0] = cptvertices;
                                        cptvertices++;
                                    }
                                    prochainepoint = 1;
                                }
                                else if (prochainepoint == 1)
                                {
                                    float.TryParse(splits[1], style, culture, out p1.x);
                                    float.TryParse(splits[2], style, culture, out p1.y);
                                    float.TryParse(splits[3], style, culture, out p1.z);
                                    if (!dicoPtsExistants.ContainsKey(p1))
                                    {
                                        dicoPtsExistants[p1] = cptvertices;
                                        cptvertices++;
                                    }
                                    prochainepoint = 2;
                                }
                                else if (prochainepoint == 2)
                                {
                                    float.TryParse(splits[1], style, culture, out p2.x);
                                    float.TryParse(splits[2], style, culture, out p2.y);
                                    float.TryParse(splits[3], style, culture, out p2.z);
                                    if (!dicoPtsExistants.ContainsKey(p2))
                                    {
                                        dicoPtsExistants[p2] = cptvertices;
                                        cptvertices++;
                                    }
                                    // Math frame: fields are read in file order and triangles keep
                                    // the file's winding.
                                    listeTri.Add(dicoPtsExistants[p0]);
                                    listeTri.Add(dicoPtsExistants[p1]);
                                    listeTri.Add(dicoPtsExistants[p2]);
                                    prochainepoint = 0;
                                }
                            }
                            shLine = shReader.ReadLine();//ligne suivante
                        }
                    }

                    shReader.Close();
                    shReader.Dispose();
                    triangles = listeTri.ToArray();
                    // Dictionary values run from 0 to Count-1 with no gaps, so each slot of the
                    // array is filled exactly once.
                    vertices = new Vector3[dicoPtsExistants.Count];
                    if (_modifRepereUnity)
                    {
                        foreach (KeyValuePair<Vector3, int> entree in dicoPtsExistants)
                        {
                            vertices[entree.Value] = entree.Key;
                            // The sign is applied here, after deduplication on the unnegated key.
                            // This gives the same merging as deduplicating the negated positions.
                            vertices[entree.Value].z *= -1.0f;//modification du repere ici
                        }
                    }
                    else//pas local : active modifRepere en Math
                    {
                        foreach (KeyValuePair<Vector3, int> entree in dicoPtsExistants)
                        {
                            vertices[entree.Value] = entree.Key;
                        }
                    }
                    // Success returns the input byte count, which is always at least 0 here, so
                    // callers can tell it apart from the -1 and -2 codes.
                    return nbsize;//succes
                }
                catch//en cas de fichier corrompu
                {
                    vertices = new Vector3[0];
                    triangles = new int[0];
                    return -2;//corrompu
                }
            }
        }

		private static void ReadOSH2_data_vertices_faces_points_anatomiques(string contenu_fichier, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT)
		{
			{
				// Parses the text layout line by line. A bracketed line selects the current
				// section, and only the points, triangles and landmarks sections produce output.
				// Lines in other sections, or after an unknown tag, are ignored. Parse failures
				// are not caught here and reach the caller.
				StringReader shReader = new StringReader(contenu_fichier);
				NumberStyles style = NumberStyles.Float;
				CultureInfo culture = CultureInfo.InvariantCulture;

				VERTICES_OUT = new Vector3[0];//attributes
				string shLine;
				List<int> triangs = new List<int>();
				DICO_OUT = new Dictionary<string, Vector3>();

				int _verticesindex = 0;
				string keyPointAna = "";
				int prochainemotclef = -1;//-1 inconnu, 0 filehaeder, 1 patient, 2 crypted, 3 shape, 4 points, 5 triandsnorm, 6 points anatomiques
				// Each line is trimmed before it is tested, so indented tags and keys still match.
				while ((shLine = shReader.ReadLine()) != null)//tant qu'il y a des lignes à analyser
				{
					shLine = shLine.Trim();
					if (shLine.Length >= 1)
					{
						switch (shLine[0])
						{
							case '['://c'est un délimiteur de balise
								{
									switch (shLine)
									{
										case "[FILE]":
											{
												prochainemotclef = 0; break;
											}
										case "[PATIENT]":
											{
												prochainemotclef = 1; break;
											}
										case "[CRYPTED]":
											{
												prochainemotclef = 2; break;
											}
										case "[SHAPE]":
											{
												prochainemotclef = 3; break;
											}
										case "[POINTS]":
											{
												prochainemotclef = 4; break;
											}
										case "[TRIANGLES]":
											{
												prochainemotclef = 5; break;
											}
										case "[LANDMARKS]":
											{
												prochainemotclef = 6; break;
											}
										default:
											{
												prochainemotclef = -1; break;//id erroné
											}
									}
									break;
								}
							default:
								{
									switch (prochainemotclef)
									{
										case 4:
											{
												// Lines are key=value. A value that itself contains
												// '=' splits into more than two parts and the line
												// is ignored.
												string[] shSplits = shLine.Split('=');
												if (shSplits.Length == 2)
												{
													if (shSplits[0] == "XYZ")
													{
														shSplits = shSplits[1].Split(' ');
														float x, y, z;
														// Unity frame: (y, z, -x). Example: "XYZ=1 2 3"
														// gives (2, 3, -1). The same mapping is used for
														// landmarks below so that they stay aligned with the
														// mesh.
														if (_modifRepereUnity)
														{
															x = float.Parse(shSplits[1], style, culture);
															y = float.Parse(shSplits[2], style, culture);
															z = -float.Parse(shSplits[0], style, culture);
														}
														else
														{
															x = float.Parse(shSplits[0], style, culture);
															y = float.Parse(shSplits[1], style, culture);
															z = float.Parse(shSplits[2], style, culture);
														}
														// VERTICES_OUT starts with length 0, so an NbPts
														// line must come before the XYZ lines. Otherwise
														// this write throws. More XYZ lines than NbPts also
														// throw.
														VERTICES_OUT[_verticesindex] = new Vector3(x, y, z);
														_verticesindex++;
													}
													else if (shSplits[0] == "NbPts")
													{
														int test = 0;
														if (int.TryParse(shSplits[1], out test))
														{
															// A non-numeric NbPts leaves the previous array in
															// place. A second NbPts line replaces the array,
															// which loses the points stored so far but not the
															// write index.
															VERTICES_OUT = new Vector3[test];
														}

													}
												}
												break;
											}
										case 5:
											{
                                                //split tris
                                                
												string[] shSplits = shLine.Split('=');
												if (shSplits.Length == 2)
												{
													if (shSplits[0] == "ABC")
													{
														shSplits = shSplits[1].Split(' ');

														int A, B, C;//ajout des 3 triangles dans un soustableau puis ajout triangle dans le tableau général
														// In the Unity frame the corner order is reversed to
														// match the mirrored coordinates. Indices are stored
														// as written, with no range check against the vertex
														// count.
														if (_modifRepereUnity)
														{
															A = int.Parse(shSplits[2]);
															B = int.Parse(shSplits[1]);
															C = int.Parse(shSplits[0]);
														}
														else
														{
															A = int.Parse(shSplits[0]);
															B = int.Parse(shSplits[1]);
															C = int.Parse(shSplits[2]);
														}

														triangs.Add(A);
														triangs.Add(B);
														triangs.Add(C);
													}
												}
												break;
											}
										case 6:
											{
												string[] shSplits = shLine.Split('=');
												if (shSplits.Length==2)
												{
													// IdLdmk sets the name used by every following XYZ
													// line in this section. A repeated name overwrites
													// the earlier position, and an XYZ line before any
													// IdLdmk is stored under the empty name.
													if (shSplits[0]=="IdLdmk")
													{
														keyPointAna = shSplits[1];
													}
													else if(shSplits[0]=="XYZ")
													{
														shSplits = shSplits[1].Split(' ');
														float x, y, z;
														if (_modifRepereUnity)
														{
															x = float.Parse(shSplits[1], style, culture);
															y = float.Parse(shSplits[2], style, culture);
															z = -float.Parse(shSplits[0], style, culture);
														}
														else
														{
															x = float.Parse(shSplits[0], style, culture);
															y = float.Parse(shSplits[1], style, culture);
															z = float.Parse(shSplits[2], style, culture);
														}
														DICO_OUT[keyPointAna] = new Vector3(x, y, z);
													}
												}
												break;
											}
										default: break;
									}

									break;
								}
						}

					}
				}
				FACES_OUT = triangs.ToArray();
				shReader.Close();
				shReader.Dispose();
			}
		}

        private static unsafe int Analyse_version_osh(ref byte[] BYTES_IN, out string header, ref int _read_nb_bits_couleurs, ref int _read_nb_bits_pts_ana, ref int _read_index_courant, ref int _read_nb_bits_header, ref bool _read_compression, ref int _read_nb_bits_headerWithStart, out bool corrompu, out int _read_compression_triangles, out int nb_formes)
		{
            // Binary prefix layout: uint total file length, uint mesh count, int header byte
            // length, one compression flag byte, the UTF-8 header, and from version 4 an int
            // triangle compression value.
            _read_index_courant = 0;
			corrompu = false;
			int version = int.MinValue;
			try
			{
				// The minimum of 13 bytes covers the fixed fields before the header. Shorter input
				// goes straight to the fallback in the catch.
				if (BYTES_IN == null || BYTES_IN.Length < sizeof(uint) + sizeof(uint) + sizeof(int) + sizeof(bool))
				{
					throw new InvalidDataException();
				}
				// Pinning the array keeps the pointer valid while the fields are read directly
				// from the buffer.
				fixed (byte* debut = BYTES_IN)
				{
					byte* ptr = debut + _read_index_courant;

					//analyse version
					uint _read_nb_bits = *(uint*)ptr;
					ptr += sizeof(uint);

					//nb formes
					nb_formes = (int)(*(uint*)ptr);
					// A stored count of 0 is read as one mesh.
					if (nb_formes == 0) { nb_formes = 1; }
					ptr += sizeof(uint);

					_read_nb_bits_header = *(int*)ptr;
					ptr += sizeof(int);
					_read_compression = *ptr != 0;
					ptr += sizeof(bool);

					// A negative length, or one that runs past the end of the array, throws here
					// and lands in the catch.
					header = encoderUTF8.GetString(BYTES_IN, (int)(ptr - debut), _read_nb_bits_header);//converti du bin en header
					ptr += _read_nb_bits_header;

					using (StringReader shReader = new StringReader(header))
					{
						string shLine;
						// The header is scanned only until a Version=N line is found. A value that
						// does not parse sets version to 0, which also stops the scan. With no
						// such line, version stays int.MinValue and the pre-4 layout is assumed.
						while (version < 0 && (shLine = shReader.ReadLine()) != null)
						{//tant qu'il y a des lignes à analyser
							string[] shSplits = shLine.Split('=');
							if (shSplits.Length == 2 && shSplits[0] == "Version")
							{
								int.TryParse(shSplits[1], out version);
							}
						}
					}

					if (version >= 4)
					{
						if (BYTES_IN.Length - (int)(ptr - debut) < sizeof(int))
						{
							throw new InvalidDataException();
						}
						_read_compression_triangles = *(int*)ptr;
						ptr += sizeof(int);
						// Counts the bytes before the encrypted payload: 4+4+4+1+4 = 17 = 8+1+8
						// from version 4, or 4+4+4+1 = 13 before it. Example: a 100-byte header at
						// version 4 gives 117, which equals the cursor set below.
						_read_nb_bits_headerWithStart = _read_nb_bits_header + 8 + 1 + 8;
					}
					else
					{
						_read_compression_triangles = int.MinValue;
						_read_nb_bits_headerWithStart = _read_nb_bits_header + 4 + 1 + 8;
					}

					_read_index_courant = (int)(ptr - debut);

					//cas corrompu
					if (_read_nb_bits != BYTES_IN.Length)
					{
						corrompu = true;
					}
				}
			}
			catch
			{
				// Fallback for any failure: the data is treated as version 2 with one mesh and the
				// cursor is reset. _read_nb_bits_header and _read_compression keep whatever was
				// written before the failure.
				header = "osh2";
				version = 2;
				_read_compression_triangles = int.MinValue;
				nb_formes = 1;
				corrompu = true;
				_read_index_courant = 0;
			}

			return version;
		}

        private static int Analyse_version_oshOLD(ref byte[] BYTES_IN, out string header, ref int _read_nb_bits_couleurs, ref int _read_nb_bits_pts_ana, ref int _read_index_courant, ref int _read_nb_bits_header, ref bool _read_compression, ref int _read_nb_bits_headerWithStart, out bool corrompu, out int _read_compression_triangles, out int nb_formes)
        {
            // Same prefix analysis as above, using the byte helpers instead of pointers, plus a
            // timing log. It also tries to recover the header offset when the stored length does
            // not match.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            _read_index_courant = 0;

            //analyse version
            UInt32 _read_nb_bits = ByteArrayToUInt32_fast(BYTES_IN, _read_index_courant);
            _read_index_courant = _read_index_courant + 4;


			//nb formes
			nb_formes = (int)ByteArrayToUInt32_fast(BYTES_IN, _read_index_courant);
            if (nb_formes == 0) { nb_formes = 1; }
            _read_index_courant = _read_index_courant + 4;

            int version = int.MinValue;
            corrompu = false;
            try
            {
                // The stored total length is compared with the real array length to choose between
                // the normal path and the recovery path.
                if (_read_nb_bits== System.Convert.ToUInt32(BYTES_IN.Length))
                {
                    _read_nb_bits_header = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                    _read_index_courant = _read_index_courant + 4;
                    _read_compression = ByteArrayToBool_fast(BYTES_IN, _read_index_courant);
                    _read_index_courant = _read_index_courant + 1;

                    header = Encoding.UTF8.GetString(BYTES_IN, _read_index_courant, _read_nb_bits_header);//converti du bin en header

					_read_index_courant = _read_index_courant + _read_nb_bits_header;

                    StringReader shReader = new StringReader(header);//file and count vertices
                   
                    string shLine;
                    while (version < 0 && (shLine = shReader.ReadLine()) != null)
                    {//tant qu'il y a des lignes à analyser
                        
                        string[] shSplits = shLine.Split('=');
                        
                        if (shSplits.Length == 2)
                        {
                            if (shSplits[0] == "Version")
                            {
                                int.TryParse(shSplits[1], out version);
                            }
                        }

                    }
                    shReader.Close();
                    shReader.Dispose();

                    if (version >= 4)
                    {
                        _read_compression_triangles = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        _read_nb_bits_headerWithStart = _read_nb_bits_header + 8 + 1 + 8;
                    }
                    else
                    {
                        _read_compression_triangles = int.MinValue;
                        _read_nb_bits_headerWithStart = _read_nb_bits_header + 4 + 1 + 8;
                    }

                    corrompu = false;
                }
				//cas corrompu
				else
				{
					corrompu = true;
					if (_read_index_courant < BYTES_IN.Length - 4)
					{
                        _read_nb_bits_header = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 4;
                        // A header length above three quarters of the file suggests the data has
                        // no length and count prefix. The length is then read again from offset 0.
                        // Example: for a 1000-byte file, a value of 900 at offset 8 exceeds 750,
                        // so reading restarts at 0.
                        if (_read_nb_bits_header > BYTES_IN.Length * (3.0f / 4.0f))
                        {
                            _read_index_courant = 0;
                            _read_nb_bits_header = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                            _read_index_courant = _read_index_courant + 4;
                        }

                        _read_compression = ByteArrayToBool_fast(BYTES_IN, _read_index_courant);
                        _read_index_courant = _read_index_courant + 1;

                        if (_read_nb_bits_header < BYTES_IN.Length)
                        {
                            header = Encoding.UTF8.GetString(BYTES_IN, _read_index_courant, _read_nb_bits_header);
                            _read_index_courant = _read_index_courant + _read_nb_bits_header;
                            StringReader shReader = new StringReader(header);
                            string shLine;
                            while (version < 0 && (shLine = shReader.ReadLine()) != null)
                            {
                                string[] shSplits = shLine.Split('=');
                                if (shSplits.Length == 2)
                                {
                                    if (shSplits[0] == "Version")
                                    {
                                        int.TryParse(shSplits[1], out version);
                                    }
                                }

                            }

                            shReader.Close();
                            shReader.Dispose();
                            if (version >= 4)
                            {
                                _read_compression_triangles = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
                                _read_index_courant = _read_index_courant + 4;
                                // The recovery path leaves out the 8 prefix bytes when it counts
                                // the bytes before the payload.
                                _read_nb_bits_headerWithStart = _read_nb_bits_header + 8 + 1;
                            }
                            else
                            {
                                _read_compression_triangles = int.MinValue;
                                _read_nb_bits_headerWithStart = _read_nb_bits_header + 4 + 1;
                            }
                        }
                        else
                        {//corrompu
                            corrompu = true;
                            _read_compression_triangles = int.MinValue;
                            header = "osh2";
                            version = 2;
                            nb_formes = 1;
                        }

                    }
                    else
                    {//corrompu
                        corrompu = true;
                        _read_compression_triangles = int.MinValue;
                        header = "osh2";
                        version = 2;
                        nb_formes = 1;
                    }
                }


            }
            catch
            {
                _read_compression_triangles = int.MinValue;
                header = "osh2";
                version = 2;
                nb_formes = 1;
            }

            sw.Stop();

            // Logs the elapsed time and the version found, including the fallback value when one
            // was used.
            UnityEngine.Debug.Log(string.Format("Analyse_version_oshtimer = {0} ms ({1} ticks), version = {2}", sw.ElapsedMilliseconds, sw.ElapsedTicks,version));
			return version;
		}
        

        /// <summary>
        /// Prepares the payload and reads the first mesh. The bytes after
        /// _read_nb_bits_headerWithStart are decrypted, then decompressed when the flag is set, and
        /// BYTES_IN is replaced by the result for all later readers. Four int sizes follow: vertex,
        /// face, colour and landmark bytes. The two top-level branches differ only in the decryptor
        /// used.
        /// </summary>
        private static GtkMeshOSHAlgorithm.cle_enum Readosh4_decryptage_data_vertices_faces(ref byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, ref int _read_nb_bits_couleurs, ref int _read_nb_bits_pts_ana, ref int _read_index_courant, ref int _read_nb_bits_header, ref bool _read_compression, ref int _read_nb_bits_headerWithStart, bool corrompu, short cle_lecture, out bool lecture_autorise , int version_osh , int read_compression_triangles)
		{//traitement de vertices
			cle_enum return_cle_type;
			if (!corrompu)
			{
				BYTES_IN = Encryption_GTR.Decrypt(BYTES_IN, true, _read_nb_bits_headerWithStart, -1); //gestion de la cryptage
				if (_read_compression) { BYTES_IN = Decompress(BYTES_IN, _read_nb_bits_headerWithStart); } //gestion de la compression
				int taille_vertices = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				int taille_faces = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				_read_nb_bits_couleurs = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				_read_nb_bits_pts_ana = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				if (version_osh >= 4)
				{
					// From version 4 the payload carries the short key of the mesh. Reading is
					// allowed when the caller's key equals it or is the admin key. The returned
					// type comes from the file's key in either case.
					short lecture_cle_crypt = ByteArrayToInt16_fast(BYTES_IN, _read_index_courant);
					_read_index_courant = _read_index_courant + 2;
					return_cle_type = getKey(lecture_cle_crypt);
					if (cle_lecture == lecture_cle_crypt || cle_lecture == getCleAdmin())
					{
						VERTICES_OUT = read_vertices(ref BYTES_IN, ref _read_index_courant, taille_vertices);
						// The face index storage is derived from the vertex count, so vertices
						// must be read before faces.
						char compresser_stockage_faces = Get_compresser_stockage_faces(VERTICES_OUT.Length);
						FACES_OUT = read_faces(ref BYTES_IN, ref _read_index_courant, taille_faces, compresser_stockage_faces, read_compression_triangles, VERTICES_OUT.Length);
						lecture_autorise = true;
					}
					else
					{
						VERTICES_OUT = new Vector3[0];
						FACES_OUT = new int[0];
						lecture_autorise = false;
						// When reading is denied, the cursor still moves past the vertex and face
						// bytes so that the colour and landmark readers start at their blocks.
						_read_index_courant = _read_index_courant + taille_vertices + taille_faces;
					}
				}
				else if (cle_lecture == getValueKey(cle_enum.Libre) || cle_lecture == getCleAdmin())
				{
					VERTICES_OUT = read_vertices(ref BYTES_IN, ref _read_index_courant, taille_vertices);
					char compresser_stockage_faces = Get_compresser_stockage_faces(VERTICES_OUT.Length);
					FACES_OUT = read_faces(ref BYTES_IN, ref _read_index_courant, taille_faces, compresser_stockage_faces, read_compression_triangles, VERTICES_OUT.Length);
					lecture_autorise = true;
					return_cle_type = cle_enum.Libre;//on retourne la clé autorisé
				}
				else
				{
					VERTICES_OUT = new Vector3[0];
					FACES_OUT = new int[0];
					lecture_autorise = false;
					return_cle_type = cle_enum.None;
				}
			}
			else
			{
				// Data flagged by the length check goes through DecryptSafe. Everything after that
				// follows the same layout and key rules as the branch above.
				BYTES_IN = Encryption_GTR.DecryptSafe(BYTES_IN, true, _read_nb_bits_headerWithStart, -1); //gestion de la cryptage
				if (_read_compression) { BYTES_IN = Decompress(BYTES_IN, _read_nb_bits_headerWithStart); } //gestion de la compression
				int taille_vertices = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				int taille_faces = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				_read_nb_bits_couleurs = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				_read_nb_bits_pts_ana = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				if (version_osh >= 4)
				{
					short lecture_cle_crypt = ByteArrayToInt16_fast(BYTES_IN, _read_index_courant);
					_read_index_courant = _read_index_courant + 2;
					return_cle_type = getKey(lecture_cle_crypt);
					if (cle_lecture == lecture_cle_crypt || cle_lecture == getCleAdmin())
					{
						VERTICES_OUT = read_vertices(ref BYTES_IN, ref _read_index_courant, taille_vertices);
						char compresser_stockage_faces = Get_compresser_stockage_faces(VERTICES_OUT.Length);
						FACES_OUT = read_faces(ref BYTES_IN, ref _read_index_courant, taille_faces, compresser_stockage_faces, read_compression_triangles, VERTICES_OUT.Length);
						lecture_autorise = true;
					}
					else
					{
						VERTICES_OUT = new Vector3[0];
						FACES_OUT = new int[0];
						lecture_autorise = false;
						_read_index_courant = _read_index_courant + taille_vertices + taille_faces;
					}
				}
				else if (cle_lecture == getValueKey(cle_enum.Libre) || cle_lecture == getCleAdmin())
				{
					VERTICES_OUT = read_vertices(ref BYTES_IN, ref _read_index_courant, taille_vertices);
					char compresser_stockage_faces = Get_compresser_stockage_faces(VERTICES_OUT.Length);
					FACES_OUT = read_faces(ref BYTES_IN, ref _read_index_courant, taille_faces, compresser_stockage_faces, read_compression_triangles, VERTICES_OUT.Length);
					lecture_autorise = true;
					return_cle_type = cle_enum.Libre;//on retourne la clé autorisé
				}
				else
				{
					VERTICES_OUT = new Vector3[0];
					FACES_OUT = new int[0];
					lecture_autorise = false;
					return_cle_type = cle_enum.None;
				}
			}

			return return_cle_type;
		}

		/// <summary>
		/// Either reads the colour block or skips it by its byte size, returning null. The cursor
		/// ends after the block in both cases, so the next reader stays aligned.
		/// </summary>
		private static Color[] Readosh4_data_couleurs(ref byte[] BYTES_IN, bool data_a_lire, ref int _read_index_courant, ref int _read_nb_bits_couleurs , int nb_vertices , int versionOSH)
		{
			if (data_a_lire)
			{
				return read_couleurs(ref BYTES_IN, ref _read_index_courant, _read_nb_bits_couleurs, nb_vertices, versionOSH);
			}
			else
			{
				_read_index_courant = _read_index_courant + _read_nb_bits_couleurs;
				return null;
            }
		}

		/// <summary>
		/// Same read-or-skip contract for the landmark block. A skipped block gives null rather
		/// than an empty dictionary.
		/// </summary>
		private static Dictionary<string, Vector3> Readosh4_data_points_anatomiques(ref byte[] BYTES_IN, bool data_a_lire, ref int _read_index_courant, ref int _read_nb_bits_pts_ana)
		{
			if (data_a_lire)
			{
				return read_points_anatomiques(ref BYTES_IN, ref _read_index_courant, _read_nb_bits_pts_ana);

			}
			else
			{
				_read_index_courant = _read_index_courant + _read_nb_bits_pts_ana;
				return null;
            }
        }

		/// <summary>
		/// Reads two UTF-8 strings, each preceded by an int byte length: the shape type, then the
		/// mesh name.
		/// </summary>
		private static void Readosh4_data_typeForme_nomMaillage(ref byte[] BYTES_IN , ref int _read_index_courant , out string typeForme, out string nomMaillage)
		{
			int taille = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;

			// When the type would reach or pass the end of the array, both strings come back empty
			// and the cursor stays just after the length field.
			if (_read_index_courant + taille >= BYTES_IN.Length)
			{
				typeForme = "";
				nomMaillage = "";
				return;
			}

			typeForme = encoderUTF8.GetString(BYTES_IN, _read_index_courant, taille);
			_read_index_courant = _read_index_courant + taille;

			// The name is read only if bytes remain after the type. Otherwise it is empty and the
			// cursor is left at the end of the data.
			if (_read_index_courant < BYTES_IN.Length)
			{
				taille = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
				_read_index_courant = _read_index_courant + 4;
				nomMaillage = encoderUTF8.GetString(BYTES_IN, _read_index_courant, taille);
				_read_index_courant = _read_index_courant + taille;
			}
			else
			{
				nomMaillage = "";
			}
		}

		private static void Readosh5_data_Uvs_Texture(ref byte[] BYTES_IN, ref int _read_index_courant, out Vector2[] UVs, out byte[] texture , out int width , out int height , ref Color[] couleurs_out, bool TexToColors , int _version)
		{
			// Reads the UV block (int byte size, then data) and then the texture block (int byte
			// size, then encoded image bytes).
			int taille_uv = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;
			if (taille_uv > 0)
			{
				if (_version >= 6)
				{//compression d'uvs

                    // From version 6 the UVs are quantized: a float scale comes first, then int16
                    // pairs. A scale of 0 or less means plain 8-byte float pairs were stored
                    // instead.
                    float max = ByteArrayToSingle_fast(BYTES_IN, _read_index_courant);
                    _read_index_courant = _read_index_courant + 4;
                    if (max > 0)
                    {
                        int taille = 2;// sizeof(Int16)
                        // Each UV takes two 2-byte values after the 4-byte scale. Example:
                        // taille_uv = 404 gives (404-4)/2/2 = 100 UVs.
                        UVs = new Vector2[(taille_uv - 4) / 2 / 2];///4 du float max puis half sizeof int16
                        // m equals max / short.MaxValue, so a stored short.MaxValue maps back to
                        // max. Example: with max = 2, a stored 16383 gives about 0.99997.
                        float m = 1.0f / (short.MaxValue / max);
                        for (int i = 0; i < UVs.Length; i++)
                        {

                            UVs[i].x = m * Convert.ToSingle(ByteArrayToInt16_fast(BYTES_IN, _read_index_courant));
                            _read_index_courant = _read_index_courant + taille;
                            UVs[i].y = m * Convert.ToSingle(ByteArrayToInt16_fast(BYTES_IN, _read_index_courant));
                            _read_index_courant = _read_index_courant + taille;

                        }

                    }
                    else
                    {
                        // Unquantized UVs are 8 bytes each. Example: taille_uv = 800 gives 100
                        // UVs.
                        UVs = new Vector2[taille_uv / 8];
                        for (int i = 0; i < taille_uv / 8; i++)
                        {
                            UVs[i] = Bytes_to_Vector2(ref _read_index_courant, ref BYTES_IN);
                        }
                    }
				}
				else
				{
					UVs = new Vector2[taille_uv / 8];
					int cnt1 = taille_uv / 8;
					for (int i = 0; i < cnt1; i++)
					{
						UVs[i] = Bytes_to_Vector2(ref _read_index_courant, ref BYTES_IN);
					}

				}
				

			}
			else
			{
				UVs = new Vector2[0];
            }
			int taille_texture = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
            _read_index_courant = _read_index_courant + 4;
            // A negative length, or one running past the end, yields an empty texture with width
            // and height -1. The cursor is left just after the length field.
            if (_read_index_courant + taille_texture > BYTES_IN.Length || taille_texture<0)
            {
				texture = new byte[0];
				width = -1;
				height = -1;
                return ;
            }
            texture = new byte[taille_texture];
            Array.Copy(BYTES_IN, _read_index_courant, texture, 0, taille_texture);
			_read_index_courant = _read_index_courant + taille_texture;
			if (texture != null&& taille_texture>0)
			{
				LightBuzz.Jpeg.JpegDecoder decoder = new LightBuzz.Jpeg.JpegDecoder();
				// The JPEG bytes are decoded to RGBA, 4 bytes per pixel, and the decoded pixels
				// replace the encoded bytes in the texture output.
				texture = decoder.Decode(texture, LightBuzz.Jpeg.PixelFormat.RGBA, LightBuzz.Jpeg.Flag.FASTUPSAMPLE, out width, out height);
				decoder.Dispose();

				// When requested, per-vertex colours are sampled from the texture at each UV. This
				// replaces any colours read earlier from the colour block.
				if (TexToColors)
				{
					Color[] couleurs_texture = new Color[texture.Length / 4];
					for (int i = 0; i < texture.Length; i += 4)
					{
						couleurs_texture[i / 4] = new Color32(texture[i + 0], texture[i + 1], texture[i + 2], texture[i + 3]);
					}

					//convertisation UVs en couleurs
					if (couleurs_out == null || couleurs_out.Length != UVs.Length)
					{
						couleurs_out = new Color[UVs.Length];
					}
					for (int i = 0; i < UVs.Length; i++)
					{
						float u = UVs[i].x;
						// UVs outside [0,1) are wrapped by whole steps. Example: u = 1.25 becomes
						// 0.25, and with a width of 512 that is column 128.
						while (u >= 1) { u--; }
						while (u < 0) { u++; }
						int u_texture = Mathf.FloorToInt(u * width);

						float v = UVs[i].y;
						while (v >= 1) { v--; }
						while (v < 0) { v++; }
						int v_texture = Mathf.FloorToInt(v * height);
						// Keeps the row inside the image if rounding of v times height reaches the
						// height.
						if (v_texture >= height)
						{
							v_texture--;
						}

						// Row-major texel index into the decoded pixels. The bounds check below
						// leaves the existing colour in place when the index falls outside.
						int index_texture = v_texture * width + u_texture;
						if (index_texture < couleurs_texture.Length)
						{
							couleurs_out[i] = couleurs_texture[index_texture];
						}
					}
				}
			}
			else
			{
				// A zero-length texture block reports a size of 0 by 0, unlike the -1 size used
				// for invalid lengths.
				width = 0; height = 0;
			}
		}

        /// <summary>
        /// Reads one later mesh from the already prepared buffer; no decryption or decompression
        /// happens here. Each mesh starts with its own triangle compression value, four block sizes
        /// and a short key.
        /// </summary>
        private static GtkMeshOSHAlgorithm.cle_enum ReadMultiple_osh5_maillagesSuivant(short cle_lecture, ref byte[] BYTES_IN, ref int _read_index_courant, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width , out int height , bool TexToColors , out string SHAPETYPE_OUT, out string NOM_MAILLAGE_OUT , int version_osh)
		{

			int read_compression_triangles = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;

			int taille_vertices = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;
			int taille_faces = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;
			int nb_bits_couleurs = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;
			int nb_bits_points = ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 4;


			short lecture_cle_crypt = ByteArrayToInt16_fast(BYTES_IN, _read_index_courant);
			_read_index_courant = _read_index_courant + 2;
			cle_enum return_cle_type = getKey(lecture_cle_crypt);
			// Key types are compared, not the raw keys. Any mismatch, unless the caller holds the
			// admin key, gives empty outputs and skips the whole mesh so that the cursor lands on
			// the next one.
			if (return_cle_type != getKey(cle_lecture) && cle_lecture != getCleAdmin())
			{
				VERTICES_OUT = new Vector3[0];
				FACES_OUT = new int[0];
				COULEURS_OUT = new Color[0];
				DICO_OUT = new Dictionary<string, Vector3>(0);
				SHAPETYPE_OUT = "";
				NOM_MAILLAGE_OUT = "";
				UVS_OUT = new Vector2[0];
				TEXTURE_OUT = new byte[0];
				width = 0;
				height = 0;
				Sauter_blocs_maillage(ref BYTES_IN, ref _read_index_courant, taille_vertices + taille_faces + nb_bits_couleurs + nb_bits_points, version_osh);
				return return_cle_type;
			}

			VERTICES_OUT = read_vertices(ref BYTES_IN, ref _read_index_courant, taille_vertices);
			char compresser_stockage_faces = Get_compresser_stockage_faces(VERTICES_OUT.Length);
			FACES_OUT = read_faces(ref BYTES_IN, ref _read_index_courant, taille_faces, compresser_stockage_faces, read_compression_triangles, VERTICES_OUT.Length);
			// The fixed order here (vertices, faces, colours, landmarks, type/name, then
			// UVs/texture) has to match the write order. Each reader advances the shared cursor.
			COULEURS_OUT = read_couleurs(ref BYTES_IN, ref _read_index_courant, nb_bits_couleurs, VERTICES_OUT.Length, version_osh);
			DICO_OUT = read_points_anatomiques(ref BYTES_IN, ref _read_index_courant, nb_bits_points);
			Readosh4_data_typeForme_nomMaillage(ref BYTES_IN, ref _read_index_courant, out SHAPETYPE_OUT, out NOM_MAILLAGE_OUT);
			if (version_osh >= 5)
			{
				// COULEURS_OUT is passed by ref so that texture sampling can replace the colours
				// read just above.
				Readosh5_data_Uvs_Texture(ref BYTES_IN, ref _read_index_courant, out UVS_OUT, out TEXTURE_OUT, out width, out height,ref COULEURS_OUT  , TexToColors , version_osh);
			}
			else
			{
				UVS_OUT = new Vector2[0];
				TEXTURE_OUT = new byte[0];
				width = 0;
				height = 0;
			}


			return return_cle_type;
		}

		/// <summary>
		/// Moves the cursor past a mesh that is not read: nb_octets bytes of sized blocks, then the
		/// type and the name and, from version 5, the UVs and the texture, each its length then its bytes.
		/// </summary>
		private static void Sauter_blocs_maillage(ref byte[] BYTES_IN, ref int _read_index_courant, int nb_octets, int version_osh)
		{
			// The four sized blocks together take nb_octets bytes. Each length-prefixed block
			// after them adds the length field plus its stored length. Example: a stored 10 moves
			// the cursor past the field and 10 more bytes.
			_read_index_courant = _read_index_courant + nb_octets;
			for (int bloc = 0; bloc < (version_osh >= 5 ? 4 : 2); bloc++)
				_read_index_courant = _read_index_courant + sizeInt32 + ByteArrayToInt32_fast(BYTES_IN, _read_index_courant);
		}

		private static byte[] get_header(byte[] INPUT, int offset)
		{
			// Copies the first offset bytes of INPUT. An offset larger than the input throws.
			byte[] data = new byte[offset];
			System.Array.Copy(INPUT, 0, data, 0, offset);
			return data;
		}
	}
}

/*
 * Turns mesh data into vertex positions and triangle indices from several sources: STL files (a
 * single binary run, binary files holding several runs one after another, or text), a
 * bracket-sectioned text format, and a binary container. The container is read in order:
 * ReadHeader or ReadHeaderTimed first, because they give the offset, headerSize, compressed flag
 * and version that later steps need. DecodeBlock or ReadSection then decode the payload, and
 * helpers read colors, named points, strings, UVs and a texture, each moving a shared offset
 * forward. Repeated vertices share one index through a Vector3-to-index dictionary. The static
 * flag _modifRepereUnity makes the text parsers map file coordinates (a,b,c) to (b,c,-a) and
 * reverse the triangle winding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using App.Encoding;

public static partial class MeshCodec
{
	/// <summary>Prend en charge les fichiers .stl binaires et ASCII</summary>
	private static int LoadMesh(string path, out Vector3[] positions, out int[] triangles)
	{
		// Returns the file length clamped to int.MaxValue on every path. The order of attempts is:
		// exact-size binary, multi-run binary, text, and finally binary limited to the bytes
		// actually present.
		using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 
            1, FileOptions.SequentialScan))
		{
			long length = fileStream.Length;
			// Files of 2 GiB or more report int.MaxValue instead of overflowing the cast.
			int byteCount = ((length > 2147483647L) ? int.MaxValue : ((int)length));
			// Stores the byte count in shared static state for other members to read.
			nb_octets_forme_lue = byteCount;
			byte[] header = new byte[84];
			int headerRead = ReadFully(fileStream, header, 84);
			// The triangle count is the little 32-bit value at bytes 80..83, and it is only read
			// when the whole 84-byte header arrived; a shorter file yields 0.
			int triangleCount = ((headerRead == 84) ? ByteArrayToInt32_fast(header, 80) : 0);
			// For example, a count of 2 expects 84 + 2*50 = 184 bytes; the long multiply keeps a
			// large count from overflowing.
			long expectedLength = 84 + triangleCount * 50L;
			if (headerRead == 84 && triangleCount >= 0 && expectedLength == length)
			{
				ReadBinaryStl(fileStream, triangleCount, null, out positions, out triangles);
				return byteCount;
			}
			// Used when the size does not match but StartsWithHeader accepts the header bytes. The
			// data is then taken as runs of 50-byte records, each run after the first preceded by
			// its own 4-byte count.
			if (StartsWithHeader(header, headerRead))
			{
				byte[] buffer = new byte[4194300];
				byte[] countBytes = new byte[4];
				List<Vector3[]> positionBlocks = new List<Vector3[]>();
				List<int[]> triangleBlocks = new List<int[]>();
				long totalPositions = 0L;
				long totalIndices = 0L;
				long streamPosition = 84L;
				// A negative header count reads an empty first run; at most 10000 runs are read.
				int blockCount = ((triangleCount >= 0) ? triangleCount : 0);
				for (int block = 0; block < 10000; block++)
				{
					// Limits the run to the whole 50-byte records still left in the file, so a
					// count that is too large cannot read past the end.
					long remaining = (length - streamPosition) / 50;
					if (remaining < blockCount)
					{
						blockCount = (int)remaining;
					}
					ReadBinaryStl(fileStream, blockCount, buffer, out var blockPositions, out var blockTriangles);
					streamPosition += blockCount * 50L;
					positionBlocks.Add(blockPositions);
					triangleBlocks.Add(blockTriangles);
					totalPositions += blockPositions.Length;
					totalIndices += blockTriangles.Length;
					// Stops when fewer than 4 bytes remain for the next count or the read comes up
					// short.
					if (streamPosition + 4 > length || ReadFully(fileStream, countBytes, 4) < 4)
					{
						break;
					}
					streamPosition += 4L;
					blockCount = ByteArrayToInt32_fast(countBytes, 0);
					// A negative count is taken as the end of the data.
					if (blockCount < 0)
					{
						break;
					}
				}
				// The merged arrays must fit in int-indexed arrays, so larger totals raise an
				// IOException.
				if (totalPositions > 2147483647L || totalIndices > 2147483647L)
				{
					throw new IOException(EncodedStringTable.CD());
				}
				// A single run is returned as-is without copying.
				if (positionBlocks.Count == 1)
				{
					positions = positionBlocks[0];
					triangles = triangleBlocks[0];
					return byteCount;
				}
				// Concatenates the runs. Each run's indices are local to that run, so they are
				// shifted by the number of positions that come before it.
				positions = new Vector3[totalPositions];
				triangles = new int[totalIndices];
				int positionOffset = 0;
				int indexOffset = 0;
				for (int i = 0; i < positionBlocks.Count; i++)
				{
					Vector3[] blockPositions = positionBlocks[i];
					int[] blockTriangles = triangleBlocks[i];
					Array.Copy(blockPositions, 0, positions, positionOffset, blockPositions.Length);
					if (positionOffset == 0)
					{
						Array.Copy(blockTriangles, 0, triangles, 0, blockTriangles.Length);
					}
					else
					{
						// For example, if run 0 has 3 positions, run 1's indices 0,1,2 become
						// 3,4,5.
						for (int j = 0; j < blockTriangles.Length; j++)
						{
							triangles[indexOffset + j] = blockTriangles[j] + positionOffset;
						}
					}
					positionOffset += blockPositions.Length;
					indexOffset += blockTriangles.Length;
				}
				return byteCount;
			}
			// Rewinds and tries the text parser. leaveOpen keeps fileStream usable for the last
			// fallback, and the outer using still closes it.
			fileStream.Position = 0L;
			StreamReader reader = new StreamReader(fileStream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 
                detectEncodingFromByteOrderMarks: false, 65536, leaveOpen: true);
			// A text parse that succeeds but yields no triangles counts as failure.
			if (ParseTextMesh(reader, out positions, out triangles) && triangles.Length > 0)
			{
				return byteCount;
			}
			fileStream.Position = 84L;
			// Last resort: reads as many records as both the header count and the remaining bytes
			// allow. For example, a 184-byte file gives (184-83)/50 = 2.
			long available = ((length > 83) ? ((length - 83) / 50) : 0);
			int readCount = (int)Math.Min((triangleCount >= 0) ? triangleCount : 0, available);
			ReadBinaryStl(fileStream, readCount, null, out positions, out triangles);
			return byteCount;
		}
	}

	/// <summary>
	/// Walks count 50-byte records starting at data. Each vertex is added to indexByVertex, or
	/// reused from it, and three indices are written to triangles at triangleOffset. vertexCount
	/// and triangleOffset are passed by ref so that successive calls keep numbering where the last
	/// one stopped. The caller's triangles array needs room for 3*count more entries. Floats are
	/// read in the machine's native byte order.
	/// </summary>
	private static unsafe void ReadBinaryTriangles(byte* data, int count, bool swapAxes, Dictionary<Vector3, int> indexByVertex, int[] triangles, ref int vertexCount, ref int triangleOffset)
	{
		if (swapAxes)
		{
			for (int i = 0; i < count; i++)
			{
				// Skips the first 12 bytes (three floats) of each record and reads the nine floats
				// after them.
				float* ptr = (float*)(data + 12);
				Vector3 first = default(Vector3);
				// swapAxes maps the file's (a,b,c) to x=b, y=c, z=a, with no sign change.
				first.z = *ptr;
				first.x = ptr[1];
				first.y = ptr[2];
				Vector3 second = default(Vector3);
				second.z = ptr[3];
				second.x = ptr[4];
				second.y = ptr[5];
				Vector3 third = default(Vector3);
				third.z = ptr[6];
				third.x = ptr[7];
				third.y = ptr[8];
				// 12 + 36 bytes have been read; the stride of 50 also skips the record's final 2
				// bytes.
				data += 50;
				// Vertices that are equal as dictionary keys get the index assigned when they were
				// first seen; new ones take the next vertexCount.
				if (!indexByVertex.TryGetValue(first, out var firstIndex))
				{
					firstIndex = vertexCount;
					indexByVertex[first] = vertexCount;
					vertexCount++;
				}
				if (!indexByVertex.TryGetValue(second, out var secondIndex))
				{
					secondIndex = vertexCount;
					indexByVertex[second] = vertexCount;
					vertexCount++;
				}
				if (!indexByVertex.TryGetValue(third, out var thirdIndex))
				{
					thirdIndex = vertexCount;
					indexByVertex[third] = vertexCount;
					vertexCount++;
				}
				// The winding is written in reverse (third, second, first) to go with the swapped
				// axes.
				triangles[triangleOffset++] = thirdIndex;
				triangles[triangleOffset++] = secondIndex;
				triangles[triangleOffset++] = firstIndex;
			}
			return;
		}
		for (int j = 0; j < count; j++)
		{
			float* ptr2 = (float*)(data + 12);
			Vector3 first2 = default(Vector3);
			first2.x = *ptr2;
			first2.y = ptr2[1];
			first2.z = ptr2[2];
			Vector3 second2 = default(Vector3);
			second2.x = ptr2[3];
			second2.y = ptr2[4];
			second2.z = ptr2[5];
			Vector3 third2 = default(Vector3);
			third2.x = ptr2[6];
			third2.y = ptr2[7];
			third2.z = ptr2[8];
			data += 50;
			if (!indexByVertex.TryGetValue(first2, out var firstIndex2))
			{
				firstIndex2 = vertexCount;
				indexByVertex[first2] = vertexCount;
				vertexCount++;
			}
			if (!indexByVertex.TryGetValue(second2, out var secondIndex2))
			{
				secondIndex2 = vertexCount;
				indexByVertex[second2] = vertexCount;
				vertexCount++;
			}
			if (!indexByVertex.TryGetValue(third2, out var thirdIndex2))
			{
				thirdIndex2 = vertexCount;
				indexByVertex[third2] = vertexCount;
				vertexCount++;
			}
			triangles[triangleOffset++] = firstIndex2;
			triangles[triangleOffset++] = secondIndex2;
			triangles[triangleOffset++] = thirdIndex2;
		}
	}

	/// <summary>
	/// Reads text line by line as a three-state machine. A line whose first token starts with 'v'
	/// begins a triangle, and the next two qualifying lines supply its other two corners. Returns
	/// false with empty arrays if any exception occurs, for example when the reader is empty: the
	/// first ReadLine returns null and Trim throws.
	/// </summary>
	private static bool ParseTextMesh(TextReader reader, out Vector3[] positions, out int[] triangles)
	{
		try
		{
			Vector3 third = default(Vector3);
			Dictionary<Vector3, int> indexByVertex = new Dictionary<Vector3, int>();
			int vertexCount = 0;
			string line = reader.ReadLine().Trim();
			NumberStyles style = NumberStyles.Float;
			CultureInfo invariantCulture = CultureInfo.InvariantCulture;
			int state = 0;
			Vector3 first = new Vector3(0f, 0f, 0f);
			Vector3 second = new Vector3(0f, 0f, 0f);
			List<int> indices = new List<int>();
			// Same loop in both branches; only the coordinate mapping and the winding order
			// differ.
			if (_modifRepereUnity)
			{
				while (line != null)
				{
					// Lines of five characters or fewer are skipped without changing the state.
					if (line.Length <= 5)
					{
						line = reader.ReadLine();
						continue;
					}
					string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					// Only state 0 checks the 'v' prefix. In states 1 and 2, any longer line is
					// parsed as the next corner.
					if (state == 0 && parts[0][0] == 'v')
					{
						// Tokens 1..3 go to z, x, y. For example, "vertex 1 2 3" gives the key
						// (2,3,1), and z is negated when positions are built. A token that fails
						// to parse becomes 0.
						float.TryParse(parts[2], style, invariantCulture, out first.x);
						float.TryParse(parts[3], style, invariantCulture, out first.y);
						float.TryParse(parts[1], style, invariantCulture, out first.z);
						if (!indexByVertex.ContainsKey(first))
						{
							indexByVertex[first] = vertexCount;
							vertexCount++;
						}
						state = 1;
					}
					else if (state == 1)
					{
						float.TryParse(parts[2], style, invariantCulture, out second.x);
						float.TryParse(parts[3], style, invariantCulture, out second.y);
						float.TryParse(parts[1], style, invariantCulture, out second.z);
						if (!indexByVertex.ContainsKey(second))
						{
							indexByVertex[second] = vertexCount;
							vertexCount++;
						}
						state = 2;
					}
					else if (state == 2)
					{
						float.TryParse(parts[2], style, invariantCulture, out third.x);
						float.TryParse(parts[3], style, invariantCulture, out third.y);
						float.TryParse(parts[1], style, invariantCulture, out third.z);
						if (!indexByVertex.ContainsKey(third))
						{
							indexByVertex[third] = vertexCount;
							vertexCount++;
						}
						// Reversed winding to go with the remapped axes.
						indices.Add(indexByVertex[third]);
						indices.Add(indexByVertex[second]);
						indices.Add(indexByVertex[first]);
						state = 0;
					}
					line = reader.ReadLine();
				}
			}
			else
			{
				while (line != null)
				{
					if (line.Length <= 5)
					{
						line = reader.ReadLine();
						continue;
					}
					string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (state == 0 && parts[0][0] == 'v')
					{
						float.TryParse(parts[1], style, invariantCulture, out first.x);
						float.TryParse(parts[2], style, invariantCulture, out first.y);
						float.TryParse(parts[3], style, invariantCulture, out first.z);
						if (!indexByVertex.ContainsKey(first))
						{
							indexByVertex[first] = vertexCount;
							vertexCount++;
						}
						state = 1;
					}
					else if (state == 1)
					{
						float.TryParse(parts[1], style, invariantCulture, out second.x);
						float.TryParse(parts[2], style, invariantCulture, out second.y);
						float.TryParse(parts[3], style, invariantCulture, out second.z);
						if (!indexByVertex.ContainsKey(second))
						{
							indexByVertex[second] = vertexCount;
							vertexCount++;
						}
						state = 2;
					}
					else if (state == 2)
					{
						float.TryParse(parts[1], style, invariantCulture, out third.x);
						float.TryParse(parts[2], style, invariantCulture, out third.y);
						float.TryParse(parts[3], style, invariantCulture, out third.z);
						if (!indexByVertex.ContainsKey(third))
						{
							indexByVertex[third] = vertexCount;
							vertexCount++;
						}
						indices.Add(indexByVertex[first]);
						indices.Add(indexByVertex[second]);
						indices.Add(indexByVertex[third]);
						state = 0;
					}
					line = reader.ReadLine();
				}
			}
			// Closes the reader. The StreamReader built in LoadMesh uses leaveOpen, so the file
			// stream itself stays open.
			reader.Close();
			reader.Dispose();
			triangles = indices.ToArray();
			// Positions are placed by their assigned index, so the array order matches the order
			// in which vertices were first seen.
			positions = new Vector3[indexByVertex.Count];
			if (_modifRepereUnity)
			{
				foreach (KeyValuePair<Vector3, int> entry in indexByVertex)
				{
					positions[entry.Value] = entry.Key;
					// Keys were stored before this negation, so deduplication compared the
					// un-negated coordinates.
					positions[entry.Value].z *= -1f;
				}
			}
			else
			{
				foreach (KeyValuePair<Vector3, int> entry in indexByVertex)
				{
					positions[entry.Value] = entry.Key;
				}
			}
			return true;
		}
		catch
		{
			// Any failure discards the partial results.
			positions = new Vector3[0];
			triangles = new int[0];
			return false;
		}
	}

	/// <summary>
	/// Parses key=value lines grouped under bracketed section headers. Point lines fill positions,
	/// index triples fill triangles, and named points fill a dictionary. Parse errors from
	/// float.Parse or int.Parse reach the caller.
	/// </summary>
	private static void ParseMetadata(string text, out Vector3[] positions, out int[] triangles, out Dictionary<string, Vector3> namedPoints)
	{
		StringReader reader = new StringReader(text);
		NumberStyles style = NumberStyles.Float;
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		positions = new Vector3[0];
		string line;
		List<int> indices = new List<int>();
		namedPoints = new Dictionary<string, Vector3>();
		int pointIndex = 0;
		string key = EncodedStringTable.a();
		int section = -1;
		while ((line = reader.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length < 1)
			{
				continue;
			}
			// Header lines are matched against entries of EncodedStringTable, first by length and
			// then by second character, to choose a section number.
			if (line[0] == '[')
			{
				string sectionName = line;
				if (sectionName != null)
				{
					switch (sectionName.Length)
					{
					case 9:
						switch (sectionName[1])
						{
						case 'P':
							if (sectionName == EncodedStringTable.CF())
							{
								section = 1;
								continue;
							}
							break;
						case 'C':
							if (sectionName == EncodedStringTable.Cf())
							{
								section = 2;
								continue;
							}
							break;
						}
						break;
					case 11:
						switch (sectionName[1])
						{
						case 'T':
							if (sectionName == EncodedStringTable.CH())
							{
								section = 5;
								continue;
							}
							break;
						case 'L':
							if (sectionName == EncodedStringTable.Ch())
							{
								section = 6;
								continue;
							}
							break;
						}
						break;
					case 6:
						if (sectionName == EncodedStringTable.Ce())
						{
							section = 0;
							continue;
						}
						break;
					case 7:
						if (sectionName == EncodedStringTable.CG())
						{
							section = 3;
							continue;
						}
						break;
					case 8:
						if (sectionName == EncodedStringTable.Cg())
						{
							section = 4;
							continue;
						}
						break;
					}
				}
				// An unrecognised header sets section -1, so the lines under it are ignored until
				// the next recognised header.
				section = -1;
				continue;
			}
			switch (section)
			{
			// Sections 0 to 3 and -1 ignore their lines.
			default:
				continue;
			case 4:
			{
				string[] parts = line.Split('=');
				if (parts.Length != 2)
				{
					continue;
				}
				// Point lines only store into positions. An earlier count line must have sized the
				// array, or the write at pointIndex fails.
				if (parts[0] == EncodedStringTable.CI())
				{
					parts = parts[1].Split(' ');
					float x;
					float y;
					float z;
					if (_modifRepereUnity)
					{
						// For example, "1 2 3" becomes (2,3,-1), the same mapping the text parser
						// uses.
						x = float.Parse(parts[1], style, invariantCulture);
						y = float.Parse(parts[2], style, invariantCulture);
						z = -float.Parse(parts[0], style, invariantCulture);
					}
					else
					{
						x = float.Parse(parts[0], style, invariantCulture);
						y = float.Parse(parts[1], style, invariantCulture);
						z = float.Parse(parts[2], style, invariantCulture);
					}
					positions[pointIndex++] = new Vector3(x, y, z);
				}
				else if (parts[0] == EncodedStringTable.Ci())
				{
					// The count is only accepted in the range 0..text.Length. Each accepted count
					// replaces the array, though pointIndex is not reset.
					if (int.TryParse(parts[1], out var length) && length >= 0 && length <= text.Length)
					{
						positions = new Vector3[length];
					}
				}
				continue;
			}
			case 5:
			{
				string[] parts = line.Split('=');
				if (parts.Length != 2 || !(parts[0] == EncodedStringTable.CJ()))
				{
					continue;
				}
				parts = parts[1].Split(' ');
				int first;
				int second;
				int third;
				// Swaps the first and third indices, reversing the winding to go with the remapped
				// coordinates.
				if (_modifRepereUnity)
				{
					first = int.Parse(parts[2]);
					second = int.Parse(parts[1]);
					third = int.Parse(parts[0]);
				}
				else
				{
					first = int.Parse(parts[0]);
					second = int.Parse(parts[1]);
					third = int.Parse(parts[2]);
				}
				indices.Add(first);
				indices.Add(second);
				indices.Add(third);
				continue;
			}
			case 6:
				// Section 6 leaves the switch and falls to the named-point handling below.
				break;
			}
			string[] pointParts = line.Split('=');
			if (pointParts.Length != 2)
			{
				continue;
			}
			// A name line sets the key that the next point line is stored under.
			if (pointParts[0] == EncodedStringTable.Cj())
			{
				key = pointParts[1];
				continue;
			}
			if (!(pointParts[0] == EncodedStringTable.CI()))
			{
				continue;
			}
			pointParts = pointParts[1].Split(' ');
			float pointX;
			float pointY;
			float pointZ;
			if (_modifRepereUnity)
			{
				pointX = float.Parse(pointParts[1], style, invariantCulture);
				pointY = float.Parse(pointParts[2], style, invariantCulture);
				pointZ = -float.Parse(pointParts[0], style, invariantCulture);
			}
			else
			{
				pointX = float.Parse(pointParts[0], style, invariantCulture);
				pointY = float.Parse(pointParts[1], style, invariantCulture);
				pointZ = float.Parse(pointParts[2], style, invariantCulture);
			}
			// A repeated name keeps only the last point given for it.
			namedPoints[key] = new Vector3(pointX, pointY, pointZ);
		}
		triangles = indices.ToArray();
		reader.Close();
		reader.Dispose();
	}

	/// <summary>
	/// Reads the container header in this layout: declared total size (uint), file count (uint, 0
	/// read as 1), header text length (int), compressed flag (1 byte), header text, and an extra
	/// int when version &gt;= 4. Returns the version found in the header text, or int.MinValue if
	/// no matching line exists. On any exception it returns 2 with default values.
	/// </summary>
	private static unsafe int ReadHeader(ref byte[] data, out string headerText, ref int reserved1, ref int reserved2, ref int offset, ref int headerLength, ref bool compressed, ref int headerSize, out bool sizeMismatch, out int extraValue, out int fileCount)
	{
		offset = 0;
		sizeMismatch = false;
		// Clears shared static state before reading.
		infos_osh8 = null;
		int version = int.MinValue;
		try
		{
			fixed (byte* start = data)
			{
				byte* cursor = start + offset;
				uint declaredSize = *(uint*)cursor;
				cursor += 4;
				fileCount = (int)(*(uint*)cursor);
				if (fileCount == 0)
				{
					fileCount = 1;
				}
				cursor += 4;
				headerLength = *(int*)cursor;
				cursor += 4;
				compressed = *cursor != 0;
				cursor++;
				headerText = TextEncoding.GetString(data, (int)(cursor - start), headerLength);
				cursor += headerLength;
				using (StringReader stringReader = new StringReader(headerText))
				{
					string line;
					// Stops at the first line whose key matches; a value that does not parse
					// leaves version at 0, which also ends the loop.
					while (version < 0 && (line = stringReader.ReadLine()) != null)
					{
						string[] parts = line.Split('=');
						if (parts.Length == 2 && parts[0] == EncodedStringTable.bw())
						{
							int.TryParse(parts[1], out version);
						}
					}
				}
				if (version >= 4)
				{
					extraValue = *(int*)cursor;
					cursor += 4;
					// headerSize equals the final offset. For example, with headerLength 20,
					// version 4 gives 4+4+4+1+20+4 = 37 = 20+17, and an older version gives 20+13.
					headerSize = headerLength + 8 + 1 + 8;
				}
				else
				{
					extraValue = int.MinValue;
					headerSize = headerLength + 4 + 1 + 8;
				}
				offset = (int)(cursor - start);
				// A size mismatch is only reported; reading goes ahead regardless.
				if (declaredSize != data.Length)
				{
					sizeMismatch = true;
				}
			}
		}
		catch
		{
			// Out-of-range reads land here. The ref values set before the failure keep whatever
			// was assigned to them.
			headerText = EncodedStringTable.bW();
			version = 2;
			extraValue = int.MinValue;
			fileCount = 1;
			sizeMismatch = true;
			offset = 0;
		}
		return version;
	}

	/// <summary>
	/// Same layout as ReadHeader, read through the indexed helpers, and it logs the elapsed time.
	/// The first eight bytes are read before the try, so an exception there reaches the caller.
	/// </summary>
	private static int ReadHeaderTimed(ref byte[] data, out string headerText, ref int reserved1, ref int reserved2, ref int offset, ref int headerLength, ref bool compressed, ref int headerSize, out bool sizeMismatch, out int extraValue, out int fileCount)
	{
		System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
		offset = 0;
		uint declaredSize = ByteArrayToUInt32_fast(data, offset);
		offset += 4;
		fileCount = (int)ByteArrayToUInt32_fast(data, offset);
		if (fileCount == 0)
		{
			fileCount = 1;
		}
		offset += 4;
		int version = int.MinValue;
		sizeMismatch = false;
		try
		{
			// Only a matching declared size takes the standard path.
			if (declaredSize == Convert.ToUInt32(data.Length))
			{
				headerLength = ByteArrayToInt32_fast(data, offset);
				offset += 4;
				compressed = ByteArrayToBool_fast(data, offset);
				offset++;
				headerText = TextEncoding.GetString(data, offset, headerLength);
				offset += headerLength;
				StringReader stringReader = new StringReader(headerText);
				string line;
				while (version < 0 && (line = stringReader.ReadLine()) != null)
				{
					string[] parts = line.Split('=');
					if (parts.Length == 2 && parts[0] == EncodedStringTable.bw())
					{
						int.TryParse(parts[1], out version);
					}
				}
				stringReader.Close();
				stringReader.Dispose();
				if (version >= 4)
				{
					extraValue = ByteArrayToInt32_fast(data, offset);
					offset += 4;
					headerSize = headerLength + 8 + 1 + 8;
				}
				else
				{
					extraValue = int.MinValue;
					headerSize = headerLength + 4 + 1 + 8;
				}
				sizeMismatch = false;
			}
			else
			{
				// On a mismatch, the data may lack the two leading uints. A header length larger
				// than 75% of the data triggers a retry that reads the length from offset 0
				// instead.
				sizeMismatch = true;
				if (offset < data.Length - 4)
				{
					headerLength = ByteArrayToInt32_fast(data, offset);
					offset += 4;
					if (headerLength > (float)data.Length * 0.75f)
					{
						offset = 0;
						headerLength = ByteArrayToInt32_fast(data, offset);
						offset += 4;
					}
					compressed = ByteArrayToBool_fast(data, offset);
					offset++;
					if (headerLength < data.Length)
					{
						headerText = TextEncoding.GetString(data, offset, headerLength);
						offset += headerLength;
						StringReader stringReader2 = new StringReader(headerText);
						string line2;
						while (version < 0 && (line2 = stringReader2.ReadLine()) != null)
						{
							string[] parts2 = line2.Split('=');
							if (parts2.Length == 2 && parts2[0] == EncodedStringTable.bw())
							{
								int.TryParse(parts2[1], out version);
							}
						}
						stringReader2.Close();
						stringReader2.Dispose();
						if (version >= 4)
						{
							extraValue = ByteArrayToInt32_fast(data, offset);
							offset += 4;
							// Here headerSize counts from the length field: 4 + 1 + 4 bytes,
							// without the two leading uints.
							headerSize = headerLength + 8 + 1;
						}
						else
						{
							extraValue = int.MinValue;
							headerSize = headerLength + 4 + 1;
						}
					}
					else
					{
						// A header length that does not fit in the data yields the same defaults
						// as the catch block.
						sizeMismatch = true;
						extraValue = int.MinValue;
						headerText = EncodedStringTable.bW();
						version = 2;
						fileCount = 1;
					}
				}
				else
				{
					sizeMismatch = true;
					extraValue = int.MinValue;
					headerText = EncodedStringTable.bW();
					version = 2;
					fileCount = 1;
				}
			}
		}
		catch
		{
			extraValue = int.MinValue;
			headerText = EncodedStringTable.bW();
			version = 2;
			fileCount = 1;
		}
		stopwatch.Stop();
		// Logs milliseconds, ticks and the version found.
		Debug.Log(string.Format(EncodedStringTable.CK(), stopwatch.ElapsedMilliseconds, stopwatch.ElapsedTicks, version));
		return version;
	}

	/// <summary>
	/// Decrypts data from headerSize onward, decompresses it if the header said so, and then reads
	/// four ints: position byte count, index byte count, and two values returned through the ref
	/// parameters. safeMode only selects which Decrypt call is used; both branches are otherwise
	/// identical. Geometry is decoded only when keyCode matches; otherwise empty arrays are
	/// returned with authorized false.
	/// </summary>
	private static cle_enum DecodeBlock(ref byte[] data, out Vector3[] positions, out int[] triangles, ref int thirdValue, ref int fourthValue, ref int offset, ref int headerLength, ref bool compressed, ref int headerSize, bool safeMode, short keyCode, out bool authorized, int version, int indexMode)
	{
		cle_enum result;
		if (!safeMode)
		{
			data = Encryption_GTR.Decrypt(data, true, headerSize, -1);
			if (compressed)
			{
				data = Decompress(data, headerSize);
			}
			// The offset from the header is reused on the decrypted buffer, so the header bytes
			// must stay in the same place.
			int positionByteCount = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			int indexByteCount = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			thirdValue = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			fourthValue = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			if (version >= 4)
			{
				short fileKeyCode = ByteArrayToInt16_fast(data, offset);
				offset += 2;
				// From version 4, the result reflects the file's own key code whether or not the
				// caller's code matches it.
				result = GetKeyFromCode(fileKeyCode);
				// The caller's code must equal the file's code or the default code.
				if (keyCode == fileKeyCode || keyCode == GetDefaultKeyCode())
				{
					positions = DecodePositions(ref data, ref offset, positionByteCount);
					char indexWidth = ChooseIndexWidth(positions.Length);
					triangles = DecodeIndices(ref data, ref offset, indexByteCount, indexWidth, indexMode, positions.Length);
					authorized = true;
				}
				else
				{
					positions = new Vector3[0];
					triangles = new int[0];
					authorized = false;
				}
			}
			else if (keyCode == GetKeyCode(cle_enum.Libre) || keyCode == GetDefaultKeyCode())
			{
				// Before version 4 no key code is stored, so only the Libre code or the default
				// code decodes, and the result is Libre or None.
				positions = DecodePositions(ref data, ref offset, positionByteCount);
				char indexWidth = ChooseIndexWidth(positions.Length);
				triangles = DecodeIndices(ref data, ref offset, indexByteCount, indexWidth, indexMode, positions.Length);
				authorized = true;
				result = cle_enum.Libre;
			}
			else
			{
				positions = new Vector3[0];
				triangles = new int[0];
				authorized = false;
				result = cle_enum.None;
			}
		}
		else
		{
			// Same steps as the branch above, using DecryptSafe.
			data = Encryption_GTR.DecryptSafe(data, true, headerSize, -1);
			if (compressed)
			{
				data = Decompress(data, headerSize);
			}
			int positionByteCount = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			int indexByteCount = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			thirdValue = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			fourthValue = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			if (version >= 4)
			{
				short fileKeyCode = ByteArrayToInt16_fast(data, offset);
				offset += 2;
				result = GetKeyFromCode(fileKeyCode);
				if (keyCode == fileKeyCode || keyCode == GetDefaultKeyCode())
				{
					positions = DecodePositions(ref data, ref offset, positionByteCount);
					char indexWidth = ChooseIndexWidth(positions.Length);
					triangles = DecodeIndices(ref data, ref offset, indexByteCount, indexWidth, indexMode, positions.Length);
					authorized = true;
				}
				else
				{
					positions = new Vector3[0];
					triangles = new int[0];
					authorized = false;
				}
			}
			else if (keyCode == GetKeyCode(cle_enum.Libre) || keyCode == GetDefaultKeyCode())
			{
				positions = DecodePositions(ref data, ref offset, positionByteCount);
				char indexWidth = ChooseIndexWidth(positions.Length);
				triangles = DecodeIndices(ref data, ref offset, indexByteCount, indexWidth, indexMode, positions.Length);
				authorized = true;
				result = cle_enum.Libre;
			}
			else
			{
				positions = new Vector3[0];
				triangles = new int[0];
				authorized = false;
				result = cle_enum.None;
			}
		}
		return result;
	}

	/// <summary>
	/// Either decodes length bytes of colors or skips them and returns null. The offset moves past
	/// them in both cases, so later sections stay aligned.
	/// </summary>
	private static Color[] ReadColors(ref byte[] data, bool read, ref int offset, ref int length, int vertexCount, int version)
	{
		if (read)
		{
			return DecodeColors(ref data, ref offset, length, vertexCount, version);
		}
		offset += length;
		return null;
	}

	/// <summary>
	/// Same skip-or-decode pattern for the named-point dictionary.
	/// </summary>
	private static Dictionary<string, Vector3> ReadNames(ref byte[] data, bool read, ref int offset, ref int length)
	{
		if (read)
		{
			return DecodeVector3Dictionary(ref data, ref offset, length);
		}
		offset += length;
		return null;
	}

	/// <summary>
	/// Reads two strings, each prefixed with a 32-bit length.
	/// </summary>
	private static void ReadStrings(ref byte[] data, ref int offset, out string firstText, out string secondText)
	{
		int length = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		// If the first string would reach or pass the end of the data, both strings are set to the
		// same table value and only the 4 length bytes are used up.
		if (offset + length >= data.Length)
		{
			firstText = EncodedStringTable.a();
			secondText = EncodedStringTable.a();
			return;
		}
		firstText = TextEncoding.GetString(data, offset, length);
		offset += length;
		// The second string is only read while bytes remain after the first.
		if (offset < data.Length)
		{
			length = ByteArrayToInt32_fast(data, offset);
			offset += 4;
			secondText = TextEncoding.GetString(data, offset, length);
			offset += length;
		}
		else
		{
			secondText = EncodedStringTable.a();
		}
	}

	/// <summary>
	/// Reads the UV block and then the texture block, each prefixed with a 32-bit length. If a
	/// length does not fit in the remaining data, the method returns empty arrays with width and
	/// height -1. The method can also sample a color for each UV from the decoded texture.
	/// </summary>
	private static void ReadUvs(ref byte[] data, ref int offset, out Vector2[] uvs, out byte[] texture, out int textureWidth, out int textureHeight, ref Color[] colors, bool sampleColors, int version)
	{
		int uvByteCount = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		if (uvByteCount > data.Length - offset)
		{
			uvs = new Vector2[0];
			texture = new byte[0];
			textureWidth = -1;
			textureHeight = -1;
			return;
		}
		if (uvByteCount > 0)
		{
			if (version >= 6)
			{
				// From version 6 the block starts with a float range. A positive range means the
				// UVs are stored as int16 pairs.
				float range = ByteArrayToSingle_fast(data, offset);
				offset += 4;
				if (range > 0f)
				{
					int step = 2;
					// (bytes - 4) / 4 pairs. Each value is multiplied by range/32767; for example,
					// with range 2, 32767 becomes 2.0 and -16384 becomes about -1.0.
					uvs = new Vector2[(uvByteCount - 4) / 2 / 2];
					float factor = 1f / (32767f / range);
					for (int i = 0; i < uvs.Length; i++)
					{
						uvs[i].x = factor * Convert.ToSingle(ByteArrayToInt16_fast(data, offset));
						offset += step;
						uvs[i].y = factor * Convert.ToSingle(ByteArrayToInt16_fast(data, offset));
						offset += step;
					}
				}
				else
				{
					// A range of 0 or less means raw Vector2 values of 8 bytes each, limited to
					// the bytes that remain.
					uvs = new Vector2[Math.Min(uvByteCount, data.Length - offset) / 8];
					for (int j = 0; j < uvs.Length; j++)
					{
						uvs[j] = ReadVector2(ref offset, ref data);
					}
				}
			}
			else
			{
				uvs = new Vector2[uvByteCount / 8];
				for (int k = 0; k < uvs.Length; k++)
				{
					uvs[k] = ReadVector2(ref offset, ref data);
				}
			}
		}
		else
		{
			uvs = new Vector2[0];
		}
		// The texture length is checked against the remaining bytes before copying.
		int textureLength = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		if (textureLength < 0 || textureLength > data.Length - offset)
		{
			texture = new byte[0];
			textureWidth = -1;
			textureHeight = -1;
			return;
		}
		texture = new byte[textureLength];
		Array.Copy(data, offset, texture, 0, textureLength);
		offset += textureLength;
		// With the _lireTexturesBrutes flag set, the compressed bytes are returned as-is and width
		// and height are 0.
		if (texture != null && textureLength > 0 && _lireTexturesBrutes)
		{
			textureWidth = 0;
			textureHeight = 0;
			return;
		}
		if (texture != null && textureLength > 0)
		{
			// Decodes the JPEG bytes into RGBA pixels, so texture is replaced by 4 bytes per
			// pixel.
			LightBuzz.Jpeg.JpegDecoder jpegDecoder = new LightBuzz.Jpeg.JpegDecoder();
			texture = jpegDecoder.Decode(texture, LightBuzz.Jpeg.PixelFormat.RGBA, LightBuzz.Jpeg.Flag.FASTUPSAMPLE, out textureWidth, out textureHeight);
			jpegDecoder.Dispose();
			if (sampleColors)
			{
				Color[] pixels = new Color[texture.Length / 4];
				for (int pixelIndex = 0; pixelIndex < texture.Length; pixelIndex += 4)
				{
					pixels[pixelIndex / 4] = new Color32(texture[pixelIndex], texture[pixelIndex + 1], texture[pixelIndex + 2], texture[pixelIndex + 3]);
				}
				// Colors are replaced whenever their count differs from the UV count, so the two
				// arrays line up one to one.
				if (colors == null || colors.Length != uvs.Length)
				{
					colors = new Color[uvs.Length];
				}
				for (int uvIndex = 0; uvIndex < uvs.Length; uvIndex++)
				{
					// Wraps u and v into [0,1) by adding or subtracting 1. For example, with a 4x2
					// texture, uv (1.25, 0.5) gives u 0.25, column 1, row 1, pixel index 1*4+1 =
					// 5.
					float u = uvs[uvIndex].x;
					for (; u >= 1f; u -= 1f)
					{
					}
					for (; u < 0f; u += 1f)
					{
					}
					int column = Mathf.FloorToInt(u * (float)textureWidth);
					float vCoord = uvs[uvIndex].y;
					for (; vCoord >= 1f; vCoord -= 1f)
					{
					}
					for (; vCoord < 0f; vCoord += 1f)
					{
					}
					int row = Mathf.FloorToInt(vCoord * (float)textureHeight);
					// Keeps a v that rounds up to the full height on the last row.
					if (row >= textureHeight)
					{
						row--;
					}
					// UVs that map outside the pixel array keep their previous color.
					if (row * textureWidth + column < pixels.Length)
					{
						colors[uvIndex] = pixels[row * textureWidth + column];
					}
				}
			}
			return;
		}
		// Reached only when the texture length is 0.
		textureWidth = 0;
		textureHeight = 0;
	}

	/// <summary>
	/// Reads a 22-byte section header: index mode, position, index, color and name byte counts
	/// (five ints) and a key code (short). If the key is accepted, it decodes the parts in file
	/// order. Each decoder advances offset, so the order of the calls below must match the layout.
	/// </summary>
	private static cle_enum ReadSection(short keyCode, ref byte[] data, ref int offset, out Vector3[] positions, out int[] triangles, out Color[] colors, out Dictionary<string, Vector3> namedPoints, out Vector2[] uvs, out byte[] texture, out int textureWidth, out int textureHeight, bool sampleColors, out string firstText, out string secondText, int version)
	{
		int indexMode = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		int positionByteCount = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		int indexByteCount = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		int colorByteCount = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		int namesByteCount = ByteArrayToInt32_fast(data, offset);
		offset += 4;
		short fileKeyCode = ByteArrayToInt16_fast(data, offset);
		offset += 2;
		cle_enum result = GetKeyFromCode(fileKeyCode);
		// A key that differs is refused unless the caller passes the default code. The file's key
		// is still returned, with empty outputs, and offset stops just after the header.
		if (result != GetKeyFromCode(keyCode) && keyCode != GetDefaultKeyCode())
		{
			positions = new Vector3[0];
			triangles = new int[0];
			colors = new Color[0];
			namedPoints = new Dictionary<string, Vector3>(0);
			firstText = EncodedStringTable.a();
			secondText = EncodedStringTable.a();
			uvs = new Vector2[0];
			texture = new byte[0];
			textureWidth = 0;
			textureHeight = 0;
			return result;
		}
		positions = DecodePositions(ref data, ref offset, positionByteCount);
		char indexWidth = ChooseIndexWidth(positions.Length);
		triangles = DecodeIndices(ref data, ref offset, indexByteCount, indexWidth, indexMode, positions.Length);
		colors = DecodeColors(ref data, ref offset, colorByteCount, positions.Length, version);
		namedPoints = DecodeVector3Dictionary(ref data, ref offset, namesByteCount);
		ReadStrings(ref data, ref offset, out firstText, out secondText);
		// UVs and the texture exist only from version 5; older data gets empty arrays and size 0.
		if (version >= 5)
		{
			ReadUvs(ref data, ref offset, out uvs, out texture, out textureWidth, out textureHeight, ref colors, sampleColors, version);
		}
		else
		{
			uvs = new Vector2[0];
			texture = new byte[0];
			textureWidth = 0;
			textureHeight = 0;
		}
		return result;
	}

	/// <summary>
	/// Returns a new array holding the first length bytes; length must not be larger than source.
	/// </summary>
	private static byte[] CopyPrefix(byte[] source, int length)
	{
		byte[] result = new byte[length];
		Array.Copy(source, 0, result, 0, length);
		return result;
	}
}

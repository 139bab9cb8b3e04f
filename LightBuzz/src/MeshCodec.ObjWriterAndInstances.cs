/*
 * Writes and reads mesh data as text and as packed binary containers. exportOBJ_flux streams OBJ
 * vertex and face lines through a large byte buffer to a file, while BuildObjText builds the same
 * kind of text in memory with optional colours and texture coordinates; the other builders produce
 * sections of a header-and-count text layout. Every writer checks the shared static flag
 * _modifRepereUnity and, when it is set, writes each position as (-z, x, y) and reverses each
 * triangle's index order. SplitCryptedMarker separates a plain prefix from an encrypted body for
 * PlainToOsh2 and ReadEncryptedText. The WriteMultipleInstanced and ReadMultipleInstanced
 * overloads validate cells and placements, pick an encoder from the static format flags, and
 * append the instance count to the header that ReadInstanceCountAnnounced later reads back.
 */
using App.Encoding;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using static Encryption_GTR;

public static partial class MeshCodec
{
	/// <summary>
	/// Streams an OBJ file and returns the number of bytes written. Lines are built in a byte
	/// buffer and flushed to the FileStream by the local delegate once the buffer passes 4194304
	/// bytes; the buffer is 256 bytes larger so that the line crossing the limit still fits.
	/// FileMode.Create truncates an existing file.
	/// </summary>
	public static unsafe long exportOBJ_flux(string path_obj, Vector3[] vertices_in, int[] triangles_in)
	{
		if (string.IsNullOrEmpty(path_obj))
		{
			throw new ArgumentException(EncodedStringTable.CQ());
		}
		// Appends the extension string when there is no dot four characters from the end: "mesh"
		// (length 4) gets it, while "a.obj" keeps its name because its index 1 is '.'.
		if (path_obj.Length <= 4 || path_obj[path_obj.Length - 4] != '.')
		{
			path_obj += EncodedStringTable.D();
		}
		// Null inputs become empty arrays, so the fixed blocks and loops run zero times and the
		// file is still created, empty.
		if (vertices_in == null)
		{
			vertices_in = new Vector3[0];
		}
		if (triangles_in == null)
		{
			triangles_in = new int[0];
		}
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		byte[] buffer = new byte[4194560];
		char[] tempChars = new char[64];
		int bufferCount = 0;
		long totalBytes = 0L;
		using FileStream stream = new FileStream(path_obj, FileMode.Create, FileAccess.Write, FileShare.None, 1048576);
		// Flush step shared by all loops: writes the pending bytes, adds them to totalBytes and
		// resets bufferCount, which the loops keep appending at through the closure.
		Action action = delegate
		{
			if (bufferCount > 0)
			{
				stream.Write(buffer, 0, bufferCount);
				totalBytes += bufferCount;
				bufferCount = 0;
			}
		};
		fixed (Vector3* value = vertices_in)
		{
			fixed (int* array = triangles_in)
			{
				Vector3* ptr = value + vertices_in.Length;
				// Frame conversion: a Unity position (1, 2, 3) is written as "v -3 1 2".
				if (_modifRepereUnity)
				{
					for (Vector3* ptr2 = value; ptr2 < ptr; ptr2++)
					{
						buffer[bufferCount++] = (byte)'v';
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendFloat(buffer, bufferCount, 0f - ptr2->z, tempChars, invariantCulture);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendFloat(buffer, bufferCount, ptr2->x, tempChars, invariantCulture);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendFloat(buffer, bufferCount, ptr2->y, tempChars, invariantCulture);
						buffer[bufferCount++] = (byte)'\n';
						// Checked after each complete line, so the buffer exceeds the threshold by
						// at most one line before it is flushed.
						if (bufferCount > 4194304)
						{
							action();
						}
					}
					int* ptr3 = array + triangles_in.Length;
					// Starts at the third index of each triangle and walks back to the first,
					// writing indices 2, 1, 0 to reverse the winding; after the two decrements the
					// pointer sits on index 0, so +5 lands on index 2 of the next triangle.
					// Trailing indices short of a full triangle are never reached, because the
					// loop needs index 2 to be inside the array.
					for (int* ptr4 = array + 2; ptr4 < ptr3; ptr4 += 5)
					{
						buffer[bufferCount++] = (byte)'f';
						buffer[bufferCount++] = (byte)' ';
						// OBJ indices start at 1, so each zero-based index gets +1; index 0 is
						// written as "1".
						bufferCount = AppendInt(buffer, bufferCount, *ptr4-- + 1);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendInt(buffer, bufferCount, *ptr4-- + 1);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendInt(buffer, bufferCount, *ptr4 + 1);
						buffer[bufferCount++] = (byte)'\n';
						if (bufferCount > 4194304)
						{
							action();
						}
					}
				}
				else
				{
					for (Vector3* ptr5 = value; ptr5 < ptr; ptr5++)
					{
						buffer[bufferCount++] = (byte)'v';
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendFloat(buffer, bufferCount, ptr5->x, tempChars, invariantCulture);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendFloat(buffer, bufferCount, ptr5->y, tempChars, invariantCulture);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendFloat(buffer, bufferCount, ptr5->z, tempChars, invariantCulture);
						buffer[bufferCount++] = (byte)'\n';
						if (bufferCount > 4194304)
						{
							action();
						}
					}
					int* ptr6 = array + triangles_in.Length;
					// Reads three indices per step in stored order, so the triangle array is
					// expected to hold a multiple of three entries.
					for (int* ptr7 = array; ptr7 < ptr6;)
					{
						buffer[bufferCount++] = (byte)'f';
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendInt(buffer, bufferCount, *ptr7++ + 1);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendInt(buffer, bufferCount, *ptr7++ + 1);
						buffer[bufferCount++] = (byte)' ';
						bufferCount = AppendInt(buffer, bufferCount, *ptr7++ + 1);
						buffer[bufferCount++] = (byte)'\n';
						if (bufferCount > 4194304)
						{
							action();
						}
					}
				}
			}
		}
		// Final flush for whatever the last threshold check left in the buffer; totalBytes is only
		// complete after this call.
		action();
		return totalBytes;
	}

	/// <summary>
	/// Formats with the invariant culture and narrows each char to a byte, which keeps the text
	/// intact because invariant float text is ASCII. Returns the index just past the written text.
	/// </summary>
	private static int AppendFloat(byte[] buffer, int idx, float value, char[] tempChars, CultureInfo inv)
	{
		string text = value.ToString(inv);
		for (int i = 0; i < text.Length; i++)
		{
			buffer[idx + i] = (byte)text[i];
		}
		return idx + text.Length;
	}

	/// <summary>
	/// Writes an integer's decimal digits as ASCII bytes, with no allocation for non-negative
	/// values. It counts the digits first and then fills from the last position backwards: 407
	/// gives three digits, then '7', '0', '4' at idx+2, idx+1, idx. Negative values go through
	/// TextEncoding instead.
	/// </summary>
	private static int AppendInt(byte[] buffer, int idx, int value)
	{
		if (value < 0)
		{
			byte[] bytes = TextEncoding.GetBytes(value.ToString());
			System.Buffer.BlockCopy(bytes, 0, buffer, idx, bytes.Length);
			return idx + bytes.Length;
		}
		if (value < 10)
		{
			buffer[idx] = (byte)(48 + value);
			return idx + 1;
		}
		int num = 1;
		for (int num2 = value; num2 >= 10; num2 /= 10)
		{
			num++;
		}
		for (int num3 = num - 1; num3 >= 0; num3--)
		{
			buffer[idx + num3] = (byte)(48 + value % 10);
			value /= 10;
		}
		return idx + num;
	}

	/// <summary>
	/// Joins fixed header lines from the string table, the first carrying the same table value that
	/// BuildObjText uses, and puts the caller's short header on the last line.
	/// </summary>
	private static string BuildHeaderText(string shortHeader)
	{
		string text = EncodedStringTable.Cq();
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendLine(EncodedStringTable.G() + text);
		stringBuilder.AppendLine(EncodedStringTable.CR());
		stringBuilder.AppendLine(EncodedStringTable.Cr());
		stringBuilder.AppendLine(EncodedStringTable.CS());
		stringBuilder.AppendLine(EncodedStringTable.Cs());
		stringBuilder.AppendLine(EncodedStringTable.J() + shortHeader);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Builds OBJ-style text in memory using one of four layouts. With the frame flag set, colours
	/// are used only when their count equals the vertex count; otherwise positions are converted
	/// and UVs may follow. Without the flag, colours are used when there are at least as many as
	/// vertices, and extra colours are ignored. Colour paths append r, g, b after each position
	/// (alpha is not written) and skip UVs entirely.
	/// </summary>
	private static unsafe string BuildObjText(Vector3[] Vertices, int[] tris, Color[] colors, Vector2[] uvs)
	{
		StringBuilder stringBuilder = new StringBuilder();
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		string value = EncodedStringTable.Cq();
		if (Vertices == null)
		{
			Vertices = new Vector3[0];
		}
		if (tris == null)
		{
			tris = new int[0];
		}
		if (_modifRepereUnity)
		{
			if (colors != null && colors.Length == Vertices.Length)
			{
				fixed (Vector3* ptr = Vertices)
				{
					fixed (int* ptr2 = tris)
					{
						fixed (Color* ptr3 = colors)
						{
							Vector3* ptr4 = ptr + Vertices.Length;
							Color* ptr5 = ptr3;
							for (Vector3* ptr6 = ptr; ptr6 < ptr4; ptr6++)
							{
								stringBuilder.Append(EncodedStringTable.j());
								stringBuilder.Append((0f - ptr6->z).ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr6->x.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr6->y.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr5->r.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr5->g.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr5->b.ToString(invariantCulture));
								stringBuilder.Append('\n');
								ptr5++;
							}
							int* ptr7 = ptr2 + tris.Length;
							// Same reversed walk as in exportOBJ_flux: indices 2, 1, 0 per
							// triangle, then +5 to reach the next triangle's third index.
							for (int* ptr8 = ptr2 + 2; ptr8 < ptr7; ptr8 += 5)
							{
								stringBuilder.Append(EncodedStringTable.Ca());
								stringBuilder.Append(*ptr8-- + 1);
								stringBuilder.Append(' ');
								stringBuilder.Append(*ptr8-- + 1);
								stringBuilder.Append(' ');
								stringBuilder.Append(*ptr8 + 1);
								stringBuilder.Append('\n');
							}
							return stringBuilder.ToString();
						}
					}
				}
			}
			fixed (Vector3* ptr9 = Vertices)
			{
				fixed (int* ptr10 = tris)
				{
					Vector3* ptr11 = ptr9 + Vertices.Length;
					for (Vector3* ptr12 = ptr9; ptr12 < ptr11; ptr12++)
					{
						stringBuilder.Append(EncodedStringTable.j());
						stringBuilder.Append((0f - ptr12->z).ToString(invariantCulture));
						stringBuilder.Append(' ');
						stringBuilder.Append(ptr12->x.ToString(invariantCulture));
						stringBuilder.Append(' ');
						stringBuilder.Append(ptr12->y.ToString(invariantCulture));
						stringBuilder.Append('\n');
					}
					// UV lines are written in their own array order, then one line built from the
					// table value, then faces that give each vertex index twice, once for the
					// position and once for the UV.
					if (uvs != null && uvs.Length != 0)
					{
						for (int i = 0; i < uvs.Length; i++)
						{
							stringBuilder.AppendLine(EncodedStringTable.L() + uvs[i].x.ToString(invariantCulture) + EncodedStringTable.k() + uvs[i].y.ToString(invariantCulture));
						}
						stringBuilder.AppendLine(EncodedStringTable.f() + value);
						int* ptr13 = ptr10 + tris.Length;
						for (int* ptr14 = ptr10 + 2; ptr14 < ptr13; ptr14 += 5)
						{
							// Left-to-right evaluation makes each index appear twice: the plain
							// read leaves the pointer in place and the post-decrement read moves
							// it. A triangle (4, 5, 6) therefore produces 7,7 then 6,6 then 5,5
							// around the two separators, and the pointer ends on index 0 for the
							// +5 step.
							stringBuilder.AppendLine(EncodedStringTable.Ca() + (*ptr14 + 1).ToString() + EncodedStringTable.M() + (*ptr14-- + 1).ToString() + EncodedStringTable.k() + (*ptr14 + 1).ToString() + EncodedStringTable.M() + (*ptr14-- + 1).ToString() + EncodedStringTable.k() + (*ptr14 + 1).ToString() + EncodedStringTable.M() + (*ptr14 + 1).ToString());
						}
					}
					else
					{
						int* ptr15 = ptr10 + tris.Length;
						for (int* ptr34 = ptr10 + 2; ptr34 < ptr15; ptr34 += 5)
						{
							stringBuilder.Append(EncodedStringTable.Ca());
							stringBuilder.Append(*ptr34-- + 1);
							stringBuilder.Append(' ');
							stringBuilder.Append(*ptr34-- + 1);
							stringBuilder.Append(' ');
							stringBuilder.Append(*ptr34 + 1);
							stringBuilder.Append('\n');
						}
					}
					return stringBuilder.ToString();
				}
			}
		}
		// Colour path for the unconverted frame; positions and faces are written in stored order.
		if (colors != null && colors.Length != 0 && colors.Length >= Vertices.Length)
		{
			fixed (Vector3* ptr16 = Vertices)
			{
				fixed (int* ptr17 = tris)
				{
					fixed (Color* ptr18 = colors)
					{
						Vector3* ptr19 = ptr16 + Vertices.Length;
						Color* ptr20 = ptr18;
						fixed (int* ptr21 = tris)
						{
							int* ptr22 = ptr21 + tris.Length;
							for (Vector3* ptr23 = ptr16; ptr23 < ptr19; ptr23++)
							{
								stringBuilder.Append(EncodedStringTable.j());
								stringBuilder.Append(ptr23->x.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr23->y.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr23->z.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr20->r.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr20->g.ToString(invariantCulture));
								stringBuilder.Append(' ');
								stringBuilder.Append(ptr20->b.ToString(invariantCulture));
								stringBuilder.Append('\n');
								ptr20++;
							}
							// Forward face walk with three reads per triangle and no reversal.
							for (int* ptr24 = ptr21; ptr24 < ptr22;)
							{
								stringBuilder.Append(EncodedStringTable.Ca());
								stringBuilder.Append(*ptr24++ + 1);
								stringBuilder.Append(' ');
								stringBuilder.Append(*ptr24++ + 1);
								stringBuilder.Append(' ');
								stringBuilder.Append(*ptr24++ + 1);
								stringBuilder.Append('\n');
							}
							return stringBuilder.ToString();
						}
					}
				}
			}
		}
		fixed (Vector3* ptr25 = Vertices)
		{
			fixed (int* ptr26 = tris)
			{
				Vector3* ptr27 = ptr25 + Vertices.Length;
				for (Vector3* ptr28 = ptr25; ptr28 < ptr27; ptr28++)
				{
					stringBuilder.Append(EncodedStringTable.j());
					stringBuilder.Append(ptr28->x.ToString(invariantCulture));
					stringBuilder.Append(' ');
					stringBuilder.Append(ptr28->y.ToString(invariantCulture));
					stringBuilder.Append(' ');
					stringBuilder.Append(ptr28->z.ToString(invariantCulture));
					stringBuilder.Append('\n');
				}
				if (uvs != null && uvs.Length != 0)
				{
					for (int j = 0; j < uvs.Length; j++)
					{
						stringBuilder.AppendLine(EncodedStringTable.L() + uvs[j].x.ToString(invariantCulture) + EncodedStringTable.k() + uvs[j].y.ToString(invariantCulture));
					}
					stringBuilder.AppendLine(EncodedStringTable.f() + value);
					int* ptr29 = ptr26 + tris.Length;
					for (int* ptr30 = ptr26; ptr30 < ptr29; )
					{
						// Same doubled-index pattern in forward order: (4, 5, 6) yields 5,5 then
						// 6,6 then 7,7. Only the post-increment reads move the pointer, so it ends
						// three entries further on.
						stringBuilder.AppendLine(EncodedStringTable.Ca() + (*ptr30 + 1).ToString() + EncodedStringTable.M() + (*ptr30++ + 1).ToString() + EncodedStringTable.k() + (*ptr30 + 1).ToString() + EncodedStringTable.M() + (*ptr30++ + 1).ToString() + EncodedStringTable.k() + (*ptr30 + 1).ToString() + EncodedStringTable.M() + (*ptr30++ + 1).ToString());
					}
				}
				else
				{
					int* ptr31 = ptr26 + tris.Length;
					for (int* ptr32 = ptr26; ptr32 < ptr31; )
					{
						stringBuilder.Append(EncodedStringTable.Ca());
						stringBuilder.Append(*ptr32++ + 1);
						stringBuilder.Append(' ');
						stringBuilder.Append(*ptr32++ + 1);
						stringBuilder.Append(' ');
						stringBuilder.Append(*ptr32++ + 1);
						stringBuilder.Append('\n');
					}
				}
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Splits off the plain prefix, after which bytes holds only the data following the marker. It
	/// then decrypts that remainder and returns the prefix text, a separator and the decrypted
	/// text, reversing the steps PlainToOsh2 takes.
	/// </summary>
	private static string ReadEncryptedText(byte[] bytes)
	{
		byte[] bytes2 = SplitCryptedMarker(ref bytes);
		return TextEncoding.GetString(bytes2) + EncodedStringTable.bL() + TextEncoding.GetString(Decrypt(bytes, false, 0, -1));
	}

	private static string GetTitle()
	{
		return EncodedStringTable.CT();
	}

	/// <summary>
	/// Writes a heading, a vertex-count line, then one line per vertex, applying the frame
	/// conversion when the flag is set. Floats use the current culture and every comma in each line
	/// is replaced by '.', so a value formatted as "1,5" is written as "1.5".
	/// </summary>
	private static string BuildVertexLines(Vector3[] Vertices)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(EncodedStringTable.Ct());
		stringBuilder.Append(EncodedStringTable.CU() + Vertices.Length.ToString() + EncodedStringTable.bL());
		if (_modifRepereUnity)
		{
			for (int i = 0; i < Vertices.Length; i++)
			{
				string value = EncodedStringTable.Cu() + (0f - Vertices[i].z).ToString() + EncodedStringTable.k() + Vertices[i].x.ToString() + EncodedStringTable.k() + Vertices[i].y.ToString() + EncodedStringTable.bL();
				value = value.Replace(',', '.');
				stringBuilder.Append(value);
			}
		}
		else
		{
			for (int j = 0; j < Vertices.Length; j++)
			{
				string value2 = EncodedStringTable.Cu() + Vertices[j].x.ToString() + EncodedStringTable.k() + Vertices[j].y.ToString() + EncodedStringTable.k() + Vertices[j].z.ToString() + EncodedStringTable.bL();
				value2 = value2.Replace(',', '.');
				stringBuilder.Append(value2);
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Writes a heading, the triangle count (tri.Length / 3, so 9 indices give 3), then one line
	/// per triangle. Indices stay zero-based here, unlike in the OBJ writers, and are written in
	/// the order 2, 1, 0 when the frame flag is set.
	/// </summary>
	private static string BuildFaceLines(int[] tri)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(EncodedStringTable.CV());
		stringBuilder.Append(EncodedStringTable.Cv() + (tri.Length / 3).ToString() + EncodedStringTable.bL());
		if (_modifRepereUnity)
		{
			for (int i = 0; i < tri.Length; i += 3)
			{
				stringBuilder.Append(EncodedStringTable.CW() + tri[i + 2].ToString() + EncodedStringTable.k() + tri[i + 1].ToString() + EncodedStringTable.k() + tri[i].ToString() + EncodedStringTable.bL());
			}
		}
		else
		{
			for (int j = 0; j < tri.Length; j += 3)
			{
				stringBuilder.Append(EncodedStringTable.CW() + tri[j].ToString() + EncodedStringTable.k() + tri[j + 1].ToString() + EncodedStringTable.k() + tri[j + 2].ToString() + EncodedStringTable.bL());
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Writes a heading, then either an empty marker or a count. For a count, each entry in the
	/// dictionary's enumeration order gets a name line, a coordinate line and a closing string.
	/// Coordinates use the invariant culture, and a table-defined substring is then replaced in
	/// each number.
	/// </summary>
	private static string BuildNamedPointsText(Dictionary<string, Vector3> dico)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(EncodedStringTable.Cw());
		if (dico.Count == 0)
		{
			stringBuilder.Append(EncodedStringTable.CX());
		}
		else
		{
			stringBuilder.Append(EncodedStringTable.Cx() + dico.Count.ToString() + EncodedStringTable.bL());
			foreach (KeyValuePair<string, Vector3> item in dico)
			{
				stringBuilder.Append(EncodedStringTable.CY() + item.Key.ToString() + EncodedStringTable.bL());
				if (_modifRepereUnity)
				{
					stringBuilder.Append(string.Concat(EncodedStringTable.Cu() + (0f - item.Value.z).ToString(CultureInfo.InvariantCulture).Replace(EncodedStringTable.Cy(), EncodedStringTable.CZ()) + EncodedStringTable.k(), item.Value.x.ToString(CultureInfo.InvariantCulture).Replace(EncodedStringTable.Cy(), EncodedStringTable.CZ()) + EncodedStringTable.k(), item.Value.y.ToString(CultureInfo.InvariantCulture).Replace(EncodedStringTable.Cy(), EncodedStringTable.CZ()) + EncodedStringTable.bL()));
				}
				else
				{
					stringBuilder.Append(string.Concat(EncodedStringTable.Cu() + item.Value.x.ToString(CultureInfo.InvariantCulture).Replace(EncodedStringTable.Cy(), EncodedStringTable.CZ()) + EncodedStringTable.k(), item.Value.y.ToString(CultureInfo.InvariantCulture).Replace(EncodedStringTable.Cy(), EncodedStringTable.CZ()) + EncodedStringTable.k(), item.Value.z.ToString(CultureInfo.InvariantCulture).Replace(EncodedStringTable.Cy(), EncodedStringTable.CZ()) + EncodedStringTable.bL()));
				}
				stringBuilder.Append(EncodedStringTable.Cz());
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Keeps everything up to and including the marker as plain bytes, encrypts the rest, and
	/// returns the prefix, the encoded separator and the ciphertext in that order. If no marker is
	/// found, the prefix is a copy of the whole input and the whole input is also encrypted.
	/// </summary>
	public static byte[] PlainToOsh2(byte[] plain)
	{
		byte[] array = SplitCryptedMarker(ref plain);
		byte[] array2 = Encrypt(plain, false, 0, -1);
		List<byte> list = new List<byte>();
		list.AddRange(array);
		list.AddRange(TextEncoding.GetBytes(EncodedStringTable.bL()));
		list.AddRange(array2);
		return list.ToArray();
	}

	/// <summary>
	/// Compares the lower-cased extension against three table strings; anything else, including no
	/// extension, falls back to jpg.
	/// </summary>
	private static enum_formatTexture GetTextureFormat(string texturePath)
	{
		string text = Path.GetExtension(texturePath).ToLowerInvariant();
		if (text.Equals(EncodedStringTable.bJ()))
		{
			return enum_formatTexture.jpeg;
		}
		if (text.Equals(EncodedStringTable.aX()))
		{
			return enum_formatTexture.png;
		}
		if (text.Equals(EncodedStringTable.az()))
		{
			return enum_formatTexture.bmp;
		}
		return enum_formatTexture.jpg;
	}

	/// <summary>
	/// Searches for the nine-byte marker sequence. The bytes before it plus the marker form the
	/// returned prefix, and bytes_in is replaced with the data starting one byte after the marker,
	/// so that one byte belongs to neither part. Example: a marker at index 4 gives a 13-byte
	/// prefix and a remainder starting at 4 + 9 + 1 = 14. With no match, num stays 0, bytes_in
	/// keeps its contents and the prefix copies every byte.
	/// </summary>
	private static byte[] SplitCryptedMarker(ref byte[] bytes_in)
	{
		byte[] array = new byte[9] { 91, 67, 82, 89, 80, 84, 69, 68, 93 };
		List<byte> list = new List<byte>();
		byte[] bytes = bytes_in;
		int num = 0;
		for (int i = 0; i < bytes_in.Length; i++)
		{
			int num2 = 0;
			bool flag = true;
			for (int j = i; j < i + array.Length; j++)
			{
				if (j >= bytes.Length || bytes[j] != array[num2])
				{
					flag = false;
					break;
				}
				num2++;
			}
			if (flag)
			{
				list.AddRange(array);
				num = i + array.Length + 1;
				break;
			}
			list.Add(bytes[i]);
		}
		List<byte> list2 = bytes_in.ToList();
		list2.RemoveRange(0, num);
		bytes_in = list2.ToArray();
		return list.ToArray();
	}

	/// <summary>
	/// Same as the overload below, but discards the refusal reason.
	/// </summary>
	public static byte[] WriteMultipleInstanced(Vector3[][] cells, int[][] faces, Color[][] colors, Dictionary<string, Vector3>[] dicos, string[] cellNames, osh_instance[] instances, string HEADER_IN, cle_enum CLE, bool compression = true, Apercu apercu = null, GeometryPrecisionTarget? geometryPrecision = null)
	{
		osh_instanced_refus refus;
		return WriteMultipleInstanced(cells, faces, colors, dicos, cellNames, instances, HEADER_IN, CLE, out refus, compression, apercu, geometryPrecision);
	}

	/// <summary>
	/// Validates before encoding and returns null with refus set by the first failing check. No
	/// cells, a face-array count different from the cell count, or no instances give ChargeVide. An
	/// empty cell, or a face array that is empty or not a multiple of three, gives
	/// CelluleInencodable. A cellIndex outside 0..cells.Length-1 gives PlacementHorsBornes.
	/// </summary>
	public static byte[] WriteMultipleInstanced(Vector3[][] cells, int[][] faces, Color[][] colors, Dictionary<string, Vector3>[] dicos, string[] cellNames, osh_instance[] instances, string HEADER_IN, cle_enum CLE, out osh_instanced_refus refus, bool compression = true, Apercu apercu = null, GeometryPrecisionTarget? geometryPrecision = null)
	{
		refus = osh_instanced_refus.Aucun;
		if (cells == null || cells.Length < 1)
		{
			refus = osh_instanced_refus.ChargeVide;
			return null;
		}
		if (faces == null || faces.Length != cells.Length)
		{
			refus = osh_instanced_refus.ChargeVide;
			return null;
		}
		if (instances == null || instances.Length < 1)
		{
			refus = osh_instanced_refus.ChargeVide;
			return null;
		}
		for (int i = 0; i < cells.Length; i++)
		{
			if (cells[i] == null || cells[i].Length == 0)
			{
				refus = osh_instanced_refus.CelluleInencodable;
				return null;
			}
			if (faces[i] == null || faces[i].Length == 0 || faces[i].Length % 3 != 0)
			{
				refus = osh_instanced_refus.CelluleInencodable;
				return null;
			}
		}
		for (int j = 0; j < instances.Length; j++)
		{
			if (instances[j].cellIndex < 0 || instances[j].cellIndex >= cells.Length)
			{
				refus = osh_instanced_refus.PlacementHorsBornes;
				return null;
			}
		}
		// Without the frame flag, the caller's instance array is passed on as it is. With the
		// flag, converted copies go into a new array, and the first placement that
		// ConvertInstanceFrame rejects stops the write.
		osh_instance[] array = instances;
		if (_modifRepereUnity)
		{
			array = new osh_instance[instances.Length];
			for (int k = 0; k < instances.Length; k++)
			{
				if (!ConvertInstanceFrame(instances[k], true, out array[k]))
				{
					refus = osh_instanced_refus.PlacementNonRepresentable;
					return null;
				}
			}
		}
		// A null header is first replaced by a table value. The header then gets a separator and
		// the instance count appended last, in invariant digits, which is the header text
		// ReadInstanceCountAnnounced hands to ParseTrailingInteger.
		string hEADER_IN = (HEADER_IN ?? EncodedStringTable.a()) + EncodedStringTable.cA() + instances.Length.ToString(CultureInfo.InvariantCulture);
		// Format flags are checked in order: V8, then V7, then the older per-mesh encoders. V8 and
		// V7 take the same key repeated once per cell.
		if (_writeFormatV8)
		{
			cle_enum[] array2 = new cle_enum[cells.Length];
			for (int l = 0; l < array2.Length; l++)
			{
				array2[l] = CLE;
			}
			return BuildContainer(cells, faces, colors, dicos, null, null, hEADER_IN, null, null, compression, array2, cellNames, array, apercu, null, geometryPrecision);
		}
		if (_writeFormatV7)
		{
			cle_enum[] array3 = new cle_enum[cells.Length];
			for (int m = 0; m < array3.Length; m++)
			{
				array3[m] = CLE;
			}
			return EncodeFile(cells, faces, colors, dicos, null, null, hEADER_IN, null, null, compression, array3, cellNames, array);
		}
		// Older formats carry placements as a serialized byte block. A single cell goes through
		// EncodeMesh, with its optional colours, points and name taken from index 0 when present.
		byte[] array4 = SerializeInstances(array, cells.Length);
		if (cells.Length == 1)
		{
			Color[] cols = ((colors != null && colors.Length >= 1) ? colors[0] : null);
			Dictionary<string, Vector3> dico = ((dicos != null && dicos.Length >= 1) ? dicos[0] : null);
			string cellName = ((cellNames != null && cellNames.Length >= 1) ? cellNames[0] : null);
			return EncodeMesh(cells[0], faces[0], cols, dico, null, null, hEADER_IN, null, null, compression, -1, CLE, cellName, array4, null, null, null);
		}
		cle_enum[] array5 = new cle_enum[cells.Length];
		for (int n = 0; n < array5.Length; n++)
		{
			array5[n] = CLE;
		}
		return EncodeMeshes(cells, faces, colors, dicos, null, null, hEADER_IN, null, null, compression, array5, cellNames, array4, null, null, null);
	}

	/// <summary>
	/// Converts the key enum with GetKeyCode and uses the short-key overload.
	/// </summary>
	public static cle_enum ReadMultipleInstanced(byte[] BYTES_IN, out Vector3[][] V, out int[][] F, out Color[][] C, out Dictionary<string, Vector3>[] D, out string[] noms, out osh_instance[] instances, out string header, cle_enum CLE)
	{
		return ReadMultipleInstanced(BYTES_IN, out V, out F, out C, out D, out noms, out instances, out header, GetKeyCode(CLE));
	}

	/// <summary>
	/// Reads every layer through ReadAllLayers, keeping only the geometry, names, header and
	/// placements, and throws InvalidDataException when the instanced flag it reports is set.
	/// Returns the key type that ReadAllLayers found.
	/// </summary>
	public static cle_enum ReadMultipleInstanced(byte[] BYTES_IN, out Vector3[][] V, out int[][] F, out Color[][] C, out Dictionary<string, Vector3>[] D, out string[] noms, out osh_instance[] instances, out string header, short CLE = 0)
	{
		cle_enum result = ReadAllLayers(BYTES_IN, out V, out F, out C, out D, out var _, out var _, out var _, out var _, false, out noms, out var _, out header, out instances, out var instanced_refus, CLE);
		if (instanced_refus)
		{
			throw new InvalidDataException(EncodedStringTable.ca());
		}
		return result;
	}

	/// <summary>
	/// Returns 0 and writes nothing when encoding is refused. Otherwise it creates a missing parent
	/// directory, writes the bytes and returns their count. A bare file name has an empty directory
	/// part, so no directory is created for it.
	/// </summary>
	public static int WriteMultipleInstanced(string path, Vector3[][] cells, int[][] faces, Color[][] colors, Dictionary<string, Vector3>[] dicos, string[] cellNames, osh_instance[] instances, string HEADER_IN, cle_enum CLE, out osh_instanced_refus refus, bool compression = true, Apercu apercu = null, GeometryPrecisionTarget? geometryPrecision = null)
	{
		byte[] array = WriteMultipleInstanced(cells, faces, colors, dicos, cellNames, instances, HEADER_IN, CLE, out refus, compression, apercu, geometryPrecision);
		if (array == null)
		{
			return 0;
		}
		string directoryName = Path.GetDirectoryName(path);
		if (directoryName != null && directoryName.Length > 0 && !Directory.Exists(directoryName))
		{
			Directory.CreateDirectory(directoryName);
		}
		File.WriteAllBytes(path, array);
		return array.Length;
	}

	/// <summary>
	/// A missing file returns cle_enum.None with empty arrays, null instances and the table's
	/// default header. Both paths set the shared static nb_octets_forme_lue, to 0 or to the file
	/// length, before any parsing.
	/// </summary>
	public static cle_enum ReadMultipleInstanced(string pathosh_in, out Vector3[][] V, out int[][] F, out Color[][] C, out Dictionary<string, Vector3>[] D, out string[] noms, out osh_instance[] instances, out string header, cle_enum CLE = cle_enum.Libre)
	{
		if (!File.Exists(pathosh_in))
		{
			V = new Vector3[0][];
			F = new int[0][];
			C = new Color[0][];
			D = new Dictionary<string, Vector3>[0];
			noms = new string[0];
			instances = null;
			header = EncodedStringTable.a();
			nb_octets_forme_lue = 0;
			return cle_enum.None;
		}
		byte[] array = File.ReadAllBytes(pathosh_in);
		nb_octets_forme_lue = array.Length;
		return ReadMultipleInstanced(array, out V, out F, out C, out D, out noms, out instances, out header, GetKeyCode(CLE));
	}

	/// <summary>
	/// Reads the instance count from the header alone, without decoding geometry. The header length
	/// is an Int32 at offset 8 and the text starts at offset 13, so a length of 20 needs at least
	/// 33 bytes. Short input, a non-positive length, an out-of-range span or a decoding failure
	/// each return -1.
	/// </summary>
	public static int ReadInstanceCountAnnounced(byte[] BYTES_IN)
	{
		if (BYTES_IN == null || BYTES_IN.Length < 13)
		{
			return -1;
		}
		int num = ByteArrayToInt32_fast(BYTES_IN, 8);
		int num2 = 13;
		// The sum is taken as long so that a length near int.MaxValue cannot wrap around and pass
		// the bound check.
		if (num <= 0 || (long)num2 + (long)num > BYTES_IN.Length)
		{
			return -1;
		}
		string s;
		try
		{
			s = TextEncoding.GetString(BYTES_IN, num2, num);
		}
		catch
		{
			return -1;
		}
		return ParseTrailingInteger(s);
	}
}

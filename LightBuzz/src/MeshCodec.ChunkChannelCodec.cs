/*
 * Decodes and encodes a chunked binary mesh format. ReadChunkEntry parses and checks each chunk
 * header. DecodeChunk copies or inflates the payload, checks its CRC and undoes byte-delta coding.
 * DecodeSections then routes each layer's chunks by kind byte into vertex, triangle, colour, UV,
 * texture and name arrays, and can rebuild shared geometry in parallel. On the encoding side,
 * vertices and UVs are split into per-byte channels with optional deltas, and triangle indices
 * into sections of zig-zag deltas stored planar or interleaved. Both directions share the
 * _modifRepereUnity axis/winding flag and the _v7SectionsParallel switch.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using App.Encoding;

public static partial class MeshCodec
{
    /// <summary>
    /// Fills the caller's per-layer output arrays from chunks that DecodeChunk has already decoded.
    /// Each slot is first reset to empty, so absent layers come back as zero-length arrays rather
    /// than nulls. For a present layer, chunks firstChunks[layer] to
    /// firstChunks[layer]+chunkCounts[layer]-1 are read. title is written only from layer 0, and
    /// instances only when an instance chunk decodes. Any malformed chunk, channel index or section
    /// error ends the whole call with InvalidDataException.
    /// </summary>
    private static void DecodeSections(MeshCodec.ChunkEntry[] chunks, int layerCount, bool sharedGeometry, bool[] present, int[] counts, int[] layerStarts, int[] firstChunks, int[] chunkCounts, int[] payloadChunks, int[] pathChunks, int pathSectionCount, bool closed, int instanceChunk, long startOffset, bool sampleColors, UnityEngine.Vector3[][] vertices, int[][] triangles, UnityEngine.Color[][] colors, System.Collections.Generic.Dictionary<string, UnityEngine.Vector3>[] namedPoints, UnityEngine.Vector2[][] uvs, byte[][] textures, int[] textureWidths, int[] textureHeights, string[] names, ref string title, ref MeshCodec.osh_instance[] instances)
		{
			MeshCodec.GeometryJob job;
			job = new MeshCodec.GeometryJob();
			job.Present = present;
			job.Counts = counts;
			job.Closed = closed;
			job.Layers = chunks;
			job.LayerStarts = layerStarts;
			// FirstIndex carries the layer count and Step the number of path sections; the rest of
			// the method reads them from the job so the parallel callbacks see the same values.
			job.FirstIndex = layerCount;
			job.Step = pathSectionCount;
			int layer;
			string text;
			byte[] jpeg;
			byte[][] uvChannels;
			byte[][] vertexChannels;
			System.Collections.Generic.List<byte[]> triangleBlocks;
			int k;
			MeshCodec.ChunkEntry chunk;
			byte kind;
			double step;
			int width;
			MeshCodec.osh8_infos infos;
			UnityEngine.Color[] layerColors;
			// Every slot up to layerCount is reset first, so the output arrays must be at least
			// that long.
			for (layer = 0; layer < job.FirstIndex; layer++)
			{
				vertices[layer] = new UnityEngine.Vector3[0];
				triangles[layer] = new int[0];
				colors[layer] = new UnityEngine.Color[0];
				namedPoints[layer] = new System.Collections.Generic.Dictionary<string, UnityEngine.Vector3>(0);
				uvs[layer] = new UnityEngine.Vector2[0];
				textures[layer] = new byte[0];
				textureWidths[layer] = 0;
				textureHeights[layer] = 0;
				names[layer] = Localization.EncodedStringTable.a();
				if (job.Present[layer])
				{
					text = Localization.EncodedStringTable.a();
					jpeg = null;
					uvChannels = null;
					vertexChannels = null;
					triangleBlocks = null;
					// A layer's chunks sit next to each other in the chunk array, starting at
					// firstChunks[layer].
					for (k = 0; k < chunkCounts[layer]; k++)
					{
						chunk = job.Layers[firstChunks[layer] + k];
						kind = chunk.Kind;
						switch (kind)
						{
						case 86:
							vertices[layer] = UnpackVector3s(chunk.Pending, job.Counts[layer]);
							break;
						case 73:
							triangles[layer] = DecodeTriangleIndices(chunk.Pending, job.LayerStarts[layer], job.Counts[layer]);
							break;
						case 67:
							colors[layer] = UnpackColors(chunk.Pending, job.Counts[layer]);
							break;
						case 76:
							namedPoints[layer] = DeserializePointMap(chunk.Pending);
							break;
						case 84:
							text = TextEncoding.GetString(chunk.Pending);
							break;
						case 78:
							names[layer] = TextEncoding.GetString(chunk.Pending);
							break;
						case 85:
							uvs[layer] = UnpackVector2s(chunk.Pending);
							break;
						case 88:
							jpeg = chunk.Pending;
							break;
						// UV channel chunks carry their byte-lane index in LastIndex; a value
						// outside 0..7 would index past the eight-lane buffer, so it is rejected.
						case 117:
							if (uvChannels == null)
							{
								uvChannels = new byte[8][];
							}
							if (chunk.LastIndex < 0 || chunk.LastIndex >= 8)
							{
								throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Do());
							}
							uvChannels[chunk.LastIndex] = chunk.Pending;
							break;
						// Vertex channel chunks hold 12 lanes, four bytes for each of three axes,
						// so LastIndex must be 0..11.
						case 119:
							if (vertexChannels == null)
							{
								vertexChannels = new byte[12][];
							}
							if (chunk.LastIndex < 0 || chunk.LastIndex >= 12)
							{
								throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Do());
							}
							vertexChannels[chunk.LastIndex] = chunk.Pending;
							break;
						// Triangle blocks are kept in chunk order, because the section decoder
						// after the loop treats list position as section order.
						case 74:
							if (triangleBlocks == null)
							{
								triangleBlocks = new System.Collections.Generic.List<byte[]>();
							}
							triangleBlocks.Add(chunk.Pending);
							break;
						case 68:
							colors[layer] = DecodeColors(chunk.Pending, job.Counts[layer]);
							break;
						// Quantised vertices also record the largest step and byte width seen so
						// far into the shared infos_osh8 statistics, when that object exists.
						case 81:
							vertices[layer] = DecodeMesh(chunk.Pending, job.Counts[layer], out step, out width);
							infos = infos_osh8;
							if (infos != null)
							{
								infos.sommetsQuantifies = true;
								if (step > infos.pasQuantificationMax)
								{
									infos.pasQuantificationMax = step;
								}
								if (width > infos.largeurQuantificationMax)
								{
									infos.largeurQuantificationMax = (byte)width;
								}
							}
							break;
						// An unrecognised kind byte fails the whole decode instead of being
						// skipped.
						default:
							throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DP());
						}
					}
					// Channel merges run after all of the layer's chunks are read, so split
					// channels replace any vertices, triangles or UVs set earlier by whole-array
					// chunks of the same layer.
					if (vertexChannels != null)
					{
						vertices[layer] = MergeVertexChannels(vertexChannels, job.Counts[layer]);
					}
					if (triangleBlocks != null)
					{
						triangles[layer] = DecodeSections(triangleBlocks, job.LayerStarts[layer], job.Counts[layer]);
					}
					if (uvChannels != null)
					{
						uvs[layer] = MergeUvChannels(uvChannels);
					}
					// The text chunk is kept only for layer 0; text from other layers is read and
					// dropped.
					if (layer == 0)
					{
						title = text;
					}
					// This runs after the UV merge, because colour sampling in DecodeJpegTexture
					// needs the layer's final UVs; an empty JPEG chunk leaves the texture empty.
					if (jpeg != null && jpeg.Length != 0)
					{
						// In raw mode the compressed JPEG bytes are returned untouched, and width
						// and height stay 0 to mark them as undecoded.
						if (@_lireTexturesBrutes)
						{
							textures[layer] = jpeg;
							textureWidths[layer] = (textureHeights[layer] = 0);
						}
						else
						{
							layerColors = colors[layer];
							textures[layer] = DecodeJpegTexture(jpeg, uvs[layer], ref layerColors, sampleColors, out textureWidths[layer], out textureHeights[layer]);
							colors[layer] = layerColors;
						}
					}
				}
			}
			// Shared geometry keeps all layers' vertices in one concatenated payload starting at
			// startOffset; it is rebuilt only when layer 0 is present.
			if (sharedGeometry && job.Present[0])
			{
				job.StartOffset = (int)startOffset;
				job.Bytes = ConcatSectionPayloads(job.Layers, payloadChunks, job.StartOffset);
				job.Vertices = vertices;
				job.Paths = triangles;
				// Offsets are running sums of vertex counts; for counts {3, 5, 2} they are {0, 3,
				// 8}, so layer 2 reads vertices 8 and 9 of the shared block.
				job.Offsets = new int[job.FirstIndex];
				int offset;
				offset = 0;
				for (layer = 0; layer < job.FirstIndex; layer++)
				{
					job.Offsets[layer] = offset;
					offset += job.Counts[layer];
				}
				job.VertexErrors = new string[job.FirstIndex];
				// The parallel path gathers failures in VertexErrors instead of throwing from
				// worker threads; a single layer always takes the sequential loop.
				if (_v7SectionsParallel && job.FirstIndex > 1)
				{
					System.Threading.Tasks.Parallel.For(0, job.FirstIndex, new System.Action<int>(job.BuildVertices));
				}
				else
				{
					for (layer = 0; layer < job.FirstIndex; layer++)
					{
						if (job.Present[layer])
						{
							vertices[layer] = UnpackVector3Range(job.Bytes, job.StartOffset, job.Offsets[layer], job.Counts[layer]);
						}
					}
				}
				// Errors are rethrown only after every layer has finished, scanning in layer
				// order, so the lowest failing layer's message is the one reported.
				for (layer = 0; layer < job.VertexErrors.Length; layer++)
				{
					if (job.VertexErrors[layer] != null)
					{
						throw new System.IO.InvalidDataException(job.VertexErrors[layer]);
					}
				}
				// The loop variable now counts path sections, not layers; section s decodes the
				// layers from ClampCount(FirstIndex, Step, s) up to ClampCount(FirstIndex, Step, s
				// + 1).
				job.PathErrors = new string[job.Step];
				job.LayerIndices = pathChunks;
				if (_v7SectionsParallel && job.Step > 1)
				{
					System.Threading.Tasks.Parallel.For(0, job.Step, new System.Action<int>(job.BuildPaths));
				}
				else
				{
					for (layer = 0; layer < job.Step; layer++)
					{
						DispatchDecode(job.Closed, job.Layers[job.LayerIndices[layer]].Pending, job.LayerStarts, job.Counts, job.Present, triangles, ClampCount(job.FirstIndex, job.Step, layer), ClampCount(job.FirstIndex, job.Step, layer + 1));
					}
				}
				for (layer = 0; layer < job.PathErrors.Length; layer++)
				{
					if (job.PathErrors[layer] != null)
					{
						throw new System.IO.InvalidDataException(job.PathErrors[layer]);
					}
				}
			}
			MeshCodec.osh_instance[] decoded;
			// If there is no instance chunk, layer 0 is absent or deserialisation fails, the
			// caller's instances array is left as passed in.
			if (instanceChunk >= 0 && job.Present[0] && TryDeserializeInstances2(job.Layers[instanceChunk].Pending, job.FirstIndex, out decoded))
			{
				instances = decoded;
			}
		}

		/// <summary>
		/// Parses one 14-byte chunk header at offset and advances offset past both header and
		/// payload. The payload is only located, not copied. The position argument is stored
		/// unchanged in Position2.
		/// </summary>
		private static MeshCodec.ChunkEntry ReadChunkEntry(byte[] data, ref int offset, int position)
		{
			// Header layout: kind byte, tag byte, decoded length, stored length and checksum, each
			// of the last three a 4-byte integer.
			if (offset + 14 > data.Length)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Dp());
			}
			MeshCodec.ChunkEntry entry;
			entry = default(MeshCodec.ChunkEntry);
			entry.Kind = data[offset];
			offset = offset + 1;
			entry.Tag = data[offset];
			offset = offset + 1;
			entry.FirstIndex = ByteArrayToInt32_fast(data, offset);
			offset = offset + 4;
			entry.ItemCount = ByteArrayToInt32_fast(data, offset);
			offset = offset + 4;
			entry.Checksum = (uint)ByteArrayToInt32_fast(data, offset);
			offset = offset + 4;
			// Phase records where the payload starts, so DecodeChunk can copy or inflate it later
			// from the same buffer.
			entry.Phase = offset;
			entry.Position2 = position;
			// LastIndex starts at -1, meaning "not a channel chunk"; channel chunks must have it
			// set before DecodeChunk or the delta step is skipped.
			entry.LastIndex = -1;
			// The bounds sum is done in long so that a huge stored length cannot overflow int and
			// pass the check.
			if (entry.FirstIndex < 0 || entry.ItemCount < 0 || (long)offset + (long)entry.ItemCount > data.Length)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DQ());
			}
			if (entry.Tag != 0 && entry.Tag != 1)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Dq());
			}
			// Tag 0 means stored as-is, so the decoded and stored lengths must be equal.
			if (entry.Tag == 0 && entry.ItemCount != entry.FirstIndex)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DR());
			}
			// Tag 1 means compressed, and the claimed decoded size is capped at 1032 times the
			// stored size plus 64. For example, a 100-byte payload may claim at most 103,264
			// bytes, which limits how much memory one chunk can request.
			if (entry.Tag == 1 && entry.FirstIndex > 1032L * entry.ItemCount + 64L)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Dr());
			}
			// offset now points at the next header, so repeated calls walk the chunk list in
			// order.
			offset = offset + entry.ItemCount;
			return entry;
		}

        /// <summary>
        /// Materialises one chunk's payload into entry.Pending, passed by ref so the caller's entry
        /// is updated. It returns null on success or an error message, and never throws for a bad
        /// chunk. deltaMask selects which vertex byte lanes were delta-coded.
        /// </summary>
        private static string DecodeChunk(byte[] data, ref MeshCodec.ChunkEntry entry, byte deltaMask)
        {
            try
            {
                byte[] raw;
                // Stored chunks are copied into a fresh array rather than aliased, because the
                // delta step below modifies Pending in place.
                if (entry.Tag == 0)
                {
                    raw = new byte[entry.FirstIndex];
                    if (entry.FirstIndex > 0)
                    {
                        System.Array.Copy(data, entry.Phase, raw, 0, entry.FirstIndex);
                    }
                    entry.Pending = raw;
                }
                else
                {
                    entry.Pending = InflateBytes(data, entry.Phase, entry.ItemCount, entry.FirstIndex);
                }
            }
            catch (System.Exception ex)
            {
                // Copy or inflate failures become a message naming the chunk kind and the
                // exception type.
                return Localization.EncodedStringTable.DS() + char.ConvertFromUtf32(entry.Kind) + Localization.EncodedStringTable.Ds() + ex.GetType().Name + Localization.EncodedStringTable.cW();
            }
            // The CRC covers the decoded bytes while they are still delta-coded, so it must be
            // checked before the delta step.
            if (MeshCodec.ComputeCrc(entry.Pending) != entry.Checksum)
            {
                return Localization.EncodedStringTable.DT() + char.ConvertFromUtf32(entry.Kind) + Localization.EncodedStringTable.Dt();
            }
            // Bit (LastIndex & 3) of deltaMask tells whether that byte position of the float was
            // delta-coded; for example, lane 6 is byte 2 of the second axis and uses mask bit 2.
            // This matches EncodeVertexChannel.
            if (entry.Kind == 119 && entry.LastIndex >= 0 && (deltaMask >> (entry.LastIndex & 3) & 1) != 0)
            {
                MeshCodec.DeltaDecode(entry.Pending);
            }
            // UV lanes 2 and 6, the third byte of x and of y, are always delta-coded by
            // SplitUvChannels, so only those lanes are restored.
            if (entry.Kind == 117 && (entry.LastIndex & 3) == 2)
            {
                MeshCodec.DeltaDecode(entry.Pending);
            }
            return null;
        }

		/// <summary>
		/// Decodes the JPEG to RGBA bytes and, when sampleColors is set, replaces the vertex
		/// colours with the texel under each UV. The colour array is reallocated when its length
		/// differs from uv, which drops the earlier colours. Pixel bytes are returned either way.
		/// </summary>
		private static byte[] DecodeJpegTexture(byte[] jpeg, UnityEngine.Vector2[] uv, ref UnityEngine.Color[] colors, bool sampleColors, out int width, out int height)
		{
			byte[] pixels;
			using (LightBuzz.Jpeg.JpegDecoder decoder = new LightBuzz.Jpeg.JpegDecoder())
			{
				pixels = decoder.Decode(jpeg, LightBuzz.Jpeg.PixelFormat.RGBA, LightBuzz.Jpeg.Flag.FASTUPSAMPLE, out width, out height);
			}
			// A failed or empty decode leaves the colours untouched.
			if (sampleColors && pixels != null && width > 0 && height > 0)
			{
				if (colors == null || colors.Length != uv.Length)
				{
					colors = new UnityEngine.Color[uv.Length];
				}
				for (int i = 0; i < uv.Length; i++)
				{
					float u;
					u = uv[i].x;
					// UVs are wrapped into [0, 1), so tiling coordinates repeat; for example, u =
					// 1.25 on a 512-wide image becomes 0.25 and maps to column 128.
					while (u >= 1f)
					{
						u -= 1f;
					}
					while (u < 0f)
					{
						u += 1f;
					}
					int x;
					x = UnityEngine.Mathf.FloorToInt(u * (float)width);
					float v;
					v = uv[i].y;
					while (v >= 1f)
					{
						v -= 1f;
					}
					while (v < 0f)
					{
						v += 1f;
					}
					int y;
					y = UnityEngine.Mathf.FloorToInt(v * (float)height);
					// Float rounding can make v * height equal height even after wrapping, so y is
					// pulled back to the last row.
					if (y >= height)
					{
						y--;
					}
					int pixel;
					pixel = y * width + x;
					// The index is checked against the pixel count so that odd UVs cannot read
					// outside the buffer; texels that fail the check keep their previous colour.
					if (pixel >= 0 && pixel < pixels.Length / 4)
					{
						int index;
						index = pixel * 4;
						colors[i] = new UnityEngine.Color32(pixels[index], pixels[index + 1], pixels[index + 2], pixels[index + 3]);
					}
				}
			}
			return pixels;
		}

		/// <summary>
		/// Builds eight 256-entry lookup tables for a reflected CRC-32 that processes eight bytes
		/// per step.
		/// </summary>
		private static uint[][] BuildCrcTables()
		{
			uint[][] tables;
			tables = new uint[8][];
			
			// crée la premiere table des valeurs pour les octets
			for (int i = 0; i < 8; i++)
			{
				tables[i] = new uint[256];
			}
			  for (int n = 0; n < 256; n++)
			{
				uint crc;
				crc = (uint)n;
				for (int k = 0; k < 8; k++)
				{
					// Each bit step shifts right and XORs in the polynomial when the low bit was
					// 1; the negated low bit acts as an all-ones or all-zero mask.
					crc = (uint)((int)(crc >> 1) ^ ((int)(-(int)(crc & 1U)) & -306674912));
				}
				tables[0][n] = crc;
			}

			// Table t gives the CRC contribution of a byte followed by t zero bytes, built by
			// advancing table t-1 by one more byte.
			for (int t = 1; t < 8; t++)
			{
				for (int n = 0; n < 256; n++)
				{
					uint value;
					value = tables[t - 1][n];
					tables[t][n] = (uint)((int)(value >> 8) ^ (int)tables[0][(int)(unchecked((uint)value)) & 255]);
				}
			}

			return tables;
		}

		/// <summary>
		/// Computes the CRC-32 of the whole array, starting from all ones and inverting at the end.
		/// An empty array gives 0.
		/// </summary>
		private static uint ComputeCrc(byte[] data)
		{
			uint[] t0;
			t0 = CrcTables[0];
			uint[] t1;
			t1 = CrcTables[1];
			uint[] t2;
			t2 = CrcTables[2];
			uint[] t3;
			t3 = CrcTables[3];
			uint[] t4;
			t4 = CrcTables[4];
			uint[] t5;
			t5 = CrcTables[5];
			uint[] t6;
			t6 = CrcTables[6];
			uint[] t7;
			t7 = CrcTables[7];
			uint crc;
			crc = uint.MaxValue;
			int i;
			i=0;
			// The main loop XORs four bytes, read little-endian, into the running CRC and looks up
			// all eight bytes at once in tables 7 down to 0.
			for (; i <= data.Length - 8; i += 8)
			{
				crc ^= (uint)((int)data[i] | (int)data[i + 1] << 8 | (int)data[i + 2] << 16 | (int)data[i + 3] << 24);
				crc = t7[crc & 255] ^ t6[(crc >> 8) & 255] ^ t5[(crc >> 16) & 255] ^ t4[crc >> 24] ^ t3[data[i + 4]] ^ t2[data[i + 5]] ^ t1[data[i + 6]] ^ t0[data[i + 7]];
			}
			// The final 0 to 7 bytes use the plain one-byte table step.
			for (; i < data.Length; i++)
			{
				crc = (uint)((int)(crc >> 8) ^ (int)t0[((int)crc ^ (int)data[i]) & 255]);
			}
			return crc ^ uint.MaxValue;
		}

		/// <summary>
		/// Splits each Vector2's 8 in-memory bytes into eight lanes, where lane j holds byte j of
		/// every element. This groups similar bytes together for compression.
		/// </summary>
		private static unsafe byte[][] SplitUvChannels(UnityEngine.Vector2[] uvs)
		{
			int count;
			count = uvs.Length;
			byte[][] channels;
			channels = new byte[8][];
			for (int i = 0; i < 8; i++)
			{
				channels[i] = new byte[count];
			}

			fixed (UnityEngine.Vector2* src = uvs)
			{
				fixed (byte* c0 = channels[0], c1 = channels[1], c2 = channels[2], c3 = channels[3], c4 = channels[4], c5 = channels[5], c6 = channels[6], c7 = channels[7])
				{
					byte* p;
					// The Vector2 array is read as raw bytes: bytes 0 to 3 are x and bytes 4 to 7
					// are y, in machine byte order.
					p=(byte*)src;
					byte prev2, prev6;
					prev2=0; prev6=0;
					for (int i = 0; i < count;)
					{
						c0[i] = *p;
						c1[i] = p[1];
						// Lanes 2 and 6 store the difference from the same byte of the previous
						// element, wrapping modulo 256; DecodeChunk undoes this for kind 117.
						c2[i] = (byte)(p[2] - prev2);
						c3[i] = p[3];
						c4[i] = p[4];
						c5[i] = p[5];
						c6[i] = (byte)(p[6] - prev6);
						c7[i] = p[7];
						prev2 = p[2];
						prev6 = p[6];
						i++;
						p += 8;
					}
				}
			}
			return channels;
		}

		/// <summary>
		/// Rebuilds Vector2 values from eight equal-length lanes. It expects the lane 2 and 6
		/// deltas to be undone already, so it copies the bytes straight back.
		/// </summary>
		private static unsafe UnityEngine.Vector2[] MergeUvChannels(byte[][] channels)
		{
			if (channels == null || channels.Length != 8 || channels[0] == null)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Du());
			}
			int count;
			count = channels[0].Length;
			for (int i = 1; i < 8; i++)
			{
				if (channels[i] == null || channels[i].Length != count)
				{
					throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DV());
				}
			}
			UnityEngine.Vector2[] uvs;
			uvs = new UnityEngine.Vector2[count];
			fixed (UnityEngine.Vector2* dst = uvs)
			{
				fixed (byte* c0 = channels[0], c1 = channels[1], c2 = channels[2], c3 = channels[3], c4 = channels[4], c5 = channels[5], c6 = channels[6], c7 = channels[7])
				{
					byte* p;
					p=(byte*)dst;
					// Each element's eight lane bytes are written back in memory order, the
					// reverse of SplitUvChannels.
					for (int i=0; i < count;)
					{
						*p = c0[i];
						p[1] = c1[i];
						p[2] =(byte)(c2[i]);
						p[3] = c3[i];
						p[4] = c4[i];
						p[5] = c5[i];
						p[6] =(byte)(c6[i]);
						p[7] = c7[i];
						i++;
						p += 8;
					}
				}
			}
			return uvs;
		}

		/// <summary>
		/// Replaces each byte with its difference from the previous original byte, wrapping modulo
		/// 256; for example, {5, 7, 6} becomes {5, 2, 255}.
		/// </summary>
		private static void DeltaEncode(byte[] data)
		{
			byte previous;
			previous = 0;
			for (int i = 0; i < data.Length; i++)
			{
				byte value;
				value = data[i];
				data[i] = (byte)(value - previous);
				previous = value;
			}
		}

		/// <summary>
		/// Running sum modulo 256, the exact inverse of DeltaEncode: {5, 2, 255} becomes {5, 7, 6}
		/// again.
		/// </summary>
		private static void DeltaDecode(byte[] data)
		{
			byte sum;
			sum = 0;
			for (int i = 0; i < data.Length; i++)
			{
				sum += data[i];
				data[i] = sum;
			}
		}

		/// <summary>
		/// Delta-encodes in place every channel whose lane position (i &amp; 3) has its bit set in
		/// mask, the same rule DecodeChunk uses when reversing it.
		/// </summary>
		private static void RestoreDeltaChannels(byte[][] channels, byte mask)
		{
			for (int i = 0; i < channels.Length; i++)
			{
				if ((mask >> (i & 3) & 1) != 0)
				{
					MeshCodec.DeltaEncode(channels[i]);
				}
			}
		}

		/// <summary>
		/// Splits vertices into 12 byte lanes, four per axis, with lanes delta-coded per mask. A
		/// null or empty array gives 12 empty lanes.
		/// </summary>
		private static byte[][] SplitVertexChannels(UnityEngine.Vector3[] points, byte mask)
		{
			MeshCodec.VertexChannelEncoder encoder;
			encoder = new MeshCodec.VertexChannelEncoder();
			encoder.Points2 = points;
			encoder.Mode = mask;
			int count;
			count = ((encoder.Points2 == null) ? 0 : encoder.Points2.Length);
			encoder.Chunks = new byte[12][];
			for (int i = 0; i < 12; i++)
			{
				encoder.Chunks[i] = new byte[count];
			}
			if (count == 0)
			{
				return encoder.Chunks;
			}
			// Only arrays of at least 1,048,576 points are split across three tasks, one per axis;
			// each axis writes its own four lanes, so the tasks share no output.
			if (MeshCodec._v7SectionsParallel && count >= 1048576)
			{
				try
				{
					System.Threading.Tasks.Parallel.For(0, 3, new System.Action<int>(encoder.Write2));
				}
				catch (System.AggregateException aggregate)
				{
					System.Exception inner;
					inner = aggregate.Flatten().InnerException;
					// Out-of-memory is rethrown unchanged, and any other worker failure is wrapped
					// in InvalidDataException with the first inner exception attached.
					if (inner is System.OutOfMemoryException)
					{
						throw inner;
					}
					throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DU(), inner);
				}
			}
			else
			{
				for (int axis = 0; axis < 3; axis++)
				{
					MeshCodec.EncodeVertexChannel(encoder.Points2, encoder.Chunks, axis, encoder.Mode);
				}
			}
			return encoder.Chunks;
		}

        // manipule les coordonnées des vertex
		private static unsafe void EncodeVertexChannel(UnityEngine.Vector3[] points, byte[][] channels, int axis, byte mask)
		{
			// Writes one axis of every point into lanes 4*axis to 4*axis+3. Mask bit k turns on
			// delta coding for byte k of each float.
			int count;
			count = points.Length;
			bool unityFrame;
			// In the Unity frame, axis 0 is -z, axis 1 is x and axis 2 is y; DecodeVertexRange
			// applies the exact inverse.
			unityFrame = MeshCodec._modifRepereUnity;
			bool delta0;
			delta0 = (mask & 1) != 0;
			bool delta1;
			delta1 = (mask >> 1 & 1) != 0;
			bool delta2;
			delta2 = (mask >> 2 & 1) != 0;
			bool delta3;
			delta3 = (mask >> 3 & 1) != 0;
			byte prev0;
			prev0 = 0;
			byte prev1;
			prev1 = 0;
			byte prev2;
			prev2 = 0;
			byte prev3;
			prev3 = 0;
			fixed (UnityEngine.Vector3* src = points)
			{
				fixed (byte* lane0 = channels[4 * axis], lane1 = channels[4 * axis + 1], lane2 = channels[4 * axis + 2], lane3 = channels[4 * axis + 3])
				{
						for (int i = 0; i < count; i++)
				{
					float value;
					if (unityFrame)
					{
						switch (axis)
						{
						case 0:
							value=-src[i].z;
							break;
						case 1:
							value=src[i].x;
							break;
						default:
							value=src[i].y;
							break;
						}
					}
					else
					{
						switch (axis)
						{
						case 0:
							value=src[i].x;
							break;
						case 1:
							value=src[i].y;
							break;
						default:
							value=src[i].z;
							break;
						}
					}
					// The float's bits are reinterpreted, not converted, so values round-trip
					// exactly, including NaN payloads and negative zero.
					uint bits = *((uint*)(&value));
					byte b0 = (byte)((uint)bits & 255U);
					byte b1 = (byte)((uint)(bits >> 8) & 255U);
					byte b2 = (byte)((uint)(bits >> 16) & 255U);
					byte b3 = (byte)((uint)(bits >> 24) & 255U);
					// The previous value is tracked per lane and starts at 0, so the first point's
					// bytes are stored unchanged.
					lane0[i] = (delta0 ? ((byte)((uint)b0 - prev0)) : b0);
					lane1[i] = (delta1 ? ((byte)((uint)b1 - prev1)) : b1);
					lane2[i] = (delta2 ? ((byte)((uint)b2 - prev2)) : b2);
					lane3[i] = (delta3 ? ((byte)((uint)b3 - prev3)) : b3);
					prev0 = b0;
					prev1 = b1;
					prev2 = b2;
					prev3 = b3;
				}
				}
			}
		}

		/// <summary>
		/// Rebuilds count vertices from 12 lanes whose deltas DecodeChunk has already undone. Any
		/// missing lane or length mismatch throws before allocating work.
		/// </summary>
		private static UnityEngine.Vector3[] MergeVertexChannels(byte[][] channels, int count)
		{
			MeshCodec.ChunkRangeJob job;
			job = new MeshCodec.ChunkRangeJob();

			job.Total = count;
			job.Chunks = channels;
			if (job.Chunks.Length != 12)
			{
				throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Du());
			}
			for (int i = 0; i < 12; i++)
			{
				if (job.Chunks[i] == null || job.Chunks[i].Length != job.Total)
				{
					throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DV());
				}
			}
			job.Points3 = new UnityEngine.Vector3[job.Total];
			if (job.Total == 0)
			{
				return job.Points3;// retourne le tableau des coordonnées du sommet
			}
			if (MeshCodec._v7SectionsParallel && job.Total >= 1048576)
			{
				job.Stride = 262144;
                // Work is cut into blocks of 262,144 points; for example, 1,100,000 points gives 5
                // blocks, the last one shorter.
                int chunkCount = (job.Total + job.Stride - 1) / job.Stride;
                try
				{
					System.Threading.Tasks.Parallel.For(0, chunkCount, new System.Action<int>(job.Process));
				}
				catch (System.AggregateException aggregateException)
				{
					System.Exception innerException = aggregateException.Flatten().InnerException;
					if (innerException is System.OutOfMemoryException)
					{
						throw innerException;
					}
					throw new System.IO.InvalidDataException(Localization.EncodedStringTable.Dv(), innerException);
				}
			}
			else
			{
				// Small arrays, or runs with the parallel switch off, decode in one pass.
				MeshCodec.DecodeVertexRange(job.Chunks, job.Points3, 0, job.Total);
			}
			return job.Points3;
		}

		/// <summary>
		/// Rebuilds vertices in the range [start, end) from the 12 lanes, reading four lanes per
		/// axis little-endian. Separate calls with disjoint ranges write disjoint parts of points.
		/// </summary>
		private static unsafe void DecodeVertexRange(byte[][] channels, UnityEngine.Vector3[] points, int start, int end)
		{
			bool unityFrame = MeshCodec._modifRepereUnity;
			fixed (UnityEngine.Vector3* dst = points)
			{
				fixed (byte* l0 = channels[0], l1 = channels[1], l2 = channels[2], l3 = channels[3], l4 = channels[4], l5 = channels[5], l6 = channels[6], l7 = channels[7], l8 = channels[8], l9 = channels[9], l10 = channels[10], l11 = channels[11])
				{
						for (int i = start; i < end; i++)
					{
						uint bits0 = (uint)((int)l0[i] | (int)l1[i] << 8 | (int)l2[i] << 16 | (int)l3[i] << 24);
						uint bits1 = (uint)((int)l4[i] | (int)l5[i] << 8 | (int)l6[i] << 16 | (int)l7[i] << 24);
						uint bits2 = (uint)((int)l8[i] | (int)l9[i] << 8 | (int)l10[i] << 16 | (int)l11[i] << 24);
						float v0 = *((float*)(&bits0));
						float v1 = *((float*)(&bits1));
						float v2 = *((float*)(&bits2));
						// This reverses EncodeVertexChannel's frame mapping: lane group 0 restores
						// -z, group 1 restores x and group 2 restores y.
						if (unityFrame)
						{
							dst[i].z = -v0;
							dst[i].x = v1;
							dst[i].y = v2;
						}
						else
						{
							dst[i].x = v0;
							dst[i].y = v1;
							dst[i].z = v2;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the fewest bytes, from 1 to 4, that hold the value; for example, 300 needs 2,
		/// and 0 still needs 1.
		/// </summary>
		private static int BytesNeeded(uint value)
		{
			if (value >= 256U)
			{
				if (value >= 65536U)
				{
					if (value >= 16777216U)
					{
						return 4;
					}
					return 3;
				}
				else
				{
					return 2;
				}
			}
			return 1;
		}

		/// <summary>
		/// Up to 131,072 triangles fit in one section. Above that, the section count grows in whole
		/// sections up to 16; for example, 300,000 triangles gives 3. Past 16 sections, each
		/// section simply gets larger.
		/// </summary>
		private static int SectionCount(int triangleCount)
		{
			if (triangleCount <= 131072)
			{
				return 1;
			}
			long count;
			count = ((long)triangleCount + 131072L - 1L) / 131072L;
			if (count <= 16L)
			{
				return (int)count;
			}
			else
			{
				return 16;
			}
		}

		/// <summary>
		/// Returns the starting triangle of part index: index times ceil(total/parts), capped at
		/// total. For total 10 and parts 3, the starts are 0, 4, 8 and 10, giving slices of 4, 4
		/// and 2.
		/// </summary>
		private static int SliceLength(int total, int parts, int index)
		{
			int perPart;
			perPart = ((total + parts - 1) / parts);
			long start;
			start = (long)index * (long)perPart;
			if (start <= (long)total)
			{
				return (int)start;
			}
			else
			{
				return total;
			}
		}

		/// <summary>
		/// Encodes the index list section by section. Each byte array in the result is a
		/// self-contained section that can be built in parallel.
		/// </summary>
		private static byte[][] EncodeTriangles(int[] indices)
		{
			MeshCodec.SegmentDecodeJob job;
			job = new MeshCodec.SegmentDecodeJob();
			job.Data = indices;
			int length;
			length = ((job.Data == null) ? 0 : job.Data.Length);
			// Only whole triangles are divided among sections; leftover indices beyond a multiple
			// of three go to the last section.
			job.Base = length / 3;
			job.Stride = MeshCodec.SectionCount(job.Base);
			job.Results = new byte[job.Stride][];
			if (MeshCodec._v7SectionsParallel && job.Stride > 1)
			{
				try
				{
					System.Threading.Tasks.Parallel.For(0, job.Stride, new System.Action<int>(job.Decode));
				}
				catch (System.AggregateException aggregate)
				{
					System.Exception inner;
					inner = aggregate.Flatten().InnerException;
					if (inner is System.OutOfMemoryException)
					{
						throw inner;
					}
					throw new System.IO.InvalidDataException(Localization.EncodedStringTable.DW(), inner);
				}
			}
			else
			{
				for (int k = 0; k < job.Stride; k++)
				{
					// Section k covers triangles from SliceLength(k) to SliceLength(k+1), and only
					// the final section is flagged to carry the leftover indices.
					job.Results[k] = MeshCodec.EncodeTriangleSection(job.Data, MeshCodec.SliceLength(job.Base, job.Stride, k), MeshCodec.SliceLength(job.Base, job.Stride, k + 1), k == job.Stride - 1);
				}
			}
			return job.Results;
		}

		/// <summary>
		/// Encodes triangles [first, end) as three delta streams per triangle. The stream for v0 is
		/// taken against the previous triangle's v0, starting at 0 in each section, and v1 and v2
		/// against their own v0. The first pass measures widths and takes a sample; the second pass
		/// writes the bytes.
		/// </summary>
		private static unsafe byte[] EncodeTriangleSection(int[] indices, int first, int end, bool last)
		{
			int length = ((indices == null) ? 0 : indices.Length);
			int triangleCount = length / 3;
			int count = end - first;
			bool unityFrame = _modifRepereUnity;
			int sampleCount = MeshCodec.ClampBlockLength(count);
			uint[] samples = new uint[3 * sampleCount];
			uint maxA = 0u, maxB = 0u, maxC = 0u;
			int previous = 0;
			fixed (int* src = indices)
			{
				for (int i = 0; i < count; i++)
				{
					// With the Unity frame on, the first and third indices are swapped, which
					// reverses the winding order.
					int index = (first + i) * 3;
					int v0, v1, v2;
					if (unityFrame)
					{
						v0 = src[index + 2];
						v1 = src[index + 1];
						v2 = src[index];
					}
					else
					{
						v0 = src[index];
						v1 = src[index + 1];
						v2 = src[index + 2];
					}
					uint d0 = MeshCodec.ZigZagEncode(v0 - previous);
					uint d1 = MeshCodec.ZigZagEncode(v1 - v0);
					uint d2 = MeshCodec.ZigZagEncode(v2 - v0);
					if (d0 > maxA) { maxA = d0; }
					if (d1 > maxB) { maxB = d1; }
					if (d2 > maxC) { maxC = d2; }
					// Only the first sampleCount triangles go to ChooseTriangleMode, which bounds
					// the cost of its trial compression.
					if (i < sampleCount)
					{
						samples[3 * i] = d0;
						samples[3 * i + 1] = d1;
						samples[3 * i + 2] = d2;
					}
					previous = v0;
				}
			}
			int widthA = MeshCodec.BytesNeeded(maxA);
			int widthB = MeshCodec.BytesNeeded(maxB);
			int widthC = MeshCodec.BytesNeeded(maxC);
			// Each stream's width is its maximum mapped value's byte count, so no delta is cut
			// short.
			byte mode = ChooseTriangleMode(samples, sampleCount, widthA, widthB, widthC);
			int maxWidth = widthA > widthB ? widthA > widthC ? widthA : widthC : widthB > widthC ? widthB : widthC;
			// normaliser les composantes
			if (mode == 1) { int common = maxWidth; widthC = widthB = widthA = common; }
			// In interleaved mode all three widths are raised to the largest one, so every plane
			// holds one byte from each of the three streams.
			long payloadLength = mode == 0
				? (long)(widthA + widthB + widthC) * (long)count
				: (long)3 * maxWidth * count;
			// Leftover indices are written as varints of up to 5 bytes each; the buffer reserves
			// the worst case and is trimmed to the used length at the end.
			int tailCount = last ? length - triangleCount * 3 : 0;
			long total = 8L + payloadLength + 5L * tailCount;
			if (total > 2147483647L)
			{
				throw new InvalidDataException(Localization.EncodedStringTable.Dw());
			}

			byte[] result = new byte[total];
			fixed (byte* dst = result)
			{
				fixed (int* src = indices)
				{
					// The 8-byte header is the triangle count in native byte order, then the mode
					// byte, then the three stream widths.
					byte* p = dst;
					*(int*)p = count;
					p += 4;
					*p++ = mode;
					*p++ = (byte)widthA;
					*p++ = (byte)widthB;
					*p++ = (byte)widthC;
					byte* payload = p;
					previous = 0;
					// Planar layout: byte k of stream A's value for triangle i sits at
					// streamA[k*count + i]. Streams B and C follow A, each taking width times
					// count bytes.
					if (mode == 0)
					{
						byte* streamA = payload;
						byte* streamB = payload + (long)widthA * (long)count;
						byte* streamC = payload + (long)widthA * (long)count + (long)widthB * (long)count;
						for (int i = 0; i < count; i++)
						{
							int index = (first + i) * 3;
							int v0, v1, v2;
							if (unityFrame)
							{
								v0 = src[index + 2]; v1 = src[index + 1]; v2 = src[index];
							}
							else
							{
								v0 = src[index]; v1 = src[index + 1]; v2 = src[index + 2];
							}
							uint d0 = MeshCodec.ZigZagEncode(v0 - previous);
							uint d1 = MeshCodec.ZigZagEncode(v1 - v0);
							uint d2 = MeshCodec.ZigZagEncode(v2 - v0);
							for (int k = 0; k < widthA; k++) { streamA[k * (long)count + i] = (byte)(d0 >> 8 * k); }
							for (int k = 0; k < widthB; k++) { streamB[k * (long)count + i] = (byte)(d1 >> 8 * k); }
							for (int k = 0; k < widthC; k++) { streamC[k * (long)count + i] = (byte)(d2 >> 8 * k); }
							previous = v0;
						}
					}
					else
					{
						// Interleaved layout: plane k holds byte k of d0, d1 and d2 side by side,
						// three bytes per triangle.
						long stride = 3L * count;
						for (int i = 0; i < count; i++)
						{
							int index = (first + i) * 3;
							int v0, v1, v2;
							if (unityFrame)
							{
								v0 = src[index + 2]; v1 = src[index + 1]; v2 = src[index];
							}
							else
							{
								v0 = src[index]; v1 = src[index + 1]; v2 = src[index + 2];
							}
							uint d0 = MeshCodec.ZigZagEncode(v0 - previous);
							uint d1 = MeshCodec.ZigZagEncode(v1 - v0);
							uint d2 = MeshCodec.ZigZagEncode(v2 - v0);
							long offset = 3L * i;
							for (int k = 0; k < maxWidth; k++)
							{
								byte* lane = payload + k * stride;
								lane[offset] = (byte)(d0 >> 8 * k);
								lane[offset + 1] = (byte)(d1 >> 8 * k);
								lane[offset + 2] = (byte)(d2 >> 8 * k);
							}
							previous = v0;
						}
					}
					// Leftover indices continue the delta chain from the last v0 and are not
					// frame-swapped.
					p = payload + payloadLength;
					for (int t = triangleCount * 3; t < triangleCount * 3 + tailCount; t++)
					{
						int value = src[t];
						p = MeshCodec.WriteVarint(p, MeshCodec.ZigZagEncode(value - previous));
						previous = value;
					}
					int used = (int)(p - dst);
					if (used != result.Length)
					{
						System.Array.Resize(ref result, used);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sample size is count/32, clamped between MinBlockLength and LargeBufferSize, and never
		/// more than count itself.
		/// </summary>
		private static int ClampBlockLength(int count)
		{
			long length;
			length = (long)(count / 32);
			if (length < (long)MeshCodec.MinBlockLength)
			{
				length = (long)MeshCodec.MinBlockLength;
			}
			if (length > (long)MeshCodec.LargeBufferSize)
			{
				length = (long)MeshCodec.LargeBufferSize;
			}
			if (length <= (long)count)
			{
				return (int)length;
			}
			else
			{
				return count;
			}
		}

		// permet la décision en mode terminaux 0 ou 1

		private static byte ChooseTriangleMode(uint[] samples, int count, int widthA, int widthB, int widthC)
		{
			// A cached mode other than 255 bypasses the trial, so every section uses that fixed
			// layout.
			if (MeshCodec.CachedPredictorMode != 255)
			{
				return MeshCodec.CachedPredictorMode;
			}
			// Samples under 1,024 triangles always use planar mode without a trial.
			if (count < 1024)
			{
				return 0;
			}
			int maxWidth;
			maxWidth = ((widthA > widthB) ? ((widthA > widthC) ? widthA : widthC) : ((widthB > widthC) ? widthB : widthC));
			byte[] planar;
			// Both candidate layouts are built from the sample exactly as EncodeTriangleSection
			// would write them, so their compressed sizes can be compared fairly.
			planar = new byte[(widthA + widthB + widthC) * count];
			byte[] interleaved = new byte[3 * maxWidth * count];// size = max bytes * 3 (x y z) * nb de terminaux


			int offsetB = widthA * count;
			int offsetC = offsetB + widthB * count;
			
			for (int i = 0; i < count; i++)
			{
				uint a, b, c;
				a = samples[3 * i];
				b = samples[3 * i + 1];
				c = samples[3 * i + 2];
				for (int k = 0; k < widthA; k++)
				{
					planar[k * count + i] = (byte)(a >> 8 * k);
				}
				for (int k = 0; k < widthB; k++)
				{
					planar[offsetB + k * count + i] = (byte)(b >> 8 * k);
				}
				for (int k = 0; k < widthC; k++)
				{
					planar[offsetC + k * count + i] = (byte)(c >> 8 * k);
				}
				for (int k = 0; k < maxWidth; k++)
				{
					int position;
					position = k * 3 * count + 3 * i;
					interleaved[position] = (byte)(a >> 8 * k);
					interleaved[position + 1] = (byte)(b >> 8 * k);
					interleaved[position + 2] = (byte)(c >> 8 * k);
				}
			}
			// calcule les deux flux deflatés et prend le plus performant
			long planarSize;
			planarSize = MeshCodec.DeflateSize(planar);
			// Interleaved wins only when it compresses strictly smaller; ties go to planar.
			if (MeshCodec.DeflateSize(interleaved) < planarSize)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns the byte length of the data after Deflate at CompressionSpeed, using a throwaway
		/// in-memory stream.
		/// </summary>
		private static long DeflateSize(byte[] data)
		{
			long retval;
			using (System.IO.MemoryStream memStream = new MemoryStream())
            {
				// leaveOpen keeps the memory stream alive after the deflate stream is disposed.
				// Disposing flushes the final block, so Length is read only afterwards.
				using (DeflateStream stream = new DeflateStream(memStream, CompressionSpeed, true))
				{
					stream.Write(data, 0, data.Length);
				}

				retval = memStream.Length;
			}
			return retval;
		}

		/// <summary>
		/// Reads count triangles' stream values, starting at triangle start, back out of a section
		/// payload laid out by EncodeTriangleSection. stride is the section's triangle count, which
		/// is the length of one byte plane. The results are still the mapped deltas.
		/// </summary>
		private static unsafe void InterleaveByteLanes(byte* source, byte mode, int widthA, int widthB, int widthC, long stride, int start, int count, uint[] outA, uint[] outB, uint[] outC)
		{
			// Planar mode: the first plane of each stream assigns and later planes OR in higher
			// bytes, so the output arrays need no clearing beforehand.
			if (mode == 0)
			{
				byte* laneA = source;
				byte* laneB = laneA + (long)widthA * (long)stride;
				byte* laneC = laneB + (long)widthB * (long)stride;
				for (int k = 0; k < widthA; k++)
				{
					byte* row = laneA + (long)k * (long)stride + (long)start;
					int shift = 8 * k;
					if (k == 0)
					{
						for (int i = 0; i < count; i++)
						{
							outA[i] = row[i];
						}
					}
					else
					{
						for (int i = 0; i < count; i++)
						{
							outA[i] |= (uint)((uint)row[i] << shift);
						}
					}
				}
				for (int k = 0; k < widthB; k++)
				{
					byte* row = laneB + (long)k * (long)stride + (long)start;
					int shift = 8 * k;
					if (k == 0)
					{
						for (int i = 0; i < count; i++)
						{
							outB[i] = row[i];
						}
					}
					else
					{
						for (int i = 0; i < count; i++)
						{
							outB[i] |= (uint)((uint)row[i] << shift);
						}
					}
				}
				for (int k = 0; k < widthC; k++)
				{
					byte* row = laneC + (long)k * (long)stride + (long)start;
					int shift = 8 * k;
					if (k == 0)
					{
						for (int i = 0; i < count; i++)
						{
							outC[i] = row[i];
						}
					}
					else
					{
						for (int i = 0; i < count; i++)
						{
							outC[i] |= (uint)((uint)row[i] << shift);
						}
					}
				}
				return;
			}
			// Interleaved mode uses widthA for all three streams, because the encoder set all
			// widths equal in this mode.
			long laneStride = 3L * stride;
			for (int k = 0; k < widthA; k++)
			{
				byte* row = source + (long)k * laneStride + (long)(3L * start);
				int shift = 8 * k;
				if (k == 0)
				{
					for (int i = 0; i < count; i++)
					{
						outA[i] = row[3 * i];
						outB[i] = row[3 * i + 1];
						outC[i] = row[3 * i + 2];
					}
				}
				else
				{
					for (int i = 0; i < count; i++)
					{
						outA[i] |= (uint)((uint)row[3 * i] << shift);
						outB[i] |= (uint)((uint)row[3 * i + 1] << shift);
						outC[i] |= (uint)((uint)row[3 * i + 2] << shift);
					}
				}
			}
		}
}

/*
 * Writes the mesh codec's bgcode output to disk and holds the static settings and lookup tables
 * that the MeshCodec partial class reads. PackageWriter builds a zip archive on a seekable stream.
 * Each entry is either streamed through a Deflate stream and patched in place when that stream is
 * disposed, or written whole from bytes the caller has already compressed. Close then adds the
 * central directory and switches to zip64 records wherever a size, offset or count passes the
 * 32-bit or 16-bit limit. MeshBuilder turns each atlas cell into a short tube of vertex rings and
 * triangle indices, and wraps the arrays in Unity GameObjects.
 */
using App.Encoding;
using System;
using System.Collections.Generic;
using System.IO;

using System.Text;
using UnityEngine;
using System.IO.Compression;


public static partial class MeshCodec 
{

	/// <summary>
	/// Gets the bytes from the byte-array overload first, so nothing touches the disk if
	/// serialisation throws. Path.GetDirectoryName returns null for a root path and an empty string
	/// for a bare file name, and in both cases no folder is created. File.WriteAllBytes replaces
	/// any existing file.
	/// </summary>
	public static void BgcodeEcrire(string chemin, SlicedData data)
	{
		byte[] binaire = BgcodeEcrire(data);
		string dossier = Path.GetDirectoryName(chemin);
		if (dossier != null && dossier.Length > 0 && !Directory.Exists(dossier))
			Directory.CreateDirectory(dossier);
		File.WriteAllBytes(chemin, binaire);
	}


	public static bool _modifRepereUnity = true;

	public static bool _OptimizeOshSize = true;

	public static bool _writeFormatV7 = true;

	public static bool _v7SectionsParallel = true;

	public static bool _writeOsh7Optimized = true;

	public static bool _cbcDechiffrementParallele = true;

	public static int _cbcSeuilParallele = 256 * 1024;

	public static bool _stlLectureAnticipee = true;

	public static bool _3mfLectureAnticipee = true;

	/// <summary>
	/// Must stay above the byte-array fields below, because static initializers within one file run
	/// in textual order and those fields call GetBytes on this value.
	/// </summary>
	static Encoding TextEncoding = Encoding.UTF8;

	public static int default_compression_triangles = -1;

	/// <summary>
	/// None maps to short.MinValue. Every other value is the first two bytes of a Base64 string
	/// from EncodedStringTable, read by BitConverter in the machine's byte order.
	/// </summary>
	static readonly Dictionary<cle_enum, short> KeyCodeTable = new Dictionary<cle_enum, short>
	{
		{cle_enum.None, -32768},
		{cle_enum.Demo, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.GW()),0)},
		{cle_enum.Libre, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.Gw()),0)},
		{cle_enum.Modele, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.GX()),0)},
		{cle_enum.Power, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.Gx()),0)},
		{cle_enum.Flex, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.GY()),0)},
		{cle_enum.Power_fabOrder, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.Gy()),0)},
		{cle_enum.Flex_fabOrder, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.GZ()),0)},
		{cle_enum.Autosave, BitConverter.ToInt16(Convert.FromBase64String(EncodedStringTable.Gz()),0)},
	};


	/// <summary>
	/// Each array holds the UTF-8 bytes of one EncodedStringTable string and is computed once when
	/// the class is first used.
	/// </summary>
	static readonly byte[] KeyBytes01 = TextEncoding.GetBytes(EncodedStringTable.gA());
	static readonly byte[] KeyBytes02 = TextEncoding.GetBytes(EncodedStringTable.ga());
	static readonly byte[] KeyBytes03 = TextEncoding.GetBytes(EncodedStringTable.gB());
	static readonly byte[] EmptyPositionsStart = TextEncoding.GetBytes(EncodedStringTable.gb());
	static readonly byte[] KeyBytes05 = TextEncoding.GetBytes(EncodedStringTable.gC());
	static readonly byte[] KeyBytes06 = TextEncoding.GetBytes(EncodedStringTable.gc());
	static readonly byte[] EmptyTrianglesStart = TextEncoding.GetBytes(EncodedStringTable.gD());
	static readonly byte[] KeyBytes08 = TextEncoding.GetBytes(EncodedStringTable.gd());

	static readonly byte[] KeyBytes09 = TextEncoding.GetBytes(EncodedStringTable.gE());
	static readonly byte[] KeyBytes10 = TextEncoding.GetBytes(EncodedStringTable.ge());
	static readonly byte[] KeyBytes11 = TextEncoding.GetBytes(EncodedStringTable.gF());
	static readonly byte[] KeyBytes12 = TextEncoding.GetBytes(EncodedStringTable.gf());
	static readonly byte[] ElementClose = TextEncoding.GetBytes(EncodedStringTable.gG());

	/// <summary>
	/// The two limits equal 130 × 1024 × 1024 and 1500 × 1024 × 1024.
	/// </summary>
	public static long _3mf_ancien_lecteur_octets_max_compresses = 136314880;
	public static long _3mf_ancien_lecteur_octets_max_fichier = 1572864000;

	static readonly Matrix4x4 CoordinateMatrix = CreateAxisSwapMatrix();
	/// <summary>
	/// Unity's Matrix4x4 constructor takes columns, so multiplying a point (x, y, z) gives (y, z,
	/// -x); for example (1, 2, 3) becomes (2, 3, -1).
	/// </summary>
	static readonly Matrix4x4 AxisSwapMatrix = 
	new Matrix4x4(new Vector4(0, 0, -1, 0), new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 0, 1));
	
	/// <summary>
	/// Indexed by exponent, from 10^0 at index 0 to 10^22 at index 22. Every entry is exactly
	/// representable as a double, and 10^22 is the largest power of ten that is.
	/// </summary>
	static readonly double[] PowersOfTenDouble = {
			1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7,
			1e8, 1e9, 1e10, 1e11, 1e12, 1e13, 1e14, 1e15,
			1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22
		};

	public static bool _3mfAnalyseParallele = true;

	#region MATH
	static readonly uint[][] CrcTables = BuildCrcTables();

	static int MinBlockLength = 8192;

	static int LargeBufferSize = 65536;
	static System.IO.Compression.CompressionLevel CompressionSpeed = System.IO.Compression.CompressionLevel.Fastest;

	static byte CachedPredictorMode = 0xFF;
	#endregion MATH

	#region Signature bgcode v8
	public static System.Func<byte[], byte[]> _v8Signataire = null;
	public static uint _v8SignataireIdentifiant = 0u;

	public static byte _v8SignataireType = 0x01;

	public static bool _v8GrouperMultiFormes = true;

	public static int _v8SeuilGroupementSommets = 32768;

	public static bool _writeFormatV8 = false;

	public static byte _v8SuiteEcrite = 2;

	public static int _v8KekNbVersionsEmises = 3;

	public static int[] _v8KekVersionsRevoquees = new int[0];

	public static byte _v8ApercuFormat = 3;

	public static bool _v8PetitesSectionsDansAnnuaire = true;

	static readonly byte[][] KekTable = new byte[][]
	{
		null,
		new byte[32],
		new byte[32]
	};
	#endregion Signature bgcode v8

	public static bool _writeSommetsQuantifies16 = false;
	public static double _v8QuantificationCibleMm = 0.03;
	public static bool _v8QuantificationPleineEtendue = false;
	public static bool _v8QuantificationDeltaPlanBas = false;

	static bool ValidateInput = true;

	/// <summary>
	/// Integer powers of ten indexed by exponent, from 10^0 to 10^9, which fit in a long without
	/// overflow.
	/// </summary>
	static readonly long[] DecimalScales = {
			1L, 10L, 100L, 1000L, 10_000L, 100_000L, 1_000_000L, 10_000_000L, 100_000_000L, 1_000_000_000L
		};


	#region Archive zip
	/// <summary>
	/// Writes a zip archive to a writable, seekable stream. Entries come from BeginEntry (streamed
	/// and compressed), WriteEntry (a whole buffer) or WriteRawEntry (bytes already compressed).
	/// Only one streamed entry may be open at a time, and Close must be called after the last entry
	/// is finished. The base stream is flushed but never closed.
	/// </summary>
	private sealed class PackageWriter
	{
		/// <summary>
		/// Standard zip record signatures, written little-endian so each appears on disk starting
		/// with the bytes "PK".
		/// </summary>
		private const uint LocalHeaderSignature = 0x04034B50;
		private const uint CentralHeaderSignature = 0x02014B50;
		private const uint EndOfCentralDirSignature = 0x06054B50;
		private const uint Zip64EndSignature = 0x06064B50;
		private const uint Zip64LocatorSignature = 0x07064B50;
		/// <summary>
		/// Serves both as the sentinel written into 32-bit fields when the real value lives in a
		/// zip64 extra field and as the threshold that decides this.
		/// </summary>
		private const uint Zip64Marker = 0xFFFFFFFF;
		/// <summary>
		/// 20 means version 2.0, the minimum for Deflate; Zip64VersionNeeded (45, version 4.5)
		/// replaces it whenever any zip64 field is written.
		/// </summary>
		private const int VersionNeeded = 20;
		private const ushort DeflateMethod = 8;
		private const ushort VersionMadeBy = 20;
		private const ushort Zip64VersionNeeded = 45;
		/// <summary>
		/// General-purpose bit 11, which tells readers the stored name is UTF-8.
		/// </summary>
		private const ushort Utf8Flag = 0x0800;

		/// <summary>
		/// Standard reflected CRC-32 table (polynomial 0xEDB88320), the checksum zip stores for
		/// each entry.
		/// </summary>
		private static readonly uint[] CrcTable = BuildCrcTable();

		private readonly Stream baseStream;
		private readonly ushort dosDate;
		private readonly ushort dosTime;
		private bool entryOpen;
		private bool closed;
		private readonly List<ZipEntryInfo> entries = new List<ZipEntryInfo>();
		/// <summary>
		/// Shared by every WriteUIntNN call, so calls on one writer must not run concurrently.
		/// </summary>
		private readonly byte[] scratch = new byte[8];

		public PackageWriter(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(EncodedStringTable.c());
			if (!stream.CanWrite || !stream.CanSeek)
				throw new ArgumentException(EncodedStringTable.HE());

			baseStream = stream;
			// DOS timestamps cannot store years before 1980, so an earlier clock is clamped to the
			// first of January 1980. All entries share this one timestamp, taken when the writer
			// is created.
			DateTime maintenant = DateTime.Now;
			if (maintenant.Year < 1980)
				maintenant = new DateTime(1980, 1, 1);
			dosDate = (ushort)(((maintenant.Year - 1980) << 9) | (maintenant.Month << 5) | maintenant.Day);
			// DOS time keeps seconds in 5 bits as halves, so 59 seconds is stored as 29 and read
			// back as 58.
			dosTime = (ushort)((maintenant.Hour << 11) | (maintenant.Minute << 5) | (maintenant.Second / 2));
		}

		private static uint[] BuildCrcTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1u) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
				table[n] = c;
			}
			return table;
		}

		/// <summary>
		/// Only advances the running register. Callers start it at 0xFFFFFFFF and invert the result
		/// themselves, as ComputeCrc32 and ZipEntryStream.Dispose do.
		/// </summary>
		private static uint UpdateCrc(uint crc, byte[] data, int offset, int count)
		{
			for (int i = 0; i < count; i++)
				crc = (crc >> 8) ^ CrcTable[((int)crc ^ data[offset + i]) & 0xFF];
			return crc;
		}

		/// <summary>
		/// Zip fields are little-endian, so the low byte is written first.
		/// </summary>
		private void WriteUInt16(ushort value)
		{
			scratch[0] = (byte)value;
			scratch[1] = (byte)(value >> 8);
			baseStream.Write(scratch, 0, 2);
		}

		private void WriteUInt32(uint value)
		{
			scratch[0] = (byte)value;
			scratch[1] = (byte)(value >> 8);
			scratch[2] = (byte)(value >> 16);
			scratch[3] = (byte)(value >> 24);
			baseStream.Write(scratch, 0, 4);
		}

		private void WriteUInt64(ulong value)
		{
			for (int i = 0; i < 8; i++)
				scratch[i] = (byte)(value >> (8 * i));
			baseStream.Write(scratch, 0, 8);
		}

		/// <summary>
		/// Writes a local header whose CRC and size fields are zero, then returns a stream.
		/// Disposing that stream compresses the data, and FinishEntry seeks back to fill in the
		/// real values. Calling this again, or calling WriteRawEntry or Close, before disposing the
		/// stream throws.
		/// </summary>
		public Stream BeginEntry(string name)
		{
			if (closed)
				throw new InvalidOperationException(EncodedStringTable.He());
			if (entryOpen)
				throw new InvalidOperationException(EncodedStringTable.HF());
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException(EncodedStringTable.Hf());

			ZipEntryInfo entry = default(ZipEntryInfo);
			entry.NameBytes = Encoding.UTF8.GetBytes(name);
			entry.Flags = 0;
			// The UTF-8 flag is set only when a character is above 127; pure ASCII names keep
			// flags at 0.
			for (int i = 0; i < name.Length; i++)
			{
				if (name[i] > 127)
				{
					entry.Flags = Utf8Flag;
					break;
				}
			}
			// Recorded before any header byte is written, because FinishEntry patches at fixed
			// offsets from it and the central directory points readers to it.
			entry.HeaderOffset = baseStream.Position;

			WriteUInt32(LocalHeaderSignature);
			WriteUInt16((ushort)VersionNeeded);
			WriteUInt16(entry.Flags);
			WriteUInt16(DeflateMethod);
			WriteUInt16(dosTime);
			WriteUInt16(dosDate);
			WriteUInt32(0);
			WriteUInt32(0);
			WriteUInt32(0);
			WriteUInt16((ushort)entry.NameBytes.Length);
			// The extra field is always declared as 20 bytes, which is exactly the space both
			// forms written later need. This lets FinishEntry overwrite it in place without moving
			// the compressed data.
			WriteUInt16(20);
			baseStream.Write(entry.NameBytes, 0, entry.NameBytes.Length);

			// Place réservée pour le champ étendu zip64
			for (int i = 0; i < 20; i++)
			{
				scratch[0] = 0;
				baseStream.Write(scratch, 0, 1);
			}

			entries.Add(entry);
			entryOpen = true;
			// The entry's index lets FinishEntry update the right list item. The position passed
			// here is where the compressed data starts, so the compressed size is the end position
			// minus this.
			return new ZipEntryStream(this, entries.Count - 1, baseStream.Position);
		}

		/// <summary>
		/// The using block makes sure FinishEntry runs. Null or empty data still produces a valid
		/// entry, holding just the Deflate stream's closing bytes.
		/// </summary>
		public void WriteEntry(string name, byte[] data)
		{
			using (Stream flux = BeginEntry(name))
			{
				if (data != null && data.Length != 0)
					flux.Write(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Gives callers of WriteRawEntry the CRC of the uncompressed data in the standard form:
		/// start at all ones, then invert at the end.
		/// </summary>
		public static uint ComputeCrc32(byte[] data)
		{
			return ~UpdateCrc(uint.MaxValue, data, 0, data.Length);
		}

		/// <summary>
		/// For data the caller has already compressed with raw Deflate. The final CRC and sizes are
		/// known up front, so the header is written complete and no seek back is needed. It does
		/// not set entryOpen, because the entry is finished when this returns.
		/// </summary>
		public void WriteRawEntry(string name, byte[] compressed, uint crc, long uncompressedSize)
		{
			if (closed)
				throw new InvalidOperationException(EncodedStringTable.He());
			if (entryOpen)
				throw new InvalidOperationException(EncodedStringTable.HF());
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException(EncodedStringTable.Hf());
			if (compressed == null)
				throw new ArgumentNullException(EncodedStringTable.HG());

			ZipEntryInfo entry = default(ZipEntryInfo);
			entry.NameBytes = Encoding.UTF8.GetBytes(name);
			entry.Flags = 0;
			for (int i = 0; i < name.Length; i++)
			{
				if (name[i] > 127)
				{
					entry.Flags = Utf8Flag;
					break;
				}
			}
			entry.HeaderOffset = baseStream.Position;
			entry.Crc = crc;
			entry.UncompressedSize = uncompressedSize;
			entry.CompressedSize = compressed.Length;
			// Zip64 is needed once either size exceeds 0xFFFFFFFF. For example, 5 000 000 000
			// uncompressed bytes puts the marker in both 32-bit size fields and the real values in
			// the extra field.
			entry.UsesZip64 = entry.UncompressedSize > Zip64Marker || entry.CompressedSize > Zip64Marker;

			WriteUInt32(LocalHeaderSignature);
			WriteUInt16(entry.UsesZip64 ? Zip64VersionNeeded : (ushort)VersionNeeded);
			WriteUInt16(entry.Flags);
			WriteUInt16(DeflateMethod);
			WriteUInt16(dosTime);
			WriteUInt16(dosDate);
			WriteUInt32(entry.Crc);
			WriteUInt32(entry.UsesZip64 ? Zip64Marker : (uint)entry.CompressedSize);
			WriteUInt32(entry.UsesZip64 ? Zip64Marker : (uint)entry.UncompressedSize);
			WriteUInt16((ushort)entry.NameBytes.Length);
			WriteUInt16(20);
			baseStream.Write(entry.NameBytes, 0, entry.NameBytes.Length);

			// Zip64 form: tag 1, 16 bytes of data, then the uncompressed and compressed sizes as
			// 64-bit values, 20 bytes in total.
			if (entry.UsesZip64)
			{
				WriteUInt16(1);
				WriteUInt16(16);
				WriteUInt64((ulong)entry.UncompressedSize);
				WriteUInt64((ulong)entry.CompressedSize);
			}
			else
			{
				// Otherwise a 20-byte block is written: tag 0xA220, declared length 16, then
				// 0xA028 and zeros (2+2+2+2+8+4 bytes), which keeps the header the same size as
				// the zip64 form.
				WriteUInt16(0xA220);
				WriteUInt16(16);
				WriteUInt16(0xA028);
				WriteUInt16(0);
				WriteUInt64(0);
				WriteUInt32(0);
			}

			baseStream.Write(compressed, 0, compressed.Length);
			entries.Add(entry);
		}

		/// <summary>
		/// The entry info is a struct, so it is copied out, changed and stored back. Then the local
		/// header is patched: version at offset 4, CRC and both sizes at offset 14, and the extra
		/// field right after the name at offset 30 plus the name length.
		/// </summary>
		private void FinishEntry(int index, long dataStart, uint crc, long uncompressedSize)
		{
			long fin = baseStream.Position;
			ZipEntryInfo entry = entries[index];
			entry.Crc = crc;
			entry.UncompressedSize = uncompressedSize;
			// Must run only after the Deflate stream has been disposed, because only then has its
			// last block reached the base stream and fin marks the true end of the data.
			entry.CompressedSize = fin - dataStart;
			entry.UsesZip64 = entry.UncompressedSize > Zip64Marker || entry.CompressedSize > Zip64Marker;
			// The List indexer returns a copy of the struct, so without this write-back the
			// central directory would read zero CRC and sizes.
			entries[index] = entry;

			baseStream.Seek(entry.HeaderOffset + 4, SeekOrigin.Begin);
			WriteUInt16(entry.UsesZip64 ? Zip64VersionNeeded : (ushort)VersionNeeded);

			baseStream.Seek(entry.HeaderOffset + 14, SeekOrigin.Begin);
			WriteUInt32(entry.Crc);
			WriteUInt32(entry.UsesZip64 ? Zip64Marker : (uint)entry.CompressedSize);
			WriteUInt32(entry.UsesZip64 ? Zip64Marker : (uint)entry.UncompressedSize);

			baseStream.Seek(entry.HeaderOffset + 30 + entry.NameBytes.Length, SeekOrigin.Begin);
			if (entry.UsesZip64)
			{
				WriteUInt16(1);
				WriteUInt16(16);
				WriteUInt64((ulong)entry.UncompressedSize);
				WriteUInt64((ulong)entry.CompressedSize);
			}
			else
			{
				WriteUInt16(0xA220);
				WriteUInt16(16);
				WriteUInt16(0xA028);
				WriteUInt16(0);
				WriteUInt64(0);
				WriteUInt32(0);
			}

			// Returns to the end of the data so the next header or the central directory is
			// written after it rather than over it.
			baseStream.Seek(fin, SeekOrigin.Begin);
			entryOpen = false;
		}

		/// <summary>
		/// Calling it a second time does nothing. It throws if a streamed entry was never disposed,
		/// because that entry's header would still hold zeros.
		/// </summary>
		public void Close()
		{
			if (closed)
				return;
			if (entryOpen)
				throw new InvalidOperationException(EncodedStringTable.Hg());
			closed = true;

			long debutRepertoire = baseStream.Position;
			for (int i = 0; i < entries.Count; i++)
			{
				ZipEntryInfo entry = entries[i];
				bool offsetZip64 = entry.HeaderOffset > Zip64Marker;
				// Counts the 64-bit values this entry's extra field needs. For example, large
				// sizes plus an offset above 0xFFFFFFFF give 3 values: a 24-byte payload and a
				// 28-byte field.
				int champsZip64 = (entry.UsesZip64 ? 2 : 0) + (offsetZip64 ? 1 : 0);
				ushort tailleExtra = (ushort)(champsZip64 > 0 ? 4 + 8 * champsZip64 : 0);
				bool besoinZip64 = champsZip64 > 0;

				WriteUInt32(CentralHeaderSignature);
				WriteUInt16(besoinZip64 ? Zip64VersionNeeded : VersionMadeBy);
				WriteUInt16(besoinZip64 ? Zip64VersionNeeded : (ushort)VersionNeeded);
				WriteUInt16(entry.Flags);
				WriteUInt16(DeflateMethod);
				WriteUInt16(dosTime);
				WriteUInt16(dosDate);
				WriteUInt32(entry.Crc);
				WriteUInt32(entry.UsesZip64 ? Zip64Marker : (uint)entry.CompressedSize);
				WriteUInt32(entry.UsesZip64 ? Zip64Marker : (uint)entry.UncompressedSize);
				WriteUInt16((ushort)entry.NameBytes.Length);
				WriteUInt16(tailleExtra);
				WriteUInt16(0);
				WriteUInt16(0);
				WriteUInt16(0);
				WriteUInt32(0);
				// A large offset is written as the marker and placed last in the extra field,
				// after the sizes, in the order the zip64 format sets.
				WriteUInt32(offsetZip64 ? Zip64Marker : (uint)entry.HeaderOffset);
				baseStream.Write(entry.NameBytes, 0, entry.NameBytes.Length);

				if (besoinZip64)
				{
					WriteUInt16(1);
					WriteUInt16((ushort)(8 * champsZip64));
					if (entry.UsesZip64)
					{
						WriteUInt64((ulong)entry.UncompressedSize);
						WriteUInt64((ulong)entry.CompressedSize);
					}
					if (offsetZip64)
						WriteUInt64((ulong)entry.HeaderOffset);
				}
			}

			long tailleRepertoire = baseStream.Position - debutRepertoire;
			// A zip64 end record and locator are added when the entry count exceeds the 16-bit
			// limit or the directory's start or size exceeds 32 bits; otherwise only the classic
			// end record is written.
			if (entries.Count > 65535 || debutRepertoire > Zip64Marker || tailleRepertoire > Zip64Marker)
			{
				long positionZip64 = baseStream.Position;
				WriteUInt32(Zip64EndSignature);
				// 44 is the length of this record not counting its 4-byte signature and this
				// 8-byte size field.
				WriteUInt64(44);
				WriteUInt16(Zip64VersionNeeded);
				WriteUInt16(Zip64VersionNeeded);
				WriteUInt32(0);
				WriteUInt32(0);
				WriteUInt64((ulong)entries.Count);
				WriteUInt64((ulong)entries.Count);
				WriteUInt64((ulong)tailleRepertoire);
				WriteUInt64((ulong)debutRepertoire);

				// The locator records where the zip64 end record begins (on disk 0, out of 1
				// disk), so readers can find it from the end of the file.
				WriteUInt32(Zip64LocatorSignature);
				WriteUInt32(0);
				WriteUInt64((ulong)positionZip64);
				WriteUInt32(1);
			}

			WriteUInt32(EndOfCentralDirSignature);
			WriteUInt16(0);
			WriteUInt16(0);
			// Counts above 65535 are written as 65535, which tells readers to use the zip64
			// record.
			WriteUInt16(entries.Count > 65535 ? (ushort)65535 : (ushort)entries.Count);
			WriteUInt16(entries.Count > 65535 ? (ushort)65535 : (ushort)entries.Count);
			WriteUInt32(tailleRepertoire > Zip64Marker ? Zip64Marker : (uint)tailleRepertoire);
			WriteUInt32(debutRepertoire > Zip64Marker ? Zip64Marker : (uint)debutRepertoire);
			WriteUInt16(0);
			// Only flushes; the caller still owns the base stream and must close it.
			baseStream.Flush();
		}

		/// <summary>
		/// A write-only stream for one entry. It updates the CRC and the uncompressed byte count
		/// from each buffer before handing the buffer to Deflate, and completes the entry through
		/// FinishEntry when disposed.
		/// </summary>
		private sealed class ZipEntryStream : Stream
		{
			private readonly PackageWriter owner;
			private readonly int entryIndex;
			private readonly long headerPosition;
			private DeflateStream deflater;
			private long bytesWritten;
			/// <summary>
			/// The CRC register starts at all ones and is inverted in Dispose.
			/// </summary>
			private uint crc = 0xFFFFFFFF;

			public ZipEntryStream(PackageWriter owner, int entryIndex, long headerPosition)
			{
				this.owner = owner;
				this.entryIndex = entryIndex;
				this.headerPosition = headerPosition;
				// leaveOpen is true, so disposing the compressor writes its final block but leaves
				// the archive stream open for the entries and directory that follow.
				deflater = new DeflateStream(owner.baseStream, System.IO.Compression.CompressionLevel.Optimal, true);
			}

			public override bool CanRead => false;
			public override bool CanSeek => false;
			/// <summary>
			/// Becomes false after disposal, because disposal clears the deflater.
			/// </summary>
			public override bool CanWrite => deflater != null;

			public override long Length
			{
				get { throw new NotSupportedException(); }
			}

			public override long Position
			{
				// Reports the uncompressed bytes accepted so far, not a position in the archive.
				get { return bytesWritten; }
				set { throw new NotSupportedException(); }
			}

			public override void Flush()
			{
				if (deflater != null)
					deflater.Flush();
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Non-positive counts return before any state changes, so the CRC and byte count cover
			/// exactly what reaches the compressor.
			/// </summary>
			public override void Write(byte[] buffer, int offset, int count)
			{
				if (deflater == null)
					throw new ObjectDisposedException(EncodedStringTable.@in());
				if (count <= 0)
					return;

				crc = UpdateCrc(crc, buffer, offset, count);
				bytesWritten += count;
				deflater.Write(buffer, offset, count);
			}

			public override void WriteByte(byte value)
			{
				if (deflater == null)
					throw new ObjectDisposedException(EncodedStringTable.@in());

				crc = (crc >> 8) ^ CrcTable[((int)crc ^ value) & 0xFF];
				bytesWritten++;
				deflater.WriteByte(value);
			}

			/// <summary>
			/// Disposes the deflater before FinishEntry so the base stream position includes the
			/// last compressed block. Clearing the field makes a second Dispose do nothing instead
			/// of patching the header twice.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing && deflater != null)
				{
					deflater.Dispose();
					deflater = null;
					owner.FinishEntry(entryIndex, headerPosition, crc ^ uint.MaxValue, bytesWritten);
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// A value type holding each entry's header data until Close writes the central directory.
		/// </summary>
		private struct ZipEntryInfo
		{
			public byte[] NameBytes;
			public ushort Flags;
			public uint Crc;
			public long UncompressedSize;
			public long CompressedSize;
			public long HeaderOffset;
			public bool UsesZip64;
		}
	}
	#endregion


	#region Classes internes exportees
	/// <summary>
	/// StringWriter reports UTF-16 as its encoding by default. This override reports the supplied
	/// encoding instead. It changes only the reported value; the text still sits in the
	/// StringBuilder as .NET strings.
	/// </summary>
	public class StringWriterWithEncoding : StringWriter
	{
		private readonly Encoding _encoding;

		public StringWriterWithEncoding(StringBuilder sb, Encoding encoding)
			: base(sb)
		{
			_encoding = encoding;
		}
		public override Encoding Encoding => _encoding;
	}

	#endregion

	#region Classes internes privees
	/// <summary>
	/// Contient les méthodes de construction des maillages
	/// </summary>
	private static class MeshBuilder
	{
		/// <summary>
		/// Construit les sommets et les index des triangles de toutes les cellules
		/// </summary>
		/// <param name="lesModifs"></param>
		/// <param name="areteIn"></param>
		/// <param name="vertices">En sortie le tableau des sommets</param>
		/// <param name="index_triangles">En sortie les index des triangles</param>
		/// <param name="AngleEntreSegments"></param>
		public static void BuildSliceArrays
			(ref Atlas lesModifs, ref List<Vector3> areteIn,
			out Vector3[] vertices, out int[] index_triangles, int AngleEntreSegments = 8)
		{
			// Arrays are sized for open tubes of two rings per cell: 2 × segments vertices and 6 ×
			// segments indices per cell. Passing closed_intern as true here would need 6 ×
			// segments more indices per cell.
			int num_vertices = 0;
			int num_triangles = 0;

			// Détermination du nombre de vertices et de triangles total au cas où l'on ne ferme pas le modèle
			num_vertices = lesModifs.Cells.Count * 2 * AngleEntreSegments;
			// With the default 8 segments and 10 cells, that is 160 vertices and 480 indices, i.e.
			// 160 triangles.
			num_triangles = lesModifs.Cells.Count * AngleEntreSegments * 6;

			vertices = new Vector3[num_vertices];
			index_triangles = new int[num_triangles];

			num_vertices = 0;
			num_triangles = 0;
			for (int extr = 0; extr < lesModifs.Cells.Count; extr++)
			{
				// Width is passed as both the start and end diameter, so every ring has the same
				// radius unless the cell's own Scale overrides it.
				AppendRing(ref vertices, ref index_triangles, ref num_vertices, ref num_triangles, lesModifs.Cells[extr],
					ref areteIn, false, AngleEntreSegments, lesModifs.Width, lesModifs.Width);
			}

			return;
		}


		/// <summary>
		/// Construit un maillage 3D sous forme de plusieurs segments liés entre eux,
		/// utilisé pour créer un tube ou une forme continue à partir de points successifs.
		/// </summary>
		private static void AppendRing(ref Vector3[] vertices, ref int[] index_triangles, ref int num_vertices, ref int num_triangles,
			AtlasCell pt, ref List<Vector3> areteIn, bool closed_intern = true, int angle = 8, float pinte50 = 0.5f, float diam0 = float.MinValue, float DiamValue = 1.0f, bool bornes_internes = false)
		{
			#region Epaisseur
			// Builds one ring of angle vertices around each of the cell's two points, then joins
			// neighbouring rings with two triangles per segment. It writes at num_vertices and
			// num_triangles and advances both, so successive calls fill the shared arrays back to
			// back.
			float angleTriangles = 1.0f / angle;

			// Column and Row are indices into areteIn; the two points they pick become the ends of
			// the tube.
			Vector3[] verticesTemp = new Vector3[] { areteIn[pt.Column], areteIn[pt.Row] };
			// A non-negative Scale replaces the start diameter. The end diameter then comes from
			// Offset when that is non-negative, and from Scale otherwise.
			if (pt.Scale >= 0)
			{
				pinte50 = pt.Scale;
				if (pt.Offset >= 0)
				{
					diam0 = pt.Offset;
				}
				else
				{
					diam0 = pt.Scale;
				}
			}

			int taille = verticesTemp.Length - 1;//index du dernier point
			float deuxpiAngleTriangles = 2 * Mathf.PI * angleTriangles;
			// Rebuilds the segment count from its reciprocal, so for 8 segments it gives 8 again.
			int angle_int = (int)(1.0f / angleTriangles);

			if (diam0 == float.MinValue)
				diam0 = pinte50;
			float incrementTriangles;
			if (pinte50 == diam0)
				incrementTriangles = 0;
			else
				incrementTriangles = (diam0 - pinte50);

			// With two points the step is half the diameter change. For example, Scale 1 and
			// Offset 3 give a step of 1, so the ring radii are 2 and 3.
			float valeur_intermediaire = (1.0f / verticesTemp.Length) * incrementTriangles;
			// Declared per call and starting at zero. For an open tube the first point never
			// assigns forward before adding to it, so that point relies on this starting value;
			// the ring loop reuses forward as scratch.
			Vector3 forward = Vector3.zero;

			Vector3 ptrecup;
			Vector3 vector;
			Quaternion quaternion;
			int numvertices_intern = num_vertices;
			int j;
			float angle_anti;
			float diam;
			int cpt;
			int indexcube;
			int k;
			int depart;
			int arrivee;
			int courant;
			// When DiamValue is not 1, each offset's y is scaled by DiamValue and the ring stays
			// flat at the centre point's z. Otherwise the branch below keeps the full rotated 3D
			// offset.
			if (DiamValue != 1.0f)
			{
				for (int i = 0; i < verticesTemp.Length; i++)
				{
					diam = pinte50 + (valeur_intermediaire * (i + 1));
					ptrecup = verticesTemp[i];
					if (i > 0)
					{
						j = i - 1;
						forward.x = ptrecup.x - verticesTemp[j].x;
						forward.y = ptrecup.y - verticesTemp[j].y;
						forward.z = ptrecup.z - verticesTemp[j].z;
					}
					else
					{
						if (closed_intern)
						{
							j = verticesTemp.Length - 1;
							forward.x = ptrecup.x - verticesTemp[j].x;
							forward.y = ptrecup.y - verticesTemp[j].y;
							forward.z = ptrecup.z - verticesTemp[j].z;
						}

					}

					if (i < taille)
					{
						j = i + 1;
						forward.x += verticesTemp[j].x - ptrecup.x;
						forward.y += verticesTemp[j].y - ptrecup.y;
						forward.z += verticesTemp[j].z - ptrecup.z;
					}
					else
					{
						if (closed_intern)
						{
							forward.x += verticesTemp[0].x - ptrecup.x;
							forward.y += verticesTemp[0].y - ptrecup.y;
							forward.z += verticesTemp[0].z - ptrecup.z;
						}
					}


					// A zero direction, as happens when both points coincide, falls back to the
					// identity rotation, because Quaternion.LookRotation cannot use a zero viewing
					// vector.
					if (forward.x != 0 || forward.y != 0 || forward.z != 0)
					{
						quaternion = Quaternion.LookRotation(forward, forward);
					}
					else
					{
						quaternion = Quaternion.identity;
					}

					angle_anti = 0;
					forward.z = 0.0f;
					vector.z = 0.0f;
					for (j = 0; j < angle_int; j++)
					{
						// The angle grows before it is used, so the first vertex is at 2π/angle
						// and the last at 2π, which is the 0 position.
						angle_anti += deuxpiAngleTriangles;
						forward.x = Mathf.Cos(angle_anti) * diam;
						forward.y = Mathf.Sin(angle_anti) * diam;

						vector = quaternion * forward;
						vector.y *= DiamValue;

						vertices[num_vertices].x = ptrecup.x + vector.x;
						vertices[num_vertices].y = ptrecup.y + vector.y;
						vertices[num_vertices].z = ptrecup.z;
						num_vertices++;
					}
				}


			}
			else
			{
				for (int i = 0; i < verticesTemp.Length; i++)
				{
					diam = pinte50 + (valeur_intermediaire * (i + 1));
					ptrecup = verticesTemp[i];
					if (i > 0)
					{
						j = i - 1;
						forward.x = ptrecup.x - verticesTemp[j].x;
						forward.y = ptrecup.y - verticesTemp[j].y;
						forward.z = ptrecup.z - verticesTemp[j].z;
					}
					else
					{
						if (closed_intern)
						{
							j = verticesTemp.Length - 1;
							forward.x = ptrecup.x - verticesTemp[j].x;
							forward.y = ptrecup.y - verticesTemp[j].y;
							forward.z = ptrecup.z - verticesTemp[j].z;
						}

					}

					if (i < taille)
					{
						j = i + 1;
						forward.x += verticesTemp[j].x - ptrecup.x;
						forward.y += verticesTemp[j].y - ptrecup.y;
						forward.z += verticesTemp[j].z - ptrecup.z;
					}
					else
					{
						if (closed_intern)
						{
							forward.x += verticesTemp[0].x - ptrecup.x;
							forward.y += verticesTemp[0].y - ptrecup.y;
							forward.z += verticesTemp[0].z - ptrecup.z;
						}
					}


					if (forward.x != 0 || forward.y != 0 || forward.z != 0)
					{
						quaternion = Quaternion.LookRotation(forward, forward);
					}
					else
					{
						quaternion = Quaternion.identity;
					}

					angle_anti = 0;
					forward.z = 0.0f;
					vector.z = 0.0f;
					for (j = 0; j < angle_int; j++)
					{
						angle_anti += deuxpiAngleTriangles;
						forward.x = Mathf.Cos(angle_anti) * diam;
						forward.y = Mathf.Sin(angle_anti) * diam;

						vector = quaternion * forward;

						vertices[num_vertices].x = ptrecup.x + vector.x;
						vertices[num_vertices].y = ptrecup.y + vector.y;
						vertices[num_vertices].z = ptrecup.z + vector.z;
						num_vertices++;
					}
				}
			}

			#endregion Epaisseur


			int tailleside_1 = verticesTemp.Length - 1;
			taille = numvertices_intern;

			#region Triangles
			if (!bornes_internes)
			{
				for (int side = 0; side < tailleside_1; side++)
				{
					// Ring r starts at taille + r × angle. With angle 8, taille 0 and cpt 7:
					// courant 7, j 15, k wraps to 0, indexcube 8, giving triangles (0,15,7) and
					// (15,0,8).
					depart = taille + (side * angle);
					arrivee = depart + angle;
					for (cpt = 0; cpt < angle; cpt++)
					{
						courant = depart + cpt;
						j = arrivee + cpt;
						if (cpt < angle - 1)
						{
							k = courant + 1;
						}
						else
						{
							k = depart;
						}
						indexcube = k + angle;


						// The two triangles share the edge k–j and together cover one quad between
						// this ring and the next, with the vertex order fixing which side faces
						// out.
						index_triangles[num_triangles++] = k;
						index_triangles[num_triangles++] = j;
						index_triangles[num_triangles++] = courant;

						index_triangles[num_triangles++] = j;
						index_triangles[num_triangles++] = k;
						index_triangles[num_triangles++] = indexcube;
					}
				}

				// Joins the last ring back to the first, so indexcube wraps to arrivee instead of
				// stepping into a ring that doesn't exist.
				if (closed_intern)
				{
					depart = taille + (tailleside_1 * angle);
					arrivee = taille;// Revient au depart.

					for (cpt = 0; cpt < angle; cpt++)
					{
						courant = depart + cpt;
						j = arrivee + cpt;
						if (cpt < angle - 1)
						{
							k = courant + 1;
						}
						else
						{
							k = depart;
						}
						if (cpt < angle - 1)
						{
							indexcube = j + 1;
						}
						else
						{
							indexcube = arrivee;
						}

						index_triangles[num_triangles++] = k;
						index_triangles[num_triangles++] = j;
						index_triangles[num_triangles++] = courant;

						index_triangles[num_triangles++] = j;
						index_triangles[num_triangles++] = k;
						index_triangles[num_triangles++] = indexcube;
					}
				}
			}
			else
			{
				// Joins only every other pair of rings, and each quad is written only if
				// num_triangles is still below the array length.
				for (int side = 0; side < tailleside_1; side += 2)
				{
					depart = taille + (side * angle);
					arrivee = depart + angle;
					for (cpt = 0; cpt < angle; cpt++)
					{
						courant = depart + cpt;
						j = arrivee + cpt;
						if (cpt < angle - 1)
						{
							k = courant + 1;
						}
						else
						{
							k = depart;
						}
						indexcube = k + angle;

						if (num_triangles < index_triangles.Length)
						{
							index_triangles[num_triangles++] = k;
							index_triangles[num_triangles++] = j;
							index_triangles[num_triangles++] = courant;

							index_triangles[num_triangles++] = j;
							index_triangles[num_triangles++] = k;
							index_triangles[num_triangles++] = indexcube;
						}
					}
				}

				// The closing band is added only if more than 6 × angle indices remain free.
				if (closed_intern && num_triangles < index_triangles.Length - 6 * angle)
				{
					depart = taille + (tailleside_1 * angle);
					arrivee = taille;// Revient au depart.

					for (cpt = 0; cpt < angle; cpt++)
					{
						courant = depart + cpt;
						j = arrivee + cpt;
						if (cpt < angle - 1)
						{
							k = courant + 1;
						}
						else
						{
							k = depart;
						}
						if (cpt < angle - 1)
						{
							indexcube = j + 1;
						}
						else
						{
							indexcube = arrivee;
						}

						index_triangles[num_triangles++] = k;
						index_triangles[num_triangles++] = j;
						index_triangles[num_triangles++] = courant;

						index_triangles[num_triangles++] = j;
						index_triangles[num_triangles++] = k;
						index_triangles[num_triangles++] = indexcube;
					}
				}
			}
			#endregion Triangles
		}

		/// <summary>
		/// Creation d'un GameObject maillé, avec marqueurs et face inversée facultatifs
		/// </summary>
		public static GameObject CreateMeshObject(Vector3[] vertices, int[] index_triangles, string nom = "", int layer_in = 0, GameObject parent_in = null, bool draw_collider = false, bool inverser = false)
		{
			GameObject objet_entier = new GameObject();

			MeshFilter filtremesh = objet_entier.AddComponent<MeshFilter>();
			MeshRenderer moyensdalimentationaumaillage = objet_entier.AddComponent<MeshRenderer>();

			Mesh msh = filtremesh.mesh;
			moyensdalimentationaumaillage.material = Resources.Load<Material>(EncodedStringTable.HH());

			// A 16-bit index format holds indices up to 65535, so larger vertex arrays switch to
			// 32 bits. The format is set before the triangles are assigned.
			if (vertices.Length > ushort.MaxValue - 1)
				msh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			else
				msh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;

			msh.vertices = vertices;
			msh.SetTriangles(index_triangles, 0);
			msh.RecalculateNormals();
			// The mesh name reads the first three indices, so the index array must hold at least
			// one triangle.
			msh.name = EncodedStringTable.Hh() + index_triangles[0].ToString() + EncodedStringTable.k() + index_triangles[1].ToString() + EncodedStringTable.k() + index_triangles[2].ToString();

			objet_entier.layer = layer_in;

			objet_entier.name = EncodedStringTable.HI() + nom + EncodedStringTable.Hi() + vertices.Length.ToString() + EncodedStringTable.HJ() + (index_triangles.Length / 3).ToString();
			if (parent_in != null)
			{
				objet_entier.transform.parent = parent_in.transform;
			}

			// Markers go on the first vertices.Length / 20 vertices, not every twentieth one. For
			// example, 400 vertices give markers on vertices 0 to 19 at scale 0.1.
			if (draw_collider)
			{
				for (int i = 0; i < vertices.Length / 20; i++)
				{
					CreateMarker(vertices[i], EncodedStringTable.Hj() + i.ToString(), 0.1f, objet_entier);
				}

			}

			// The child shares the vertex array but reverses each triangle's winding, so its
			// recalculated normals point the other way and both faces get drawn. Being a child, it
			// follows the parent's transform.
			if (inverser)
			{
				GameObject objet_entier_inverse = new GameObject();
				objet_entier_inverse.transform.parent = objet_entier.transform;
				filtremesh = objet_entier_inverse.AddComponent<MeshFilter>();
				moyensdalimentationaumaillage = objet_entier_inverse.AddComponent<MeshRenderer>();

				msh = filtremesh.mesh;
				moyensdalimentationaumaillage.material = Resources.Load<Material>(EncodedStringTable.HH());

				if (vertices.Length > ushort.MaxValue - 1)
					msh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
				else
					msh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;



				msh.vertices = vertices;
				int[] index_triangles_inverse = new int[index_triangles.Length];
				// Swapping the first and third index of each triple reverses the winding: (0,15,7)
				// becomes (7,15,0).
				for (int i = 0; i < index_triangles.Length; i += 3)
				{
					index_triangles_inverse[i] = index_triangles[i + 2];
					index_triangles_inverse[i + 1] = index_triangles[i + 1];
					index_triangles_inverse[i + 2] = index_triangles[i];
				}
				msh.SetTriangles(index_triangles_inverse, 0);
				msh.RecalculateNormals();
				msh.name = EncodedStringTable.Hh() + index_triangles_inverse[0].ToString() + EncodedStringTable.k() + index_triangles_inverse[1].ToString() + EncodedStringTable.k() + index_triangles_inverse[2].ToString();

				objet_entier_inverse.layer = layer_in;

				objet_entier_inverse.name = EncodedStringTable.HK() + nom + EncodedStringTable.Hi() + vertices.Length.ToString() + EncodedStringTable.HJ() + (index_triangles_inverse.Length / 3).ToString();
			}
			return objet_entier;
		}

		/// <summary>
		/// Creation d'une sphère de repère sans ombres ni collision active
		/// </summary>
		public static GameObject CreateMarker(Vector3 position, string nom = "", float scale = 1.0f, GameObject parent_in = null)
		{
			// The position is set before parenting. Assigning transform.parent keeps the world
			// position, so the marker stays at the given world point.
			GameObject collider = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			collider.transform.position = position;
			collider.transform.localScale = new Vector3(scale, scale, scale);
			collider.name = nom;

			MeshRenderer mr = collider.GetComponent<MeshRenderer>();
			mr.receiveShadows = false;
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.allowOcclusionWhenDynamic = false;

			if (parent_in != null)
			{
				collider.transform.parent = parent_in.transform;
			}

			// If a MeshCollider is present it is disabled rather than removed.
			MeshCollider mc = collider.GetComponent<MeshCollider>();
			if (mc != null)
			{
				mc.enabled = false;
			}

			return collider;
		}
	}

	private partial class DataRecord
	{
		/// <summary>
		/// The list fields start as null, because nothing here allocates them.
		/// </summary>
		public int Id;
		public int Kind;
		public List<int> ParentIds;
		public List<int> BottomIndices;
		public List<int> MaterialIds;
	}
	#endregion


}

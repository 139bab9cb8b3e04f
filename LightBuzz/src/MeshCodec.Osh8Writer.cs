/*
 * Builds one encrypted container byte array from one or more meshes plus optional pre-sliced
 * payloads, and reads meshes back out of such a container. BuildContainer first turns all mesh and
 * slice data into sections and works out the exact total size. It then writes a length prefix, a
 * text header, a directory whose key table wraps one random master key once per emitted key
 * version, and a table of section headers. Each section's bytes are sealed in place under a key
 * derived from that master key, and an optional signature over the directory and every section tag
 * is appended. ReadFirstSection and ReadAllSections run through ParseOshFile and turn most
 * failures into InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using App.Encoding;
using UnityEngine;

public static partial class MeshCodec
{
    /// <summary>
    /// Requires at least one mesh or slice, forbids mixing slices with instances, and accepts only
    /// suite 1 or 2. The full byte layout is computed before the buffer is allocated, and each
    /// written region is checked against its precomputed size.
    /// </summary>
    private static byte[] BuildContainer(Vector3[][] positions, int[][] triangles, Color[][] colors, Dictionary<string, Vector3>[] namedPoints, Vector2[][] uvs, byte[][] textures, string description, string[] names, string title, bool compress, cle_enum[] keys, string[] textureFormats, osh_instance[] instances, Apercu preview = null, SlicedData[] slicedData = null, GeometryPrecisionTarget? precision = null)
    {
        OshWriteState state = new OshWriteState();
        int meshCount = positions.Length;
        int slicedCount = slicedData == null ? 0 : slicedData.Length;
        int totalCount = meshCount + slicedCount;
        if (totalCount < 1)
        {
            throw new ArgumentException(EncodedStringTable.dq());
        }
        if (slicedCount > 0 && instances != null)
        {
            throw new InvalidDataException(EncodedStringTable.dR());
        }
        for (int i = 0; i < slicedCount; i++)
        {
            if (slicedData[i] == null)
            {
                throw new ArgumentException(EncodedStringTable.dr());
            }
        }
        state.Suite = _v8SuiteEcrite;
        if (state.Suite != 1 && state.Suite != 2)
        {
            throw new InvalidDataException(EncodedStringTable.dS() + state.Suite.ToString() + EncodedStringTable.cW());
        }
        bool optimized = _writeOsh7Optimized;
        byte[] sectionKinds = null;
        cle_enum[] resolvedKeys = new cle_enum[meshCount];
        for (int i = 0; i < meshCount; i++)
        {
            // A missing or zero key falls back to Libre, so keys = [A] with three meshes resolves
            // to [A, Libre, Libre].
            cle_enum key = keys != null && i < keys.Length ? keys[i] : cle_enum.Libre;
            resolvedKeys[i] = key == 0 ? cle_enum.Libre : key;
        }
        // With no meshes (slices only), the header key is the first nonzero caller key, else
        // Libre.
        cle_enum mainKey = resolvedKeys.Length != 0 ? resolvedKeys[0] : keys != null && keys.Length != 0 && keys[0] != 0 ? keys[0] : cle_enum.Libre;
        DateTime now = DateTime.Now.ToUniversalTime();
        string header = EncodedStringTable.Ck() + 8.ToString() + EncodedStringTable.CL() + _appName + EncodedStringTable.Cm() + now.ToString(EncodedStringTable.bZ()) + EncodedStringTable.CN() + mainKey.ToString() + EncodedStringTable.bL();
        string text = description == null ? EncodedStringTable.a() : description;
        // When instances are written, a last description line that already starts with the
        // instance marker is dropped, so the count appended below is not duplicated;
        // "desc\n<marker>3" becomes "desc".
        if (instances != null)
        {
            int lastBreak = text.LastIndexOf('\n');
            if ((lastBreak < 0 ? text : text.Substring(lastBreak + 1)).StartsWith(EncodedStringTable.cd(), StringComparison.Ordinal))
            {
                text = lastBreak < 0 ? EncodedStringTable.a() : text.Substring(0, lastBreak);
            }
        }
        if (text.Length > 0)
        {
            header = header + EncodedStringTable.CA() + text + EncodedStringTable.bL();
        }
        if (instances != null)
        {
            header = header + EncodedStringTable.cd() + instances.Length.ToString(CultureInfo.InvariantCulture);
        }
        byte[] headerBytes = TextEncoding.GetBytes(header);
        // The 13 bytes are the 4-byte total length, 4-byte entry count, 4-byte header length and 1
        // flag byte; the trailing 4 are the fixed Int32 written after the header.
        int prefixLength = 13 + headerBytes.Length + 4;
        // The precision-dependent flag is applied only when the optimized layout is enabled.
        DecodeTables tables = BuildSections(positions, triangles, colors, namedPoints, uvs, textures, names, resolvedKeys, textureFormats, instances, compress, optimized, false, _v8PetitesSectionsDansAnnuaire, ResolvePrecisionTarget(precision) != 0 & optimized, _v8GrouperMultiFormes, ResolvePrecisionTarget(precision));
        Section previewSection = null;
        if (preview != null)
        {
            previewSection = CreateEncodedSection(65, EncodePreview(preview, _v8ApercuFormat), true);
            CompressSection(previewSection, compress);
        }
        if (slicedCount > 0)
        {
            // Slices cannot share the container with mesh column data.
            if (tables.ColumnCount != 0)
            {
                throw new InvalidDataException(EncodedStringTable.ds());
            }
            // Every slice gets the first nonzero caller key, not a key of its own.
            cle_enum slicedKey = keys != null && keys.Length != 0 && keys[0] != 0 ? keys[0] : cle_enum.Libre;
            int[] sectionCounts = new int[totalCount];
            short[] keyCodes = new short[totalCount];
            int[] lineCounts = new int[totalCount];
            int[] instructionCounts = new int[totalCount];
            byte[][] rows = new byte[totalCount][];
            byte[][] columns = new byte[totalCount][];
            byte[][] extraTables = new byte[totalCount][];
            // Per-entry tables are widened from meshCount to totalCount; mesh entries keep their
            // indexes and slice i lands at meshCount + i. Row, column and extra tables are copied
            // only when the mesh build produced them.
            Array.Copy(tables.Offsets, sectionCounts, meshCount);
            Array.Copy(tables.Indexes16, keyCodes, meshCount);
            Array.Copy(tables.Sizes, lineCounts, meshCount);
            Array.Copy(tables.Counts, instructionCounts, meshCount);
            if (tables.Rows != null)
            {
                Array.Copy(tables.Rows, rows, meshCount);
                Array.Copy(tables.Columns, columns, meshCount);
                Array.Copy(tables.Tables, extraTables, meshCount);
            }
            // Entry kind is 0 for meshes and 1 for slices; the array stays null when there are no
            // slices.
            sectionKinds = new byte[totalCount];
            List<Section> slicedSections = new List<Section>(3 * slicedCount);
            for (int i = 0; i < slicedCount; i++)
            {
                SlicedData data = slicedData[i];
                int index = meshCount + i;
                List<Section> parts = BuildPayloadParts(data, ResolvePrecisionTarget(precision));
                // For a slice, the section count is the number of payload parts it produced.
                sectionCounts[index] = parts.Count;
                keyCodes[index] = GetKeyCode(slicedKey);
                lineCounts[index] = data.nbLignes;
                instructionCounts[index] = data.nbInstructions;
                sectionKinds[index] = 1;
                if (!string.IsNullOrEmpty(data.nom))
                {
                    rows[index] = TextEncoding.GetBytes(data.nom);
                }
                slicedSections.AddRange(parts);
            }
            // Slice parts are compressed and appended after the mesh blocks, so block order
            // follows entry order.
            CompressSections(slicedSections, compress);
            tables.Blocks.AddRange(slicedSections);
            tables.Offsets = sectionCounts;
            tables.Indexes16 = keyCodes;
            tables.Sizes = lineCounts;
            tables.Counts = instructionCounts;
            tables.Rows = rows;
            tables.Columns = columns;
            tables.Tables = extraTables;
        }
        Section meshSection = CreateEncodedSection(72, SerializeMesh(tables, totalCount, optimized, sectionKinds), true);
        CompressSection(meshSection, compress);
        // Section order is preview (if any), then the mesh descriptor, then all data blocks;
        // capacity allows for the two extra sections.
        state.Sections = new List<Section>(tables.Blocks.Count + 2);
        if (previewSection != null)
        {
            state.Sections.Add(previewSection);
        }
        state.Sections.Add(meshSection);
        state.Sections.AddRange(tables.Blocks);
        state.SectionCount = state.Sections.Count;
        int[] versions = GetEmittedVersions();
        // Each key-table entry is 1 type byte + 4 version bytes + 2 length bytes + 12 nonce bytes
        // + 48 sealed key bytes = 67.
        int keyTableLength = versions.Length * 67;
        long sectionsLength = 0L;
        for (int i = 0; i < state.SectionCount; i++)
        {
            // Each section takes 10 header bytes (kind, flags, payload length, stored length), its
            // stored bytes, and a 16-byte tag.
            sectionsLength += 10 + state.Sections[i].Checksum.Length + 16;
        }
        Func<byte[], byte[]> signer = _v8Signataire;
        byte signerType = _v8SignataireType;
        int signatureLength = CleToBlockSize(signerType);
        if (signer != null && signatureLength == 0)
        {
            throw new InvalidDataException(EncodedStringTable.dT() + signerType.ToString() + EncodedStringTable.dt());
        }
        // The signature block holds the signature, 1 type byte, a 4-byte signer identifier and a
        // 2-byte length, hence the 7 extra bytes.
        int signatureBlockLength = signer != null ? signatureLength + 7 : 0;
        sectionsLength += signatureBlockLength;
        // The 22 fixed directory bytes are 4 marker bytes, format byte, suite byte, 2 flag bytes,
        // 12 base-nonce bytes and a 2-byte key count; the final 4 bytes hold the section count.
        int directoryLength = 22 + keyTableLength + 4;
        long totalLength = prefixLength + directoryLength + sectionsLength;
        // A size that would not fit in 32 bits, counting the 8-byte extended length, makes the
        // prefix hold uint.MaxValue and adds the real length to the directory.
        bool largeFile = totalLength + 8L > uint.MaxValue;
        if (largeFile)
        {
            totalLength += 8L;
        }
        if (totalLength > int.MaxValue)
        {
            throw new InvalidDataException(EncodedStringTable.dU());
        }
        state.Buffer = new byte[totalLength];
        int pos = 0;
        WriteUInt32(largeFile ? uint.MaxValue : (uint)totalLength, state.Buffer, pos);
        pos += 4;
        // A single-entry container stores 0 here rather than 1.
        WriteUInt32((uint)(totalCount == 1 ? 0 : totalCount), state.Buffer, pos);
        pos += 4;
        WriteInt32(headerBytes.Length, state.Buffer, pos);
        pos += 4;
        state.Buffer[pos] = 1;
        pos++;
        System.Buffer.BlockCopy(headerBytes, 0, state.Buffer, pos, headerBytes.Length);
        pos += headerBytes.Length;
        WriteInt32(-8, state.Buffer, pos);
        pos += 4;
        int magicStart = pos;
        state.Buffer[pos++] = 79;
        state.Buffer[pos++] = 83;
        state.Buffer[pos++] = 72;
        state.Buffer[pos++] = 56;
        state.Buffer[pos++] = 1;
        state.Buffer[pos++] = state.Suite;
        // Flag bits: 1 = signed, 2 = 64-bit length present, 4 = preview section present.
        WriteInt16((largeFile ? 2 : 0) | (previewSection != null ? 4 : 0) | (signer != null ? 1 : 0), state.Buffer, pos);
        pos += 2;
        if (largeFile)
        {
            WriteUInt64((ulong)totalLength, state.Buffer, pos);
            pos += 8;
        }
        // One random base nonce per container; each section's nonce is derived from it and the
        // section index.
        state.BaseNonce = OshCrypto.Aleatoire(12);
        System.Buffer.BlockCopy(state.BaseNonce, 0, state.Buffer, pos, 12);
        pos += 12;
        WriteInt16(versions.Length, state.Buffer, pos);
        pos += 2;
        int headerEnd = pos;
        // This hash covers everything from the buffer start through the key count and is the
        // associated data when wrapping the master key. Any change to the prefix, header text or
        // directory fields therefore makes the unwrap fail.
        byte[] headerHash = OshCrypto.Sha256(state.Buffer, 0, headerEnd);
        // A single random master key is wrapped separately under each version's key-encryption
        // key, so any one of those versions can open the container.
        byte[] masterKey = OshCrypto.Aleatoire(32);
        for (int i = 0; i < versions.Length; i++)
        {
            byte[] kek = DeriveKek(versions[i]);
            if (kek == null)
            {
                throw new InvalidDataException(EncodedStringTable.du() + versions[i].ToString() + EncodedStringTable.dV());
            }
            state.Buffer[pos++] = 1;
            WriteUInt32(PackKeyVersion(1, versions[i]), state.Buffer, pos);
            pos += 4;
            // 60 is the number of entry bytes that follow: 12 nonce bytes plus 48 sealed bytes.
            WriteInt16(60, state.Buffer, pos);
            pos += 2;
            byte[] keyNonce = OshCrypto.Aleatoire(12);
            System.Buffer.BlockCopy(keyNonce, 0, state.Buffer, pos, 12);
            pos += 12;
            // Seals the 32 master-key bytes at pos and writes the 16-byte tag at pos + 32, filling
            // the 48 bytes skipped next.
            OshCrypto.Sceller(state.Suite, kek, keyNonce, masterKey, 0, state.Buffer, pos, 32, headerHash, 0, headerHash.Length, state.Buffer, pos + 32);
            pos += 48;
        }
        WriteInt32(state.SectionCount, state.Buffer, pos);
        pos += 4;
        int directoryEnd = pos;
        // The bytes written from the marker onward must match the precomputed directory size, plus
        // 8 when the extended length is present.
        if (directoryEnd - magicStart != directoryLength + (largeFile ? 8 : 0))
        {
            throw new InvalidDataException(EncodedStringTable.dv());
        }
        // The header hash is recomputed to cover the key table and section count, and is handed to
        // each section's sealing context.
        state.HeaderHash = OshCrypto.Sha256(state.Buffer, 0, directoryEnd);
        // The section key comes from HKDF over the master key with no salt, so it is never stored
        // in the file.
        state.SectionKey = OshCrypto.Hkdf(masterKey, null, EncodedStringTable.dW(), 32);
        state.SectionHeaderOffsets = new int[state.SectionCount];
        state.PayloadOffsets = new int[state.SectionCount];
        for (int i = 0; i < state.SectionCount; i++)
        {
            Section section = state.Sections[i];
            state.SectionHeaderOffsets[i] = pos;
            state.Buffer[pos++] = section.Kind;
            state.Buffer[pos++] = section.Flags;
            WriteInt32(section.PayloadLength, state.Buffer, pos);
            pos += 4;
            WriteInt32(section.Checksum.Length, state.Buffer, pos);
            pos += 4;
            state.PayloadOffsets[i] = pos;
            System.Buffer.BlockCopy(section.Checksum, 0, state.Buffer, pos, section.Checksum.Length);
            // The section's plaintext is copied here and sealed in place later; the 16 bytes after
            // it are left for the tag.
            pos += section.Checksum.Length + 16;
        }
        int sectionsEnd = pos;
        if (pos + signatureBlockLength != totalLength)
        {
            throw new InvalidDataException(EncodedStringTable.dw());
        }
        // With parallel sealing on and more than one section, state.SealSection runs once per
        // section index.
        if (_v7SectionsParallel && state.SectionCount > 1)
        {
            try
            {
                Parallel.For(0, state.SectionCount, new Action<int>(state.SealSection));
            }
            catch (AggregateException ex)
            {
                // Out-of-memory is rethrown unchanged; any other failure is wrapped with the inner
                // exception's type name.
                Exception inner = ex.Flatten().InnerException;
                if (inner is OutOfMemoryException)
                {
                    throw inner;
                }
                throw new InvalidDataException(EncodedStringTable.dX() + (inner == null ? EncodedStringTable.cv() : inner.GetType().Name) + EncodedStringTable.cW(), inner);
            }
        }
        else
        {
            for (int i = 0; i < state.SectionCount; i++)
            {
                int length = state.Sections[i].Checksum.Length;
                // The context passes the directory hash, this section's header bytes, its index
                // and whether it is the last section.
                byte[] context = BuildKeyContext(state.HeaderHash, state.Buffer, state.SectionHeaderOffsets[i], i, i == state.SectionCount - 1);
                // Encrypts in place (source and destination are the same offset) and writes the
                // tag right after the payload.
                OshCrypto.Sceller(state.Suite, state.SectionKey, BuildNonce(state.BaseNonce, i), state.Buffer, state.PayloadOffsets[i], state.Buffer, state.PayloadOffsets[i], length, context, 0, context.Length, state.Buffer, state.PayloadOffsets[i] + length);
            }
        }
        if (signer != null)
        {
            // The signed data is the whole buffer up to the directory end, followed by each
            // section's 16-byte tag; three sections add 48 bytes. Only its SHA-256 digest goes to
            // the signer.
            byte[] signedData = new byte[directoryEnd + state.SectionCount * 16];
            System.Buffer.BlockCopy(state.Buffer, 0, signedData, 0, directoryEnd);
            for (int i = 0; i < state.SectionCount; i++)
            {
                System.Buffer.BlockCopy(state.Buffer, state.PayloadOffsets[i] + state.Sections[i].Checksum.Length, signedData, directoryEnd + i * 16, 16);
            }
            byte[] signature = signer(OshCrypto.Sha256(signedData, 0, signedData.Length));
            // The signer must return exactly the block size implied by its type, otherwise the
            // precomputed layout would be wrong.
            if (signature == null || signature.Length != signatureLength)
            {
                throw new InvalidDataException(EncodedStringTable.dx() + signatureLength.ToString() + EncodedStringTable.dY() + signerType.ToString() + EncodedStringTable.dy() + (signature == null ? 0 : signature.Length).ToString() + EncodedStringTable.cW());
            }
            pos = sectionsEnd;
            System.Buffer.BlockCopy(signature, 0, state.Buffer, pos, signature.Length);
            pos += signature.Length;
            state.Buffer[pos++] = signerType;
            WriteUInt32(_v8SignataireIdentifiant, state.Buffer, pos);
            pos += 4;
            WriteInt16(signatureLength, state.Buffer, pos);
            pos += 2;
            // After the signature trailer, the write position must land exactly on the buffer end.
            if (pos != totalLength)
            {
                throw new InvalidDataException(EncodedStringTable.dZ());
            }
        }
        return state.Buffer;
    }

    /// <summary>
    /// Decodes every entry and returns only the first. The description still comes from the whole
    /// container, and the returned key is whatever ReadAllSections reports.
    /// </summary>
    private static cle_enum ReadFirstSection(ref byte[] data, int offset, int length, short keyCode, bool validate, out Vector3[] positions, out int[] triangles, out Color[] colors, out Dictionary<string, Vector3> namedPoints, out Vector2[] uvs, out byte[] texture, out int textureWidth, out int textureHeight, out string name, out string description)
    {
        Vector3[][] allPositions;
        int[][] allTriangles;
        Color[][] allColors;
        Dictionary<string, Vector3>[] allNamedPoints;
        Vector2[][] allUvs;
        byte[][] allTextures;
        int[] textureWidths, textureHeights;
        string[] names;
        osh_instance[] instances;
        bool hasInstances;
        cle_enum key = ReadAllSections(ref data, offset, length, keyCode, validate, out allPositions, out allTriangles, out allColors, out allNamedPoints, out allUvs, out allTextures, out textureWidths, out textureHeights, out names, out description, out instances, out hasInstances);
        // An empty container yields empty arrays, an empty dictionary, zero texture size and the
        // empty-table name instead of an index failure.
        if (allPositions.Length == 0)
        {
            positions = new Vector3[0];
            triangles = new int[0];
            colors = new Color[0];
            namedPoints = new Dictionary<string, Vector3>();
            uvs = new Vector2[0];
            texture = new byte[0];
            textureWidth = 0;
            textureHeight = 0;
            name = EncodedStringTable.a();
            return key;
        }
        positions = allPositions[0];
        triangles = allTriangles[0];
        colors = allColors[0];
        namedPoints = allNamedPoints[0];
        uvs = allUvs[0];
        texture = allTextures[0];
        textureWidth = textureWidths[0];
        textureHeight = textureHeights[0];
        name = names[0];
        return key;
    }

    /// <summary>
    /// InvalidDataException and OutOfMemoryException pass through unchanged. Any other exception
    /// from ParseOshFile is wrapped in InvalidDataException with its type name and kept as the
    /// inner exception.
    /// </summary>
    private static cle_enum ReadAllSections(ref byte[] data, int offset, int length, short keyCode, bool validate, out Vector3[][] positions, out int[][] triangles, out Color[][] colors, out Dictionary<string, Vector3>[] namedPoints, out Vector2[][] uvs, out byte[][] textures, out int[] textureWidths, out int[] textureHeights, out string[] names, out string description, out osh_instance[] instances, out bool hasInstances)
    {
        try
        {
            return ParseOshFile(ref data, offset, length, keyCode, validate, out positions, out triangles, out colors, out namedPoints, out uvs, out textures, out textureWidths, out textureHeights, out names, out description, out instances, out hasInstances);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (OutOfMemoryException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(EncodedStringTable.dz() + ex.GetType().Name + EncodedStringTable.cW(), ex);
        }
    }
}

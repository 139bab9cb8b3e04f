/*
 * Reads an encrypted container: a metadata text block whose length sits at offset 8, then a header
 * marked by the characters OSH8, a list of wrapped-key slots and a table of encrypted, optionally
 * compressed entries. ParseFile validates the whole layout and unwraps the master key into a
 * ChunkTable, which DecryptEntry and DecryptChunk use to authenticate and decrypt single entries.
 * TryParsePreview walks the header incrementally and decrypts only entry 0 as a preview. The
 * LireApercu overloads drive it, and the file overload grows its buffer on request. Infos_rapides
 * and ParseInfos read descriptive fields and count the bytes they read in nb_octets_lus_apercu.
 */
using System;
using System.IO;
using App.Encoding;

public static partial class MeshCodec
{
    /// <summary>
    /// Validates the header starting at pos and every entry record up to the end of the buffer. It
    /// returns a ChunkTable of per-entry offsets and sizes plus the nonce, header digest and
    /// derived key that DecryptChunk needs. Any structural mismatch throws InvalidDataException,
    /// and only the wrapped master key is decrypted here.
    /// </summary>
    private static ChunkTable ParseFile(byte[] buffer, int pos)
    {
        ChunkTable table = new ChunkTable();
        // Eight bytes are required from pos: four magic bytes, the version, the cipher suite and
        // the two-byte flags word. The long arithmetic keeps pos + 8 from overflowing near
        // int.MaxValue.
        if (pos < 0 || pos + 8L > buffer.Length || buffer[pos] != 'O' || buffer[pos + 1] != 'S' || buffer[pos + 2] != 'H' || buffer[pos + 3] != '8')
            throw new InvalidDataException(EncodedStringTable.er());
        pos += 4;
        table.FormatVersion = buffer[pos++];
        if (table.FormatVersion != 1)
            throw new InvalidDataException(EncodedStringTable.EB() + table.FormatVersion.ToString() + EncodedStringTable.cW());
        table.CipherSuite = buffer[pos++];
        // Suites 1 and 2 are the only values accepted. The byte is stored in the table and passed
        // to every later Ouvrir call.
        if (table.CipherSuite != 1 && table.CipherSuite != 2)
            throw new InvalidDataException(EncodedStringTable.Eb() + table.CipherSuite.ToString() + EncodedStringTable.cW());
        table.Flags2 = ReadInt16(buffer, pos);
        pos += 2;
        // -8 masks everything above the low three bits, so any flag other than the values 1, 2 and
        // 4 is rejected. Value 1 marks a trailer, value 2 a 64-bit length field, and value 4
        // shifts the required 'H' entry.
        if ((table.Flags2 & -8) != 0)
            throw new InvalidDataException(EncodedStringTable.EC() + table.Flags2.ToString(EncodedStringTable.Ec()) + EncodedStringTable.cW());
        // HasPadding is 0 or 1 and sets which entry index must carry type 'H' at the end of
        // parsing.
        table.HasPadding = (table.Flags2 & 4) != 0 ? 1 : 0;
        long declaredLength;
        // With flag 2 the total length is stored here as 8 bytes. Otherwise the 32-bit value at
        // offset 0 of the buffer is used and no bytes are consumed.
        if ((table.Flags2 & 2) != 0)
        {
            if (pos + 8L > buffer.Length)
                throw new InvalidDataException(EncodedStringTable.ED());
            declaredLength = (long)ReadUInt64(buffer, pos);
            pos += 8;
        }
        else
        {
            declaredLength = ReadUInt32(buffer, 0);
        }
        // The declared length must equal the whole buffer, so a truncated or extended buffer fails
        // here.
        if (declaredLength != buffer.Length)
            throw new InvalidDataException(EncodedStringTable.Ed() + declaredLength.ToString() + EncodedStringTable.EE() + buffer.Length.ToString() + EncodedStringTable.cW());
        // Needs the 12-byte file nonce plus the 2-byte key-slot count.
        if (pos + 12L + 2L > buffer.Length)
            throw new InvalidDataException(EncodedStringTable.Ee());
        table.Nonce = new byte[12];
        Buffer.BlockCopy(buffer, pos, table.Nonce, 0, 12);
        pos += 12;
        int keyCount = ReadInt16(buffer, pos);
        pos += 2;
        if (keyCount < 1)
            throw new InvalidDataException(EncodedStringTable.EF());
        // The hash covers every byte from offset 0 through the key count and is the associated
        // data for each key-slot unwrap. Changing any earlier header byte therefore makes the
        // unwrap fail.
        byte[] headerHash = OshCrypto.Sha256(buffer, 0, pos);
        byte[] masterKey = null;
        for (int k = 0; k < keyCount; k++)
        {
            // Each slot has a 7-byte header: a kind byte, a 32-bit info value and a 16-bit length.
            if (pos + 7L > buffer.Length)
                throw new InvalidDataException(EncodedStringTable.Ef());
            byte keyKind = buffer[pos];
            uint keyInfo = ReadUInt32(buffer, pos + 1);
            int keyLength = ReadInt16(buffer, pos + 5);
            pos += 7;
            if ((long)pos + (long)keyLength > buffer.Length)
                throw new InvalidDataException(EncodedStringTable.EG());
            // A slot is tried only while no key has been found. It must have kind 1, length 60
            // (12-byte nonce, 32-byte wrapped key, 16-byte tag) and top info byte 1. The low 24
            // bits go to DeriveKek. If that returns null or Ouvrir fails, later slots still get a
            // chance.
            if (masterKey == null && keyKind == 1 && keyLength == 60 && (keyInfo >> 24) == 1u)
            {
                byte[] kek = DeriveKek((int)(keyInfo & 0xFFFFFF));
                if (kek != null)
                {
                    byte[] keyNonce = new byte[12];
                    Buffer.BlockCopy(buffer, pos, keyNonce, 0, 12);
                    byte[] key = new byte[32];
                    if (OshCrypto.Ouvrir(table.CipherSuite, kek, keyNonce, buffer, pos + 12, key, 0, 32, headerHash, 0, headerHash.Length, buffer, pos + 12 + 32))
                        masterKey = key;
                }
            }
            // Every slot is skipped by its declared length whether or not it was used, so pos
            // lands on the entry count.
            pos += keyLength;
        }
        if (masterKey == null)
            throw new InvalidDataException(EncodedStringTable.eS());
        if (pos + 4L > buffer.Length)
            throw new InvalidDataException(EncodedStringTable.Ej());
        table.EntryCount = ReadInt32(buffer, pos);
        pos += 4;
        // Unlike the key-slot hash, this digest also covers the key slots and the entry count. It
        // is passed as the digest for every entry.
        table.HeaderDigest = OshCrypto.Sha256(buffer, 0, pos);
        // The entry key comes from the master key through HKDF with no salt and a fixed info
        // string, 32 bytes long. TryParsePreview derives it the same way.
        table.DerivedKey = OshCrypto.Hkdf(masterKey, null, EncodedStringTable.dW(), 32);
        int end = buffer.Length;
        // With flag 1, the last two bytes give a length, and end excludes that length plus 7
        // bytes. Example: a 1000-byte buffer whose last two bytes read 20 gives end = 1000 - 7 -
        // 20 = 973.
        if ((table.Flags2 & 1) != 0)
        {
            if (buffer.Length < pos + 7)
                throw new InvalidDataException(EncodedStringTable.Em());
            end = buffer.Length - 7 - ReadInt16(buffer, buffer.Length - 2);
            if (end < pos)
                throw new InvalidDataException(EncodedStringTable.EN());
        }
        // Each entry takes at least 26 bytes (a 10-byte header plus a 16-byte tag), so 3 entries
        // need at least 78 bytes between pos and end. The long multiply avoids overflow for large
        // counts.
        if (table.EntryCount < 1 || table.EntryCount * 26L > (long)end - (long)pos)
            throw new InvalidDataException(EncodedStringTable.En());
        int count = table.EntryCount;
        table.EntryTypes = new byte[count];
        table.EntryFlags = new byte[count];
        table.RawSizes = new int[count];
        table.StoredSizes = new int[count];
        table.EntryOffsets = new int[count];
        table.PayloadOffsets = new int[count];
        for (int index = 0; index < count; index++)
        {
            if (pos + 10L > end)
                throw new InvalidDataException(EncodedStringTable.EO() + index.ToString() + EncodedStringTable.cW());
            // EntryOffsets points at the 10-byte record header, which is handed to BuildKeyContext
            // later. PayloadOffsets points at the ciphertext just after it.
            table.EntryOffsets[index] = pos;
            table.EntryTypes[index] = buffer[pos];
            table.EntryFlags[index] = buffer[pos + 1];
            table.RawSizes[index] = ReadInt32(buffer, pos + 2);
            table.StoredSizes[index] = ReadInt32(buffer, pos + 6);
            pos += 10;
            table.PayloadOffsets[index] = pos;
            // The stored bytes plus the 16-byte tag must fit before end.
            if (table.RawSizes[index] < 0 || table.StoredSizes[index] < 0 || (long)pos + (long)table.StoredSizes[index] + 16L > end)
                throw new InvalidDataException(EncodedStringTable.EP() + index.ToString() + EncodedStringTable.cW());
            if (table.EntryFlags[index] != 0 && table.EntryFlags[index] != 1)
                throw new InvalidDataException(EncodedStringTable.es() + index.ToString() + EncodedStringTable.cW());
            // Flag 0 means stored as-is, so both sizes must match. Flag 1 means the payload goes
            // through InflateBytes.
            if (table.EntryFlags[index] == 0 && table.StoredSizes[index] != table.RawSizes[index])
                throw new InvalidDataException(EncodedStringTable.Eq() + index.ToString() + EncodedStringTable.cW());
            // Caps the expansion ratio. With 100 stored bytes, at most 1032 * 100 + 64 = 103264
            // raw bytes are allowed.
            if (table.EntryFlags[index] == 1 && table.RawSizes[index] > 1032L * table.StoredSizes[index] + 64L)
                throw new InvalidDataException(EncodedStringTable.ER() + index.ToString() + EncodedStringTable.cW());
            pos += table.StoredSizes[index] + 16;
        }
        // The entries must fill the region exactly, with no bytes left before end.
        if (pos != end)
            throw new InvalidDataException(EncodedStringTable.Er());
        // Entry 0, or entry 1 when the padding flag is set, must have type 'H'. A table with too
        // few entries for that index also fails.
        if (count <= table.HasPadding || table.EntryTypes[table.HasPadding] != 'H')
            throw new InvalidDataException(EncodedStringTable.eT());
        return table;
    }

    /// <summary>
    /// Decrypts entry i with the fields ParseFile recorded, so perim must come from ParseFile on
    /// the same data array.
    /// </summary>
    private static byte[] DecryptEntry(byte[] data, ChunkTable perim, int i) { return DecryptChunk(data, perim.CipherSuite, perim.DerivedKey, perim.Nonce, perim.HeaderDigest, i, perim.EntryCount, perim.EntryOffsets[i], perim.PayloadOffsets[i], perim.EntryFlags[i], perim.RawSizes[i], perim.StoredSizes[i]); }

    /// <summary>
    /// Reads the metadata text: a 32-bit length at offset 8 and the text from offset 13, so at
    /// least 13 bytes are needed. A short buffer, a non-positive length or a length running past
    /// the end returns the a() fallback instead of throwing.
    /// </summary>
    private static string ReadDescription(byte[] data)
    {
        if (data == null || data.Length < 13)
            return EncodedStringTable.a();
        int length = ReadInt32(data, 8);
        if (length <= 0 || 13L + (long)length > data.Length)
            return EncodedStringTable.a();
        return CleanText(TextEncoding.GetString(data, 13, length));
    }

    /// <summary>
    /// Keeps only the text after a marker. If et() occurs, the result starts marker + 1 +
    /// CA().Length characters in; otherwise the text must start with CA(). Text with neither yields
    /// the a() fallback.
    /// </summary>
    private static string CleanText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return EncodedStringTable.a();
        int marker = text.IndexOf(EncodedStringTable.et(), StringComparison.Ordinal);
        int start;
        if (marker >= 0)
            start = marker + 1 + EncodedStringTable.CA().Length;
        else if (text.StartsWith(EncodedStringTable.CA(), StringComparison.Ordinal))
            start = EncodedStringTable.CA().Length;
        else
            return EncodedStringTable.a();
        string result = text.Substring(start);
        // A final line starting with cd() is dropped along with the newline before it.
        int lastBreak = result.LastIndexOf('\n');
        if (lastBreak >= 0 && result.Substring(lastBreak + 1).StartsWith(EncodedStringTable.cd(), StringComparison.Ordinal))
            result = result.Substring(0, lastBreak);
        // One trailing character is cut when the text ends with bL().
        if (result.EndsWith(EncodedStringTable.bL(), StringComparison.Ordinal))
            result = result.Substring(0, result.Length - 1);
        return result;
    }

    /// <summary>
    /// Compares data with a table layout of 12 bytes plus 23 per entry, in which three arrays of
    /// count 32-bit sizes begin 12 + 11 * count bytes in. If the table plus the sum of all sizes
    /// equals the array length, it throws; otherwise it returns. Example: count 2 gives tableSize
    /// 58, with the sizes starting at offset 34.
    /// </summary>
    private static void CheckTable(byte[] data, int count)
    {
        long tableSize = 12L + 23L * (long)count;
        if ((long)data.Length < tableSize) return;
        int sizesOffset = 12 + 2 * count + 4 * count + 4 * count + count;
        long total = 0L;
        for (int j = 0; j < count; j++)
            total += (long)ReadInt32(data, sizesOffset + 4 * j)
                   + (long)ReadInt32(data, sizesOffset + 4 * count + 4 * j)
                   + (long)ReadInt32(data, sizesOffset + 8 * count + 4 * j);
        // total >= 0 excludes sums that negative size values pull below zero.
        if (total >= 0L && tableSize + total == data.Length)
            throw new InvalidDataException(EncodedStringTable.eU());
    }

    /// <summary>
    /// Builds a fresh ChunkEntry at the given position with checksum and phase zero, LastIndex -1
    /// and no pending data.
    /// </summary>
    private static ChunkEntry MakeCursor(byte kind, byte tag, int firstIndex, int itemCount, int position)
    {
        ChunkEntry result = default(ChunkEntry);
        result.Kind = kind;
        result.Tag = tag;
        result.FirstIndex = firstIndex;
        result.ItemCount = itemCount;
        result.Checksum = 0u;
        result.Phase = 0;
        result.Position2 = position;
        result.LastIndex = -1;
        result.Pending = null;
        return result;
    }

    /// <summary>
    /// Authenticates one entry but keeps no plaintext. The decrypted bytes are discarded, and the
    /// only effect is the InvalidDataException on a failed tag check, which names the index and the
    /// type byte.
    /// </summary>
    private static void CheckEntry(byte[] data, byte suite, byte[] key, byte[] nonce, byte[] digest, int index, int count, int entryOffset, int payloadOffset, int length)
    {
        // The digest, record offset, index and a last-entry flag go to BuildKeyContext, and the
        // nonce comes from BuildNonce with the file nonce and index. CheckEntry and DecryptChunk
        // therefore match as long as both are given the same arguments.
        byte[] aad = BuildKeyContext(digest, data, entryOffset, index, index == count - 1);
        byte[] array = new byte[length];
        // The 16-byte tag sits immediately after the ciphertext, at payloadOffset + length.
        if (!OshCrypto.Ouvrir(suite, key, BuildNonce(nonce, index), data, payloadOffset, array, 0, length, aad, 0, aad.Length, data, payloadOffset + length))
            throw new InvalidDataException(EncodedStringTable.eu() + index.ToString() + EncodedStringTable.eV() + ((char)data[entryOffset]).ToString() + EncodedStringTable.ev());
    }

    /// <summary>
    /// Authenticates like CheckEntry but keeps the plaintext. For flag 0 it returns the plaintext
    /// directly; for flag 1 it passes it to InflateBytes with the expected raw length.
    /// </summary>
    private static byte[] DecryptChunk(byte[] data, byte suite, byte[] key, byte[] nonce, byte[] digest, int index, int count, int entryOffset, int payloadOffset, byte flags, int rawLength, int storedLength)
    {
        byte[] aad = BuildKeyContext(digest, data, entryOffset, index, index == count - 1);
        byte[] array = new byte[storedLength];
        if (!OshCrypto.Ouvrir(suite, key, BuildNonce(nonce, index), data, payloadOffset, array, 0, storedLength, aad, 0, aad.Length, data, payloadOffset + storedLength))
            throw new InvalidDataException(EncodedStringTable.eu() + index.ToString() + EncodedStringTable.eV() + ((char)data[entryOffset]).ToString() + EncodedStringTable.ev());
        if (flags == 0) return array;
        return InflateBytes(array, 0, storedLength, rawLength);
    }

    /// <summary>
    /// data holds the first loaded bytes of a stream whose total size is fullLength. When a step
    /// needs bytes past loaded, the method returns NeedMoreData with tlenDecl set to the total
    /// prefix length required, and the caller reads more and calls again from the start. Early
    /// structural problems return Invalid, and later ones throw. On Complete, entry 0 has been
    /// decrypted and passed to DecodePreview.
    /// </summary>
    private static ParseResult TryParsePreview(byte[] data, int loaded, long fullLength, out byte[] tbgra, out int toptL, out int toptH, out int tlenDecl)
    {
        tbgra = null;
        toptL = toptH = tlenDecl = 0;
        if (fullLength < 21)
            return ParseResult.Invalid;
        // The 13-byte metadata prefix is needed to learn where the binary header starts.
        if (loaded < 13)
        {
            tlenDecl = 13;
            return ParseResult.NeedMoreData;
        }
        int metaSize = ReadInt32(data, 8);
        if (metaSize < 0)
            return ParseResult.Invalid;
        // The magic follows the metadata text. Example: metaSize 100 places it at offset 113, and
        // 121 bytes must then exist in the stream and in the buffer.
        long magicPos = 13 + (long)metaSize;
        // A header that cannot fit in the whole stream is Invalid, while one that is only not
        // loaded yet asks for more.
        if (magicPos + 8L > fullLength)
            return ParseResult.Invalid;
        if (magicPos + 8L > loaded)
        {
            tlenDecl = (int)magicPos + 8;
            return ParseResult.NeedMoreData;
        }
        if (!IsOsh8MagicAt(data, (int)magicPos)) return ParseResult.Invalid;
        int pos = (int)magicPos + 4;
        if (pos + 8 > loaded)
        {
            tlenDecl = pos + 8;
            return ParseResult.NeedMoreData;
        }
        pos += 4;
        byte version = data[pos++];
        byte suite = data[pos++];
        if (version != 1)
            return ParseResult.Invalid;
        if (suite != 1 && suite != 2)
            return ParseResult.Invalid;
        int flags = ReadInt16(data, pos);
        pos += 2;
        if ((flags & -8) != 0)
            return ParseResult.Invalid;
        // A preview is only read when flag 4 is set; without it the call returns Invalid and the
        // callers report no preview.
        if ((flags & 4) == 0)
            return ParseResult.Invalid;
        long declaredLength;
        if ((flags & 2) != 0)
        {
            if (pos + 8 > loaded)
            {
                tlenDecl = pos + 8;
                return ParseResult.NeedMoreData;
            }
            declaredLength = (long)ReadUInt64(data, pos);
            pos += 8;
        }
        else
        {
            declaredLength = ReadUInt32(data, 0);
        }
        // A declared length that differs from the stream length throws rather than returning
        // Invalid.
        if (declaredLength != fullLength)
            throw new InvalidDataException(EncodedStringTable.eW() + declaredLength.ToString() + EncodedStringTable.ew() + fullLength.ToString() + EncodedStringTable.cW());
        if (pos + 12 + 2 > loaded)
        {
            tlenDecl = pos + 12 + 2;
            return ParseResult.NeedMoreData;
        }
        byte[] nonce = new byte[12];
        Buffer.BlockCopy(data, pos, nonce, 0, 12);
        pos += 12;
        int keyCount = ReadInt16(data, pos);
        pos += 2;
        int keysStart = pos;
        if (keyCount < 1)
            throw new InvalidDataException(EncodedStringTable.eX());
        // As in ParseFile, key slots are unwrapped against a hash of everything from offset 0 up
        // to the slot list, which here includes the metadata text.
        byte[] headerHash = OshCrypto.Sha256(data, 0, keysStart);
        byte[] masterKey = null;
        for (int k = 0; k < keyCount; k++)
        {
            // The slot header and its body are requested separately, so a long slot list can take
            // several NeedMoreData rounds.
            if (pos + 7 > loaded)
            {
                tlenDecl = pos + 7;
                return ParseResult.NeedMoreData;
            }
            byte keyKind = data[pos];
            uint keyInfo = ReadUInt32(data, pos + 1);
            int keyLength = ReadInt16(data, pos + 5);
            pos += 7;
            if (pos + keyLength > loaded)
            {
                tlenDecl = pos + keyLength;
                return ParseResult.NeedMoreData;
            }
            // Uses the same slot selection as ParseFile: the first slot with kind 1, length 60 and
            // top info byte 1 that unwraps successfully.
            if (masterKey == null && keyKind == 1 && keyLength == 60 && (keyInfo >> 24) == 1u)
            {
                byte[] psk = DeriveKek((int)(keyInfo & 0xFFFFFF));
                if (psk != null)
                {
                    byte[] keyNonce = new byte[12];
                    Buffer.BlockCopy(data, pos, keyNonce, 0, 12);
                    byte[] key = new byte[32];
                    if (OshCrypto.Ouvrir(suite, psk, keyNonce, data, pos + 12, key, 0, 32, headerHash, 0, headerHash.Length, data, pos + 12 + 32))
                        masterKey = key;
                }
            }
            pos += keyLength;
        }
        if (pos + 4 > loaded)
        {
            tlenDecl = pos + 4;
            return ParseResult.NeedMoreData;
        }
        int perim_c = ReadInt32(data, pos);
        pos += 4;
        int entriesStart = pos;
        // The master-key and entry-count checks run only once the count has loaded, after the
        // whole slot list is in memory.
        if (masterKey == null)
            throw new InvalidDataException(EncodedStringTable.ex());
        if (perim_c < 1)
            throw new InvalidDataException(EncodedStringTable.eY() + perim_c.ToString() + EncodedStringTable.cW());
        if (pos + 10 > loaded)
        {
            tlenDecl = pos + 10;
            return ParseResult.NeedMoreData;
        }
        int entryOffset = pos;
        byte entryType = data[pos];
        byte entryFlags = data[pos + 1];
        int perim_qy = ReadInt32(data, pos + 2);
        int storedSize = ReadInt32(data, pos + 6);
        pos += 10;
        int payloadOffset = pos;
        // The preview must be the first entry, with type byte 65. No other entry is read here.
        if (entryType != 65)
            throw new InvalidDataException(EncodedStringTable.Es() + ((char)entryType).ToString() + EncodedStringTable.Dt());
        if (perim_qy < 0 || storedSize < 0)
            throw new InvalidDataException(EncodedStringTable.ey());
        if (entryFlags != 0 && entryFlags != 1)
            throw new InvalidDataException(EncodedStringTable.eZ() + entryFlags.ToString() + EncodedStringTable.cW());
        if (entryFlags == 0 && storedSize != perim_qy)
            throw new InvalidDataException(EncodedStringTable.ez());
        if (entryFlags == 1 && (long)perim_qy > 1032 * (long)storedSize + 64)
            throw new InvalidDataException(EncodedStringTable.FA());
        // The raw preview size must lie between 8 bytes and 3 MiB + 5 = 3145733 bytes.
        long maxPreviewSize = 1024L * 1024L * 3L + 5L;
        if (perim_qy < 8 || perim_qy > maxPreviewSize)
            throw new InvalidDataException(EncodedStringTable.Fa() + perim_qy + EncodedStringTable.FB() + 8 + EncodedStringTable.Fb() + maxPreviewSize + EncodedStringTable.dn());
        // Only the first entry's ciphertext and tag need to be loaded, not the rest of the file.
        long payloadEnd = payloadOffset + (long)storedSize + 16L;
        if (payloadEnd > fullLength)
            throw new InvalidDataException(EncodedStringTable.FC() + storedSize + EncodedStringTable.Fc());
        if (payloadEnd > (long)loaded)
        {
            tlenDecl = (int)payloadEnd;
            return ParseResult.NeedMoreData;
        }
        // Computes the same digest and key as ParseFile's HeaderDigest and DerivedKey. perim_c is
        // passed as the count, so the last-entry flag is set when the file holds a single entry.
        byte[] perim_all_ad = OshCrypto.Sha256(data, 0, entriesStart);
        byte[] perim_okmPerim = OshCrypto.Hkdf(masterKey, null, EncodedStringTable.dW(), 32);
        DecodePreview(DecryptChunk(data, suite, perim_okmPerim, nonce, perim_all_ad, 0, perim_c, entryOffset, payloadOffset, entryFlags, perim_qy, storedSize), out tbgra, out toptL, out toptH);
        return ParseResult.Complete;
    }

    /// <summary>
    /// The whole file is given here, so NeedMoreData can only mean the data is shorter than its
    /// header requires, and that throws. Invalid returns false, and other parser exceptions
    /// propagate.
    /// </summary>
    public static bool LireApercu(byte[] BYTES_IN, out byte[] rgb, out int largeur, out int hauteur)
    {
        rgb = null;
        largeur = 0;
        hauteur = 0;
        if (BYTES_IN == null || BYTES_IN.Length < 21)
            return false;

        int iLen;
        ParseResult resultat = TryParsePreview(BYTES_IN, BYTES_IN.Length, BYTES_IN.Length, out rgb, out largeur, out hauteur, out iLen);
        if (resultat == ParseResult.NeedMoreData)
            throw new InvalidDataException(EncodedStringTable.FD());
        return resultat == ParseResult.Complete;
    }

    /// <summary>
    /// Reads a preview without loading the whole file. It starts with up to 4096 bytes, grows the
    /// buffer to each size TryParsePreview asks for, and makes four parse attempts. The static
    /// nb_octets_lus_apercu is reset and then counts every byte read.
    /// </summary>
    public static bool LireApercu(string chemin, out byte[] rgb, out int largeur, out int hauteur)
    {
        rgb = null;
        largeur = 0;
        hauteur = 0;
        nb_octets_lus_apercu = 0;
        if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
            return false;

        // FileShare.ReadWrite lets the file open while other handles have it open for writing.
        using (FileStream stream = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            long fullLength = stream.Length;
            if (fullLength < 21)
                return false;
            int initial = (int)Math.Min(fullLength, 4096L);
            byte[] inBuffer = new byte[initial];
            int inLoaded = ReadFully2(stream, inBuffer, 0, initial);
            nb_octets_lus_apercu = inLoaded;

            for (int attempt = 0; attempt < 4; attempt++)
            {
                int iLen;
                ParseResult res = TryParsePreview(inBuffer, inLoaded, fullLength, out rgb, out largeur, out hauteur, out iLen);
                if (res == ParseResult.Invalid) return false;
                if (res == ParseResult.Complete) return true;

                // A request that does not grow the buffer or exceeds the file size throws instead
                // of reading again.
                if (iLen <= inLoaded || iLen > fullLength)
                    throw new InvalidDataException(EncodedStringTable.FD());

                byte[] bigger = new byte[iLen];
                Buffer.BlockCopy(inBuffer, 0, bigger, 0, inLoaded);
                // Reading resumes at inLoaded so the new bytes follow the copied prefix.
                stream.Position = inLoaded;
                // The count ReadFully2 returns is added as-is, so if it falls short of iLen -
                // inLoaded, the next parse can ask again.
                int readMore = ReadFully2(stream, bigger, inLoaded, iLen - inLoaded);
                nb_octets_lus_apercu += readMore;
                inLoaded += readMore;
                inBuffer = bigger;
            }
        }

        // Reached only after four NeedMoreData results.
        throw new InvalidDataException(EncodedStringTable.Fd());
    }

    /// <summary>
    /// Fills infos from the metadata text first, so a failed header check still returns what
    /// ParseInfos found, and ParseInfos gives a blank object for null. The header check is
    /// ParseOshHeader with the code GetKeyCode returns for CLE. An InvalidDataException or a
    /// NeedMoreData result ends up in infos.erreur and returns false.
    /// </summary>
    public static bool Infos_rapides(byte[] BYTES_IN, cle_enum CLE, out osh8_infos infos)
    {
        infos = ParseInfos(BYTES_IN);

        if (BYTES_IN == null || BYTES_IN.Length < 21)
            return false;

        try
        {
            int iLen;
            ParseResult resultat = ParseOshHeader(BYTES_IN, BYTES_IN.Length, BYTES_IN.Length,
                           GetKeyCode(CLE), infos, out iLen);
            if (resultat == ParseResult.NeedMoreData)
            {
                infos.erreur = EncodedStringTable.FE();
                return false;
            }
            return resultat == ParseResult.Complete;
        }
        catch (InvalidDataException ex)
        {
            infos.erreur = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads up to 4096 bytes, parses the metadata, then calls ParseOshHeader up to six times,
    /// enlarging the buffer between calls. nb_octets_lus_apercu counts all bytes read. Header-parse
    /// exceptions go into infos.erreur; file-access exceptions propagate.
    /// </summary>
    public static bool Infos_rapides(string chemin, cle_enum CLE, out osh8_infos infos)
    {
        infos = null;
        nb_octets_lus_apercu = 0;

        if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
        {
            infos = new osh8_infos();
            infos.erreur = EncodedStringTable.Fe();
            return false;
        }

        using (FileStream stream = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            long fullLength = stream.Length;
            int initial = (int)Math.Min(fullLength, 4096L);
            byte[] buffer = new byte[initial];
            int loaded = ReadFully2(stream, buffer, 0, initial);
            nb_octets_lus_apercu = loaded;
            // infos comes from this first block, so even files under 21 bytes return their
            // metadata fields along with false.
            infos = ParseInfos(buffer);

            if (fullLength < 21)
                return false;

            short cleU16 = GetKeyCode(CLE);

            for (int attempt = 0; attempt < 6; attempt++)
            {
                int iLen;
                ParseResult resultat;
                try
                {
                    resultat = ParseOshHeader(buffer, loaded, fullLength, cleU16, infos, out iLen);
                }
                catch (InvalidDataException ex)
                {
                    infos.erreur = ex.Message;
                    return false;
                }

                if (resultat == ParseResult.NeedMoreData)
                {
                    // Forcing at least one extra byte makes every NeedMoreData round read
                    // something even when iLen is not beyond loaded.
                    iLen = Math.Max(iLen, loaded + 1);
                    if (iLen > fullLength)
                    {
                        infos.erreur = EncodedStringTable.FE();
                        return false;
                    }
                    byte[] bigger = new byte[iLen];
                    Buffer.BlockCopy(buffer, 0, bigger, 0, loaded);
                    stream.Position = loaded;
                    int readMore = ReadFully2(stream, bigger, loaded, iLen - loaded);
                    nb_octets_lus_apercu += readMore;
                    loaded += readMore;
                    buffer = bigger;
                    // Metadata is reparsed only while no version has been found, as happens when
                    // the text block was longer than the earlier buffer.
                    if (infos.versionOsh <= 0)
                        infos = ParseInfos(buffer);
                    continue;
                }
                if (resultat == ParseResult.Invalid)
                {
                    // If no version was found yet and the file has more bytes, the buffer grows to
                    // four times loaded (capped at the file size) and parsing retries. Example:
                    // 4096 bytes loaded from a 10000-byte file grows to 10000.
                    if (infos.versionOsh <= 0 && loaded < fullLength)
                    {
                        byte[] expand = new byte[(int)Math.Min(fullLength, (long)loaded * 4)];
                        Buffer.BlockCopy(buffer, 0, expand, 0, loaded);
                        stream.Position = loaded;
                        int readMore = ReadFully2(stream, expand, loaded, expand.Length - loaded);
                        nb_octets_lus_apercu += readMore;
                        loaded += readMore;
                        buffer = expand;
                        infos = ParseInfos(buffer);
                        continue;
                    }
                    return false;
                }
                return true;
            }

            // Reached after six rounds that each asked for more data or grew the buffer.
            infos.erreur = EncodedStringTable.FF();
            return false;
        }
    }

    /// <summary>
    /// Reads the metadata text at offset 13, whose length is the 32-bit value at offset 8, into a
    /// new osh8_infos. A short or inconsistent buffer returns a blank object. Any exception during
    /// parsing returns the object with whatever fields were already set.
    /// </summary>
    private static osh8_infos ParseInfos(byte[] BYTES_IN)
    {
        osh8_infos outinfos8 = new osh8_infos();
        if (BYTES_IN == null || BYTES_IN.Length < 13)
            return outinfos8;

        try
        {
            int metaSize = ReadInt32(BYTES_IN, 8);
            if (metaSize < 0 || 13L + metaSize > BYTES_IN.Length)
                return outinfos8;

            string meta_brut = TextEncoding.GetString(BYTES_IN, 13, metaSize);
            ParseHeaderText(meta_brut,
                           out string application, out string source_meta, out string side, out int version_osh_int,
                           out DateTime creationTime, out string texte_libre);
            outinfos8.versionOsh = version_osh_int;
            outinfos8.appName = application;
            outinfos8.date = creationTime;
            outinfos8.side = side;

            // The 32-bit value at offset 4 is taken as the shape count, with 0 treated as 1. The
            // four per-shape arrays are sized from it.
            int nbShapesOut = (int)ReadUInt32(BYTES_IN, 4);
            if (nbShapesOut == 0) nbShapesOut = 1;

            outinfos8.nbFormes = nbShapesOut;
            outinfos8.genres = new byte[nbShapesOut];
            outinfos8.noms = new string[nbShapesOut];
            outinfos8.types = new string[nbShapesOut];
            outinfos8.verrous = new cle_enum[nbShapesOut];

            cle_enum cleExt = cle_enum.None;
            // Finds the first line whose trimmed key before '=' equals by(). The first word of its
            // value is parsed as a cle_enum, ignoring case and falling back to None, and that
            // value is copied to every shape.
            foreach (string line in meta_brut.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.Substring(0, eq).Trim() != EncodedStringTable.by()) continue;
                string v = line.Substring(eq + 1).Trim();
                int sp = v.IndexOf(' ');
                if (sp > 0) v = v.Substring(0, sp);
                try
                {
                    cleExt = (cle_enum)Enum.Parse(typeof(cle_enum), v, true);
                }
                catch (Exception)
                {
                    cleExt = cle_enum.None;
                }
                break;
            }
            for (int k = 0; k < nbShapesOut; k++)
                outinfos8.verrous[k] = cleExt;

            // Only shape 0 gets a type, taken from the metadata source field.
            if (!string.IsNullOrEmpty(source_meta))
                outinfos8.types[0] = source_meta;

            // The free text is kept only for versions below 8.
            if (version_osh_int < 8)
                outinfos8.texteLibre = texte_libre;

            if (version_osh_int >= 8 && ParseTrailingInteger(meta_brut) > 0)
                outinfos8.nbFormes = nbShapesOut;
        }
        catch (Exception) {}

        return outinfos8;
    }
}

/*
 * Validates and decrypts an OSH8 envelope held in a byte array, then turns its sections into
 * per-object mesh arrays (vertices, triangles, colors, UVs, textures, names, named points) plus
 * metadata. One forward pass reads the fixed envelope header, the nonce base and the recipient
 * list, from which a 32-byte content key is unwrapped. It then reads the section table and
 * decrypts the application header, whose per-object counts are used to check the layout of every
 * remaining section. Those sections are decrypted in parallel through ParseState or sequentially,
 * and a recorded error in any of them aborts the parse. Regular objects are decoded by
 * DecodeSections, while objects flagged as sliced are parsed into infos.slicedDataEntries and
 * removed from the returned arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public static partial class MeshCodec
{
    /// <summary>
    /// Returns the key looked up from the first object's key code, and keyMatches reports whether
    /// keyCode selects that first object; every out array is indexed by object and, when sliced
    /// objects exist, holds only the non-sliced ones.
    /// </summary>
    private static cle_enum ParseOshFile(ref byte[] data, int offset, int expectedObjectCount, short keyCode, bool decodeOption, out Vector3[][] vertices, out int[][] triangles, out Color[][] colors, out Dictionary<string, Vector3>[] namedPoints, out Vector2[][] uvs, out byte[][] textures, out int[] textureWidths, out int[] textureHeights, out string[] names, out string description, out osh_instance[] instances, out bool keyMatches)
    {
        ParseState state = new ParseState();
        instances = null;
        description = "";
        var octets = data;
        int pos = offset;
        // The smallest valid prefix is 8 bytes: a 4-byte magic, a version byte, a cipher-suite
        // byte and 16-bit flags.
        if (pos < 0 || pos + 4L + 1 + 1 + 2 > octets.Length) throw new InvalidDataException("OSH8 : attachement tronqué.");
        if (octets[pos] != 'O' || octets[pos + 1] != 'S' || octets[pos + 2] != 'H' || octets[pos + 3] != '8') throw new InvalidDataException("OSH8 : signature magique absente.");
        pos += 4;
        byte versionEnveloppe = octets[pos++];
        if (versionEnveloppe != 1) throw new InvalidDataException("OSH8 : version d'enveloppe " + versionEnveloppe + " non supportée.");
        state.CipherSuite = octets[pos++];
        if (state.CipherSuite != 1 && state.CipherSuite != 2) throw new InvalidDataException("OSH8 : suite cryptographique " + state.CipherSuite + " inconnue.");
        // Only flag bits 0 to 2 are allowed: bit 0 marks a signed trailer, bit 1 an explicit
        // 64-bit length and bit 2 a preview section, so 0x0005 means signed with preview and
        // 0x0008 is rejected.
        int flags = ReadInt16(octets, pos); pos += 2;
        if ((flags & (~7)) != 0) throw new InvalidDataException("OSH8 : drapeaux réservés non nuls 0x" + flags.ToString("X4"));
        bool signed = (flags & 1) != 0;
        osh8_infos infos = new osh8_infos();
        infos.versionEnveloppe = versionEnveloppe; infos.suite = state.CipherSuite;
        infos.signature = signed ? signature_etat.non_verifiee : signature_etat.absente;
        infos_osh8 = infos;
        bool hasPreview = (flags & 4) != 0;
        infos.apercu = hasPreview;
        // With a preview, section 0 is the preview and section 1 the application header, so
        // SectionBase is 2; without one, the header is section 0 and SectionBase is 1.
        int headerIndex = hasPreview ? 1 : 0; state.SectionBase = headerIndex + 1;
        long declaredLength;
        // Flag bit 1 means an 8-byte length follows the flags; otherwise the length is taken as a
        // 32-bit value read at buffer offset 0.
        if ((flags & 2) != 0)
        {
            if (pos + 8L > octets.Length) throw new InvalidDataException("OSH8 : longueur d'enveloppe manquante (drapeau estime).");
            declaredLength = (long)ReadUInt64(octets, pos); pos += 8;
        }
        else
        {
            declaredLength = ReadUInt32(octets, 0);
        }
        // The declared length must equal the whole array, so the envelope has to occupy the buffer
        // exactly, with nothing before or after it.
        if (declaredLength != octets.Length) throw new InvalidDataException("OSH8 : longueur d'enveloppe " + declaredLength + " differente du fichier (" + octets.Length + " octets).");
        // The check covers the 12-byte nonce base and the 16-bit recipient count that follows it.
        if (pos + 12L + 2 > octets.Length) throw new InvalidDataException("OSH8 : base de nonces absente.");
        state.NonceBase = new byte[12]; Buffer.BlockCopy(octets, pos, state.NonceBase, 0, 12); pos += 12;
        int recipientCount = ReadInt16(octets, pos); pos += 2;
        int recipientsEnd = pos;
        if (recipientCount < 1) throw new InvalidDataException("OSH8 : aucun destinataire.");
        // This hash covers everything up to the recipient count and is used as associated data for
        // each key unwrap, so changing any earlier header byte makes every unwrap fail
        // authentication.
        byte[] headerHash = OshCrypto.Sha256(octets, 0, recipientsEnd);
        byte[] contentKey = null; bool unwrapFailed = false; var failures = new List<string>();
        // Each recipient entry has 7 fixed bytes (type, 32-bit id, 16-bit blob length) followed by
        // its blob, and the loop keeps walking after a key is found so that pos ends past all
        // entries.
        for (int i = 0; i < recipientCount; i++)
        {
            if (pos + 7L > octets.Length) throw new InvalidDataException("OSH8 : destinataire " + i + " tronqué.");
            byte recipientType = octets[pos]; uint recipientId = ReadUInt32(octets, pos + 1); int blobLength = ReadInt16(octets, pos + 5);
            pos += 7;
            if ((long)pos + blobLength > octets.Length) throw new InvalidDataException("OSH8 : blob du destinataire " + i + " tronqué.");
            // Only type-1 recipients with a 60-byte blob are opened: a 12-byte nonce, a 32-byte
            // wrapped key at pos+12 and 16 more bytes passed from pos+44 (12 + 32 + 16 = 60).
            if (contentKey == null && recipientType == 1 && blobLength == 60)
            {
                // The id's top byte must be 1 and its low 24 bits select the key passed to
                // DeriveKek, so 0x01000007 gives keyId 7.
                int keyId = (int)recipientId & 0xFFFFFF;
                if ((recipientId >> 24) != 1) { failures.Add("identifiant sur un autre octet que 1"); }
                else
                {
                    byte[] kek = DeriveKek(keyId);
                    if (kek == null) { failures.Add("identifiant " + keyId + " non reconnu"); }
                    else
                    {
                        byte[] nonce = new byte[12]; Buffer.BlockCopy(octets, pos, nonce, 0, 12);
                        byte[] unwrapped = new byte[32];
                        // A false result means authentication failed with a recognised key;
                        // unwrapFailed records this so that the error at the missing-key check can
                        // tell a wrong key apart from having no usable recipient.
                        if (OshCrypto.Ouvrir(state.CipherSuite, kek, nonce, octets, pos + 12, unwrapped, 0, 32, headerHash, 0, headerHash.Length, octets, pos + 12 + 32)) { contentKey = unwrapped; }
                        else { failures.Add("identifiant " + keyId + " mal résolu"); unwrapFailed = true; }
                    }
                }
            }
            else if (contentKey == null) { failures.Add("destinataire de type " + recipientType + " illisible sans PKI"); }
            pos += blobLength;
        }
        if (pos + 4L > octets.Length) throw new InvalidDataException("OSH8 : en-tête de charge utile tronqué.");
        state.SectionCount = ReadInt32(octets, pos); pos += 4;
        // payloadStart marks the end of the envelope header; the payload header hash computed
        // later covers bytes 0 up to this point.
        int payloadStart = pos;
        // The failures list collects one reason per skipped or failed recipient and is joined into
        // whichever of the two messages applies.
        if (contentKey == null) { if (unwrapFailed) throw new InvalidDataException("OSH8 : clé de contenu introuvable (" + string.Join(", ", failures.ToArray()) + ")."); throw new InvalidDataException("OSH8 : gabarit absent et aucun destinataire compatible (" + string.Join(", ", failures.ToArray()) + ") ; SIGSRV-311 pour l'accès à la PKI."); }
        if (state.SectionCount < 1) throw new InvalidDataException("OSH8 : charge utile vide (" + state.SectionCount + ").");
        int payloadEnd = octets.Length;
        // A signed envelope ends with a trailer made of the signature bytes followed by a type
        // byte, a 32-bit id and a 16-bit signature length, so payloadEnd = length − 7 −
        // signatureLength; a 64-byte signature removes 71 bytes. Here the trailer fields are only
        // recorded in infos, and no signature check is made.
        if (signed)
        {
            if (octets.Length < pos + 5 + 2) throw new InvalidDataException("OSH8 : enveloppe de signature tronquée.");
            int signatureLength = ReadInt16(octets, octets.Length - 2);
            infos.signatureIdentifiant = ReadUInt32(octets, octets.Length - 6);
            infos.signatureType = octets[octets.Length - 7];
            payloadEnd = octets.Length - 1 - 2 - signatureLength - 4;
            if (payloadEnd < pos) throw new InvalidDataException("OSH8 : enveloppe de signature déborde le blob.");
        }
        // Every section needs at least 26 bytes (a 10-byte header plus a 16-byte tag), so a
        // 1000-byte payload can hold at most 38 sections; this bound is checked before any
        // per-section array is allocated.
        if (state.SectionCount * 26L > (long)payloadEnd - pos) throw new InvalidDataException("OSH8 : nombre de sections incompatible avec la taille de l'attachement.");
        state.PayloadHeaderHash = OshCrypto.Sha256(octets, 0, payloadStart);
        // The working content key is a 32-byte HKDF derivation from the unwrapped key, with no
        // salt and a fixed info label, so the unwrapped key is never used directly on sections.
        state.ContentKey = OshCrypto.Hkdf(contentKey, null, TextEncoding.GetBytes("SIGSRV-OSH8-2026-v1\0CONTENU\0"), 32);
        byte[] kinds = new byte[state.SectionCount];
        state.Encodings = new byte[state.SectionCount]; state.RawLengths = new int[state.SectionCount]; state.StoredLengths = new int[state.SectionCount]; state.HeaderOffsets = new int[state.SectionCount]; state.DataOffsets = new int[state.SectionCount];
        // Each section header holds a kind byte, an encoding byte, a raw length and a stored
        // length, and is followed by the stored bytes and a 16-byte tag; the offsets are kept so
        // that sections can be decrypted later in any order.
        for (int i = 0; i < state.SectionCount; i++)
        {
            if (pos + 10L > payloadEnd) throw new InvalidDataException("OSH8 : en-tête de section " + i + " tronqué.");
            state.HeaderOffsets[i] = pos;
            kinds[i] = octets[pos]; state.Encodings[i] = octets[pos + 1]; state.RawLengths[i] = ReadInt32(octets, pos + 2); state.StoredLengths[i] = ReadInt32(octets, pos + 6);
            pos += 10; state.DataOffsets[i] = pos;
            if (state.RawLengths[i] < 0 || state.StoredLengths[i] < 0) throw new InvalidDataException("OSH8 : section " + i + " aux longueurs négatives.");
            if ((long)pos + state.StoredLengths[i] + 16L > payloadEnd) throw new InvalidDataException("OSH8 : section " + i + " tronquée.");
            if (state.Encodings[i] != 0 && state.Encodings[i] != 1) throw new InvalidDataException("OSH8 : méthode d'encodage " + state.Encodings[i] + " inconnue à la section " + i + ".");
            if (state.Encodings[i] == 0 && state.StoredLengths[i] != state.RawLengths[i]) throw new InvalidDataException("OSH8 : section " + i + " en claire aux longueurs discordantes.");
            // Encoding 1 is compressed, and its raw length is capped at 1032 × stored + 64, so a
            // 100-byte stored section may declare at most 103264 raw bytes.
            if (state.Encodings[i] == 1 && state.RawLengths[i] > 1032L * state.StoredLengths[i] + 64L) throw new InvalidDataException("OSH8 : section " + i + " en SLZMA déclare une taille invraisemblable.");
            pos += state.StoredLengths[i] + 16;
        }
        // The sections must end exactly at payloadEnd, so any gap before the signature trailer is
        // rejected.
        if (pos != payloadEnd) throw new InvalidDataException("OSH8 : octets superflus en fin de charge utile.");
        if (state.SectionCount <= headerIndex) throw new InvalidDataException("OSH8 : jeu de sections insuffisant.");
        if (hasPreview && kinds[0] != 'A') throw new InvalidDataException("OSH8 : première section non-fantôme de (" + ((char)kinds[0]).ToString() + ") (vue d'aperçu uniquement).");
        if (kinds[headerIndex] != 'H') throw new InvalidDataException("OSH8 : première section applicative (" + headerIndex + ") n'est pas un empreinte.");
        // The preview section is only authenticated here, never decoded.
        if (hasPreview) CheckEntry(octets, state.CipherSuite, state.ContentKey, state.NonceBase, state.PayloadHeaderHash, 0, state.SectionCount, state.HeaderOffsets[0], state.DataOffsets[0], state.StoredLengths[0]);
        // The application header is decrypted before any other section because its counts drive
        // all of the remaining layout checks.
        byte[] header = DecryptChunk(octets, state.CipherSuite, state.ContentKey, state.NonceBase, state.PayloadHeaderHash, headerIndex, state.SectionCount, state.HeaderOffsets[headerIndex], state.DataOffsets[headerIndex], state.Encodings[headerIndex], state.RawLengths[headerIndex], state.StoredLengths[headerIndex]);
        // The header layout is: byte 0 view type (0 to 2), byte 1 UV kind, byte 2 atlas count,
        // byte 3 delta mask, an int32 object count at 4 and an int32 shared-section count at 8.
        if (header.Length < 12) throw new InvalidDataException("OSH8 : entête applicative tronquée.");
        byte viewtype = header[0];
        if (viewtype > 2) throw new InvalidDataException("OSH8 : type de vue " + viewtype + " reservé non supporté.");
        byte uvKind = header[1];
        int uvAtlasCount = header[2];
        state.DeltaMask = header[3];
        // The delta mask has four bits, one for each value of a kind-119 section's Index & 3, and
        // view type 0 must leave it zero.
        if (state.DeltaMask > 15 || (viewtype == 0 && state.DeltaMask != 0)) throw new InvalidDataException("OSH8 : mappage matériau incohérent avec le type de vue.");
        int objets = ReadInt32(header, 4);
        int sharedSectionCount = ReadInt32(header, 8);
        // The object count must match what the caller expects, and at least one object is
        // required.
        if (objets < 1 || objets != expectedObjectCount) throw new InvalidDataException("OSH8 : cet attachement est un emballage de supplément multipack (instances fusionnées), non un panneau unique.");
        if (uvKind != 0 && uvKind != 1) throw new InvalidDataException("OSH8 : encodage d'UV " + uvKind + " non supporté.");
        bool widext = uvKind == 1;
        if (widext && uvAtlasCount < 1) throw new InvalidDataException("OSH8 : atlas d'UV élargies vide.");
        if (!widext && uvAtlasCount != 0) throw new InvalidDataException("OSH8 : atlas d'UV présent sur un encodage direct.");
        // Each object takes 24 bytes in the table that follows the 12-byte header fields, so the
        // header must be at least 12 + 24 × objets bytes long.
        if (sharedSectionCount < 0 || header.Length < 12L + 24L * objets) { CheckTable(header, objets); throw new InvalidDataException("OSH8 : entête applicative tronquée."); }
        // The table is stored column by column: 2-byte key codes, three columns of 4 bytes, one of
        // 1 byte, three more of 4 bytes, then a 1-byte column, after which the variable-length
        // bytes start at oFlags. With 2 objects the columns start at 12, 16, 24, 32, 34, 42, 50
        // and 58, and oFlags is 60.
        int oLegs = 12, oUvcnt = oLegs + 2 * objets, oVcx = oUvcnt + 4 * objets, oVcm = oVcx + 4 * objets, oTcnt = oVcm + objets, oTcm = oTcnt + 4 * objets, oIcm = oTcm + 4 * objets, oMat = oIcm + 4 * objets, oFlags = oMat + objets;
        byte[] corriges = new byte[objets];
        vertices = new Vector3[objets][]; triangles = new int[objets][]; colors = new Color[objets][]; namedPoints = new Dictionary<string, Vector3>[objets]; uvs = new Vector2[objets][]; textures = new byte[objets][]; textureWidths = new int[objets]; textureHeights = new int[objets]; names = new string[objets];
        var keyCodes = new short[objets]; var wanted = new bool[objets];
        var vcxTab = new int[objets]; var vcmTab = new int[objets]; var tcTab = new int[objets]; var oVFirstTab = new int[objets];
        short defaultKey = GetDefaultKeyCode();
        long vtotalMax = 0; long sectionTotal = 0; var nameLengths = new int[objets]; var descriptionLengths = new int[objets];
        var pointMapLengths = new int[objets]; long extSum = 0;
        for (int i = 0; i < objets; i++)
        {
            keyCodes[i] = (short)ReadInt16(header, oLegs + 2 * i);
            vcxTab[i] = ReadInt32(header, oUvcnt + 4 * i);
            vcmTab[i] = ReadInt32(header, oVcx + 4 * i);
            tcTab[i] = header[oVcm + i];
            nameLengths[i] = ReadInt32(header, oTcnt + 4 * i);
            descriptionLengths[i] = ReadInt32(header, oTcm + 4 * i);
            pointMapLengths[i] = ReadInt32(header, oIcm + 4 * i);
            corriges[i] = header[oMat + i];
            if (corriges[i] != 0 && corriges[i] != 1) throw new InvalidDataException("OSH8 : mappage matériau " + corriges[i] + " non supporté (instance " + i + ").");
            if (nameLengths[i] < 0 || descriptionLengths[i] < 0 || pointMapLengths[i] < 0) throw new InvalidDataException("OSH8 : compteurs d'octets de secondaires négatifs.");
            extSum += nameLengths[i]; extSum += descriptionLengths[i]; extSum += pointMapLengths[i];
            if (vcxTab[i] < 0 || vcmTab[i] < 0) throw new InvalidDataException("OSH8 : compteurs d'indice de couleur / de jambe négatifs.");
            // vcxTab[i] is bounded by the buffer size (16 × count ≤ 1032 × length) so that a
            // forged count cannot drive huge allocations.
            if (vcxTab[i] * 16L > 1032L * octets.Length) throw new InvalidDataException("OSH8 : compteur de couleurs invraisemblable.");
            if (corriges[i] == 0) vtotalMax += vcxTab[i];
            sectionTotal += tcTab[i];
            // An object is wanted when keyCode equals its own key code or the default key code,
            // and the default selects every object.
            wanted[i] = keyCode == keyCodes[i] || keyCode == defaultKey;
        }
        // 178956970 × 12 is 2147483640, just under int.MaxValue, so twelve bytes per counted
        // vertex still fit in an int-sized buffer.
        if (vtotalMax > 178956970) throw new InvalidDataException("OSH8 : total de sommets invraisemblable.");
        // The header must consist of exactly the table plus all name, description and point-map
        // bytes; a 4-byte surplus gets its own hint in the message.
        long expectedLength = oFlags + extSum;
        if (header.Length != expectedLength)
        {
            CheckTable(header, objets);
            throw new InvalidDataException("OSH8 : taille de la charge utile (" + header.Length + ") différente des compteurs (" + expectedLength + (header.Length == expectedLength + 4 ? ", traçabilité en queue" : "") + ").");
        }
        infos.texteLibre = ReadDescription(data);
        // The per-object section counts, the shared sections and SectionBase must add up to the
        // total. For example, no preview (base 1), two objects with 3 sections each and 1 shared
        // section give 8 sections.
        if (sectionTotal + sharedSectionCount + state.SectionBase != state.SectionCount) throw new InvalidDataException("OSH8 : total d'UV élargies / atlas / traçabilité incohérent avec " + (sectionTotal + sharedSectionCount) + " au lieu de " + (state.SectionCount - state.SectionBase) + ".");
        var leg = GetKeyFromCode(keyCodes[0]);
        keyMatches = wanted[0];
        // Entry n stands for section n + SectionBase, so the header and any preview are not
        // included in entries.
        var entries = new ChunkEntry[state.SectionCount - state.SectionBase];
        int next = 0; int slicedCount = 0;
        // Each object's tcTab[i] sections are contiguous and in object order, and oVFirstTab[i]
        // records where they start in entries.
        for (int i = 0; i < objets; i++)
        {
            oVFirstTab[i] = next;
            // A sliced object must hold exactly one kind-71 and one kind-77 section and at most
            // one kind-75 section; kind 77 must be at least 9 bytes longer than the object's
            // vcxTab count.
            if (corriges[i] == 1)
            {
                slicedCount++;
                int textCount = 0, mapCount = 0, maskCount = 0;
                for (int b = 0; b < tcTab[i]; b++)
                {
                    int s = next + state.SectionBase;
                    entries[next] = MakeCursor(kinds[s], state.Encodings[s], state.RawLengths[s], state.StoredLengths[s], i);
                    if (kinds[s] == 71) { textCount++; if (state.RawLengths[s] < 5) throw new InvalidDataException("OSH8 : texte externe minuscule."); }
                    else if (kinds[s] == 77) { mapCount++; if (state.RawLengths[s] < 9L + vcxTab[i]) throw new InvalidDataException("OSH8 : obiadr externe trop court."); }
                    else if (kinds[s] == 75) { maskCount++; }
                    else throw new InvalidDataException("OSH8 : section " + (char)kinds[s] + " inconnue sur un secondaire externe.");
                    next++;
                }
                if (textCount != 1 || mapCount != 1 || maskCount > 1) throw new InvalidDataException("OSH8 : comptage de textes / occultations secondaire externe invalide.");
                if (vcmTab[i] > vcxTab[i]) throw new InvalidDataException("OSH8 : jambe en commun externe en dehors des sommets.");
            }
            else
            {
                int vCount = 0, iCount = 0, fanCount = 0, jCount = 0, cCount = 0, dCount = 0, quantCount = 0, normalCount = 0, jusCount = 0, jusLength = -1, xCount = 0;
                long jLength = 0;
                for (int b = 0; b < tcTab[i]; b++)
                {
                    int s = next + state.SectionBase;
                    entries[next] = MakeCursor(kinds[s], state.Encodings[s], state.RawLengths[s], state.StoredLengths[s], i);
                    byte kind = kinds[s];
                    // Kind 81 must lie between 40 + 6 and 40 + 9 bytes per counted vertex, so 100
                    // vertices allow 640 to 940 bytes.
                    if (kind == 81) { quantCount++; infos.sommetsQuantifies = true; if (state.RawLengths[s] < 40 + 6L * vcxTab[i] || state.RawLengths[s] > 40 + 9L * vcxTab[i]) throw new InvalidDataException("OSH8 : section uvqua d'instance zero au-dela du format."); }
                    if (kind == 85) normalCount++;
                    if (kind == 88) xCount++;
                    // Kind-117 sections are only allowed on view type 2; they are numbered in
                    // order through Index and must all share one raw length.
                    if (kind == 117) { if (viewtype < 2) throw new InvalidDataException("OSH8 : section de Jus present sur une vue non robuste."); entries[next].Index = jusCount++; if (jusLength < 0) jusLength = state.RawLengths[s]; if (state.RawLengths[s] != jusLength || state.RawLengths[s] > 268435455) throw new InvalidDataException("OSH8 : Jus aux longueurs incoherentes ; types(?)."); }
                    if (kind == 86) vCount++;
                    if (kind == 73) iCount++;
                    if (kind == 67) cCount++;
                    if (kind == 68) dCount++;
                    // Kind-119 sections get an ordinal in Index, which later selects their
                    // delta-mask bit.
                    if (kind == 119) { entries[next].Index = fanCount; fanCount++; }
                    if (kind == 74) { jCount++; jLength += state.RawLengths[s]; }
                    bool csi = kind == 86 || kind == 73 || kind == 119 || kind == 74 || kind == 81;
                    if (widext && csi) throw new InvalidDataException("OSH8 : section d'UV monolithique sur un encodage d'éventail.");
                    // Kind 86 takes 12 bytes per counted vertex, so 100 vertices require exactly
                    // 1200 raw bytes.
                    if (kind == 86 && vcxTab[i] * 12L != state.RawLengths[s]) throw new InvalidDataException("OSH8 : section S2 de longueur incohérente à l'instance " + i + ".");
                    if (kind == 73 && (long)vcmTab[i] > state.RawLengths[s]) throw new InvalidDataException("OSH8 : section F2 plus courte que les jambes communes à l'instance " + i + ".");
                    if (kind == 119 && state.RawLengths[s] != vcxTab[i]) throw new InvalidDataException("OSH8 : éventail en dehors de la base à l'instance " + i + ".");
                    if (kind == 74 && state.RawLengths[s] < 8) throw new InvalidDataException("OSH8 : section par-sommet de taille invalide.");
                    next++;
                }
                // With direct UVs, exactly one combination is accepted: plain (one 86 and one 73),
                // fanned (twelve 119 and at least one 74) or quantized (one 81 and at least one
                // 74). With widened UVs these kinds are already banned and come from the shared
                // legend instead.
                if (!widext)
                {
                    bool plain = vCount == 1 && iCount == 1 && fanCount == 0 && jCount == 0 && quantCount == 0;
                    bool fanned = vCount == 0 && iCount == 0 && fanCount == 12 && jCount >= 1 && quantCount == 0;
                    bool quantized = vCount == 0 && iCount == 0 && fanCount == 0 && jCount >= 1 && quantCount == 1;
                    if (!plain && !fanned && !quantized) throw new InvalidDataException("OSH8 : placage d'UV incomplet (combinaison de sections inconnue).");
                    fanned |= quantized;
                    // For fanned and quantized layouts, the vcmTab count must not exceed the total
                    // bytes of the object's kind-74 sections.
                    if (fanned && vcmTab[i] > jLength) throw new InvalidDataException("OSH8 : jambe en commun des UV en dehors des sommets.");
                }
                if (cCount + dCount > 1) throw new InvalidDataException("OSH8 : comptage des sections xanimsh/operation invalide.");
                // There is at most one kind-85 section, and kind-117 sections are either absent or
                // exactly eight with no kind 85.
                if (normalCount > 1 || (jusCount != 0 && (jusCount != 8 || normalCount != 0))) throw new InvalidDataException("OSH8 : comptage de normales / Jus invalide.");
                if (xCount > 1) throw new InvalidDataException("OSH8 : comptage de Catmull/signature invalide.");
            }
        }
        int[] legendIndices = null;
        int[] atlasIndices = null; bool arrondieEffective = false;
        // Widened UVs add, after all object sections, 12 legend sections of one kind (118 or 119),
        // each vtotalMax bytes long, then uvAtlasCount atlas sections that are all 105 or all 106;
        // kind 106 sets arrondieEffective.
        if (widext)
        {
            byte tuvLeg = 0;
            legendIndices = new int[12];
            for (int x0 = 0; x0 < 12; x0++)
            {
                if (next >= entries.Length) throw new InvalidDataException("OSH8 : section d'UV élargies légende manquante.");
                int s = next + state.SectionBase;
                if (x0 == 0) tuvLeg = kinds[s];
                if ((kinds[s] != 118 && kinds[s] != 119) || kinds[s] != tuvLeg) throw new InvalidDataException("OSH8 : section d'UV élargies légende manquante.");
                if (state.RawLengths[s] != (int)vtotalMax) throw new InvalidDataException("OSH8 : légende d'UV élargies aux longueurs incohérentes.");
                entries[next] = MakeCursor(kinds[s], state.Encodings[s], state.RawLengths[s], state.StoredLengths[s], -1);
                if (kinds[s] == 119) { entries[next].Index = x0; }
                legendIndices[x0] = next; next++;
            }
            atlasIndices = new int[uvAtlasCount];
            for (int a1 = 0; a1 < uvAtlasCount; a1++)
            {
                if (next >= entries.Length) throw new InvalidDataException("OSH8 : atlas d'UV élargies manquant.");
                int s = next + state.SectionBase;
                if (a1 == 0) arrondieEffective = kinds[s] == 106;
                if ((kinds[s] != 105 && kinds[s] != 106) || (kinds[s] == 106) != arrondieEffective) throw new InvalidDataException("OSH8 : atlas d'UV élargies manquant.");
                long sommets = 0;
                // ClampCount gives the range of objects served by atlas a1, and the atlas must be
                // at least as long as the sum of their vcmTab counts.
                for (int i = ClampCount(objets, uvAtlasCount, a1); i < ClampCount(objets, uvAtlasCount, a1 + 1); i++) sommets += vcmTab[i];
                if (sommets > state.RawLengths[s]) throw new InvalidDataException("OSH8 : atlas d'UV élargies trop court pour ses sommets.");
                entries[next] = MakeCursor(kinds[s], state.Encodings[s], state.RawLengths[s], state.StoredLengths[s], -1);
                atlasIndices[a1] = next; next++;
            }
        }
        // At most one trailing kind-80 section may follow, and any section left after it is
        // rejected.
        int tracIdx = -1;
        if (next < entries.Length)
        {
            int s = next + state.SectionBase;
            if (kinds[s] != 80) throw new InvalidDataException("OSH8 : section de traçabilité (P) attendue, '" + ((char)kinds[s]).ToString() + "' trouvée.");
            entries[next] = MakeCursor(kinds[s], state.Encodings[s], state.RawLengths[s], state.StoredLengths[s], -1);
            tracIdx = next; next++;
        }
        if (next != entries.Length) throw new InvalidDataException("OSH8 : section surnuméraire inconnue.");
        state.Wanted = new bool[entries.Length];
        // Shared sections (Instance −1) are decrypted only when the first object is wanted.
        for (int i = 0; i < entries.Length; i++) state.Wanted[i] = entries[i].Instance >= 0 ? wanted[entries[i].Instance] : wanted[0];
        state.Errors = new string[entries.Length]; state.Entries = entries; state.Data = octets;
        // Both paths store failures in state.Errors instead of throwing, so the lowest-numbered
        // failing section is reported the same way whichever path ran.
        if (_v7SectionsParallel && entries.Length > 1)
        {
            Parallel.For(0, entries.Length, state.DecryptSection);
        }
        else
        {
            for (int i = 0; i < entries.Length; i++)
            {
                if (state.Wanted[i])
                {
                    int sectionIndex = i + state.SectionBase;
                    try
                    {
                        entries[i].Payload = DecryptChunk(octets, state.CipherSuite, state.ContentKey, state.NonceBase, state.PayloadHeaderHash, sectionIndex, state.SectionCount, state.HeaderOffsets[sectionIndex], state.DataOffsets[sectionIndex], state.Encodings[sectionIndex], state.RawLengths[sectionIndex], state.StoredLengths[sectionIndex]);
                        // A kind-119 section is delta-decoded when the mask bit for Index & 3 is
                        // set, so mask 0b0101 decodes Index 0, 2, 4, 6, 8 and 10.
                        if (entries[i].Type == 119 && entries[i].Index >= 0 && ((state.DeltaMask >> (entries[i].Index & 3)) & 1) != 0) DeltaDecode(entries[i].Payload);
                        // Kind-117 sections with Index & 3 equal to 2 (Index 2 and 6 of the eight)
                        // are always delta-decoded.
                        if (entries[i].Type == 117 && (entries[i].Index & 3) == 2) DeltaDecode(entries[i].Payload);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions other than InvalidDataException, including authentication or
                        // decompression errors, become a message naming the section and the
                        // exception type.
                        state.Errors[i] = ex is InvalidDataException ? ex.Message : "OSH8 : section " + sectionIndex + " indéchiffrable (" + ex.GetType().Name + ").";
                    }
                }
            }
        }
        for (int i = 0; i < state.Errors.Length; i++) { if (state.Errors[i] != null) throw new InvalidDataException(state.Errors[i]); }
        bool[] decodable = wanted;
        // Sliced objects are left out of DecodeSections and handled below by ParseSlicedData.
        if (slicedCount > 0) { decodable = new bool[objets]; for (int i = 0; i < objets; i++) { decodable[i] = wanted[i] && corriges[i] == 0; } }
        DecodeSections(entries, objets, widext, decodable, vcxTab, vcmTab, oVFirstTab, tcTab, legendIndices, atlasIndices, uvAtlasCount, arrondieEffective, tracIdx, vtotalMax, decodeOption, vertices, triangles, colors, namedPoints, uvs, textures, textureWidths, textureHeights, names, ref description, ref instances);
        // The name, description and point-map bytes are stored as three consecutive runs after the
        // table, each ordered by object.
        int nameOffset = oFlags;
        int descriptionOffset = oFlags;
        for (int i = 0; i < objets; i++) descriptionOffset += nameLengths[i];
        int pointMapOffset = descriptionOffset;
        for (int i = 0; i < objets; i++) pointMapOffset += descriptionLengths[i];
        for (int i = 0; i < objets; i++)
        {
            if (wanted[i])
            {
                if (nameLengths[i] > 0) names[i] = TextEncoding.GetString(header, nameOffset, nameLengths[i]);
                // Only the first object's description is kept.
                if (descriptionLengths[i] > 0 && i == 0) description = TextEncoding.GetString(header, descriptionOffset, descriptionLengths[i]);
                if (pointMapLengths[i] > 0) { var pointMapBytes = new byte[pointMapLengths[i]]; Buffer.BlockCopy(header, pointMapOffset, pointMapBytes, 0, pointMapLengths[i]); namedPoints[i] = DeserializePointMap(pointMapBytes); }
            }
            // Offsets advance for every object, wanted or not, so that later objects still read
            // their own bytes.
            nameOffset += nameLengths[i];
            descriptionOffset += descriptionLengths[i];
            pointMapOffset += pointMapLengths[i];
        }
        infos.nbSlicedDataEntries = slicedCount;
        if (slicedCount > 0)
        {
            // Index v counts every sliced object, so an unwanted sliced object leaves a null slot
            // in slicedEntries.
            var slicedEntries = new SlicedData[slicedCount];
            int v = 0;
            for (int i = 0; i < objets; i++)
            {
                if (corriges[i] == 1)
                {
                    if (wanted[i])
                    {
                        byte[] text = null, map = null, mask = null;
                        for (int j = 0; j < tcTab[i]; j++)
                        {
                            var entry = entries[oVFirstTab[i] + j];
                            if (entry.Type == 71) text = entry.Payload; else if (entry.Type == 77) { map = entry.Payload; } else mask = entry.Payload;
                        }
                        slicedEntries[v] = ParseSlicedData(text, map, mask, vcxTab[i], vcmTab[i], string.IsNullOrEmpty(names[i]) ? null : names[i]);
                    }
                    v++;
                }
            }
            infos.slicedDataEntries = slicedEntries;
            // The output arrays are compacted to the non-sliced objects in their original order,
            // so once sliced objects exist a returned index no longer equals the header's object
            // index.
            int pro = objets - slicedCount;
            var x2 = new Vector3[pro][];
            var u = new int[pro][];
            var vv1 = new Color[pro][];
            var ir = new Dictionary<string, Vector3>[pro];
            var ub = new Vector2[pro][];
            var ue = new byte[pro][];
            var w1 = new int[pro];
            var i4 = new int[pro];
            var b1 = new string[pro];
            int b2 = 0;
            for (int i = 0; i < objets; i++)
            {
                if (corriges[i] == 0)
                {
                    x2[b2] = vertices[i];
                    u[b2] = triangles[i];
                    vv1[b2] = colors[i];
                    ir[b2] = namedPoints[i];
                    ub[b2] = uvs[i];
                    ue[b2] = textures[i];
                    w1[b2] = textureWidths[i];
                    i4[b2] = textureHeights[i];
                    b1[b2] = names[i];
                    b2++;
                }
            }
            vertices = x2; triangles = u; colors = vv1; namedPoints = ir; uvs = ub; textures = ue; textureWidths = w1; textureHeights = i4; names = b1;
        }
        // The returned key depends only on the first object's key code, even when other objects
        // were selected.
        return leg;
    }
}

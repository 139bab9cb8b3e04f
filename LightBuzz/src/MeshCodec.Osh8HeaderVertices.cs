/*
 * Parses the header of an encrypted v8 mesh container, from the size checks and key entries
 * through the decrypted shape table, and fills the caller's info object. It also encodes and
 * decodes vertex positions as per-axis quantized byte planes, converts preview thumbnails between
 * Unity textures and packed RGB, and supplies fixed-point decimal, zigzag and byte-count helpers
 * plus G-code entry points. The header parser reads only from a buffer prefix and returns
 * NeedMoreData with the minimum prefix length whenever a field lies past what was read. Vertex
 * encoding and decoding share one layout: a flag byte, three 13-byte axis headers, then each
 * axis's byte planes in axis order, with the same optional Unity axis remap on both sides.
 * ChooseDeltaMode runs EncodeMesh on a vertex sample to pick the low-plane delta mode and step
 * base.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Encoding;
using UnityEngine;

public static partial class MeshCodec
{
    #region Constantes principales de structure

    /// <summary>
    /// Vertex count at or above which EncodeMesh and DecodeMesh process the three axes through
    /// Parallel.For instead of a plain loop: 1 &lt;&lt; 20 is 1,048,576 vertices.
    /// </summary>
    private const int _v7SectionsParallelSeuil = 1 << 20;
    #endregion

    #region Conteneur v8, en-tête et table des formes

    /// <summary>
    /// Walks the container from offset 0 on every call and keeps no state between calls, so a
    /// NeedMoreData result only asks for a longer prefix. Invalid means the declared sizes cannot
    /// fit the file at all. Fatal format errors, or no key entry that opens, throw
    /// InvalidDataException. On Complete, infos holds the container flags, the shape key codes and
    /// genres, and the names and types the requested key may read.
    /// </summary>
    private static ParseResult ParseOshHeader(
        byte[] lecture,
        int longueurLue,
        long tailleFichier,
        short cleDemandee,
        osh8_infos infos,
        out int longueurMinimale)
    {
        longueurMinimale = 0;
        // A file under 21 bytes is rejected outright. Only 13 bytes are needed to read the leading
        // block length at offset 8.
        if (tailleFichier < 21)
            return ParseResult.Invalid;
        if (longueurLue < 13)
        {
            longueurMinimale = 13;
            return ParseResult.NeedMoreData;
        }
        // The leading block runs from offset 13 for longueurTete bytes, and the v8 body starts
        // right after it. For example, a length of 100 puts the body magic at offset 113.
        int longueurTete = ReadInt32(lecture, 8);
        if (longueurTete < 0)
            return ParseResult.Invalid;
        long offsetCorps = 13L + longueurTete;
        // Checking against the file size first separates a truncated or lying header, which is
        // Invalid, from a prefix that is merely too short, which is NeedMoreData.
        if (offsetCorps + 8 > tailleFichier)
            return ParseResult.Invalid;
        if (offsetCorps + 8 > longueurLue)
        {
            longueurMinimale = (int)offsetCorps + 8;
            return ParseResult.NeedMoreData;
        }
        if (!IsOsh8MagicAt(lecture, (int)offsetCorps))
            return ParseResult.Invalid;
        // The 4 bytes after the magic are skipped unread (p += 4 below). The next 8 bytes hold
        // those 4 bytes, the envelope version, the suite and the 16-bit flags.
        int p = (int)offsetCorps + 4;
        if (p + 8 > longueurLue)
        {
            longueurMinimale = p + 8;
            return ParseResult.NeedMoreData;
        }
        p += 4;
        byte versionEnveloppe = lecture[p++];
        byte suite = lecture[p++];
        // These fields are written before the version checks, so infos keeps partial values when
        // one of the throws below fires.
        infos.versionOsh = 8;
        infos.versionEnveloppe = versionEnveloppe;
        infos.suite = suite;
        if (versionEnveloppe != 1)
            throw new InvalidDataException("OSH v8 : version d'enveloppe non prise en charge : " + versionEnveloppe + ".");
        if (suite != 1 && suite != 2)
            throw new InvalidDataException("OSH v8 : suite binaire non prise en charge : " + suite + ".");
        int drapeaux = ReadInt16(lecture, p);
        p += 2;
        // Only bits 1, 2 and 4 are defined. Bit 1 marks a signature, bit 2 a 64-bit declared size
        // that follows, and bit 4 a preview entry ahead of the metadata entry.
        if ((drapeaux & ~(1 | 2 | 4)) != 0)
            throw new InvalidDataException("OSH v8 : drapeau de conteneur non défini 2^" + drapeaux.ToString("x") + ".");
        bool apercu = (drapeaux & 4) != 0;
        infos.apercu = apercu;
        infos.signature = (drapeaux & 1) != 0 ? signature_etat.present : signature_etat.non_present;
        long tailleDeclaree;
        // Without bit 2, the declared size is the uint32 at file offset 0. Either way it must
        // equal the real file size exactly.
        if ((drapeaux & 2) != 0)
        {
            if (p + 8 > longueurLue)
            {
                longueurMinimale = p + 8;
                return ParseResult.NeedMoreData;
            }
            tailleDeclaree = (long)ReadUInt64(lecture, p);
            p += 8;
        }
        else
            tailleDeclaree = ReadUInt32(lecture, 0);
        if (tailleDeclaree != tailleFichier)
            throw new InvalidDataException("OSH v8 : taille du conteneur incohérente : " + tailleDeclaree + " octet(s) déclaré(s), attendu(s) : " + tailleFichier + ".");
        if (p + 12 + 2 > longueurLue)
        {
            longueurMinimale = p + 12 + 2;
            return ParseResult.NeedMoreData;
        }
        // These 12 bytes are kept whole and passed to DecryptChunk when the metadata entry is
        // decrypted.
        byte[] entete = new byte[12];
        Buffer.BlockCopy(lecture, p, entete, 0, 12);
        p += 12;
        int nbEntrees = ReadInt16(lecture, p);
        p += 2;
        if (nbEntrees < 1)
            throw new InvalidDataException("OSH v8 : aucune entrée encryptée.");
        // The additional data for opening key entries is the SHA-256 of every byte up to and
        // including the key entry count. Changing any of those bytes makes every unwrap fail.
        byte[] aad = OshCrypto.Sha256(lecture, 0, p);
        byte[] cleFichier = null;
        for (int i = 0; i < nbEntrees; i++)
        {
            if (p + 7 > longueurLue)
            {
                longueurMinimale = p + 7;
                return ParseResult.NeedMoreData;
            }
            byte type = lecture[p];
            uint verrou = ReadUInt32(lecture, p + 1);
            int tailleSecret = ReadInt16(lecture, p + 5);
            p += 7;
            if (p + tailleSecret > longueurLue)
            {
                longueurMinimale = p + tailleSecret;
                return ParseResult.NeedMoreData;
            }
            // Only the first entry that opens sets the file key. It must have type 1, a 60-byte
            // secret and a lock word whose top byte is 1. The lock's low 24 bits select the key
            // passed to DeriveKek, and a null result skips the entry. Other entries are stepped
            // over.
            if (cleFichier == null && type == 0x01 && tailleSecret == 60 && (verrou >> 24) == 0x01)
            {
                byte[] salt = DeriveKek((int)(verrou & 0x00ffffff));
                if (salt != null)
                {
                    byte[] nonceCle = new byte[12];
                    Buffer.BlockCopy(lecture, p, nonceCle, 0, 12);
                    byte[] cle = new byte[32];
                    // The 60 secret bytes split as a 12-byte nonce, 32 bytes of wrapped key and a
                    // 16-byte tag at p + 44. The key is kept only when OshCrypto.Ouvrir reports
                    // success.
                    if (OshCrypto.Ouvrir(suite, salt, nonceCle, lecture, p + 12, cle, 0, 32, aad, 0, aad.Length, lecture, p + 12 + 32))
                        cleFichier = cle;
                }
            }
            p += tailleSecret;
        }
        if (p + 4 > longueurLue)
        {
            longueurMinimale = p + 4;
            return ParseResult.NeedMoreData;
        }
        int nbEntreesChiffrees = ReadInt32(lecture, p);
        p += 4;
        int debutTable = p;
        // The encrypted entry count is read before this check, so a short prefix still yields
        // NeedMoreData before a bad key is reported.
        if (cleFichier == null)
            throw new InvalidDataException("Aucune coupe chiffrée n'a pu être ouverte avec cette clé ; vérifiez la clé fournie.");

        // With a preview, entry 0 is the preview and entry 1 the metadata. Without one, entry 0 is
        // the metadata, so at least index + 1 entries are required.
        int indexMetadonnees = apercu ? 1 : 0;
        if (nbEntreesChiffrees < indexMetadonnees + 1)
            throw new InvalidDataException("OSH v8 : pas assez d'entrées encryptées pour les métadonnées + coupe : " + nbEntreesChiffrees + ".");

        int debutEntree = 0;
        int debutCorpsChiffre = 0;
        int longueurPlaintext = 0;
        int longueurChiffree = 0;
        byte flagsTete = 0;
        // Entrée d'aperçu éventuelle, puis entrée de métadonnées.
        for (int i = 0; i <= indexMetadonnees; i++)
        {
            if (p + 10 > longueurLue)
            {
                longueurMinimale = p + 10;
                return ParseResult.NeedMoreData;
            }
            debutEntree = p;
            byte genre = lecture[p];
            flagsTete = lecture[p + 1];
            longueurPlaintext = ReadInt32(lecture, p + 2);
            longueurChiffree = ReadInt32(lecture, p + 6);
            p += 10;
            debutCorpsChiffre = p;
            // Valide la tête de l'entrée avant toute allocation portant sur ses longueurs.
            if (longueurPlaintext < 0 || longueurChiffree < 0)
                throw new InvalidDataException("OSH v8 : longueur d'entrée négative " + i + ".");
            if (flagsTete != 0 && flagsTete != 1)
                throw new InvalidDataException("OSH v8 : drapeaux du corps non définis " + flagsTete + " pour l'entrée " + i + ".");
            if (flagsTete == 0 && longueurChiffree != longueurPlaintext)
                throw new InvalidDataException("OSH v8 : longueurs raw/deflate différentes pour l'entrée " + i + ".");
            // Deflate ne dépasse pas un rapport de 1032 pour 1, plus 64 octets de marge.
            if (flagsTete == 1 && longueurPlaintext > 1032L * longueurChiffree + 64L)
                throw new InvalidDataException("OSH v8 : gain de compression impossible, arrêt avant allocation, entrée " + i + ".");
            // Each entry is a 10-byte head (genre, body flags, plaintext length, ciphertext
            // length), then the ciphertext, then a 16-byte tag. The loop variables keep the
            // metadata entry's values after its last pass, and DecryptChunk uses them.
            long fin = (long)debutCorpsChiffre + longueurChiffree + 16L;
            if (fin > tailleFichier)
                throw new InvalidDataException("Les données encryptées chargées de l'entrée " + i + " ne sont pas alignées.");
            if (i == indexMetadonnees)
            {
                if (genre != 0x48)
                    throw new InvalidDataException("OSH v8 : entrée " + i + " de métadonnées avec genre inattendu.");
            }
            else if (genre != 0x41)
                throw new InvalidDataException("OSH v8 : genre de coupe inconnu : " + ((char)genre) + ".");
            // All structural checks run before this NeedMoreData return, so a malformed entry
            // fails even from a short prefix.
            if (fin > longueurLue)
            {
                longueurMinimale = (int)fin;
                return ParseResult.NeedMoreData;
            }
            p = (int)fin;
        }

        // The table additional data covers the whole header through the encrypted entry count,
        // which is more bytes than the key entry additional data.
        byte[] tableAad = OshCrypto.Sha256(lecture, 0, debutTable);
        // The metadata key is a 32-byte HKDF derivation from the file key with no salt, so the
        // file key itself never decrypts the table directly.
        byte[] cleMetadonnees = OshCrypto.Hkdf(cleFichier, null, EncodedStringTable.dW(), 32);
        byte[] tableCles = DecryptChunk(lecture, suite, cleMetadonnees, entete, tableAad, indexMetadonnees, nbEntreesChiffrees, debutEntree, debutCorpsChiffre, flagsTete, longueurPlaintext, longueurChiffree);
        if (tableCles.Length < 12)
            throw new InvalidDataException("OSH v8 : table des formes trop courte.");
        // The shape count sits at offset 4 of the decrypted table. Bytes 0 to 3 and 8 to 11 are
        // not read here.
        int nbFormes = ReadInt32(tableCles, 4);
        // table = 12 + nb * 24 octets avant les textes
        if (nbFormes < 1 || tableCles.Length < 12L + 24L * nbFormes)
        {
            CheckTable(tableCles, nbFormes);
            throw new InvalidDataException("OSH v8 : les tailles des métadonnées déclarées dépassent les octets chiffrées.");
        }
        int positCles = 12;
        // From offset 12 the table holds 2n bytes of key codes, then 4n, 4n and n bytes skipped
        // here, then three 4n length arrays and n genre bytes, for a 12 + 24n fixed part. With n =
        // 2: name lengths at 34, type lengths at 42, other lengths at 50, genres at 58, texts at
        // 60.
        int positLongueursNoms = positCles + 2 * nbFormes + 4 * nbFormes + 4 * nbFormes + nbFormes;
        int positLongueursTypes = positLongueursNoms + 4 * nbFormes;
        int positLongueursAutres = positLongueursTypes + 4 * nbFormes;
        int positGenres = positLongueursAutres + 4 * nbFormes;
        int positTextes = positGenres + nbFormes;
        long totalTextes = 0L;
        int[] tailleNoms = new int[nbFormes];
        int[] tailleTypes = new int[nbFormes];
        int[] tailleAutres = new int[nbFormes];
        for (int i = 0; i < nbFormes; i++)
        {
            tailleNoms[i] = ReadInt32(tableCles, positLongueursNoms + 4 * i);
            tailleTypes[i] = ReadInt32(tableCles, positLongueursTypes + 4 * i);
            tailleAutres[i] = ReadInt32(tableCles, positLongueursAutres + 4 * i);
            if (tailleNoms[i] < 0 || tailleTypes[i] < 0 || tailleAutres[i] < 0)
                throw new InvalidDataException(EncodedStringTable.Ey());
            // Texts are stored as all names, then all types, then all other strings. Their lengths
            // must add up to the bytes left after the fixed part.
            totalTextes += tailleNoms[i] + tailleTypes[i] + tailleAutres[i];
        }
        long tailleAttendue = positTextes + totalTextes;
        // Equality is required, not just enough room, so trailing bytes in the decrypted table are
        // rejected as well.
        if (tableCles.Length != tailleAttendue)
        {
            CheckTable(tableCles, nbFormes);
            throw new InvalidDataException("OSH v8 : les tailles des métadonnées déclarées dépassent les octets chiffrées.");
        }

        infos.nbFormes = nbFormes;
        infos.genres = new byte[nbFormes];
        infos.noms = new string[nbFormes];
        infos.types = new string[nbFormes];
        infos.verrous = new cle_enum[nbFormes];
        infos.texteLibre = ReadDescription(lecture);

        short bClePropre = GetDefaultKeyCode();
        int posFile = positTextes;
        // Type texts begin after the last name, so this second cursor is moved past the summed
        // name lengths before the main loop.
        int posFileDescendante = positTextes;
        for (int i = 0; i < nbFormes; i++)
            posFileDescendante += tailleNoms[i];
        int nbEntreesSliced = 0;
        for (int i = 0; i < nbFormes; i++)
        {
            short cleAffiche = (short)(ushort)ReadInt16(tableCles, positCles + 2 * i);
            infos.verrous[i] = GetKeyFromCode(cleAffiche);
            infos.genres[i] = tableCles[positGenres + i];
            if (infos.genres[i] == 1) nbEntreesSliced++;
            // A shape's name and type are decoded only when the requested key matches its own key
            // code or is the default key code. Otherwise they stay null while both cursors still
            // advance.
            bool peutLireCeSliced = cleDemandee == cleAffiche || cleDemandee == bClePropre;
            if (peutLireCeSliced && tailleNoms[i] > 0)
                infos.noms[i] = TextEncoding.GetString(tableCles, posFile, tailleNoms[i]);
            if (peutLireCeSliced && tailleTypes[i] > 0)
                infos.types[i] = TextEncoding.GetString(tableCles, posFileDescendante, tailleTypes[i]);
            posFile += tailleNoms[i];
            posFileDescendante += tailleTypes[i];
        }
        // The count covers only shapes whose genre byte is 1.
        infos.nbSlicedDataEntries = nbEntreesSliced;
        return ParseResult.Complete;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. It returns the bytes actually
    /// read, which is less than compte only when the stream ends first.
    /// </summary>
    private static int ReadFully2(System.IO.Stream flux, byte[] tampon, int offset, int compte)
    {
        int total = 0;
        while (total < compte)
        {
            int lu = flux.Read(tampon, offset + total, compte - total);
            if (lu <= 0) break;
            total += lu;
        }
        return total;
    }
    #endregion

    #region Aperçu miniature RGB

    /// <summary>
    /// Returns null for a missing texture, a side outside 1 to 1024, a texture whose pixels cannot
    /// be read, or a pixel count that does not match. Otherwise it packs three bytes per pixel and
    /// drops alpha.
    /// </summary>
    public static Apercu ApercuDepuisTexture(Texture2D t)
    {
        if (t == null) return null;
        int width = t.width, height = t.height;
        if (width < 1 || width > 1024 || height < 1 || height > 1024)
            return null;
        // On s'abstient si la texture n'expose pas ses pixels.
        Color32[] p;
        try { p = t.GetPixels32(); }
        catch (Exception) { return null; }
        if (p == null || p.Length != width * height)
            return null;
        byte[] rgb = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            // GetPixels32 gives rows bottom first, so rows are flipped to store the top row first.
            // With height 4, destination row 0 reads source row 3.
            int rangueSource = (height - 1 - y) * width;
            int rangueDest = y * width * 3;
            for (int x = 0; x < width; x++)
            {
                Color32 px = p[rangueSource + x];
                rgb[rangueDest + x * 3] = px.r;
                rgb[rangueDest + x * 3 + 1] = px.g;
                rgb[rangueDest + x * 3 + 2] = px.b;
            }
        }
        return new Apercu(rgb, width, height);
    }

    // Relit l'aperçu et le charge dans une texture RGB24.
    public static Texture2D LireApercuTexture(string chemin)
    {
        byte[] rgb;
        int largeur, hauteur;
        // A false return from LireApercu yields null, and no texture is created.
        if(!LireApercu(chemin, out rgb, out largeur, out hauteur))
            return null;

        // Les rangées sont inversées pour l'ordre attendu par LoadRawTextureData.
        byte[] haut = new byte[rgb.Length];
        // Restores bottom-first row order, which is the layout LoadRawTextureData expects for an
        // RGB24 texture of these dimensions.
        int rowBytes = largeur * 3;
        for (int y = 0; y < hauteur; y++)
            Buffer.BlockCopy(rgb, y * rowBytes, haut, (hauteur - 1 - y) * rowBytes, rowBytes);
        // No mipmaps are created, and Apply(false, false) uploads without mipmap generation and
        // leaves the texture readable.
        Texture2D texture = new Texture2D(largeur, hauteur, TextureFormat.RGB24, false);
        texture.LoadRawTextureData(haut);
        texture.Apply(false, false);
        return texture;
    }

    #endregion

    #region Sommets v8 quantifiés

    // Résout le mode v8 : le booléen garde son sens historique, la cible explicite l'emporte en cas de conflit
    private static GeometryPrecisionTarget ResolvePrecisionTarget(GeometryPrecisionTarget? cible)
    {
        // An explicit target wins. Otherwise the quantize flag off gives Exact, and on gives
        // Bits24 when the configured target is 0.0005 mm or finer, else Bits16. For example, a
        // 0.01 target gives Bits16.
        GeometryPrecisionTarget demandee = cible ?? (_writeSommetsQuantifies16 ?   (_v8QuantificationCibleMm <= 0.0005 ? GeometryPrecisionTarget.Bits24 : GeometryPrecisionTarget.Bits16) :   GeometryPrecisionTarget.Exact);
        // Rejects enum values cast from integers outside the Exact to Bits24 range.
        if (demandee < GeometryPrecisionTarget.Exact || demandee > GeometryPrecisionTarget.Bits24)
            throw new ArgumentOutOfRangeException("geometryPrecisionTarget");
        return demandee;
    }

    // Écart entre |valeur| et le flottant simple immédiatement supérieur.
    private static unsafe double FloatUlpGap(float valeur)
    {
        // Works on the magnitude, because incrementing the bit pattern of a non-negative finite
        // float yields the next representable float. For 1.0f the gap is about 1.19e-7. Zero
        // returns the smallest subnormal.
        float valeurAbsolue = valeur < 0f ? -valeur : valeur;
        if (valeurAbsolue == 0f)
            return 1.401298e-45d;
        int bits = *(int*)&valeurAbsolue + 1;
        double suivant = *(float*)&bits;
        return suivant - (double)valeurAbsolue;
    }

    // Choisit le delta des octets bas (par paire ou par sommet) et le pas de base (cible demandée ou 0,0005 mm) en comparant la taille compressée obtenue sur un échantillon des sommets.
    private static void ChooseDeltaMode(Vector3[] sommetsEntree, double cibleDemandeeMm, out bool deltaPlanBasChoisi, out double basePasChoisie)
    {
        // The defaults come from configuration and are kept when validation is off, when there are
        // fewer than 2 vertices, or when no candidate encodes.
        deltaPlanBasChoisi = _v8QuantificationDeltaPlanBas;
        basePasChoisie = cibleDemandeeMm;
        int nbCoordonneesRefinement = sommetsEntree == null ? 0 : sommetsEntree.Length;
        if (!ValidateInput || nbCoordonneesRefinement < 2)
            return;
        Vector3[] refinementPour = sommetsEntree;
        if (nbCoordonneesRefinement > 16000)
        {
            // Échantillon : les 6 extrema par axe puis 16 000 sommets centraux.
            int[] extremum = new int[6];
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < nbCoordonneesRefinement; i++)
            {
                Vector3 s = sommetsEntree[i];
                if (s.x < minX) { minX = s.x; extremum[0] = i; }
                if (s.x > maxX) { maxX = s.x; extremum[1] = i; }
                if (s.y < minY) { minY = s.y; extremum[2] = i; }
                if (s.y > maxY) { maxY = s.y; extremum[3] = i; }
                if (s.z < minZ) { minZ = s.z; extremum[4] = i; }
                if (s.z > maxZ) { maxZ = s.z; extremum[5] = i; }
            }
            const int fenetre = 16000;
            // Large inputs are sampled to bound the cost. For 100,000 vertices the window starts
            // at 42,000 and spans 16,000 vertices, so the sample holds 16,006 with the six axis
            // extrema first, keeping the full range.
            int debut = Math.Max(0, (nbCoordonneesRefinement - fenetre) / 2);
            int taille = Math.Min(fenetre, nbCoordonneesRefinement - debut);
            refinementPour = new Vector3[6 + taille];
            for (int k = 0; k < 6; k++)
                refinementPour[k] = sommetsEntree[extremum[k]];
            Array.Copy(sommetsEntree, debut, refinementPour, 6, taille);
        }
        // A coarser target is tried against the 0.0005 mm base too. A target of 0.0005 or finer is
        // tried alone.
        double[] basesPasAdmissibles = cibleDemandeeMm > 0.0005
            ? new double[] { cibleDemandeeMm, 0.0005d }
            : new double[] { cibleDemandeeMm };
        long meilleureTaille = long.MaxValue;
        bool trouve = false;
        for (int bi = 0; bi < basesPasAdmissibles.Length; bi++)
        {
            bool encodeParDelta;
            double basePas;
            byte[] planCandidat;
            try
            {
                // Candidates are encoded with the low plane raw, and a throw just moves on to the
                // next base. The out flag is false when EncodeMesh returned null.
                planCandidat = EncodeMesh(refinementPour, basesPasAdmissibles[bi], false, out encodeParDelta, out basePas);
            }
            catch { continue; } // géométrie ou cible non compactable pour cette base : la suivante s'essaie
            if (!encodeParDelta || planCandidat == null)
                continue;
            long tvalPaire = DeflateSize(planCandidat);
            if (tvalPaire < meilleureTaille)
            {
                meilleureTaille = tvalPaire;
                deltaPlanBasChoisi = false;
                basePasChoisie = basesPasAdmissibles[bi];
                trouve = true;
            }
            // Builds the per-vertex delta variant from the same encoding by setting the flag byte
            // to 1 and differencing only the first (low) plane of each axis. Byte subtraction
            // wraps, matching what DecodeSection undoes.
            byte[] converti = (byte[])planCandidat.Clone();
            converti[0] = 1;
            int nLectures = refinementPour.Length;
            int offsetData = 1 + 3 * 13;
            for (int axe = 0; axe < 3; axe++)
            {
                // Byte 8 of each 13-byte axis header is that axis's plane count. The next axis
                // starts after that many planes of nLectures bytes.
                int cran = planCandidat[1 + axe * 13 + 8];
                byte prec = 0;
                for (int p = 0; p < nLectures; p++)
                {
                    byte code = planCandidat[offsetData + p];
                    converti[offsetData + p] = (byte)(code - prec);
                    prec = code;
                }
                offsetData += cran * nLectures;
            }
            long tvalSommet = DeflateSize(converti);
            if (tvalSommet < meilleureTaille)
            {
                meilleureTaille = tvalSommet;
                deltaPlanBasChoisi = true;
                basePasChoisie = basesPasAdmissibles[bi];
                trouve = true;
            }
        }
        // No candidate succeeded, so both outputs are reset to the configured defaults.
        if (!trouve)
        {
            deltaPlanBasChoisi = _v8QuantificationDeltaPlanBas;
            basePasChoisie = cibleDemandeeMm;
        }
    }

    /// <summary>
    /// Uses the configured full-range setting. The success flag is true on return unless a vertex
    /// or axis cannot be represented, in which case the result is null.
    /// </summary>
    private static byte[] EncodeMesh(
        Vector3[] sommetsEntree,
        double cibleDemandeeMm,
        bool encoderDeltaPlanBas,
        out bool informationsSuppressionSoumises,
        out double estimationPasOctreeRetenu)
    {
        return EncodeMesh(sommetsEntree, cibleDemandeeMm, encoderDeltaPlanBas, _v8QuantificationPleineEtendue, out informationsSuppressionSoumises, out estimationPasOctreeRetenu);
    }

    // Quantifie les sommets par axe ; rend null si la géométrie ne peut être restituée exactement, et le pas le plus grand retenu.
    private static unsafe byte[] EncodeMesh(
        Vector3[] sommetsEntree,
        double cibleDemandeeMm,
        bool encoderDeltaPlanBas,
        bool cibleV8PleineEtendue,
        out bool informationsSuppressionSoumises,
        out double estimationPasOctreeRetenu)
    {
        var contexte = new EncodeContext();
        contexte.zl = sommetsEntree;
        contexte.zs = encoderDeltaPlanBas;
        contexte.zo = contexte.zl == null ? 0 : contexte.zl.Length;
        informationsSuppressionSoumises = true;
        estimationPasOctreeRetenu = 0d;
        contexte.zt = _modifRepereUnity;

        // Minima start at positive infinity and maxima at negative infinity, so the first vertex
        // sets both.
        contexte.zp = new double[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        double[] maximaEtape4 = new double[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        fixed (Vector3* pSommets = contexte.zl)
        {
            for (int i = 0; i < contexte.zo; i++)
            {
                float axe0, axe1, axe2;
                // With the remap on, stored axis 0 is -z, axis 1 is x and axis 2 is y.
                // DecodeSection applies the inverse mapping.
                if (contexte.zt)
                {
                    axe0 = -pSommets[i].z;
                    axe1 = pSommets[i].x;
                    axe2 = pSommets[i].y;
                }
                else
                {
                    axe0 = pSommets[i].x;
                    axe1 = pSommets[i].y;
                    axe2 = pSommets[i].z;
                }
                // Any NaN or infinite coordinate makes the whole mesh non-representable, and the
                // method returns null with the success flag false.
                if (float.IsNaN(axe0) || float.IsInfinity(axe0) || float.IsNaN(axe1) || float.IsInfinity(axe1) || float.IsNaN(axe2) || float.IsInfinity(axe2))
                {
                    informationsSuppressionSoumises = false;
                    return null;
                }
                if (axe0 < contexte.zp[0]) contexte.zp[0] = axe0;
                if (axe0 > maximaEtape4[0]) maximaEtape4[0] = axe0;
                if (axe1 < contexte.zp[1]) contexte.zp[1] = axe1;
                if (axe1 > maximaEtape4[1]) maximaEtape4[1] = axe1;
                if (axe2 < contexte.zp[2]) contexte.zp[2] = axe2;
                if (axe2 > maximaEtape4[2]) maximaEtape4[2] = axe2;
            }
        }
        // With no vertices the bounds would stay infinite, so they are zeroed and a 40-byte
        // header-only buffer is produced.
        if (contexte.zo == 0)
        {
            for (int axe = 0; axe < 3; axe++)
            {
                contexte.zp[axe] = 0d;
                maximaEtape4[axe] = 0d;
            }
        }

        contexte.zr = new int[3];
        contexte.zq = new uint[3];
        contexte.a = new double[3];
        // Etendue geometrique sur le plus grand axe : décide entre 16 et 24 bits par axe.
        double largestExtent = Math.Max(maximaEtape4[0] - contexte.zp[0], Math.Max(maximaEtape4[1] - contexte.zp[1], maximaEtape4[2] - contexte.zp[2]));
        bool auto16 = cibleDemandeeMm > 0.0005 && largestExtent <= 1966.05;
        int precisionAxis = auto16 ? 2 : 3;
        double pasMax = auto16 ? 0.03 : 0.0005;
        uint maxQ = (uint)(auto16 ? 65535u : 16777215u);
        if (largestExtent > maxQ * pasMax)
        {
            informationsSuppressionSoumises = false;
            return null;
        }

        for (int axe = 0; axe < 3; axe++)
        {
            double etendue = maximaEtape4[axe] - contexte.zp[axe];
            contexte.zr[axe] = precisionAxis;
            if (etendue <= 0d)
            {
                contexte.zq[axe] = 0u;
                contexte.a[axe] = 0d;
            }
            else
            {
                // The step count is the extent over the maximum step, rounded up. An extent of 100
                // in 16-bit mode gives 3334 steps of about 0.029994. Full-range mode uses 65535
                // steps of about 0.0015259 instead.
                double pasNormal = Math.Ceiling(etendue / pasMax);
                if (pasNormal > maxQ)
                {
                    informationsSuppressionSoumises = false;
                    return null;
                }
                uint qNormal = Math.Max(1u, (uint)pasNormal);
                if (cibleV8PleineEtendue)
                    qNormal = maxQ;
                // Fails when float spacing at the axis's largest magnitude is coarser than the
                // maximum step, because values that far out cannot land on the grid.
                if (FloatUlpGap((float)Math.Max(Math.Abs(contexte.zp[axe]), Math.Abs(maximaEtape4[axe]))) > pasMax)
                {
                    informationsSuppressionSoumises = false;
                    return null;
                }
                contexte.zq[axe] = qNormal;
                contexte.a[axe] = etendue / qNormal;
                // The top grid point, rounded to float, must reproduce the stored maximum, or the
                // decoder would rebuild a different bound.
                if ((float)(contexte.zp[axe] + qNormal * contexte.a[axe]) != (float)maximaEtape4[axe])
                {
                    informationsSuppressionSoumises = false;
                    return null;
                }
                if (contexte.a[axe] > estimationPasOctreeRetenu)
                    estimationPasOctreeRetenu = contexte.a[axe];
            }
        }

        // The header is 40 bytes: one flag byte plus three 13-byte axis headers. Planes add
        // precision × count bytes per axis, so 1,000 vertices at 16 bits take 40 + 1000 × 6 = 6040
        // bytes.
        long structureSize = 40 + (long)contexte.zo * (long)(contexte.zr[0] + contexte.zr[1] + contexte.zr[2]);
        if (structureSize > int.MaxValue)
            throw new InvalidDataException("OSH v8 : structure de sommets trop grande pour être stockée in fichier envelope.");
        contexte.zm = new byte[structureSize];
        contexte.zm[0] = (byte)(contexte.zs ? 1 : 0);
        int offsetCourant = 1;
        for (int axe = 0; axe < 3; axe++)
        {
            float min = (float)contexte.zp[axe];
            float max = (float)maximaEtape4[axe];
            // Bounds are stored as raw float bit patterns, so DecodeMesh reads back the exact same
            // min and max.
            WriteInt32(*(int*)&min, contexte.zm, offsetCourant);
            WriteInt32(*(int*)&max, contexte.zm, offsetCourant + 4);
            contexte.zm[offsetCourant + 8] = (byte)contexte.zr[axe];
            WriteUInt32(contexte.zq[axe], contexte.zm, offsetCourant + 9);
            offsetCourant += 13;
        }
        // Axis sections follow the header back to back. With 1,000 vertices at 2 planes each, they
        // start at 40, 2040 and 4040.
        contexte.zn = new int[3];
        contexte.zn[0] = offsetCourant;
        contexte.zn[1] = contexte.zn[0] + contexte.zr[0] * contexte.zo;
        contexte.zn[2] = contexte.zn[1] + contexte.zr[1] * contexte.zo;

        contexte.zk = new bool[3];
        // Above the threshold the three axes go through Parallel.For. An out-of-memory failure is
        // rethrown as is, and any other failure is wrapped in InvalidDataException.
        if (_v7SectionsParallel && contexte.zo >= _v7SectionsParallelSeuil)
        {
            try
            {
                System.Threading.Tasks.Parallel.For(0, 3, contexte.A);
            }
            catch (AggregateException erreurs)
            {
                Exception interne = erreurs.Flatten().InnerException;
                if (interne is OutOfMemoryException)
                    throw interne;
                throw new InvalidDataException("OSH v8 : sommets insuffisants pour une encryption parallèle.", interne);
            }
        }
        else
        {
            for (int axe = 0; axe < 3; axe++)
                contexte.zk[axe] = EncodeSection(contexte.zl, contexte.zm, contexte.zn[axe], contexte.zo, axe, contexte.zp[axe], contexte.a[axe], contexte.zq[axe], contexte.zr[axe], contexte.zs, contexte.zt);
        }
        // All three axes must report an exact round trip, otherwise the mesh is returned as null
        // with the success flag false.
        if (!(contexte.zk[0] && contexte.zk[1] && contexte.zk[2]))
        {
            informationsSuppressionSoumises = false;
            return null;
        }
        return contexte.zm;
    }

    // Écrit les plans d'octets d'un axe (octet bas, octet moyen, octet haut en 24 bits) ; rend false si une valeur quantifiée ne se relit pas à l'identique.
    private static unsafe bool EncodeSection(Vector3[] sommets, byte[] sortie, int premierOctet, int nbSommets, int axe, double minAxe, double pasAxe, uint qAxe, int precisionAxe, bool delta, bool modifRepereUnity)
    {
        // Per vertex, the coordinate is rounded to the nearest step with ties to even and clamped
        // to [0, qAxe]. The middle plane, and the high plane at 24 bits, always store byte
        // differences from the previous vertex, and the low plane does so when delta is set. A
        // flat axis (qAxe 0) writes zeros.
        fixed (Vector3* iLectureGeometry = sommets)
        {
            fixed (byte* iBr0 = sortie)
            {
                byte* planBas = iBr0 + premierOctet;
                byte* codesLignes = planBas + nbSommets;
                byte* os = codesLignes + nbSommets;
                byte tete = 0, ligne = 0, alt = 0;
                for (int i = 0; i < nbSommets; i++)
                {
                    float val;
                    if (modifRepereUnity)
                        val = axe == 0 ? -iLectureGeometry[i].z : (axe == 1 ? iLectureGeometry[i].x : iLectureGeometry[i].y);
                    else
                        val = axe == 0 ? iLectureGeometry[i].x : (axe == 1 ? iLectureGeometry[i].y : iLectureGeometry[i].z);
                    uint q = 0u;
                    if (qAxe > 0u)
                    {
                        double cran = Math.Round((val - minAxe) / pasAxe, MidpointRounding.ToEven);
                        if (cran < 0d) cran = 0d;
                        else if (cran > qAxe) cran = qAxe;
                        q = (uint)cran;
                        // Rebuilds the float the decoder would produce and quantizes it again. Any
                        // drift makes the axis fail, so decode then re-encode stays stable.
                        if (Math.Round(((float)(minAxe + q * pasAxe) - minAxe) / pasAxe, MidpointRounding.ToEven) != q)
                            return false;
                    }
                    byte bq = (byte)q;
                    byte br = (byte)(q >> 8);
                    byte bs = (byte)(q >> 16);
                    // Differences wrap mod 256. Quantized values 300 then 310 give low bytes 44
                    // and 54, stored as 44 and 10 in delta mode. Their middle bytes 1 and 1 are
                    // stored as 1 and 0.
                    planBas[i] = delta ? (byte)(bq - tete) : bq;
                    tete = bq;
                    codesLignes[i] = (byte)(br - ligne);
                    ligne = br;
                    // The high plane exists only at 24-bit precision, so 16-bit sections end after
                    // two planes.
                    if (precisionAxe == 3)
                    {
                        os[i] = (byte)(bs - alt);
                        alt = bs;
                    }
                }
            }
        }
        return true;
    }

    // Décode les sommets v8 quantifiés en Vector3 et rapporte le plus grand pas et la plus grande précision des axes.
    private static unsafe Vector3[] DecodeMesh(byte[] octets, int nombreSommets, out double pasMaxAxis, out int precisionMaxTotale)
    {
        // Validates every header field and the exact buffer length before allocating, then
        // rebuilds each axis from its planes. It also reports the largest step and largest
        // precision across the three axes.
        var contexte = new DecodeContext();
        contexte.zv = octets;
        contexte.zx = nombreSommets;
        pasMaxAxis = 0d;
        precisionMaxTotale = 0;
        if (contexte.zv == null || contexte.zv.Length < 40)
            throw new InvalidDataException("OSH v8 : structure d'axe trop courte.");
        // Only bit 0, the low-plane delta flag, is defined in the first byte.
        if ((contexte.zv[0] & ~1) != 0)
            throw new InvalidDataException("OSH v8 : drapeaux des axes avec bits non prise en charge : " + contexte.zv[0] + ".");
        contexte.aab = (contexte.zv[0] & 1) != 0;
        contexte.zy = new double[3];
        contexte.a = new double[3];
        contexte.aaa = new int[3];
        contexte.zz = new uint[3];
        int offset = 1;
        long attendu = 40L;
        for (int axe = 0; axe < 3; axe++)
        {
            int minInt32 = ReadInt32(contexte.zv, offset);
            int maxInt32 = ReadInt32(contexte.zv, offset + 4);
            float min = *(float*)&minInt32;
            float max = *(float*)&maxInt32;
            contexte.aaa[axe] = contexte.zv[offset + 8];
            contexte.zz[axe] = ReadUInt32(contexte.zv, offset + 9);
            offset += 13;
            if (float.IsNaN(min) || float.IsInfinity(min) || float.IsNaN(max) || float.IsInfinity(max) || max < min)
                throw new InvalidDataException("OSH v8 : axe avec bornes fini invalides.");
            if (contexte.aaa[axe] != 2 && contexte.aaa[axe] != 3)
                throw new InvalidDataException("Les blocs de données déclarés ne sont pas alignés " + contexte.aaa[axe] + ".");
            if (contexte.aaa[axe] > precisionMaxTotale)
                precisionMaxTotale = contexte.aaa[axe];
            // A step count must fit the declared precision: at most 65535 for 2 planes and
            // 16777215 for 3.
            if (contexte.zz[axe] > (uint)(contexte.aaa[axe] == 2 ? 65535 : 16777215))
                throw new InvalidDataException("OSH v8 : débit daté d'axe en un seul sommet invalide.");
            double estimationPas = (double)max - min;
            // A zero extent must go with a zero step count, and a nonzero extent with a nonzero
            // count. This matches how EncodeMesh writes flat axes and prevents dividing by zero
            // below.
            if ((estimationPas == 0d) != (contexte.zz[axe] == 0u))
                throw new InvalidDataException("OSH v8 : débit daté d'axe en un seul sommet attendu constant.");
            contexte.zy[axe] = min;
            // Recomputing the step from the stored float bounds reproduces the encoder's double
            // step, because the encoder's bounds were floats widened to double.
            contexte.a[axe] = contexte.zz[axe] == 0u ? 0d : estimationPas / contexte.zz[axe];
            if (contexte.a[axe] > pasMaxAxis)
                pasMaxAxis = contexte.a[axe];
            attendu += (long)contexte.aaa[axe] * (long)contexte.zx;
        }
        // The length must equal 40 plus precision × vertex count for each axis, so truncated or
        // padded planes are rejected.
        if (contexte.zv.Length != attendu)
            throw new InvalidDataException("OSH v8 : structure d'attente à décoder " + contexte.zv.Length + " alors que " + attendu + " estimé.");
        contexte.zu = new Vector3[contexte.zx];
        if (contexte.zx == 0)
            return contexte.zu;

        contexte.aac = _modifRepereUnity;
        contexte.zw = new int[3];
        contexte.zw[0] = offset;
        contexte.zw[1] = contexte.zw[0] + contexte.aaa[0] * contexte.zx;
        contexte.zw[2] = contexte.zw[1] + contexte.aaa[1] * contexte.zx;
        if (_v7SectionsParallel && contexte.zx >= _v7SectionsParallelSeuil)
        {
            try
            {
                System.Threading.Tasks.Parallel.For(0, 3, contexte.A);
            }
            catch (AggregateException erreurs)
            {
                Exception interne = erreurs.Flatten().InnerException;
                // InvalidDataException from a plane value above its axis maximum passes through
                // unchanged, as does out-of-memory. Other failures are wrapped.
                if (interne is OutOfMemoryException || interne is InvalidDataException)
                    throw interne;
                throw new InvalidDataException("OSH v8 : sommets insuffisants pour une décodification parallèle.", interne);
            }
        }
        else
        {
            for (int axe = 0; axe < 3; axe++)
                DecodeSection(contexte.zu, contexte.zv, contexte.zw[axe], contexte.zx, axe, contexte.zy[axe], contexte.a[axe], contexte.zz[axe], contexte.aaa[axe], contexte.aab, contexte.aac);
        }
        return contexte.zu;
    }

    // Relit les plans d'octets d'un axe et écrit la coordonnée correspondante de chaque sommet.
    private static unsafe void DecodeSection(Vector3[] sommets, byte[] octets, int premierOctet, int nbSommets, int axe, double minAxe, double pasAxe, uint qAxe, int precisionAxe, bool delta, bool modifRepereUnity)
    {
        fixed (Vector3* iLectureGeometry = sommets)
        {
            fixed (byte* iBr0 = octets)
            {
                byte* planBas = iBr0 + premierOctet;
                byte* codesLignes = planBas + nbSommets;
                byte* os = codesLignes + nbSommets;
                byte tete = 0, ligne = 0, alt = 0;
                for (int i = 0; i < nbSommets; i++)
                {
                    // Running sums in byte arithmetic undo the encoder's wrapped differences. The
                    // low plane is summed only in delta mode.
                    byte delta0;
                    if (delta)
                    {
                        tete += planBas[i];
                        delta0 = tete;
                    }
                    else
                        delta0 = planBas[i];
                    ligne += codesLignes[i];
                    uint q = (uint)delta0 | ((uint)ligne << 8);
                    if (precisionAxe == 3)
                    {
                        alt += os[i];
                        q |= (uint)alt << 16;
                    }
                    // A rebuilt value above the axis's step count means corrupt planes, and
                    // decoding stops.
                    if (q > qAxe)
                        throw new InvalidDataException("OSH v8 : valeur entière ≥ 24 bits.");
                    // Uses the same min + q × step expression, rounded to float, that
                    // EncodeSection checked, so encoded values come back bit-exact.
                    float val = (float)(minAxe + q * pasAxe);
                    if (modifRepereUnity)
                    {
                        if (axe == 0) iLectureGeometry[i].z = -val;
                        else if (axe == 1) iLectureGeometry[i].x = val;
                        else iLectureGeometry[i].y = val;
                    }
                    else
                    {
                        if (axe == 0) iLectureGeometry[i].x = val;
                        else if (axe == 1) iLectureGeometry[i].y = val;
                        else iLectureGeometry[i].z = val;
                    }
                }
            }
        }
    }
    #endregion

    #region Nombres décimaux à virgule fixe

    /// <summary>
    /// Convenience overload that discards the trailing-zero and missing-integer flags.
    /// </summary>
    private static bool TryParseDecimal(byte[] b, int o, int s, out long val, out int prec, out int length)
    {
        bool zeroFinal, sansEntier;
        return TryParseDecimal(b, o, s, out val, out prec, out length, out zeroFinal, out sansEntier);
    }

    // Lit un décimal ASCII en milliardièmes ; rend aussi la fin lue, si la partie décimale finit par 0 et si la partie entière manque.
    private static bool TryParseDecimal(byte[] b, int o, int s, out long val, out int prec, out int length, out bool zeroFinal, out bool sansEntier)
    {
        val = 0L;
        prec = 0;
        length = o;
        zeroFinal = false;
        sansEntier = false;
        int i = o;
        bool negatif = false;
        // Fixed-point result scaled by 10^9. For "-12.5", the integer part is 12 and the fraction
        // 5 with one digit, widened to 500000000, so val is -12500000000 and prec is 1.
        if (i < s && b[i] == '-')
        {
            negatif = true;
            i++;
        }
        long entier = 0L;
        int chiffresEntier = 0;
        for (; i < s && b[i] >= '0' && b[i] <= '9'; i++)
        {
            // At most 18 integer digits are accumulated, so the loop itself cannot overflow a long
            // before the range check below.
            if (chiffresEntier >= 18)
                return false;
            entier = entier * 10L + (b[i] - '0');
            chiffresEntier++;
        }
        long fraction = 0L;
        int chiffresFraction = 0;
        if (i < s && b[i] == '.')
        {
            i++;
            for (; i < s && b[i] >= '0' && b[i] <= '9'; i++)
            {
                // A tenth fraction digit is rejected rather than truncated, and "5." with no digit
                // after the point fails too.
                if (chiffresFraction >= 9)
                    return false;
                fraction = fraction * 10L + (b[i] - '0');
                chiffresFraction++;
            }
            if (chiffresFraction == 0)
                return false;
            // Both flags are set only when a fraction is present. For ".50", zeroFinal and
            // sansEntier are both true.
            zeroFinal = b[i - 1] == '0';
            sansEntier = chiffresEntier == 0;
        }
        if (chiffresEntier == 0 && chiffresFraction == 0)
            return false;
        // Capping the integer part at 9,000,000,000 keeps the scaled value at most 9e18, below
        // long.MaxValue (about 9.22e18).
        if (entier > 9000000000L)
            return false;
        // Pads the fraction to nine digits, for example "1.25" gives 250000000. length then points
        // at the first byte not consumed, which the caller inspects.
        for (int k = chiffresFraction; k < 9; k++)
            fraction *= 10L;
        val = entier * 1000000000L + fraction;
        if (negatif)
            val = -val;
        prec = chiffresFraction;
        length = i;
        return true;
    }

    private static int WriteDecimal(byte[] tampon, int position, long valeur, int decimales)
    {
        return WriteDecimal(tampon, position, valeur, decimales, false, false);
    }

    private static int WriteDecimal(byte[] tampon, int position, long valeur, int decimales, bool forcerEntier)
    {
        return WriteDecimal(tampon, position, valeur, decimales, forcerEntier, false);
    }

    // Écrit une valeur à virgule fixe en ASCII ; sans toutesDecimales, les zéros finaux et une partie entière nulle sont omis.
    private static int WriteDecimal(byte[] tampon, int position, long valeur, int decimales, bool forcerEntier, bool toutesDecimales)
    {
        // The sign is written first, and the digits come from the magnitude.
        if (valeur < 0L)
        {
            tampon[position++] = (byte)'-';
            valeur = -valeur;
        }
        // The scale is looked up in DecimalScales at index decimales, so decimales must be a valid
        // index. The caller's buffer must hold the sign, all integer digits, the point and the
        // fraction.
        long echelle = DecimalScales[decimales];
        long entier = valeur / echelle;
        long fraction = valeur - entier * echelle;
        int chiffres = 0;
        long reste = fraction;
        // Trailing zeros are trimmed from the fraction. If the scale has decimales digits, a
        // fraction of 500 with 3 decimals drops to digit 5 and one place.
        if (toutesDecimales)
            chiffres = decimales;
        else if (fraction != 0L)
        {
            chiffres = decimales;
            while (reste % 10L == 0L)
            {
                reste /= 10L;
                chiffres--;
            }
        }
        // A zero integer part is omitted when a fraction follows, unless forced. So with a 3-digit
        // scale, 500 writes ".5", or "0.5" when forcerEntier is set.
        if (entier != 0L || chiffres == 0 || forcerEntier)
        {
            int debut = position;
            long n = entier;
            do
            {
                tampon[position++] = (byte)('0' + n % 10L);
                n /= 10L;
            } while (n != 0L);
            // Integer digits are produced least significant first and then reversed in place.
            for (int i = debut, j = position - 1; i < j; i++, j--)
            {
                byte echange = tampon[i];
                tampon[i] = tampon[j];
                tampon[j] = echange;
            }
        }
        if (chiffres > 0)
        {
            tampon[position++] = (byte)'.';
            // Fraction digits fill from the right, so leading zeros are kept: 5 with 3 places
            // writes "005".
            for (int k = chiffres - 1; k >= 0; k--)
            {
                tampon[position + k] = (byte)('0' + reste % 10L);
                reste /= 10L;
            }
            position += chiffres;
        }
        return position;
    }

    /// <summary>
    /// Counts the whole bytes needed to hold the value, from 1 to 8: 255 needs 1 and 256 needs 2.
    /// Zero still counts as one byte.
    /// </summary>
    private static int GetVarintByteCount(ulong valeur)
    {
        int n = 1;
        for (; n < 8 && valeur >> 8 * n != 0ul; n++)
        {
        }
        return n;
    }

    /// <summary>
    /// Maps signed values to unsigned so small magnitudes stay small: 0→0, -1→1, 1→2, -2→3.
    /// </summary>
    private static ulong ZigZagEncode(long valeur)
    {
        return (ulong)(valeur << 1 ^ valeur >> 63);
    }

    /// <summary>
    /// Inverse of ZigZagEncode: the low bit selects the sign and the remaining bits hold the
    /// magnitude.
    /// </summary>
    private static long ZigZagDecode(ulong valeur)
    {
        return (long)(valeur >> 1) ^ -((long)valeur & 1L);
    }
    #endregion

    #region Lecture G-code

    /// <summary>
    /// The reader is disposed by the using block once the sliced data has been built.
    /// </summary>
    public static SlicedData GcodeLire(string chemin)
    {
        using (LineReader lecteur = new LineReader(chemin))
        {
            return BuildSlicedData(lecteur);
        }
    }

    /// <summary>
    /// Null input throws ArgumentNullException before any parsing starts.
    /// </summary>
    public static SlicedData GcodeLire(byte[] texte)
    {
        if (texte == null)
            throw new ArgumentNullException(EncodedStringTable.Fm());
        return BuildSlicedData(new LineReader(texte));
    }

    public static SlicedData GcodeLireTexte(string texte)
    {
        if (texte == null)
            throw new ArgumentNullException(EncodedStringTable.Fm());
        // The text is converted to bytes with TextEncoding and then parsed through the same
        // byte-based reader.
        return BuildSlicedData(new LineReader(TextEncoding.GetBytes(texte)));
    }
    #endregion
}

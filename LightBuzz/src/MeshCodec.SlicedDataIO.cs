/*
 * Reads and writes sliced print data held in the container format, and turns a decoded entry into
 * G-code text or a sectioned binary G-code stream. ReadSlicedData finds the container header,
 * decrypts the payload table, and for each flagged entry whose key is accepted gathers its three
 * sub-nodes and hands them to ParseSlicedData. ParseSlicedData checks every count, width and
 * offset of the instruction and payload sections before it decodes any values, so a file whose
 * byte count doesn't match exactly is rejected. Section values are decoded in two passes: ordinary
 * sections first, then table-invariant sections that need deltas built from the decoded X and Y
 * sections. The writers hand entries to BuildContainer, and BgcodeEcrire wraps the G-code and its
 * metadata into blocks, each followed by a checksum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Encoding;
using UnityEngine;

public static partial class MeshCodec
{
    /// <summary>
    /// Returns the len bytes at pos as text and moves pos past them; limite is the exclusive end of
    /// the readable region, so a negative length or one that runs past it throws before anything is
    /// read.
    /// </summary>
    static string ReadText(byte[] m, ref int pos, int len, int limite)
    {
        if (len < 0 || pos + len > limite)
            throw new InvalidDataException("Sliced data v7 : chaîne de commande ou marqueur hors des données.");
        string s = TextEncoding.GetString(m, pos, len);
        pos += len;
        return s;
    }

    /// <summary>
    /// Rebuilds one SlicedData from its payload section (data), instruction section and optional
    /// configuration section; nbI and nbF are the line and instruction counts from the container
    /// table and must match the counts stored in the instruction section.
    /// </summary>
    static SlicedData ParseSlicedData(byte[] data, byte[] bInstructions, byte[] bConfig, int nbI, int nbF, string nom)
    {
        var etat = new SliceParseState();
        etat.charges = data;
        if (etat.charges == null || bInstructions == null)
            throw new InvalidDataException("L'en-tête v7 comporte moins de deux sections.");
        var r = new SlicedData();
        etat.donnees = r;
        int i = 0;
        r.nom = nom;
        // The instruction section is read first, with lim marking its end; every pool and table
        // below is checked against lim before it is read.
        int pos = 0, lim = bInstructions.Length;
        if (lim < 27)
            throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
        int nbLignes = ReadInt32(bInstructions, pos); pos += 4;
        int nbInstructionsVerif = ReadInt32(bInstructions, pos); pos += 4;
        byte indicateursG = bInstructions[pos++];
        if (nbLignes != nbI || nbInstructionsVerif != nbF || nbLignes < 0 || nbInstructionsVerif < 0 || nbInstructionsVerif > nbLignes)
            throw new InvalidDataException("Les compteurs de l'en-tête d'instructions v7 sont inconsistants.");
        // Only bit 0 of the general flags is defined; any other set bit makes the section invalid.
        if ((indicateursG & ~1) != 0)
            throw new InvalidDataException("Un indicateur général de l'en-tête v7 est invalide.");
        r.finSansSautDeLigne = (indicateursG & 1) != 0;
        int nCh = ReadInt16(bInstructions, pos); pos += 2;
        r.commandes = new string[nCh];
        for (i = 0; i < nCh; i++)
        {
            if (pos + 2 > lim)
                throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
            int lg = ReadInt16(bInstructions, pos); pos += 2;
            r.commandes[i] = ReadText(bInstructions, ref pos, lg, lim);
        }
        if (pos + 4 > lim)
            throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
        int nCr = ReadInt32(bInstructions, pos); pos += 4;
        // The remainder pool holds at least one string, and index 0 must be the empty string
        // (checked after the loop).
        if (nCr < 1 || nCr > lim)
            throw new InvalidDataException("Le pool de restes v7 est invalide.");
        r.restes = new string[nCr];
        for (i = 0; i < nCr; i++)
        {
            if (pos + 2 > lim)
                throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
            int lg = ReadInt16(bInstructions, pos); pos += 2;
            r.restes[i] = ReadText(bInstructions, ref pos, lg, lim);
        }
        if (r.restes[0].Length != 0)
            throw new InvalidDataException("Le pool de restes v7 doit commencer par une chaîne vide.");
        if (pos + 4 > lim)
            throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
        int nM = ReadInt32(bInstructions, pos); pos += 4;
        if (nM < 0 || nM > lim)
            throw new InvalidDataException("Le pool de marqueurs v7 est invalide.");
        r.marqueurs = new string[nM];
        r.marqueurFormat = new byte[nM];
        r.marqueurDecimales = new byte[nM];
        for (i = 0; i < nM; i++)
        {
            if (pos + 4 > lim)
                throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
            r.marqueurFormat[i] = bInstructions[pos];
            r.marqueurDecimales[i] = bInstructions[pos + 1];
            int lg = ReadInt16(bInstructions, pos + 2);
            pos += 4;
            // Allowed marker formats are 0, 1, 3, 5 and 7: anything above 7 is rejected, and so is
            // any non-zero even value.
            if (r.marqueurFormat[i] > 7
                || (r.marqueurFormat[i] != 0 && (r.marqueurFormat[i] & 1) == 0))
                throw new InvalidDataException("Le format de marqueur v7 " + r.marqueurFormat[i] + " est invalide.");
            if (r.marqueurDecimales[i] > 9)
                throw new InvalidDataException("Le nombre de décimales de marqueur v7 est invalide.");
            r.marqueurs[i] = ReadText(bInstructions, ref pos, lg, lim);
        }
        if (pos + 4 > lim)
            throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
        int nLB = ReadInt32(bInstructions, pos); pos += 4;
        // There can't be more raw lines than lines.
        if (nLB < 0 || nLB > nbLignes)
            throw new InvalidDataException("La table des lignes brutes v7 est invalide.");
        r.lignesBrutes = new byte[nLB][];
        for (i = 0; i < nLB; i++)
        {
            if (pos + 4 > lim)
                throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
            int len = ReadInt32(bInstructions, pos); pos += 4;
            if (len < 0 || pos + len > lim)
                throw new InvalidDataException("Une ligne brute v7 est hors de l'en-tête.");
            r.lignesBrutes[i] = new byte[len];
            System.Buffer.BlockCopy(bInstructions, pos, r.lignesBrutes[i], 0, len);
            pos += len;
        }
        if (pos + 4 > lim)
            throw new InvalidDataException("L'en-tête d'instructions v7 est tronqué.");
        // Byte widths of the packed index tables: command, remainder and marker indices take 1 to
        // 4 bytes, marker values 1 to 8.
        int lgC = bInstructions[pos], lgR = bInstructions[pos + 1], lgM = bInstructions[pos + 2];
        int lgSH = bInstructions[pos + 3];
        pos += 4;
        if (lgC < 1 || lgC > 4 || lgR < 1 || lgR > 4 || lgM < 1 || lgM > 4 || lgSH < 1 || lgSH > 8)
            throw new InvalidDataException("Les largeurs d'index de l'en-tête v7 sont invalides.");
        if ((long)pos + nbLignes > lim)
            throw new InvalidDataException("Le tableau des genres de ligne v7 est tronqué.");
        r.genreLigne = new byte[nbLignes];
        System.Buffer.BlockCopy(bInstructions, pos, r.genreLigne, 0, nbLignes);
        pos += nbLignes;
        // Counts each of the four line kinds. Kind 0 must occur once per instruction and kind 3
        // once per raw line. The number of kind 1 lines sets how many marker indices follow. The
        // number of kind 2 lines must equal the configuration line count.
        int eI = 0, eF = 0, eB = 0, eV = 0;
        for (i = 0; i < nbLignes; i++)
            switch (r.genreLigne[i])
            {
                case 0: eI++; break;
                case 1: eF++; break;
                case 2: eB++; break;
                case 3: eV++; break;
                default: throw new InvalidDataException("Un genre de ligne v7 est invalide.");
            }
        if (eI != nbF || eV != nLB)
            throw new InvalidDataException("Les genres de ligne v7 sont inconsistants avec la table des lignes brutes.");
        int nForm = eF;
        // Sizes are summed in long so that large counts times widths can't wrap around int before
        // the bounds test.
        if (pos + lgC * (long)nbF + lgR * (long)nbF + lgM * (long)nForm + 4 > lim)
            throw new InvalidDataException("Les tables d'index v7 sont tronquées.");
        r.commandeParInstruction = UnpackInts(bInstructions, pos, nbF, lgC, nCh);
        pos += lgC * nbF;
        r.resteParInstruction = UnpackInts(bInstructions, pos, nbF, lgR, nCr);
        pos += lgR * nbF;
        r.marqueurParLigne = UnpackInts(bInstructions, pos, nForm, lgM, nM);
        pos += lgM * nForm;
        int nCv = ReadInt32(bInstructions, pos); pos += 4;
        int nCvVerif = 0;
        // Only lines whose marker has a non-zero format carry a stored value, so nCv must equal
        // that count and the value table must end exactly at the end of the section.
        for (i = 0; i < nForm; i++)
            if (r.marqueurFormat[r.marqueurParLigne[i]] != 0)
                nCvVerif++;
        if (nCv != nCvVerif || pos + lgSH * (long)nCv != lim)
            throw new InvalidDataException("La table des valeurs de marqueur v7 est inconsistante.");
        long[] rawS = UnpackLongs(bInstructions, pos, nCv, lgSH);
        r.marqueurValeurs = new long[nCv];
        long[] cumulS = new long[nM];
        int v = 0;
        // Each stored value is a zigzag-encoded delta from the previous value of the same marker,
        // kept in cumulS. For example, raw values 6, 1, 2 for one marker decode to +3, -1, +1 and
        // give 3, 2, 3.
        for (int k = 0; k < nForm; k++)
        {
            int idxM = r.marqueurParLigne[k];
            if (r.marqueurFormat[idxM] != 0)
            {
                long cumul = cumulS[idxM] + ZigZagDecode((ulong)rawS[v]);
                cumulS[idxM] = cumul;
                r.marqueurValeurs[v++] = cumul;
            }
        }
        if (bConfig == null)
        {
            r.configuration = new string[0];
        }
        else
        {
            // Splitting an empty string still yields one empty element, so a zero-length section
            // is reset to no lines afterward.
            r.configuration = TextEncoding.GetString(bConfig).Split(new char[] { '\n' });
            if (bConfig.Length == 0)
                r.configuration = new string[0];
        }
        if (r.configuration.Length != eB)
            throw new InvalidDataException("La section de configuration v7 a " + r.configuration.Length
                + " lignes alors que " + eB + " sont attendues.");
        // The payload section is read next: an instruction count that must equal nbF, then a
        // section count n of at most 32, because sequences and presence use one bit of a uint per
        // section.
        pos = 0; lim = etat.charges.Length;
        if (lim < 5)
            throw new InvalidDataException("L'en-tête de charges v7 est tronqué.");
        int charge0NbF = ReadInt32(etat.charges, pos); pos += 4;
        int n = etat.charges[pos++];
        if (charge0NbF != nbF || n > 32)
            throw new InvalidDataException("L'en-tête de charges v7 est invalide.");
        if (pos + 8 * n + 3 > lim)
            throw new InvalidDataException("Les descripteurs de sections v7 sont tronqués.");
        r.lettres = new char[n]; r.decimales = new byte[n]; r.formatChamp = new byte[n];
        etat.nombreBitsEntier = new int[n]; etat.nombreFormesChamp = new int[n]; etat.formatNombre = new byte[n];
        etat.nombreObjetsUniques = new int[n]; etat.nombreBitsRangStrit = new int[n];
        etat.estXY = new bool[n]; etat.xydN = new long[n];
        etat.xydP = new double[n];
        etat.nombreSegmentsXYD = new int[n];
        // max accumulates the exact byte length the payload must have: the 5-byte start, 8 bytes
        // per descriptor, the 2-byte sequence count and the 1-byte index width, plus every
        // variable part added below. The total is compared with the real length before decoding.
        long max = pos + 8L * n + 2 + 1;
        for (i = 0; i < n; i++)
        {
            if (pos + 8 > lim)
                throw new InvalidDataException("Les descripteurs de sections v7 sont tronqués.");
            r.lettres[i] = (char)etat.charges[pos];
            // The second descriptor byte packs the decimal count in its low nibble and the field
            // format in its high nibble.
            r.decimales[i] = (byte)(etat.charges[pos + 1] & 15);
            r.formatChamp[i] = (byte)(etat.charges[pos + 1] >> 4);
            etat.nombreBitsEntier[i] = etat.charges[pos + 2];
            etat.formatNombre[i] = etat.charges[pos + 3];
            etat.nombreFormesChamp[i] = ReadInt32(etat.charges, pos + 4);
            pos += 8;
            if (etat.formatNombre[i] > 4)
                throw new InvalidDataException("Le format de nombre v7 " + etat.formatNombre[i] + " est invalide.");
            // A width byte of 131 marks an X or Y section with number format 0. It carries 20 more
            // bytes (a signed 64-bit N, a double P stored as its bits, an int32 segment count), 12
            // bytes of data per segment, and its values are then read 3 bytes wide.
            if (etat.nombreBitsEntier[i] == 131)
            {
                if (pos + 20 > lim || (r.lettres[i] != 'X' && r.lettres[i] != 'Y') || etat.formatNombre[i] != 0)
                    throw new InvalidDataException("Une section XY v7 est invalide.");
                etat.estXY[i] = true;
                etat.nombreBitsEntier[i] = 3;
                etat.xydN[i] = (long)ReadUInt64(etat.charges, pos);
                etat.xydP[i] = BitConverter.Int64BitsToDouble((long)ReadUInt64(etat.charges, pos + 8));
                etat.nombreSegmentsXYD[i] = ReadInt32(etat.charges, pos + 16);
                pos += 20;
                if (etat.nombreSegmentsXYD[i] < 0 || etat.nombreSegmentsXYD[i] > etat.nombreFormesChamp[i])
                    throw new InvalidDataException("Une section XY v7 a un nombre de segments invalide.");
                max += 20 + 12L * etat.nombreSegmentsXYD[i];
                // P must be positive and finite (the negated test also rejects NaN), P times the
                // largest 3-byte value may not exceed 2^52, and N must lie within ±2^52.
                if (!(etat.xydP[i] > 0d) || double.IsInfinity(etat.xydP[i]) || etat.xydP[i] * 0xFFFFFF > (1L << 52)
                    || etat.xydN[i] < -(1L << 52) || etat.xydN[i] > (1L << 52))
                    throw new InvalidDataException("Une section XY v7 a un modèle hors bornes.");
            }
            else if (etat.formatNombre[i] == 2)
            {
                // Number format 2 adds an int32 count of unique objects (1 to the form count) and
                // a rank width of 1 to 8 bytes, which stores width times count extra bytes; its
                // value width may not exceed 4.
                if (pos + 5 > lim)
                    throw new InvalidDataException("Les descripteurs de sections v7 sont tronqués.");
                etat.nombreObjetsUniques[i] = ReadInt32(etat.charges, pos);
                etat.nombreBitsRangStrit[i] = etat.charges[pos + 4];
                pos += 5;
                if (etat.nombreObjetsUniques[i] < 1 || etat.nombreObjetsUniques[i] > etat.nombreFormesChamp[i]
                    || etat.nombreBitsRangStrit[i] < 1 || etat.nombreBitsRangStrit[i] > 8 || etat.nombreBitsEntier[i] > 4)
                    throw new InvalidDataException("Les attributs d'une section strit v7 sont invalides.");
                max += 5 + (long)etat.nombreBitsRangStrit[i] * etat.nombreObjetsUniques[i];
            }
            // Every section needs an uppercase letter, at most 9 decimals, a field format up to 3,
            // a width of 1 to 8 and a form count between 0 and the instruction count.
            if (r.lettres[i] < 'A' || r.lettres[i] > 'Z' || r.decimales[i] > 9 || r.formatChamp[i] > 3
                || etat.nombreBitsEntier[i] < 1 || etat.nombreBitsEntier[i] > 8 || etat.nombreFormesChamp[i] < 0 || etat.nombreFormesChamp[i] > nbF)
                throw new InvalidDataException("Les attributs d'une section v7 sont invalides.");
            max += (long)etat.nombreBitsEntier[i] * etat.nombreFormesChamp[i];
        }
        // Only the first section lettered X and the first lettered Y serve as reference sections
        // for the segment deltas.
        int iX = -1, iY = -1;
        for (int k = 0; k < n; k++)
            if (r.lettres[k] == 'X' && iX < 0) iX = k;
            else if (r.lettres[k] == 'Y' && iY < 0) iY = k;
        etat.invariantTable = new bool[n];
        bool unsectionConstante = false;
        for (int k = 0; k < n; k++)
        {
            // Number formats 3 and 4 mark table-invariant sections. These are decoded in a second
            // pass from deltas built on the X and Y values, so X and Y themselves may not be
            // invariant.
            etat.invariantTable[k] = etat.formatNombre[k] == 3 || etat.formatNombre[k] == 4;
            if (etat.invariantTable[k] && (k == iX || k == iY))
                throw new InvalidDataException("La section " + r.lettres[k] + " est l'une des sections de repère X ou Y.");
            unsectionConstante |= etat.invariantTable[k];
        }
        if (pos + 3 > lim)
            throw new InvalidDataException("L'en-tête v7 des sections rationnelles est tronqué.");
        int nSEq = ReadInt16(etat.charges, pos); pos += 2;
        r.sequences = new byte[nSEq][];
        for (i = 0; i < nSEq; i++)
        {
            if (pos + 1 > lim)
                throw new InvalidDataException("Une séquence d'indices v7 est tronquée.");
            int len = etat.charges[pos++];
            if (len > n || pos + len > lim)
                throw new InvalidDataException("Une séquence d'indices v7 a une longueur invalide.");
            r.sequences[i] = new byte[len];
            System.Buffer.BlockCopy(etat.charges, pos, r.sequences[i], 0, len);
            pos += len;
            max += 1 + len;
            // The bitmask m rejects any sequence that lists the same section index twice or names
            // an index at or beyond n.
            uint m = 0;
            for (int k = 0; k < len; k++)
            {
                if (r.sequences[i][k] >= n || (m & (1U << r.sequences[i][k])) != 0)
                    throw new InvalidDataException("Une séquence d'indices v7 est invalide.");
                m |= (uint)1 << r.sequences[i][k];
            }
        }
        if (pos >= lim)
            throw new InvalidDataException("L'en-tête v7 des sections rationnelles est tronqué.");
        int lgS = etat.charges[pos++];
        if (lgS < 1 || lgS > 4)
            throw new InvalidDataException("La largeur d'index de séquence v7 est invalide.");
        max += (long)lgS * nbF;
        // Any difference between the computed and actual payload length, whether in excess or
        // missing bytes, rejects the whole entry.
        if (max != lim)
            throw new InvalidDataException("Octets invalides dans l'en-tête du fichier (" + lim + ", attendu "
                + max + ") : le fichier peut être corrompu.");
        r.sequenceParInstruction = UnpackInts(etat.charges, pos, nbF, lgS, nSEq);
        pos += lgS * nbF;
        uint[] seqMasque = new uint[nSEq];
        int[] nbInstrDeSeq = new int[nSEq];
        // Each sequence becomes a bitmask of its sections; an instruction's presence mask is the
        // mask of the sequence it points to.
        for (int j = 0; j < nSEq; j++)
        {
            uint m = 0;
            byte[] s = r.sequences[j];
            for (int k = 0; k < s.Length; k++)
                m |= (uint)1 << s[k];
            seqMasque[j] = m;
        }
        r.presence = new uint[nbF];
        for (int j = 0; j < nbF; j++)
        {
            int q = r.sequenceParInstruction[j];
            r.presence[j] = seqMasque[q];
            nbInstrDeSeq[q]++;
        }
        // plage counts, for each section, the instructions whose sequence includes it. For
        // example, sequence {0,1} used by 3 instructions and {1} used by 2 means section 0 must
        // hold 3 forms and section 1 must hold 5.
        long[] plage = new long[n];
        for (int j = 0; j < nSEq; j++)
        {
            byte[] s = r.sequences[j];
            for (int k = 0; k < s.Length; k++)
                plage[s[k]] += nbInstrDeSeq[j];
        }
        r.valeurs = new long[n][];
        etat.positionSection = new int[n];
        for (int j = 0; j < n; j++)
        {
            if (plage[j] != etat.nombreFormesChamp[j])
                throw new InvalidDataException("La section " + r.lettres[j]
                    + " a des plages de formes incohérentes avec leurs attributions aux séquences.");
            // Section data blocks follow the sequence index table in section order, each sized
            // width times forms, plus 12 bytes per XY segment and the rank table for format 2.
            etat.positionSection[j] = pos;
            pos += etat.nombreBitsEntier[j] * etat.nombreFormesChamp[j] + 12 * etat.nombreSegmentsXYD[j];
            if (etat.formatNombre[j] == 2)
                pos += etat.nombreBitsRangStrit[j] * etat.nombreObjetsUniques[j];
        }
        // In the sequential path only non-invariant sections are decoded here, because
        // BuildSegmentDeltas reads the X and Y values these calls fill into r.valeurs.
        etat.decodeurSection = new System.Action<int, int[]>(etat.DecoderSection);
        if (_v7SectionsParallel && n > 1)
            System.Threading.Tasks.Parallel.For(0, n, new System.Action<int>(etat.DecoderSection));
        else
            for (int j = 0; j < n; j++)
                if (!etat.invariantTable[j])
                    etat.decodeurSection(j, null);
        // The second pass runs only when at least one invariant section exists; each invariant
        // section receives its own delta array.
        if (unsectionConstante)
        {
            var etatTables = new SectionDecodeState();
            etatTables.etat = etat;
            etatTables.deltas = BuildSegmentDeltas(r.sequences, r.sequenceParInstruction, r.valeurs, etat.nombreFormesChamp, iX, iY, etat.invariantTable);
            if (_v7SectionsParallel && n > 1)
                System.Threading.Tasks.Parallel.For(0, n, new System.Action<int>(etatTables.DecoderSection));
            else
                for (int j = 0; j < n; j++)
                    if (etat.invariantTable[j])
                        etat.decodeurSection(j, etatTables.deltas[j]);
        }
        ValidateData(r);
        return r;
    }

    /// <summary>
    /// Packs sliced entries into a container without geometry: the mesh arrays are empty and a
    /// single key is applied to the whole output.
    /// </summary>
    public static byte[] WriteSlicedData(SlicedData[] slicedDataEntries, cle_enum CLE = cle_enum.Libre, string HEADER_IN = null, bool compression = true, Apercu apercu = null, GeometryPrecisionTarget? geometryPrecision = null)
    {
        if (slicedDataEntries == null || slicedDataEntries.Length == 0)
            throw new ArgumentException("Aucun SlicedData à écrire.");

        return BuildContainer(
            new UnityEngine.Vector3[0][],
            new int[0][],
            null,
            null,
            null,
            null,
            HEADER_IN, null, null, compression,
            new cle_enum[] { CLE }, null, null, apercu,
            slicedDataEntries,
            geometryPrecision);
    }

    /// <summary>
    /// Same as the byte overload, but creates the target directory when the path names one that
    /// doesn't exist yet, and returns the number of bytes written.
    /// </summary>
    public static int WriteSlicedData(string path, SlicedData[] slicedDataEntries, cle_enum CLE = cle_enum.Libre, string HEADER_IN = null, bool compression = true, Apercu apercu = null, GeometryPrecisionTarget? geometryPrecision = null)
    {
        var data = WriteSlicedData(slicedDataEntries, CLE, HEADER_IN, compression, apercu, geometryPrecision);
        string dir = Path.GetDirectoryName(path);
        if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, data);
        return data.Length;
    }

    public static SlicedData[] ReadSlicedData(string chemin, cle_enum CLE = cle_enum.Libre)
    {
        return ReadSlicedData(File.ReadAllBytes(chemin), CLE);
    }

    /// <summary>
    /// Returns one slot per entry flagged as sliced data. A slot holds null when the entry's key
    /// isn't accepted, and the array is empty when no container header is found. The input length
    /// is stored in the static nb_octets_forme_lue.
    /// </summary>
    public static SlicedData[] ReadSlicedData(byte[] BYTES_IN, cle_enum CLE = cle_enum.Libre)
    {
        nb_octets_forme_lue = BYTES_IN.Length;
        // The offset stored at byte 8 is read only when the input is long enough to hold it;
        // otherwise -1 goes to the header search.
        int positionIndex = BYTES_IN.Length < 12 ? -1 : ReadInt32(BYTES_IN, 8);
        int indexDansToutInfo;
        if (!FindOsh8Header(BYTES_IN, positionIndex, 8, out indexDansToutInfo))
            return new SlicedData[0];
        ChunkTable table = ParseFile(BYTES_IN, indexDansToutInfo);
        byte[] headerPlus = DecryptEntry(BYTES_IN, table, table.Limit);

        if (headerPlus.Length < 12)
            throw new InvalidDataException("Le bloc de charges GIF est trop court.");
        int nbP = ReadInt32(headerPlus, 4);
        // Each entry takes 24 bytes across eight parallel arrays after the 12-byte start. For
        // example, with nbP = 2, p0 = 12, p1 = 16, p2 = 24, p3 = 32, p4 = 34, p5 = 58 and names
        // begin at pdat = 60, which equals 12 + 48. CheckTable runs on the bad table before the
        // generic exception.
        if (nbP < 1 || headerPlus.Length < 12L + 24L * nbP)
        {
            CheckTable(headerPlus, nbP);
            throw new InvalidDataException("Sliced data v7 : en-tête des tailles de chargement invalide ou incomplet.");
        }
        int p0 = 12;
        int p1 = p0 + 2 * nbP;
        int p2 = p1 + 4 * nbP;
        int p3 = p2 + 4 * nbP;
        int p4 = p3 + nbP;
        int p5 = p4 + 4 * nbP + 4 * nbP + 4 * nbP;
        int pdat = p5 + nbP;

        // An entry is decoded when its key matches the requested one, or when the requested key
        // equals the default key, which accepts every entry.
        short cleAccepteeVF = GetKeyCode(CLE);

        short cleClavier = GetDefaultKeyCode();

        var resultats = new List<SlicedData>();
        // Sub-nodes of the entries follow the header entry at table.Limit in order, so index and
        // pNom advance for every entry, including skipped and rejected ones.
        int index = table.Limit + 1;
        int pNom = pdat;
        for (int k = 0; k < nbP; k++)
        {
            int nbSousNoeuds = headerPlus[p3 + k];
            int lgNom = ReadInt32(headerPlus, p4 + 4 * k);
            if (headerPlus[p5 + k] == 1)
            {
                short cleSection = (short)(ushort)ReadInt16(headerPlus, p0 + 2 * k);
                if (cleAccepteeVF == cleSection || cleAccepteeVF == cleClavier)
                {
                    byte[] bCharges = null, bInstructions = null, bConfig = null;
                    // Each sub-node's kind byte selects which of the three sections it fills; a
                    // sub-node index at or past table.Offset, or an unknown kind, throws.
                    for (int h = 0; h < nbSousNoeuds; h++)
                    {
                        int j = index + h;
                        if (j >= table.Offset)
                            throw new InvalidDataException("Références sliced data incohérentes avec les charges d'information non triviales.");
                        int genre = table.Buffer[j];
                        if (genre == 71)
                            bCharges = DecryptEntry(BYTES_IN, table, j);
                        else if (genre == 77)
                            bInstructions = DecryptEntry(BYTES_IN, table, j);
                        else if (genre == 75)
                            bConfig = DecryptEntry(BYTES_IN, table, j);
                        else
                            throw new InvalidDataException("Sous-nœud inattendu dans un nœud sliced data v7 (genre '" + (char)genre + "').");
                    }
                    // A zero name length or one that runs past the header leaves the name null.
                    string nom = lgNom > 0 && pNom + lgNom <= headerPlus.Length ? TextEncoding.GetString(headerPlus, pNom, lgNom) : null;
                    resultats.Add(ParseSlicedData(bCharges, bInstructions, bConfig, ReadInt32(headerPlus, p1 + 4 * k), ReadInt32(headerPlus, p2 + 4 * k), nom));
                }
                else
                {
                    resultats.Add(null);
                }
            }
            index += nbSousNoeuds;
            pNom += lgNom;
        }

        return resultats.ToArray();
    }

    /// <summary>
    /// Decodes the container and writes the chosen entry as G-code. An index outside the result
    /// array throws, and so does a null slot, which means the entry's key was not accepted.
    /// </summary>
    public static byte[] ExportGcode(byte[] osh, cle_enum CLE = cle_enum.Libre, int slicedDataIndex = 0, OptionsGcode options = null)
    {
        SlicedData[] donnees = ReadSlicedData(osh, CLE);
        if (slicedDataIndex < 0 || slicedDataIndex >= donnees.Length)
            throw new InvalidDataException(EncodedStringTable.GF() + donnees.Length + EncodedStringTable.Gf() + slicedDataIndex + EncodedStringTable.GG());
        if (donnees[slicedDataIndex] == null)
            throw new InvalidDataException(EncodedStringTable.Gg());
        return GcodeEcrire(donnees[slicedDataIndex], options);
    }

    public static int ExportGcode(string cheminOsh, string cheminGcode, cle_enum CLE = cle_enum.Libre, int slicedDataIndex = 0, OptionsGcode options = null)
    {
        byte[] data = ExportGcode(File.ReadAllBytes(cheminOsh), CLE, slicedDataIndex, options);
        string dir = Path.GetDirectoryName(cheminGcode);
        if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllBytes(cheminGcode, data);
        return data.Length;
    }

    /// <summary>
    /// Like ExportGcode, but produces the block-based binary form through BgcodeEcrire with the
    /// chosen variant.
    /// </summary>
    public static byte[] ExportBgcode(byte[] osh, cle_enum CLE = cle_enum.Libre, int slicedDataIndex = 0, bgcode_variante variante = bgcode_variante.deflate, OptionsGcode options = null)
    {
        SlicedData[] donnees = ReadSlicedData(osh, CLE);
        if (slicedDataIndex < 0 || slicedDataIndex >= donnees.Length)
            throw new InvalidDataException(EncodedStringTable.GF() + donnees.Length + EncodedStringTable.Gf() + slicedDataIndex + EncodedStringTable.GG());
        if (donnees[slicedDataIndex] == null)
            throw new InvalidDataException(EncodedStringTable.Gg());
        return BgcodeEcrire(donnees[slicedDataIndex], variante, options);
    }

    public static int ExportBgcode(string cheminOsh, string cheminBgcode, cle_enum CLE = cle_enum.Libre, int slicedDataIndex = 0, bgcode_variante variante = bgcode_variante.deflate, OptionsGcode options = null)
    {
        byte[] data = ExportBgcode(File.ReadAllBytes(cheminOsh), CLE, slicedDataIndex, variante, options);
        string dir = Path.GetDirectoryName(cheminBgcode);
        if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllBytes(cheminBgcode, data);
        return data.Length;
    }

    /// <summary>
    /// Wraps raw deflate output in a zlib stream: the two-byte header 0x78 0xDA, the deflate data,
    /// then the Adler-32 of the uncompressed bytes in big-endian order. For example, data {1, 2}
    /// gives s1 = 4 and s2 = 6, so the trailer is 00 06 00 04.
    /// </summary>
    private static byte[] ZlibCompress(byte[] data)
    {
        byte[] deflate = DeflateBytes(data);
        byte[] resultat = new byte[2 + deflate.Length + 4];
        resultat[0] = 0x78;
        resultat[1] = 0xDA;
        System.Buffer.BlockCopy(deflate, 0, resultat, 2, deflate.Length);
        uint s1 = 1u;
        uint s2 = 0u;
        for (int i = 0; i < data.Length; i++)
        {
            s1 = (s1 + data[i]) % 65521u;
            s2 = (s2 + s1) % 65521u;
        }
        uint adler = s2 << 16 | s1;
        int fin = 2 + deflate.Length;
        resultat[fin] = (byte)(adler >> 24);
        resultat[fin + 1] = (byte)(adler >> 16);
        resultat[fin + 2] = (byte)(adler >> 8);
        resultat[fin + 3] = (byte)adler;
        return resultat;
    }

    /// <summary>
    /// Writes one block: type, a compression flag of 1 or 0, the uncompressed size, and the
    /// compressed size only when compressed, so the header takes 12 or 8 bytes. Parameters and
    /// payload follow. A 4-byte checksum from ComputeCrc over the whole block is written after it.
    /// </summary>
    private static void WriteSection(MemoryStream flux, ushort type, bool compresse, byte[] parametres, byte[] donnees)
    {
        byte[] charge = compresse ? ZlibCompress(donnees) : donnees;
        int lgEntete = compresse ? 12 : 8;
        byte[] bloc = new byte[lgEntete + parametres.Length + charge.Length];
        WriteInt16(type, bloc, 0);
        WriteInt16(compresse ? 1 : 0, bloc, 2);
        WriteUInt32((uint)donnees.Length, bloc, 4);
        if (compresse)
            WriteUInt32((uint)charge.Length, bloc, 8);
        System.Buffer.BlockCopy(parametres, 0, bloc, lgEntete, parametres.Length);
        System.Buffer.BlockCopy(charge, 0, bloc, lgEntete + parametres.Length, charge.Length);
        flux.Write(bloc, 0, bloc.Length);
        byte[] crc = new byte[4];
        WriteUInt32(ComputeCrc(bloc), crc, 0);
        flux.Write(crc, 0, 4);
    }

    public static byte[] BgcodeEcrire(SlicedData t)
    {
        return BgcodeEcrire(t, bgcode_variante.deflate, null);
    }

    /// <summary>
    /// Only the deflate variant is produced; the other named variant throws NotImplementedException
    /// and any other value throws ArgumentException. Options are applied before the G-code text and
    /// metadata are built.
    /// </summary>
    public static byte[] BgcodeEcrire(SlicedData t, bgcode_variante variante, OptionsGcode options)
    {
        if (variante == bgcode_variante.prusa)
            throw new NotImplementedException(EncodedStringTable.GH());
        if (variante != bgcode_variante.deflate)
            throw new ArgumentException(EncodedStringTable.Gh() + variante + EncodedStringTable.cW());
        t = ApplyOptions(t, options);
        byte[] gcode = GcodeEcrire(t);
        Dictionary<string, string> parametres = t.Parametres();
        SlicedData.provenance provenanceSaveur;
        string saveur = t.Saveur(out provenanceSaveur);
        SlicedData.provenance provenanceVase;
        bool modeVase = t.ModeVase(out provenanceVase);

        var metaFichier = new StringBuilder();
        metaFichier.Append(EncodedStringTable.GI());
        metaFichier.Append(EncodedStringTable.Gi())
            .Append(DateTime.UtcNow.ToString(EncodedStringTable.GJ(), CultureInfo.InvariantCulture)).Append('\n');

        string[] clesImprimante = new string[]
        {
            EncodedStringTable.Gj(), EncodedStringTable.GK(), EncodedStringTable.Gk(), EncodedStringTable.GL(),
            EncodedStringTable.Gl(), EncodedStringTable.GM(), EncodedStringTable.Gm(), EncodedStringTable.GN(),
            EncodedStringTable.Gn(), EncodedStringTable.GO(), EncodedStringTable.Go(), EncodedStringTable.GP(),
            EncodedStringTable.Gp()
        };
        var metaImprimante = new StringBuilder();
        foreach (string cle in clesImprimante)
        {
            string valeur;
            if (parametres.TryGetValue(cle, out valeur))
                metaImprimante.Append(cle).Append('=').Append(valeur).Append('\n');
        }
        SlicedData.ParcoursSlicedData parcours = t.Parcours();
        // The maximum height starts at 0, so a path with only negative or no points reports 0.
        float hauteurMax = 0f;
        for (int i = 0; i < parcours.nbPoints; i++)
            if (parcours.points[i].z > hauteurMax)
                hauteurMax = parcours.points[i].z;
        metaImprimante.Append(EncodedStringTable.GQ())
            .Append(hauteurMax.ToString(EncodedStringTable.Gq(), CultureInfo.InvariantCulture)).Append('\n');
        if (saveur != null)
            metaImprimante.Append(EncodedStringTable.GR()).Append(saveur).Append('\n');
        // The vase-mode line gets an extra marker only when that setting was deduced rather than
        // read.
        metaImprimante.Append(EncodedStringTable.Gr())
            .Append(modeVase ? EncodedStringTable.Bl() : EncodedStringTable.ci())
            .Append(provenanceVase == SlicedData.provenance.Deduite ? EncodedStringTable.GS() : EncodedStringTable.a())
            .Append('\n');

        var metaImpression = new StringBuilder();
        var metaSlicer = new StringBuilder();
        // Configuration lines without the separator are skipped. The value starts three characters
        // after the separator index. Keys with any of the four prefixes go to the print metadata,
        // one of those keys is also copied to the printer metadata, one other key is dropped, and
        // the rest go to the slicer metadata.
        foreach (string ligne in t.configuration)
        {
            int separateur = ligne.IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal);
            if (separateur < 0)
                continue;
            string cle = ligne.Substring(0, separateur).Trim();
            string valeur = ligne.Substring(separateur + 3).Trim();
            if (cle.StartsWith(EncodedStringTable.GT(), StringComparison.Ordinal)
                || cle.StartsWith(EncodedStringTable.Gt(), StringComparison.Ordinal)
                || cle.StartsWith(EncodedStringTable.GU(), StringComparison.Ordinal)
                || cle.StartsWith(EncodedStringTable.Gu(), StringComparison.Ordinal))
            {
                metaImpression.Append(cle).Append('=').Append(valeur).Append('\n');
                if (cle == EncodedStringTable.GV())
                    metaImprimante.Append(cle).Append('=').Append(valeur).Append('\n');
            }
            else if (cle != EncodedStringTable.Gv())
            {
                metaSlicer.Append(cle).Append('=').Append(valeur).Append('\n');
            }
        }

        byte[] parametresBloc = new byte[2];
        // The stream starts with a fixed 10-byte header. Metadata blocks follow in the order file,
        // printer, print, slicer, each with two zero parameter bytes. The G-code comes last in
        // compressed blocks of at most 65536 bytes, and empty G-code yields no such block.
        using (var flux = new MemoryStream(gcode.Length / 3 + 4096))
        {
            flux.Write(new byte[] { 71, 67, 68, 69, 1, 0, 0, 0, 1, 0 }, 0, 10);
            WriteSection(flux, 0, false, parametresBloc, TextEncoding.GetBytes(metaFichier.ToString()));
            WriteSection(flux, 3, false, parametresBloc, TextEncoding.GetBytes(metaImprimante.ToString()));
            WriteSection(flux, 4, true, parametresBloc, TextEncoding.GetBytes(metaImpression.ToString()));
            WriteSection(flux, 2, true, parametresBloc, TextEncoding.GetBytes(metaSlicer.ToString()));
            for (int debut = 0; debut < gcode.Length; debut += 65536)
            {
                int taille = Math.Min(65536, gcode.Length - debut);
                byte[] bloc = new byte[taille];
                System.Buffer.BlockCopy(gcode, debut, bloc, 0, taille);
                WriteSection(flux, 1, true, parametresBloc, bloc);
            }
            return flux.ToArray();
        }
    }
}

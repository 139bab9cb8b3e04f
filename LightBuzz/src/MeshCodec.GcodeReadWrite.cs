/*
 * Turns G-code text into a column-oriented SlicedData and writes that data back as the same bytes.
 * BuildSlicedData reads the lines twice. The first pass collects numeric-format counters per field
 * letter and per ';KEY:' marker, and RecordSample and ComputeSummary reduce them to a decimal
 * count and two format flags. The second pass gives each line a kind and factors it only when a
 * trial rewrite matches its bytes; otherwise the line is kept raw. The GcodeEcrire overloads
 * optionally pass through ApplyOptions, then WriteLines runs ValidateData and replays the kinds in
 * order, consuming the parallel arrays through cursors and buffering through EnsureCapacity. The
 * Pack and Unpack helpers store integer columns as byte planes, with the low-byte plane first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Encoding;

/// <summary>
/// Encodage en colonnes du texte G-code (SlicedData) et réécriture exacte du texte.
/// </summary>
public static partial class MeshCodec
{
    // ------------------------------------------------------------------
    // Genres de ligne :
    //  - 0 : instruction "X123 A.. B.." : commande + séquence de lettres + valeurs + reste.
    //  - 1 : marqueur ";CLE:VALEUR", commentaire connu ou ligne vide.
    //  - 2 : ligne de configuration "; CLE = VALEUR".
    //  - 3 : ligne brute conservée telle quelle.
    // ------------------------------------------------------------------

    /// <summary>Ventile les lignes lues en colonnes homogènes (SlicedData).</summary>
    private static SlicedData BuildSlicedData(LineReader ecran)
    {
        // Each ReadLine returns a buffer and a start and end range, where the end is exclusive;
        // bytes are read in place, so every index below is offset from debutLigne.
        byte[] ligne;
        int debutLigne;
        int finLigne;
        int nbLignesBrutes = 0;
        // Kept so the writer can leave out the newline after the last line and reproduce the
        // input's ending.
        bool bufferSansSautFinal = ecran.MissingFinalNewline();
        // Maps an ASCII byte to the column index of its letter, with -1 meaning not seen yet; 128
        // entries are enough because only bytes 65 to 90 (A to Z) are looked up.
        int[] dictionnaireLettre = new int[128];
        for (int dc = 0; dc < 128; dc++)
        {
            dictionnaireLettre[dc] = -1;
        }

        // 1re passe : lettres, marqueurs, et statistiques des formats numériques par lettre
        // et par marqueur.
        List<char> lettresAssemblees = new List<char>();
        // One 13-counter array per letter, in column order: counters 0 to 9 count values by their
        // number of decimals, and counters 10 to 12 hold the format flags counted by RecordSample.
        List<int[]> statLettre = new List<int[]>();
        // Numeric marker keys (from ';' up to and including ':') receive ids in first-seen order.
        // The ids handed out in this pass form the range 0 to nbMarqueurs-1, which later marks a
        // key as one that carries a value.
        ByteSequenceInterner dictionnaireMarqueur = new ByteSequenceInterner();
        List<int[]> statMarqueur = new List<int[]>();
        // Both passes call Reset before reading, so they see the same lines in the same order.
        ecran.Reset();
        while (ecran.ReadLine(out ligne, out debutLigne, out finLigne))
        {
            nbLignesBrutes++;
            // Byte 59 is ';'.
            if (finLigne > debutLigne && ligne[debutLigne] == 59)
            {
                // Ligne ";CLE:VALEUR" : marqueur suivi d'une valeur numérique.
                int deuxPointsMarqueur = -1;
                // The key ends at the first ':' (58); a space (32) before any ':' means the line
                // is not a marker, so '; note: x' is rejected.
                for (int dPoint = debutLigne + 1; dPoint < finLigne; dPoint++)
                {
                    if (ligne[dPoint] == 58)
                    {
                        deuxPointsMarqueur = dPoint;
                        break;
                    }
                    if (ligne[dPoint] == 32)
                    {
                        break;
                    }
                }
                // Requires at least one key character between ';' and ':', and a number that runs
                // to the very end of the line; ';K:12' qualifies, ';K:12 mm' does not.
                if (deuxPointsMarqueur > debutLigne + 1 && TryParseDecimal(ligne, deuxPointsMarqueur + 1, finLigne, out _, out int decimalesMarqueurLue, out int finValeurMarqueur, out bool pointAmontMarqueur, out bool virguleAmontMarqueur) && finValeurMarqueur == finLigne)
                {
                    // The key is interned with its ':' included, so the stored key text is exactly
                    // what precedes the value when the line is written back.
                    int idMarqueur = dictionnaireMarqueur.Intern(ligne, debutLigne, deuxPointsMarqueur + 1 - debutLigne, true);
                    // A newly added key gets the next id, equal to the current count, so its
                    // counter array is appended in step with it.
                    if (idMarqueur == statMarqueur.Count)
                    {
                        statMarqueur.Add(new int[13]);
                    }
                    RecordSample(statMarqueur[idMarqueur], decimalesMarqueurLue, pointAmontMarqueur, virguleAmontMarqueur);
                }
            }
            else if (finLigne > debutLigne && ligne[debutLigne] >= 65 && ligne[debutLigne] <= 90)
            {
                // An instruction head is an uppercase letter (65 to 90) followed by at least one
                // digit, as in 'G1'; the digits are skipped here.
                int posApresAxe = debutLigne + 1;
                while (posApresAxe < finLigne && ligne[posApresAxe] >= 48 && ligne[posApresAxe] <= 57)
                {
                    posApresAxe++;
                }
                if (posApresAxe > debutLigne + 1)
                {
                    // Each field is a space, an uppercase letter and a number; the loop stops at
                    // the first position that does not fit that shape, so ' ;go' ends it.
                    while (posApresAxe + 1 < finLigne && ligne[posApresAxe] == 32 && ligne[posApresAxe + 1] >= 65 && ligne[posApresAxe + 1] <= 90)
                    {
                        byte lettre = ligne[posApresAxe + 1];
                        // An unparsable value stops the scan of this line but keeps the counters
                        // already recorded for its earlier fields.
                        if (!TryParseDecimal(ligne, posApresAxe + 2, finLigne, out _, out int decimalesValeur, out int posFinValeur, out bool pointEnAmont, out bool virguleEnAmont))
                        {
                            break;
                        }
                        int ixLettre = dictionnaireLettre[lettre];
                        // Columns are numbered in order of first appearance across the whole text.
                        if (ixLettre < 0)
                        {
                            ixLettre = lettresAssemblees.Count;
                            dictionnaireLettre[lettre] = ixLettre;
                            lettresAssemblees.Add((char)lettre);
                            statLettre.Add(new int[13]);
                        }
                        RecordSample(statLettre[ixLettre], decimalesValeur, pointEnAmont, virguleEnAmont);
                        // Resumes right after the number, where the next space of a field is
                        // expected.
                        posApresAxe = posFinValeur;
                    }
                }
            }
        }
        int nbLettres = lettresAssemblees.Count;
        // Presence masks are 32-bit, so with more than 32 letters no instruction line is factored
        // in the second pass, and all such lines stay raw.
        bool tropDeLettres = nbLettres > 32;
        int[] decimalesDeclarees = new int[nbLettres];
        bool[] pointementEstPrincipal = new bool[nbLettres];
        bool[] formatConnu = new bool[nbLettres];
        for (int dl = 0; dl < nbLettres; dl++)
        {
            // Letters pass false as the tie-break for the formatConnu vote; markers pass true.
            ComputeSummary(statLettre[dl], out decimalesDeclarees[dl], out pointementEstPrincipal[dl], out formatConnu[dl], false);
        }
        // Counts only the keys added in the first pass; keys interned later, from comments and
        // empty lines, get ids from nbMarqueurs upward.
        int nbMarqueurs = dictionnaireMarqueur.sequences2.Count;
        int[] decimalesMarqueur = new int[nbMarqueurs];
        bool[] pointementEstPrincipalMarqueur = new bool[nbMarqueurs];
        bool[] formatConnuMarqueur = new bool[nbMarqueurs];
        for (int dp = 0; dp < nbMarqueurs; dp++)
        {
            ComputeSummary(statMarqueur[dp], out decimalesMarqueur[dp], out pointementEstPrincipalMarqueur[dp], out formatConnuMarqueur[dp], true);
        }

        SlicedData slicedData = new SlicedData();
        slicedData.genreLigne = new byte[nbLignesBrutes];
        slicedData.finSansSautDeLigne = bufferSansSautFinal;
        slicedData.lettres = lettresAssemblees.ToArray();
        slicedData.decimales = new byte[nbLettres];
        slicedData.formatChamp = new byte[nbLettres];
        for (int dr = 0; dr < nbLettres; dr++)
        {
            slicedData.decimales[dr] = (byte)decimalesDeclarees[dr];
            // Bit 1 holds pointementEstPrincipal and bit 2 holds formatConnu, which is the order
            // WriteLines decodes them in.
            slicedData.formatChamp[dr] = (byte)((pointementEstPrincipal[dr] ? 1 : 0) | (formatConnu[dr] ? 2 : 0));
        }

        ByteSequenceInterner dictionnaireCommande = new ByteSequenceInterner();
        ByteSequenceInterner dictionnaireReste = new ByteSequenceInterner();
        ByteSequenceInterner dictionnaireSequenceColonnes = new ByteSequenceInterner();
        // Le reste vide occupe toujours l'indice 0.
        dictionnaireReste.Intern(new byte[0]);
        List<int> principaleParLigne = new List<int>();
        List<int> resteParLigne = new List<int>();
        List<int> statMarqueurParLigne = new List<int>();
        List<int> sequenceColonnesParLigne = new List<int>();
        // For each instruction, bit k set means column k has a value on that line.
        List<uint> presenceParLigne = new List<uint>();
        List<long>[] valeursParInstructionColonne = new List<long>[nbLettres];
        for (int ds = 0; ds < nbLettres; ds++)
        {
            valeursParInstructionColonne[ds] = new List<long>();
        }
        List<long> valeursParLigneMarqueur = new List<long>();
        List<string> descriptionParLigneConfiguration = new List<string>();
        List<byte[]> lignesBrutesRetenues = new List<byte[]>();
        // Scratch space for the trial rewrite of a single value; it is compared against the source
        // bytes.
        byte[] tampon = new byte[4096];
        // A line holds at most one value per column because duplicates are rejected, and there are
        // at most 32 columns, so 32 slots suffice.
        long[] valeursEnvoyees = new long[32];
        byte[] idsEnvoyes = new byte[32];
        int ligneCourante = 0;

        // 2e passe : ventilation de chaque ligne dans sa colonne de genre ; une ligne n'est
        // factorisée que si sa réécriture redonne exactement les mêmes octets.
        ecran.Reset();
        while (ecran.ReadLine(out ligne, out debutLigne, out finLigne))
        {
            // Both passes must yield the same number of lines; genreLigne was sized from the first
            // pass.
            if (ligneCourante >= nbLignesBrutes)
            {
                throw new InvalidDataException(EncodedStringTable.FN());
            }
            int longueur = finLigne - debutLigne;
            byte genre = 3;
            // An empty line is stored as a marker whose key is the empty sequence. First-pass keys
            // are at least ';X:', so this key's id is never below nbMarqueurs, its format is 0,
            // and it is written back as nothing.
            if (longueur == 0)
            {
                genre = 1;
                statMarqueurParLigne.Add(dictionnaireMarqueur.Intern(ligne, debutLigne, 0, true));
            }
            else if (ligne[debutLigne] == 59)
            {
                // Ligne commençant par ';' : configuration "; CLE = VALEUR", marqueur
                // ";CLE:VALEUR" ou commentaire.
                bool marqueurDoublePoint = false;
                // Configuration form: a '; ' opening, then ' = ' somewhere after it, as in ';
                // speed = 40'.
                if (longueur > 2 && ligne[debutLigne + 1] == 32)
                {
                    for (int dPoint = debutLigne + 2; dPoint + 2 < finLigne; dPoint++)
                    {
                        if (ligne[dPoint] == 32 && ligne[dPoint + 1] == 61 && ligne[dPoint + 2] == 32)
                        {
                            marqueurDoublePoint = true;
                            break;
                        }
                    }
                }
                if (marqueurDoublePoint)
                {
                    // The text is stored without its ';', which the writer adds back. The line is
                    // accepted only if decoding and re-encoding the text gives the same bytes.
                    string ligneText = TextEncoding.GetString(ligne, debutLigne + 1, longueur - 1);
                    byte[] ecran2 = TextEncoding.GetBytes(ligneText);
                    bool identique = ecran2.Length == longueur - 1;
                    for (int dk = 0; dk < ecran2.Length && identique; dk++)
                    {
                        if (ecran2[dk] != ligne[debutLigne + 1 + dk])
                        {
                            identique = false;
                        }
                    }
                    if (identique)
                    {
                        genre = 2;
                        descriptionParLigneConfiguration.Add(ligneText);
                    }
                }
                if (genre != 2)
                {
                    // Same key detection as in the first pass.
                    int deuxPointsMarqueur = -1;
                    for (int dPoint = debutLigne + 1; dPoint < finLigne; dPoint++)
                    {
                        if (ligne[dPoint] == 58)
                        {
                            deuxPointsMarqueur = dPoint;
                            break;
                        }
                        if (ligne[dPoint] == 32)
                        {
                            break;
                        }
                    }
                    bool commentaireColonnes = false;
                    // The key must be one counted in the first pass, so its decimal and format
                    // summary exists to rebuild the value.
                    if (deuxPointsMarqueur > debutLigne + 1 && TryParseDecimal(ligne, deuxPointsMarqueur + 1, finLigne, out long valeurUnscaledCom, out _, out int finValeurCom) && finValeurCom == finLigne)
                    {
                        int idMarqueurCom = dictionnaireMarqueur.Intern(ligne, debutLigne, deuxPointsMarqueur + 1 - debutLigne, false);
                        if (idMarqueurCom >= 0 && idMarqueurCom < nbMarqueurs)
                        {
                            int decimalesMarqueurLigne = decimalesMarqueur[idMarqueurCom];
                            // Reduces the value to the key's summary decimal count by dividing by
                            // DecimalScales[9 - decimals], which truncates. The trial rewrite
                            // below rejects the line if that loses digits or if WriteDecimal
                            // formats it differently from the source.
                            long maquetteMarqueur = valeurUnscaledCom / DecimalScales[9 - decimalesMarqueurLigne];
                            int longueurValeurMarqueur = WriteDecimal(tampon, 0, maquetteMarqueur, decimalesMarqueurLigne, formatConnuMarqueur[idMarqueurCom], pointementEstPrincipalMarqueur[idMarqueurCom]);
                            // A match needs both the same length and the same bytes from just
                            // after ':' to the end of the line.
                            bool marqueurCommentaireExacte = longueurValeurMarqueur == finLigne - (deuxPointsMarqueur + 1);
                            for (int ob = 0; ob < longueurValeurMarqueur && marqueurCommentaireExacte; ob++)
                            {
                                if (tampon[ob] != ligne[deuxPointsMarqueur + 1 + ob])
                                {
                                    marqueurCommentaireExacte = false;
                                }
                            }
                            if (marqueurCommentaireExacte)
                            {
                                genre = 1;
                                statMarqueurParLigne.Add(idMarqueurCom);
                                valeursParLigneMarqueur.Add(maquetteMarqueur);
                                commentaireColonnes = true;
                            }
                        }
                    }
                    if (!commentaireColonnes)
                    {
                        // A line that is not a factorable marker becomes a whole-line comment key,
                        // but only if its text round-trips through TextEncoding.
                        string ligneText = TextEncoding.GetString(ligne, debutLigne, longueur);
                        byte[] ecran2 = TextEncoding.GetBytes(ligneText);
                        bool identique = ecran2.Length == longueur;
                        for (int do2 = 0; do2 < longueur && identique; do2++)
                        {
                            if (ecran2[do2] != ligne[debutLigne + do2])
                            {
                                identique = false;
                            }
                        }
                        if (identique)
                        {
                            // The whole line is interned as a key. An id below nbMarqueurs means
                            // it equals a numeric marker key, which the writer would follow with a
                            // value, so the line stays raw. A higher id gets format 0 and is
                            // written as the key alone.
                            int posMarqueurComment = dictionnaireMarqueur.Intern(ligne, debutLigne, longueur, true);
                            if (posMarqueurComment < nbMarqueurs)
                            {
                                genre = 3;
                            }
                            else
                            {
                                genre = 1;
                                statMarqueurParLigne.Add(posMarqueurComment);
                            }
                        }
                    }
                }
            }
            else if (!tropDeLettres && ligne[debutLigne] >= 65 && ligne[debutLigne] <= 90)
            {
                int posApresAxe = debutLigne + 1;
                while (posApresAxe < finLigne && ligne[posApresAxe] >= 48 && ligne[posApresAxe] <= 57)
                {
                    posApresAxe++;
                }
                if (posApresAxe > debutLigne + 1)
                {
                    // dma marks the end of the command text (letter plus digits); for 'G1' it is
                    // two bytes past the start.
                    int dma = posApresAxe;
                    uint presence = 0u;
                    int nbLettresEnvoyees = 0;
                    bool encourant = true;
                    while (encourant && posApresAxe + 1 < finLigne && ligne[posApresAxe] == 32 && ligne[posApresAxe + 1] >= 65 && ligne[posApresAxe + 1] <= 90)
                    {
                        byte lettre = ligne[posApresAxe + 1];
                        int ixLettre = dictionnaireLettre[lettre];
                        if (ixLettre < 0 || (presence & (1u << ixLettre)) != 0)
                        {
                            // Lettre hors dictionnaire, ou doublon dans la même ligne : non factorisable.
                            encourant = false;
                            break;
                        }
                        if (!TryParseDecimal(ligne, posApresAxe + 2, finLigne, out long valeurUnscaled, out _, out int posFinValeur))
                        {
                            encourant = false;
                            break;
                        }
                        int decimalesLettre = decimalesDeclarees[ixLettre];
                        // Same truncate-then-compare rule as for marker values; maquette is what
                        // the column stores.
                        long maquette = valeurUnscaled / DecimalScales[9 - decimalesLettre];
                        int lgMaquette = WriteDecimal(tampon, 0, maquette, decimalesLettre, formatConnu[ixLettre], pointementEstPrincipal[ixLettre]);
                        // A length mismatch rejects the line before any byte comparison.
                        if (lgMaquette != posFinValeur - (posApresAxe + 2))
                        {
                            encourant = false;
                            break;
                        }
                        bool identiqueMaquette = true;
                        for (int oa = 0; oa < lgMaquette; oa++)
                        {
                            if (tampon[oa] != ligne[posApresAxe + 2 + oa])
                            {
                                identiqueMaquette = false;
                                break;
                            }
                        }
                        if (!identiqueMaquette)
                        {
                            encourant = false;
                            break;
                        }
                        presence |= 1u << ixLettre;
                        valeursEnvoyees[nbLettresEnvoyees] = maquette;
                        idsEnvoyes[nbLettresEnvoyees] = (byte)ixLettre;
                        nbLettresEnvoyees++;
                        posApresAxe = posFinValeur;
                    }
                    if (encourant)
                    {
                        // Reste de la ligne repris tel quel.
                        int nbSecours = finLigne - posApresAxe;
                        // The rest is stored as a string, so it must round-trip through
                        // TextEncoding. In 'G1 X5 ;go' the rest is ' ;go', including its leading
                        // space.
                        bool resteVerbatim = true;
                        if (nbSecours > 0)
                        {
                            string resteTexte = TextEncoding.GetString(ligne, posApresAxe, nbSecours);
                            byte[] octetsReste = TextEncoding.GetBytes(resteTexte);
                            resteVerbatim = octetsReste.Length == nbSecours;
                            for (int ob = 0; ob < nbSecours && resteVerbatim; ob++)
                            {
                                if (octetsReste[ob] != ligne[posApresAxe + ob])
                                {
                                    resteVerbatim = false;
                                }
                            }
                        }
                        if (resteVerbatim)
                        {
                            genre = 0;
                            // The command bytes such as 'G1' are interned and stored per
                            // instruction as an index. The interned list of column ids keeps the
                            // letter order of the line, so the writer emits the fields in their
                            // original order.
                            principaleParLigne.Add(dictionnaireCommande.Intern(ligne, debutLigne, dma - debutLigne, true));
                            resteParLigne.Add(nbSecours == 0 ? 0 : dictionnaireReste.Intern(ligne, posApresAxe, nbSecours, true));
                            sequenceColonnesParLigne.Add(dictionnaireSequenceColonnes.Intern(idsEnvoyes, 0, nbLettresEnvoyees, true));
                            presenceParLigne.Add(presence);
                            // Values go into their column lists in line order; WriteLines reads
                            // each list with its own cursor in that same order.
                            for (int ids = 0; ids < nbLettresEnvoyees; ids++)
                            {
                                valeursParInstructionColonne[idsEnvoyes[ids]].Add(valeursEnvoyees[ids]);
                            }
                        }
                    }
                }
            }
            // Any line not factored is copied byte for byte, including an instruction whose fields
            // or rest failed a check.
            if (genre == 3)
            {
                byte[] capture = new byte[longueur];
                Buffer.BlockCopy(ligne, debutLigne, capture, 0, longueur);
                lignesBrutesRetenues.Add(capture);
            }
            slicedData.genreLigne[ligneCourante++] = genre;
        }
        // Confirms the second pass did not end early, so every slot of genreLigne was filled.
        if (ligneCourante != nbLignesBrutes)
        {
            throw new InvalidDataException(EncodedStringTable.Fn());
        }

        // At most 65535 distinct commands and 65535 distinct column sequences are accepted; more
        // makes the build throw.
        if (dictionnaireCommande.sequences2.Count > 65535)
        {
            throw new InvalidDataException(EncodedStringTable.FO());
        }
        if (dictionnaireSequenceColonnes.sequences2.Count > 65535)
        {
            throw new InvalidDataException(EncodedStringTable.Fo());
        }
        slicedData.commandes = new string[dictionnaireCommande.sequences2.Count];
        for (int oc = 0; oc < slicedData.commandes.Length; oc++)
        {
            slicedData.commandes[oc] = TextEncoding.GetString(dictionnaireCommande.sequences2[oc]);
        }
        slicedData.restes = new string[dictionnaireReste.sequences2.Count];
        for (int od = 0; od < slicedData.restes.Length; od++)
        {
            slicedData.restes[od] = TextEncoding.GetString(dictionnaireReste.sequences2[od]);
        }
        slicedData.sequences = dictionnaireSequenceColonnes.sequences2.ToArray();
        slicedData.marqueurs = new string[dictionnaireMarqueur.sequences2.Count];
        slicedData.marqueurFormat = new byte[slicedData.marqueurs.Length];
        slicedData.marqueurDecimales = new byte[slicedData.marqueurs.Length];
        for (int oe = 0; oe < slicedData.marqueurs.Length; oe++)
        {
            slicedData.marqueurs[oe] = TextEncoding.GetString(dictionnaireMarqueur.sequences2[oe]);
            // First-pass keys get bit 1 (carries a value), plus bit 2 for formatConnu and bit 4
            // for pointement. Later keys get 0 and are written without a value.
            slicedData.marqueurFormat[oe] = (byte)(oe < nbMarqueurs ? 1 | (formatConnuMarqueur[oe] ? 2 : 0) | (pointementEstPrincipalMarqueur[oe] ? 4 : 0) : 0);
            slicedData.marqueurDecimales[oe] = (byte)(oe < nbMarqueurs ? decimalesMarqueur[oe] : 0);
        }
        slicedData.commandeParInstruction = principaleParLigne.ToArray();
        slicedData.resteParInstruction = resteParLigne.ToArray();
        slicedData.sequenceParInstruction = sequenceColonnesParLigne.ToArray();
        slicedData.presence = presenceParLigne.ToArray();
        slicedData.valeurs = new long[nbLettres][];
        for (int ig = 0; ig < nbLettres; ig++)
        {
            slicedData.valeurs[ig] = valeursParInstructionColonne[ig].ToArray();
        }
        slicedData.marqueurParLigne = statMarqueurParLigne.ToArray();
        slicedData.marqueurValeurs = valeursParLigneMarqueur.ToArray();
        slicedData.configuration = descriptionParLigneConfiguration.ToArray();
        slicedData.lignesBrutes = lignesBrutesRetenues.ToArray();
        return slicedData;
    }

    /// <summary>Met à jour les compteurs de format numérique pour une valeur lue
    /// (nombre de décimales, puis indicateurs de format).</summary>
    private static void RecordSample(int[] stats, int positionDansTexte, bool pointAmont, bool virguleAmont)
    {
        // positionDansTexte is the decimal count read, so counters 0 to 9 form a histogram. The
        // flags are counted only for values with decimals, and each such value lands in exactly
        // one of counters 11 and 12.
        stats[positionDansTexte]++;
        if (positionDansTexte > 0)
        {
            if (pointAmont)
            {
                stats[10]++;
            }
            if (virguleAmont)
            {
                stats[11]++;
            }
            else
            {
                stats[12]++;
            }
        }
    }

    /// <summary>Décide, à partir des compteurs, les décimales maximales et les deux indicateurs
    /// de format du champ ; en cas d'égalité le second indicateur prend la valeur par défaut.</summary>
    private static void ComputeSummary(int[] stats, out int decimales, out bool pointEnPrincipal, out bool formatConnu, bool pointForce)
    {
        // The declared count is the largest one seen, so every sample can be written at that
        // precision; samples with 2 and 3 decimals give 3.
        decimales = 0;
        for (int k = 9; k >= 0; k--)
        {
            if (stats[k] > 0)
            {
                decimales = k;
                break;
            }
        }
        // Counter 10 is compared with the number of samples that have fewer decimals than the
        // maximum. With counts 1 at 0, 5 at 2 and 1 at 3, the maximum is 3 and the sum is 6;
        // counter 10 at 4 then gives false.
        int sepPoint = stats[10];
        int sepVirgule = 0;
        for (int k = 0; k < decimales; k++)
        {
            sepVirgule += stats[k];
        }
        pointEnPrincipal = decimales > 0 && sepPoint > sepVirgule;
        // Counters 12 and 11 vote; on a tie, pointForce decides, which is true for markers and
        // false for letters.
        formatConnu = stats[12] == stats[11] ? pointForce : stats[12] > stats[11];
    }

    /// <summary>Écrit la tranche en texte G-code dans un fichier (dossier créé au besoin).</summary>
    public static void GcodeEcrire(string chemin, SlicedData t)
    {
        // A bare file name gives an empty directory name, so no directory is created.
        string dossier = Path.GetDirectoryName(chemin);
        if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
        {
            Directory.CreateDirectory(dossier);
        }
        // FileMode.Create replaces any existing file; WriteLines writes to it in pages of
        // 1,048,576 bytes.
        using (FileStream fs = new FileStream(chemin, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
        {
            WriteLines(t, fs, 1048576);
        }
    }

    /// <summary>
    /// Applique les options d'écriture (décimales de valeur, 0 de tête, 0 de fin, commande de
    /// déplacement à vide) sur une copie de la tranche. Renvoie la tranche elle-même sans options.
    /// </summary>
    private static SlicedData ApplyOptions(SlicedData tranches, OptionsGcode options)
    {
        // With no options the input is returned as it is, without ValidateData; the writer
        // validates it anyway.
        if (options == null)
        {
            return tranches;
        }
        ValidateData(tranches);
        // Arrays that options cannot change are shared with the input. decimales and formatChamp
        // are cloned, and a column's value array is replaced only when its precision is raised, so
        // the input is not modified.
        SlicedData copie = new SlicedData();
        copie.nom = tranches.nom;
        copie.genreLigne = tranches.genreLigne;
        copie.finSansSautDeLigne = tranches.finSansSautDeLigne;
        copie.restes = tranches.restes;
        copie.resteParInstruction = tranches.resteParInstruction;
        copie.lettres = tranches.lettres;
        copie.sequences = tranches.sequences;
        copie.sequenceParInstruction = tranches.sequenceParInstruction;
        copie.presence = tranches.presence;
        copie.marqueurs = tranches.marqueurs;
        copie.marqueurFormat = tranches.marqueurFormat;
        copie.marqueurDecimales = tranches.marqueurDecimales;
        copie.marqueurParLigne = tranches.marqueurParLigne;
        copie.marqueurValeurs = tranches.marqueurValeurs;
        copie.configuration = tranches.configuration;
        copie.lignesBrutes = tranches.lignesBrutes;
        int nbLettres = tranches.lettres.Length;
        copie.decimales = (byte[])tranches.decimales.Clone();
        copie.formatChamp = (byte[])tranches.formatChamp.Clone();
        copie.valeurs = new long[nbLettres][];
        for (int k = 0; k < nbLettres; k++)
        {
            char lettre = tranches.lettres[k];
            copie.valeurs[k] = tranches.valeurs[k];
            byte dec;
            // Only a raise in precision is honored, up to 9 decimals; a request at or below the
            // current count is ignored. Existing values are multiplied by the DecimalScales entry
            // indexed by the gap, so going from 2 to 4 decimals uses DecimalScales[2].
            if (options.decimales.TryGetValue(lettre, out dec) && dec > tranches.decimales[k] && dec <= 9)
            {
                long facteur = DecimalScales[dec - tranches.decimales[k]];
                long[] valeurs = new long[tranches.valeurs[k].Length];
                for (int j = 0; j < valeurs.Length; j++)
                {
                    valeurs[j] = tranches.valeurs[k][j] * facteur;
                }
                copie.valeurs[k] = valeurs;
                copie.decimales[k] = dec;
            }
            bool flag;
            if (options.zerosDeFinConserves.TryGetValue(lettre, out flag))
            {
                // The option table named for trailing zeros sets or clears bit 1 of formatChamp,
                // and the table named for the leading zero sets or clears bit 2; the other bit is
                // left as it was.
                copie.formatChamp[k] = (byte)((copie.formatChamp[k] & ~1) | (flag ? 1 : 0));
            }
            if (options.zeroDeTeteGarde.TryGetValue(lettre, out flag))
            {
                copie.formatChamp[k] = (byte)((copie.formatChamp[k] & ~2) | (flag ? 2 : 0));
            }
        }
        copie.commandes = tranches.commandes;
        copie.commandeParInstruction = tranches.commandeParInstruction;
        // Applies only when the requested command equals one of the two commands compared here.
        if (options.commandeDeplacementAVide == EncodedStringTable.FP() || options.commandeDeplacementAVide == EncodedStringTable.Fp())
        {
            // Les instructions de ces deux commandes sans valeur E reçoivent la commande de
            // déplacement à vide demandée.
            List<string> listeCommandes = new List<string>(tranches.commandes);
            // Either index is -1 when that command is absent from the table; no instruction stores
            // -1, so an absent command matches nothing.
            int posCommande1 = listeCommandes.IndexOf(EncodedStringTable.FP());
            int posCommande2 = listeCommandes.IndexOf(EncodedStringTable.Fp());
            int posDeplacementAVide = listeCommandes.IndexOf(options.commandeDeplacementAVide);
            // A requested command not yet in the table is appended at the end, so the existing
            // indices stay valid.
            if (posDeplacementAVide < 0)
            {
                posDeplacementAVide = listeCommandes.Count;
                listeCommandes.Add(options.commandeDeplacementAVide);
            }
            int colonneE = Array.IndexOf(tranches.lettres, 'E');
            int[] commandeParInstructionVaca = (int[])tranches.commandeParInstruction.Clone();
            for (int k = 0; k < commandeParInstructionVaca.Length; k++)
            {
                // An instruction is switched when it uses either command and has no E value,
                // either because there is no E column or because its E presence bit is clear.
                if ((commandeParInstructionVaca[k] == posCommande1 || commandeParInstructionVaca[k] == posCommande2)
                    && (colonneE < 0 || (tranches.presence[k] & (1u << colonneE)) == 0))
                {
                    commandeParInstructionVaca[k] = posDeplacementAVide;
                }
            }
            copie.commandes = listeCommandes.ToArray();
            copie.commandeParInstruction = commandeParInstructionVaca;
        }
        return copie;
    }

    /// <summary>Renvoie le texte G-code de la tranche, options appliquées.</summary>
    public static byte[] GcodeEcrire(SlicedData t, OptionsGcode options)
    {
        return GcodeEcrire(ApplyOptions(t, options));
    }

    /// <summary>Écrit le texte G-code de la tranche dans un fichier, options appliquées.</summary>
    public static void GcodeEcrire(string chemin, SlicedData t, OptionsGcode options)
    {
        GcodeEcrire(chemin, ApplyOptions(t, options));
    }

    /// <summary>Renvoie le texte G-code de la tranche.</summary>
    public static byte[] GcodeEcrire(SlicedData t)
    {
        if (t == null || t.genreLigne == null)
        {
            return new byte[0];
        }
        // Capacité initiale estimée.
        long capaciteInitiale = 0;
        // Estimate of 12 bytes per stored value, 8 per line and 16 per marker line, plus 64. For
        // example, 1000 values, 500 lines and 100 marker lines give 12000 + 4000 + 1600 + 64 =
        // 17664 bytes; the MemoryStream grows if this is short.
        for (int k = 0; k < t.lettres.Length; k++)
        {
            capaciteInitiale += (long)t.valeurs[k].Length * 12;
        }
        capaciteInitiale += (long)t.nbLignes * 8 + (long)t.marqueurParLigne.Length * 16;
        // Checked before the cast to int so the cast cannot overflow.
        if (capaciteInitiale > int.MaxValue - 64)
        {
            throw new InvalidDataException(EncodedStringTable.FQ());
        }
        using (MemoryStream ms = new MemoryStream((int)capaciteInitiale + 64))
        {
            WriteLines(t, ms, 1048576);
            return ms.ToArray();
        }
    }

    /// <summary>Réécrit le texte G-code de la tranche dans un flux, par blocs de la taille donnée.</summary>
    private static void WriteLines(SlicedData tranches, Stream flux, int taillePage)
    {
        if (tranches == null || tranches.genreLigne == null)
        {
            return;
        }
        // Validation runs first, so the indices and cursor lengths used below have already been
        // range-checked.
        ValidateData(tranches);
        // Each string is encoded once up front rather than once per line.
        byte[][] commandeOctets = new byte[tranches.commandes.Length][];
        for (int k = 0; k < commandeOctets.Length; k++)
        {
            commandeOctets[k] = TextEncoding.GetBytes(tranches.commandes[k]);
        }
        byte[][] restesOctets = new byte[tranches.restes.Length][];
        for (int k = 0; k < restesOctets.Length; k++)
        {
            restesOctets[k] = TextEncoding.GetBytes(tranches.restes[k]);
        }
        byte[][] marqueursOctets = new byte[tranches.marqueurs.Length][];
        for (int k = 0; k < marqueursOctets.Length; k++)
        {
            marqueursOctets[k] = TextEncoding.GetBytes(tranches.marqueurs[k]);
        }
        byte[][] configurationOctets = new byte[tranches.configuration.Length][];
        for (int k = 0; k < configurationOctets.Length; k++)
        {
            configurationOctets[k] = TextEncoding.GetBytes(tranches.configuration[k]);
        }
        int nbLettres = tranches.lettres.Length;
        byte[] tampon = new byte[Math.Max(taillePage, 4096)];
        int positionTampon = 0;
        // Each cursor walks one per-kind array: idMarqueurDeCommande over instructions,
        // positionMarqueurDeCommande over marker lines, positionValeurDeForme over marker values,
        // plus cursors for configuration and raw lines. Lines must be replayed in order to keep
        // them aligned.
        int idMarqueurDeCommande = 0;
        int positionMarqueurDeCommande = 0;
        int positionValeurDeForme = 0;
        int ligneConfiguration = 0;
        int indexLigneBruteSauvegardee = 0;
        int[] positionValeursInstructionColonne = new int[nbLettres];
        int nbLignes = tranches.nbLignes;
        for (int ligne = 0; ligne < nbLignes; ligne++)
        {
            // Reserves 24 bytes per column for the space, letter and number, plus 64 spare. Four
            // letters give 160 bytes, before the command and rest lengths are added.
            int maximumLigne = 64 + nbLettres * 24;
            byte genre = tranches.genreLigne[ligne];
            switch (genre)
            {
                case 0:
                    byte[] commandePrincipaleEcrite = commandeOctets[tranches.commandeParInstruction[idMarqueurDeCommande]];
                    byte[] mutationReste = restesOctets[tranches.resteParInstruction[idMarqueurDeCommande]];
                    tampon = EnsureCapacity(tampon, ref positionTampon, maximumLigne + commandePrincipaleEcrite.Length + mutationReste.Length, flux);
                    Buffer.BlockCopy(commandePrincipaleEcrite, 0, tampon, positionTampon, commandePrincipaleEcrite.Length);
                    positionTampon += commandePrincipaleEcrite.Length;
                    // Fields come out in the stored column order of the line, and each column's
                    // cursor advances by one value per use.
                    foreach (int colonne in tranches.sequences[tranches.sequenceParInstruction[idMarqueurDeCommande]])
                    {
                        tampon[positionTampon++] = 32;
                        tampon[positionTampon++] = (byte)tranches.lettres[colonne];
                        // WriteDecimal returns the position after its text; called at offset 0
                        // during the build, that position is the text length.
                        positionTampon = WriteDecimal(tampon, positionTampon, tranches.valeurs[colonne][positionValeursInstructionColonne[colonne]++], tranches.decimales[colonne], (tranches.formatChamp[colonne] & 2) != 0, (tranches.formatChamp[colonne] & 1) != 0);
                    }
                    Buffer.BlockCopy(mutationReste, 0, tampon, positionTampon, mutationReste.Length);
                    positionTampon += mutationReste.Length;
                    idMarqueurDeCommande++;
                    break;
                case 1:
                    int cleMarqueur = tranches.marqueurParLigne[positionMarqueurDeCommande++];
                    byte[] cleEcrite = marqueursOctets[cleMarqueur];
                    tampon = EnsureCapacity(tampon, ref positionTampon, maximumLigne + cleEcrite.Length, flux);
                    Buffer.BlockCopy(cleEcrite, 0, tampon, positionTampon, cleEcrite.Length);
                    positionTampon += cleEcrite.Length;
                    // Only keys with a nonzero format carry a value, so the value cursor advances
                    // only on those lines; empty lines and comment keys write the key alone.
                    if (tranches.marqueurFormat[cleMarqueur] != 0)
                    {
                        positionTampon = WriteDecimal(tampon, positionTampon, tranches.marqueurValeurs[positionValeurDeForme++], tranches.marqueurDecimales[cleMarqueur], (tranches.marqueurFormat[cleMarqueur] & 2) != 0, (tranches.marqueurFormat[cleMarqueur] & 4) != 0);
                    }
                    break;
                case 2:
                    byte[] configEcrit = configurationOctets[ligneConfiguration++];
                    tampon = EnsureCapacity(tampon, ref positionTampon, maximumLigne + configEcrit.Length, flux);
                    // Restores the ';' that was dropped when the configuration text was stored.
                    tampon[positionTampon++] = (byte)';';
                    Buffer.BlockCopy(configEcrit, 0, tampon, positionTampon, configEcrit.Length);
                    positionTampon += configEcrit.Length;
                    break;
                default:
                    byte[] ligneBruteSauvegardee = tranches.lignesBrutes[indexLigneBruteSauvegardee++];
                    tampon = EnsureCapacity(tampon, ref positionTampon, maximumLigne + ligneBruteSauvegardee.Length, flux);
                    Buffer.BlockCopy(ligneBruteSauvegardee, 0, tampon, positionTampon, ligneBruteSauvegardee.Length);
                    positionTampon += ligneBruteSauvegardee.Length;
                    break;
            }
            // A newline follows every line, except the last one when the source had no final
            // newline.
            if (ligne < nbLignes - 1 || !tranches.finSansSautDeLigne)
            {
                tampon[positionTampon++] = 10;
            }
        }
        // Flushes whatever the last page still holds.
        if (positionTampon > 0)
        {
            flux.Write(tampon, 0, positionTampon);
        }
    }

    /// <summary>Garantit au moins maximumLigne octets libres à partir de position dans tampon ;
    /// écrit sur flux le contenu déjà produit quand la place manque.</summary>
    private static byte[] EnsureCapacity(byte[] tampon, ref int position, int maximumLigne, Stream flux)
    {
        // Long arithmetic keeps the sum from overflowing.
        if ((long)position + maximumLigne <= tampon.Length)
        {
            return tampon;
        }
        // Flushing before any reallocation leaves nothing to copy into a new buffer.
        if (position > 0)
        {
            flux.Write(tampon, 0, position);
            position = 0;
        }
        // Only a line longer than the whole buffer gets a new array, with 1024 spare bytes; with
        // the 1,048,576-byte page that takes a single line above that size. Callers must keep the
        // returned array.
        return maximumLigne > tampon.Length ? new byte[maximumLigne + 1024] : tampon;
    }

    /// <summary>Contrôle la cohérence interne d'une tranche avant écriture : données
    /// incohérentes = refus, jamais fichier faux.</summary>
    private static void ValidateData(SlicedData t)
    {
        // Any missing array rejects the tranche.
        if (t.genreLigne == null || t.commandes == null || t.restes == null || t.marqueurs == null || t.lettres == null || t.decimales == null || t.formatChamp == null || t.sequences == null || t.sequenceParInstruction == null || t.presence == null || t.valeurs == null || t.commandeParInstruction == null || t.resteParInstruction == null || t.marqueurParLigne == null || t.marqueurValeurs == null || t.marqueurFormat == null || t.marqueurDecimales == null || t.configuration == null || t.lignesBrutes == null)
        {
            throw new InvalidDataException(EncodedStringTable.Fq());
        }
        int nbLettres = t.lettres.Length;
        // At most 32 letters because presence masks are 32-bit, and each per-letter array must
        // have one entry per letter.
        if (nbLettres > 32 || t.decimales.Length != nbLettres || t.valeurs.Length != nbLettres || t.formatChamp.Length != nbLettres)
        {
            throw new InvalidDataException(EncodedStringTable.FR());
        }
        for (int k = 0; k < nbLettres; k++)
        {
            // formatChamp uses only bits 1 and 2, hence at most 3; decimals are limited to 0 to 9,
            // and letters to A to Z.
            if (t.decimales[k] > 9 || t.formatChamp[k] > 3 || t.lettres[k] < 'A' || t.lettres[k] > 'Z')
            {
                throw new InvalidDataException(EncodedStringTable.Fr());
            }
        }
        for (int k = 0; k < t.sequences.Length; k++)
        {
            byte[] troncature = t.sequences[k];
            if (troncature == null || troncature.Length > nbLettres)
            {
                throw new InvalidDataException(EncodedStringTable.FS());
            }
            uint initialisees = 0;
            for (int j = 0; j < troncature.Length; j++)
            {
                // Each sequence must list distinct column ids below nbLettres, which a running
                // bitmask checks.
                if (troncature[j] >= nbLettres || (initialisees & (1u << troncature[j])) != 0)
                {
                    throw new InvalidDataException(EncodedStringTable.Fs());
                }
                initialisees |= 1u << troncature[j];
            }
        }
        // Rest 0 must be the empty string, since instructions without a rest store index 0.
        if (t.restes.Length < 1 || t.restes[0].Length != 0)
        {
            throw new InvalidDataException(EncodedStringTable.FT());
        }
        if (t.marqueurFormat.Length != t.marqueurs.Length || t.marqueurDecimales.Length != t.marqueurs.Length)
        {
            throw new InvalidDataException(EncodedStringTable.Ft());
        }
        for (int k = 0; k < t.marqueurFormat.Length; k++)
        {
            // A marker format is either 0 (no value) or has bit 1 set, with bits 2 and 4 optional,
            // hence at most 7.
            if (t.marqueurFormat[k] > 7 || (t.marqueurFormat[k] != 0 && (t.marqueurFormat[k] & 1) == 0))
            {
                throw new InvalidDataException(EncodedStringTable.FU());
            }
        }
        int nbInstructionsColonnes = t.presence.Length;
        if (t.commandeParInstruction.Length != nbInstructionsColonnes || t.resteParInstruction.Length != nbInstructionsColonnes || t.sequenceParInstruction.Length != nbInstructionsColonnes)
        {
            throw new InvalidDataException(EncodedStringTable.Fu());
        }
        int compteurLigneMarqueur = 0;
        int compteurLigneConfig = 0;
        int compteurLigneBrut = 0;
        int compteurLigneInstruction = 0;
        for (int k = 0; k < t.genreLigne.Length; k++)
        {
            switch (t.genreLigne[k])
            {
                case 0:
                    compteurLigneInstruction++;
                    break;
                case 1:
                    compteurLigneMarqueur++;
                    break;
                case 2:
                    compteurLigneConfig++;
                    break;
                case 3:
                    compteurLigneBrut++;
                    break;
                default:
                    throw new InvalidDataException(EncodedStringTable.FV());
            }
        }
        // The per-kind counts must equal the array lengths, so each writer cursor stops exactly at
        // the end of its array.
        if (compteurLigneInstruction != nbInstructionsColonnes || compteurLigneMarqueur != t.marqueurParLigne.Length || compteurLigneConfig != t.configuration.Length || compteurLigneBrut != t.lignesBrutes.Length)
        {
            throw new InvalidDataException(EncodedStringTable.Fv());
        }
        long[] nbValeurs = new long[nbLettres];
        int decimalesPrecodees = 0;
        for (int ligne = 0; ligne < nbInstructionsColonnes; ligne++)
        {
            // The uint casts make negative indices fail the same bound checks.
            if ((uint)t.commandeParInstruction[ligne] >= (uint)t.commandes.Length || (uint)t.resteParInstruction[ligne] >= (uint)t.restes.Length || (uint)t.sequenceParInstruction[ligne] >= (uint)t.sequences.Length)
            {
                throw new InvalidDataException(EncodedStringTable.FW());
            }
            uint present = t.presence[ligne];
            // The guard skips nbLettres equal to 32, because C# masks a uint shift count to 5 bits
            // and a shift by 32 would leave the value unchanged.
            if (nbLettres < 32 && (present >> nbLettres) != 0)
            {
                throw new InvalidDataException(EncodedStringTable.Fw());
            }
            uint listeTroncature = 0;
            foreach (byte troncature in t.sequences[t.sequenceParInstruction[ligne]])
            {
                listeTroncature |= 1u << troncature;
            }
            // The presence mask must equal the set of columns in the instruction's sequence.
            if (listeTroncature != present)
            {
                throw new InvalidDataException(EncodedStringTable.FX());
            }
            for (int k = 0; k < nbLettres; k++)
            {
                if ((present & (1u << k)) != 0)
                {
                    nbValeurs[k]++;
                }
            }
        }
        for (int k = 0; k < nbLettres; k++)
        {
            // Each column must hold exactly one value per instruction whose presence bit is set.
            if (nbValeurs[k] != t.valeurs[k].Length)
            {
                throw new InvalidDataException(EncodedStringTable.Fx() + t.lettres[k].ToString() + EncodedStringTable.FY());
            }
        }
        for (int j = 0; j < t.marqueurParLigne.Length; j++)
        {
            int cleEcrite = t.marqueurParLigne[j];
            if ((uint)cleEcrite >= (uint)t.marqueurs.Length)
            {
                throw new InvalidDataException(EncodedStringTable.Fy());
            }
            if (t.marqueurFormat[cleEcrite] != 0)
            {
                decimalesPrecodees++;
                if (t.marqueurDecimales[cleEcrite] > 9)
                {
                    throw new InvalidDataException(EncodedStringTable.FZ());
                }
            }
        }
        // There must be exactly one marker value per marker line whose key has a nonzero format.
        if (decimalesPrecodees != t.marqueurValeurs.Length)
        {
            throw new InvalidDataException(EncodedStringTable.Fz());
        }
    }

    /// <summary>Lit nb valeurs 64 bits rangées en taille plans d'octets successifs
    /// (plan des octets de poids faible en premier).</summary>
    private static long[] UnpackLongs(byte[] tampon, int position, int nb, int taille)
    {
        // Plane p holds byte p of every value, so value k's byte p sits at position + p*nb + k;
        // with nb 3 and taille 2, value 1 uses bytes position+1 and position+4. No delta decoding
        // is done here.
        long[] colonne = new long[nb];
        for (int p = 0; p < taille; p++)
        {
            int debut = position + p * nb;
            int decalage = 8 * p;
            for (int k = 0; k < nb; k++)
            {
                colonne[k] |= (long)tampon[debut + k] << decalage;
            }
        }
        return colonne;
    }

    /// <summary>Lit nb écarts zigzag rangés en plans d'octets et les cumule.</summary>
    private static long[] UnpackDeltaLongs(byte[] tampon, int position, int nb, int taille)
    {
        long[] colonne = new long[nb];
        for (int p = 0; p < taille; p++)
        {
            int debut = position + p * nb;
            int decalage = 8 * p;
            for (int k = 0; k < nb; k++)
            {
                colonne[k] |= (long)tampon[debut + k] << decalage;
            }
        }
        // The decoded deltas are summed from zero. This mirrors PackLongs, which encodes each
        // value minus the previous one, starting from 0, in the same plane layout.
        long cumul = 0;
        for (int k = 0; k < nb; k++)
        {
            cumul += ZigZagDecode((ulong)colonne[k]);
            colonne[k] = cumul;
        }
        return colonne;
    }

    /// <summary>Largeur en octets des écarts zigzag successifs d'une colonne.</summary>
    private static int ComputeBitWidth(long[] colonne)
    {
        // The first delta is taken from 0, as in PackLongs, so the width covers the same numbers
        // PackLongs writes; an empty column leaves max at 0.
        ulong max = 0;
        long precedent = 0;
        for (int k = 0; k < colonne.Length; k++)
        {
            ulong encodee = ZigZagEncode(colonne[k] - precedent);
            precedent = colonne[k];
            if (encodee > max)
            {
                max = encodee;
            }
        }
        return GetVarintByteCount(max);
    }

    /// <summary>Écrit les écarts zigzag successifs de la colonne sur taille plans d'octets.</summary>
    private static void PackLongs(byte[] tampon, int position, long[] colonne, int taille)
    {
        // Writes one value at a time across the planes, putting value k's byte p at position +
        // p*nb + k. Bytes at or above plane taille are dropped, so taille must cover the largest
        // encoded delta.
        int nb = colonne.Length;
        long precedent = 0;
        for (int k = 0; k < nb; k++)
        {
            ulong encodee = ZigZagEncode(colonne[k] - precedent);
            precedent = colonne[k];
            int debut = position + k;
            for (int p = 0; p < taille; p++)
            {
                tampon[debut + p * nb] = (byte)(encodee >> (8 * p));
            }
        }
    }

    /// <summary>Écrit des valeurs 64 bits non signées sur taille plans d'octets.</summary>
    private static void PackUlongs(byte[] tampon, int position, ulong[] colonne, int taille)
    {
        // Plain byte planes with no delta, the layout UnpackUlongs reads back.
        int nb = colonne.Length;
        for (int p = 0; p < taille; p++)
        {
            int debut = position + p * nb;
            int decalage = 8 * p;
            for (int k = 0; k < nb; k++)
            {
                tampon[debut + k] = (byte)(colonne[k] >> decalage);
            }
        }
    }

    /// <summary>Relit dans colonne des valeurs 64 bits non signées rangées sur taille plans d'octets.</summary>
    private static void UnpackUlongs(byte[] tampon, int position, ulong[] colonne, int taille)
    {
        int nb = colonne.Length;
        for (int k = 0; k < nb; k++)
        {
            // Values are combined with OR, so the caller's array is cleared first.
            colonne[k] = 0UL;
        }
        for (int p = 0; p < taille; p++)
        {
            int debut = position + p * nb;
            int decalage = 8 * p;
            for (int k = 0; k < nb; k++)
            {
                colonne[k] |= (ulong)tampon[debut + k] << decalage;
            }
        }
    }

    /// <summary>Écrit des entiers sur taille plans d'octets (plan de poids faible en premier).</summary>
    private static void PackInts(byte[] tampon, int position, int[] colonne, int taille)
    {
        int nb = colonne.Length;
        for (int k = 0; k < nb; k++)
        {
            // The value is cast to uint so the right shifts bring in no sign bits.
            uint valeur = (uint)colonne[k];
            int debut = position + k;
            for (int p = 0; p < taille; p++)
            {
                tampon[debut + p * nb] = (byte)(valeur >> (8 * p));
            }
        }
    }

    /// <summary>Lit nb entiers rangés sur taille plans d'octets ; chaque valeur doit être
    /// inférieure à pas.</summary>
    private static int[] UnpackInts(byte[] tampon, int position, int nb, int taille, int pas)
    {
        int[] colonne = new int[nb];
        for (int p = 0; p < taille; p++)
        {
            int debut = position + p * nb;
            int decalage = 8 * p;
            for (int k = 0; k < nb; k++)
            {
                colonne[k] |= tampon[debut + k] << decalage;
            }
        }
        for (int k = 0; k < nb; k++)
        {
            // With taille 4 the top byte can set the sign bit; the uint cast makes such negative
            // results fail the bound as well, so a top byte of 0x80 is rejected for any positive
            // pas.
            if ((uint)colonne[k] >= (uint)pas)
            {
                throw new InvalidDataException(EncodedStringTable.fA());
            }
        }
        return colonne;
    }

    /// <summary>Plus petit nombre d'octets couvrant la valeur (au moins 1).</summary>
    private static int GetByteCount(int pas)
    {
        // 255 gives 1, 256 gives 2, 70000 gives 3, and 16777216 or more gives 4; a negative input
        // gives 1.
        if (pas < 0x100)
        {
            return 1;
        }
        if (pas < 0x10000)
        {
            return 2;
        }
        if (pas < 0x1000000)
        {
            return 3;
        }
        return 4;
    }

    /// <summary>
    /// Builds the full section state for the data and returns only its Geometry part.
    /// </summary>
    public static SlicedGeometryEncoding GetSlicedGeometryEncoding(SlicedData data)
    {
        return BuildSectionState(data).Geometry;
    }
}

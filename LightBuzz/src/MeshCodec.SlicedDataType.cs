/*
 * Defines the in-memory model of a sliced toolpath file and its helpers. SlicedData records each
 * line's kind in genreLigne and stores the content by kind: compact instructions (a command index,
 * a presence bitmask and per-letter columns of quantized integers), markers, configuration lines
 * and raw byte lines. Readers walk genreLigne in order and take the next item of the matching
 * kind, so the count of each kind in genreLigne must match the length of the array that holds
 * those items. Parametres merges configuration lines and comment markers into one dictionary,
 * which Saveur and ModeVase query; ParametrePoser and ParametreRetirer keep configuration and its
 * kind-2 lines in step. Parcours replays every line into a ParcoursSlicedData, and
 * EditeurTrajectoire reads and rewrites quantized values in place through per-letter rank maps.
 */
using System;
using System.Collections.Generic;
using System.Text;

using App.Encoding;

public static partial class MeshCodec {
    /// <summary>
    /// Record of header and content fields with no logic of its own apart from signe.
    /// </summary>
    public sealed class osh8_infos {
        public byte versionEnveloppe;
        public byte suite;
        public signature_etat signature;
        public byte signatureType;
        public uint signatureIdentifiant;
        public bool apercu;
        public string texteLibre;
        public bool sommetsQuantifies;
        public double pasQuantificationMax;
        public byte largeurQuantificationMax;

        public int nbSlicedDataEntries;
        public SlicedData[] slicedDataEntries;

        public int versionOsh;
        public int nbFormes;
        public byte[] genres;
        public string[] noms;
        public string[] types;
        public cle_enum[] verrous;
        public string side;
        public string appName;
        public DateTime date;
        public string erreur;
        /// <summary>
        /// True for every signature state other than non.
        /// </summary>
        public bool signe => signature != signature_etat.non;
    }

    /// <summary>
    /// Aperçu facultatif d'un fichier : image et dimensions en pixels.
    /// </summary>
    public class Apercu {
        public byte[] Rgb;
        public int largeur, hauteur;  // dimensions en pixels

        public Apercu() { }
        /// <summary>
        /// Keeps the given array reference rather than a copy, so later changes made through the
        /// caller's array are visible here.
        /// </summary>
        public Apercu(byte[] rgb_in, int largeur_in, int hauteur_in) { Rgb = rgb_in; largeur = largeur_in; hauteur = hauteur_in; }
    }

    /// <summary>
    /// Columnar encoding of one sliced program: line kinds, per-instruction indexes into
    /// dictionaries, and quantized axis values grouped by letter. The letter mask is a uint, so
    /// each letter of lettres owns one bit of presence.
    /// </summary>
    public sealed class SlicedData {
        public string nom;

        /// <summary>
        /// Kinds as read by Parcours and the parameter methods: 0 is a compact instruction, 1 a
        /// marker, 2 a configuration line and 3 a raw line. Parcours skips kind 2 and any other
        /// value.
        /// </summary>
        public byte[] genreLigne;                // par ligne logique
        public bool finSansSautDeLigne;

        public string[] commandes;               // dictionnaire de commandes
        public int[] commandeParInstruction;    // par instruction : index dans le dictionnaire
        public string[] restes;
        public int[] resteParInstruction;

        public char[] lettres;                   // dictionnaire de lettres d'axes
        public byte[] decimales;                 // chiffres après la virgule par lettre
        public byte[] formatChamp;
        public byte[][] sequences;
        public int[] sequenceParInstruction;

        public uint[] presence;                  // par instruction : bits des lettres présentes
        /// <summary>
        /// valeurs[l] has one entry per instruction whose presence has bit l set, in instruction
        /// order. The value of instruction i is therefore at the count of earlier instructions that
        /// carry the letter. For example, with decimales[l] = 3 a stored 12345 reads as 12.345.
        /// </summary>
        public long[][] valeurs;                 // par lettre : valeurs quantifiées (×10^déc.)

        public string[] marqueurs;
        public byte[] marqueurFormat;
        public byte[] marqueurDecimales;
        /// <summary>
        /// One marker index per kind-1 line, in line order. Markers with a nonzero format also take
        /// the next entry of marqueurValeurs, in the same order.
        /// </summary>
        public int[] marqueurParLigne;
        public long[] marqueurValeurs;
        public string[] configuration;           // lignes de configuration « clé = valeur »

        /// <summary>
        /// One byte line per kind-3 line, taken in order by Parcours.
        /// </summary>
        public byte[][] lignesBrutes;

        // ----- Accès de confort -----
        public int nbLignes { get { return genreLigne != null ? genreLigne.Length : 0; } }
        /// <summary>
        /// The instruction count comes from commandeParInstruction, so presence and the per-letter
        /// columns must be at least that long for the readers that loop to this count.
        /// </summary>
        public int nbInstructions { get { return commandeParInstruction != null ? commandeParInstruction.Length : 0; } }
        public int nbLignesBrutes { get { return lignesBrutes != null ? lignesBrutes.Length : 0; } }

        /// <summary>
        /// Paramètres déclarés : lignes de configuration « clé = valeur », puis marqueurs de
        /// commentaire « ;clé:valeur » dont la clé n'est ni réservée ni déjà lue.
        /// </summary>
        public Dictionary<string, string> Parametres() {
            var parametres = new Dictionary<string, string>();
            // Configuration lines go first. The key is the trimmed text before the separator, and
            // the value starts three characters after the separator's position. A later line with
            // the same key overwrites an earlier one.
            if (configuration != null) {
                for (int i = 0; i < configuration.Length; i++) {
                    int eq = configuration[i].IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal);
                    if (eq >= 0) parametres[configuration[i].Substring(0, eq).Trim()] = configuration[i].Substring(eq + 3).Trim();
                }
            }
            // Only unformatted markers are considered. The loop stops at marqueurs.Length and
            // indexes marqueurFormat with the same i, so marqueurFormat must be at least as long
            // as marqueurs.
            if (marqueurs != null && marqueurFormat != null) {
                System.Text.StringBuilder suite = null;
                for (int i = 0; i < marqueurs.Length; i++) {
                    if (marqueurFormat[i] != 0) continue;
                    string marqueur = marqueurs[i];
                    // A marker qualifies when it has at least three characters, starts with ';'
                    // and has no space right after it. The key runs from index 1 up to the first
                    // ':', and a ':' at index 1 gives an empty key, which is rejected.
                    if (marqueur.Length < 3 || marqueur[0] != ';' || marqueur[1] == ' ') continue;
                    int deuxPoints = marqueur.IndexOf(':');
                    if (deuxPoints <= 1) continue;
                    string cle = marqueur.Substring(1, deuxPoints - 1);
                    // Keys under the continuation prefix and the reserved keys are never taken
                    // from single markers. The continuation key is rebuilt below from its pieces.
                    if (cle.StartsWith(EncodedStringTable.hf(), StringComparison.Ordinal) || Array.IndexOf(reservedKeys, cle) >= 0) continue;
                    // Keys that contain a space are dropped, except for the two exact keys and the
                    // one prefix listed here.
                    if (cle.IndexOf(' ') >= 0 && cle != EncodedStringTable.hG() && cle != EncodedStringTable.hg() && !cle.StartsWith(EncodedStringTable.hH(), StringComparison.Ordinal)) continue;
                    // Configuration entries and the first marker with a given key win, because a
                    // later marker never overwrites a key that is already present.
                    if (!parametres.ContainsKey(cle)) parametres[cle] = marqueur.Substring(deuxPoints + 1).Trim();
                }
                // Walks the markers in line order and concatenates continuation pieces, dropping
                // the first eleven characters of each piece. The joined text replaces any earlier
                // value under the continuation key.
                if (marqueurParLigne != null) {
                    foreach (int l in marqueurParLigne) {
                        if (marqueurFormat[l] != 0) continue;
                        string marqueur = marqueurs[l];
                        if (!marqueur.StartsWith(EncodedStringTable.hh(), StringComparison.Ordinal)) continue;
                        if (suite == null) suite = new System.Text.StringBuilder();
                        suite.Append(marqueur.Substring(11));
                    }
                }
                if (suite != null) parametres[EncodedStringTable.hf()] = suite.ToString();
            }
            return parametres;
        }

        /// <summary>
        /// Convention d'en-tête déclarée par un SlicedData, selon qu'il porte une configuration
        /// explicite, un libellage des paramètres, les deux ou aucun.
        /// </summary>
        public string ConventionParametres {
            get {
                // The result depends only on two flags: whether any configuration line exists, and
                // whether an unformatted marker starts with one of three labelling prefixes.
                bool config = configuration != null && configuration.Length > 0;
                bool libelle = false;
                if (marqueurs != null) {
                    for (int i = 0; i < marqueurs.Length; i++) {
                        // Stops at the first labelling marker; the label itself does not matter,
                        // only its presence.
                        if (marqueurFormat[i] == 0 && (marqueurs[i].StartsWith(EncodedStringTable.hI(), StringComparison.Ordinal) || marqueurs[i].StartsWith(EncodedStringTable.hh(), StringComparison.Ordinal) || marqueurs[i].StartsWith(EncodedStringTable.hi(), StringComparison.Ordinal))) { libelle = true; break; }
                    }
                }
                // Four outcomes: both sources, configuration only, labelling only, or neither.
                if (config && libelle) return EncodedStringTable.hk();
                if (config) return EncodedStringTable.hK();
                if (libelle) return EncodedStringTable.hj();
                return EncodedStringTable.hJ();
            }
        }

        /// <summary>
        /// Saveur d'un SlicedData, lue dans ses paramètres déclarés.
        /// </summary>
        public string Saveur(out provenance origine) {
            Dictionary<string, string> parametres = Parametres();
            string v;
            // Two keys are tried in order and an empty value counts as missing. For example, if
            // the first key is empty and the second is set, the second is returned, still marked
            // as declared.
            if (parametres.TryGetValue(EncodedStringTable.hL(), out v) && v.Length > 0) { origine = provenance.Declaree; return v; }
            if (parametres.TryGetValue(EncodedStringTable.hl(), out v) && v.Length > 0) { origine = provenance.Declaree; return v; }
            origine = provenance.Inconnue; return null;
        }

        /// <summary>
        /// Mode vase : déclaration explicite si elle existe, sinon déduction par la géométrie
        /// (au moins la moitié des instructions extrudant en X/Y portent aussi Z).
        /// </summary>
        public bool ModeVase(out provenance origine) {
            string declaration;
            // Any declaration, even an empty one, decides the answer and stops the geometric
            // deduction.
            if (Parametres().TryGetValue(EncodedStringTable.hM(), out declaration)) {
                origine = provenance.Declaree;
                // The declared value is compared after trimming, either exactly with one literal
                // or case-insensitively with the other; any other value means false.
                return declaration.Trim() == EncodedStringTable.Bl() || declaration.Trim().ToLowerInvariant() == EncodedStringTable.hm();
            }
            origine = provenance.Deduite;
            int ix = System.Array.IndexOf(lettres, 'X'), iy = System.Array.IndexOf(lettres, 'Y'), iz = System.Array.IndexOf(lettres, 'Z'), ie = System.Array.IndexOf(lettres, 'E');
            // Because && binds tighter than ||, the deduction gives false when E or Z is missing,
            // when both X and Y are missing, or when there is no presence data.
            if (ie < 0 || iz < 0 || ix < 0 && iy < 0 || presence == null) return false;
            long axesVariables = 0, extrusionsSansRetract = 0;
            // The masks are built from the letters' positions in lettres, so they test the same
            // bits that presence uses.
            uint bitsXY = (uint)((ix >= 0 ? 1 << ix : 0) | (iy >= 0 ? 1 << iy : 0)), bitE = (uint)(1 << ie), bitZ = (uint)(1 << iz);
            for (int i = 0; i < presence.Length; i++) {
                uint prs = presence[i];
                if ((prs & bitE) != 0 && (prs & bitsXY) != 0) {
                    axesVariables++;
                    if ((prs & bitZ) != 0) extrusionsSansRetract++;
                }
            }
            // Counts the instructions that carry E together with X or Y, and how many of those
            // also carry Z. For example, 10 such instructions with 5 carrying Z give 5*2 >= 10, so
            // the result is true; with 4 carrying Z it is false. No qualifying instruction also
            // gives false.
            return axesVariables > 0 && extrusionsSansRetract * 2 >= axesVariables;
        }

        /// <summary>
        /// Returns the rank of the first configuration line whose trimmed key equals cle, or -1 for
        /// a null key, no configuration or no match. The rank is also the position of that line
        /// among the kind-2 entries of genreLigne.
        /// </summary>
        private int FindConfigurationIndex(string cle) {
            if (configuration == null || cle == null) return -1;
            for (int i = 0; i < configuration.Length; i++) {
                int eq = configuration[i].IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal);
                if (eq >= 0 && configuration[i].Substring(0, eq).Trim() == cle) return i;
            }
            return -1;
        }

        /// <summary>
        /// Lit la valeur d'une ligne de configuration par sa clé.
        /// </summary>
        public bool ParametreLire(string cle, out string valeur) {
            valeur = null;
            int rang = FindConfigurationIndex(cle);
            if (rang < 0) return false;
            int eq = configuration[rang].IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal);
            // The value is read as in Parametres, three characters past the separator and trimmed,
            // but only from the first line with the key.
            valeur = configuration[rang].Substring(eq + 3).Trim();
            return true;
        }

        /// <summary>
        /// Remplace la valeur d'une ligne de configuration, ou l'ajoute (avant la ligne de
        /// clôture si elle existe) en insérant la ligne correspondante dans les genres de ligne.
        /// </summary>
        public void ParametrePoser(string cle, string valeur) {
            // Keys must be non-empty, and neither the key nor the value may contain a newline,
            // since each entry must stay a single line.
            if (string.IsNullOrEmpty(cle) || cle.IndexOf('\n') >= 0 || valeur != null && valeur.IndexOf('\n') >= 0)
                throw new ArgumentException(EncodedStringTable.hN());
            // A null value is replaced by a default literal before any write.
            if (valeur == null) valeur = EncodedStringTable.a();
            if (configuration == null) configuration = new string[0];
            int existant = FindConfigurationIndex(cle);
            // An existing key keeps its original text up to and including the separator, so its
            // spacing is preserved. Only the value is replaced, and genreLigne stays unchanged.
            if (existant >= 0) {
                int eq = configuration[existant].IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal);
                configuration[existant] = configuration[existant].Substring(0, eq + 3) + valeur;
                return;
            }
            // A new entry is appended at the end, unless the last configuration line is the
            // closing key and value pair; in that case it goes just before that line.
            int nbConfig = configuration.Length;
            int rangInsertion = nbConfig;
            if (nbConfig > 0) {
                string derniere = configuration[nbConfig - 1];
                int eqDerniere = derniere.IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal);
                if (eqDerniere >= 0 && derniere.Substring(0, eqDerniere).Trim() == EncodedStringTable.Gv() && derniere.Substring(eqDerniere + 3).Trim() == EncodedStringTable.hn())
                    rangInsertion = nbConfig - 1;
            }
            // Maps the configuration rank to a line index by counting kind-2 entries. The
            // insertion point is the kind-2 line currently holding that rank.
            int ligneInsertion = genreLigne == null ? 0 : genreLigne.Length;
            int rang = 0, derniereLigneConfig = -1;
            if (genreLigne != null) {
                for (int l = 0; l < genreLigne.Length; l++) {
                    if (genreLigne[l] != 2) continue;
                    if (rang == rangInsertion) { ligneInsertion = l; break; }
                    rang++;
                    derniereLigneConfig = l;
                }
                // When appending, the new line goes right after the last kind-2 line, or at the
                // end of all lines if there is none. For example, genres [2,0,2,0] with no closing
                // line give index 3 and then [2,0,2,2,0]. With a closing last line the rank is 1
                // and the index is 2, which puts the new line before the closing one.
                if (rang == rangInsertion && rangInsertion == nbConfig)
                    ligneInsertion = derniereLigneConfig >= 0 ? derniereLigneConfig + 1 : genreLigne.Length;
            }
            // New arrays are built rather than edited in place, so configuration and genreLigne
            // each grow by exactly one and keep the rank rule above.
            string[] nouvelleConfiguration = new string[nbConfig + 1];
            Array.Copy(configuration, 0, nouvelleConfiguration, 0, rangInsertion);
            nouvelleConfiguration[rangInsertion] = EncodedStringTable.k() + cle + EncodedStringTable.Gs() + valeur;
            Array.Copy(configuration, rangInsertion, nouvelleConfiguration, rangInsertion + 1, nbConfig - rangInsertion);
            configuration = nouvelleConfiguration;
            int nbLignesAvant = genreLigne == null ? 0 : genreLigne.Length;
            // A missing genreLigne is treated as empty. The new kind-2 entry is then the only
            // line.
            byte[] nouveauxGenres = new byte[nbLignesAvant + 1];
            if (nbLignesAvant > 0) {
                Array.Copy(genreLigne, 0, nouveauxGenres, 0, ligneInsertion);
                Array.Copy(genreLigne, ligneInsertion, nouveauxGenres, ligneInsertion + 1, nbLignesAvant - ligneInsertion);
            }
            nouveauxGenres[ligneInsertion] = 2;
            genreLigne = nouveauxGenres;
        }

        /// <summary>
        /// Retire une ligne de configuration et sa ligne dans les genres de ligne.
        /// </summary>
        public bool ParametreRetirer(string cle) {
            // Removes entry rang from configuration and the kind-2 line at the same rank, keeping
            // the two sequences aligned.
            int rang = FindConfigurationIndex(cle);
            if (rang < 0) return false;
            string[] restante = new string[configuration.Length - 1];
            Array.Copy(configuration, 0, restante, 0, rang);
            Array.Copy(configuration, rang + 1, restante, rang, configuration.Length - rang - 1);
            // Counts kind-2 lines until the one matching the removed rank, then rebuilds
            // genreLigne without it.
            int vues = 0;
            for (int l = 0; l < genreLigne.Length; l++) {
                if (genreLigne[l] != 2) continue;
                if (vues == rang) {
                    byte[] nouveauxGenres = new byte[genreLigne.Length - 1];
                    Array.Copy(genreLigne, 0, nouveauxGenres, 0, l);
                    Array.Copy(genreLigne, l + 1, nouveauxGenres, l, genreLigne.Length - l - 1);
                    genreLigne = nouveauxGenres;
                    break;
                }
                vues++;
            }
            configuration = restante;
            return true;
        }

        /// <summary>
        /// The editor holds this instance and writes into its valeurs arrays directly, so edits
        /// change this object.
        /// </summary>
        public EditeurTrajectoire Editeur() {
            return new EditeurTrajectoire(this);
        }

        /// <summary>
        /// Reconstitue le parcours de l'outil ligne par ligne : instructions compactées et
        /// lignes brutes, modes absolu/relatif des positions et de l'extrusion, remises à
        /// zéro, retours à l'origine et marqueurs de largeur, hauteur, couche et type.
        /// </summary>
        public ParcoursSlicedData Parcours() {
            var parcours = new ParcoursSlicedData();
            // Starts from the file's own letters, in their order so that index l still matches
            // presence bit l and valeurs[l], then appends any usual letters not already present.
            // Raw lines can then name letters that compact instructions never use.
            var lettresLues = new List<char>(lettres);
            string lettresUsuelles = EncodedStringTable.hO();
            for (int i = 0; i < lettresUsuelles.Length; i++) {
                char lettre = lettresUsuelles[i];
                if (!lettresLues.Contains(lettre)) lettresLues.Add(lettre);
            }
            int nbInstr = nbInstructions;
            int nbLettres = lettresLues.Count;
            int ix = lettresLues.IndexOf('X'), iy = lettresLues.IndexOf('Y'), iz = lettresLues.IndexOf('Z'), ie = lettresLues.IndexOf('E'), iF = lettresLues.IndexOf('F');
            double[] echelles = new double[nbLettres];
            // Scales exist only for the file's own letters. Appended letters are read only from
            // raw lines, which use a separate divisor.
            for (int l = 0; l < lettres.Length; l++) echelles[l] = Math.Pow(10.0, decimales[l]);
            // rangs[l] is the next unread position in valeurs[l]. Instructions are replayed in
            // order, so each carrier takes the next value.
            int[] rangs = new int[nbLettres];
            var points = new List<UnityEngine.Vector3>(nbInstr);
            var instructions = new List<int>(nbInstr);
            var extrusions = new List<bool>(nbInstr);
            var lignes = new List<int>(nbInstr);
            var typesParPoint = new List<int>(nbInstr);
            var largeurs = new List<float>(nbInstr);
            var hauteurs = new List<float>(nbInstr);
            var couches = new List<int>(nbInstr);
            var vitesses = new List<float>(nbInstr);
            var types = new List<string>();
            var indexTypes = new Dictionary<string, int>();
            double posX = 0.0, posY = 0.0, posZ = 0.0, posE = 0.0;
            bool positionsAbsolues = true, extrusionAbsolue = true;
            int typeCourant = -1;
            float largeur = 0f, hauteur = 0f, vitesse = 0f;
            // Each cursor moves forward only when a line of its kind is met, which relies on the
            // kind counts matching the array lengths.
            int couche = 0, instructionSuivante = 0, marqueurSuivant = 0, valeurSuivante = 0, ligneBruteSuivante = 0;
            double[] lues = new double[nbLettres];
            bool[] portees = new bool[nbLettres];
            for (int ligne = 0; ligne < genreLigne.Length; ligne++) {
                byte genre = genreLigne[ligne];
                // Markers update the running width, height, layer and path type. These values are
                // copied onto every point created after them.
                if (genre == 1) {
                    int m = marqueurParLigne[marqueurSuivant++];
                    string marqueur = marqueurs[m];
                    if (marqueurFormat[m] != 0) {
                        // The next stored marker value is divided by ten to the marker's decimals;
                        // for example, 45 with 2 decimals gives 0.45.
                        double valeur = marqueurValeurs[valeurSuivante++] / Math.Pow(10.0, marqueurDecimales[m]);
                        // For the layer marker, the layer is the value plus one, floored at zero:
                        // a value of 0 gives layer 1, and -3 gives 0.
                        if (marqueur == EncodedStringTable.ho()) largeur = (float)valeur;
                        else if (marqueur == EncodedStringTable.hP()) hauteur = (float)valeur;
                        else if (marqueur == EncodedStringTable.hp()) couche = Math.Max(0, (int)valeur + 1);
                    } else if (marqueur.StartsWith(EncodedStringTable.hQ(), StringComparison.Ordinal)) {
                        // The type name is the text after the first six characters. Each new name
                        // gets the next index in types, and repeated names reuse their index.
                        string nomType = marqueur.Substring(6);
                        int t;
                        if (!indexTypes.TryGetValue(nomType, out t)) {
                            t = types.Count;
                            types.Add(nomType);
                            indexTypes[nomType] = t;
                        }
                        typeCourant = t;
                    } else if (marqueur == EncodedStringTable.hq()) {
                        couche++;
                    }
                } else if (genre == 0 || genre == 3) {
                    // Which letters a line carries is reset for each instruction. Values in lues
                    // from earlier lines stay but are ignored unless the letter is carried again.
                    Array.Clear(portees, 0, portees.Length);
                    int instruction = -1;
                    string commande;
                    if (genre == 0) {
                        instruction = instructionSuivante++;
                        uint prs = presence[instruction];
                        for (int l = 0; l < lettres.Length; l++) {
                            portees[l] = (prs & (1u << l)) != 0;
                            // Converts each carried letter's stored integer back to a real value,
                            // using and advancing that letter's own cursor.
                            if (portees[l]) lues[l] = valeurs[l][rangs[l]++] / echelles[l];
                        }
                        commande = commandes[commandeParInstruction[instruction]];
                    } else {
                        // Raw lines keep instruction -1. The command is G or M followed by its
                        // digits, after leading blanks are skipped.
                        byte[] brute = lignesBrutes[ligneBruteSuivante++];
                        int p = 0;
                        while (p < brute.Length && (brute[p] == ' ' || brute[p] == '\t')) p++;
                        int debut = p;
                        // Raw lines that do not start with G or M are skipped without producing a
                        // point.
                        if (p >= brute.Length || brute[p] != 'G' && brute[p] != 'M') continue;
                        p++;
                        while (p < brute.Length && brute[p] >= '0' && brute[p] <= '9') p++;
                        commande = Encoding.ASCII.GetString(brute, debut, p - debut);
                        // Parses letter and number pairs until ';' or '*'. Letters missing from
                        // lettresLues are parsed and discarded.
                        while (p < brute.Length && brute[p] != ';' && brute[p] != '*') {
                            if (brute[p] == ' ' || brute[p] == '\t') { p++; continue; }
                            int l = lettresLues.IndexOf((char)brute[p++]);
                            long nombre;
                            int chiffres, fin;
                            // A parsed number is divided by 1e9 into the read value.
                            if (TryParseDecimal(brute, p, brute.Length, out nombre, out chiffres, out fin)) {
                                if (l >= 0) {
                                    portees[l] = true;
                                    lues[l] = nombre / 1e9;
                                }
                                p = fin;
                            } else {
                                // A letter with no number counts as carried with value 0, but only
                                // for the zeroing command. Otherwise the rest of the line is
                                // ignored.
                                if (commande != EncodedStringTable.hR() || l < 0) break;
                                portees[l] = true;
                                lues[l] = 0.0;
                            }
                        }
                    }

                    // One command sets both positions and extrusion to absolute mode and another
                    // sets both to relative; the next two switch the extrusion mode only.
                    if (commande == EncodedStringTable.fc()) {
                        positionsAbsolues = true;
                        extrusionAbsolue = true;
                    } else if (commande == EncodedStringTable.fD()) {
                        positionsAbsolues = false;
                        extrusionAbsolue = false;
                    } else if (commande == EncodedStringTable.hr()) {
                        extrusionAbsolue = true;
                    } else if (commande == EncodedStringTable.hS()) {
                        extrusionAbsolue = false;
                    } else if (commande == EncodedStringTable.hs()) {
                        // This command sets the current position and extrusion counter directly
                        // from the carried letters, without adding a point.
                        if (ix >= 0 && portees[ix]) posX = lues[ix];
                        if (iy >= 0 && portees[iy]) posY = lues[iy];
                        if (iz >= 0 && portees[iz]) posZ = lues[iz];
                        if (ie >= 0 && portees[ie]) posE = lues[ie];
                    } else if (commande == EncodedStringTable.hR()) {
                        // The zeroing command resets the named axes to 0, or all three when none
                        // of X, Y or Z is carried.
                        bool tousLesAxes = !(ix >= 0 && portees[ix]) && !(iy >= 0 && portees[iy]) && !(iz >= 0 && portees[iz]);
                        if (tousLesAxes || ix >= 0 && portees[ix]) posX = 0.0;
                        if (tousLesAxes || iy >= 0 && portees[iy]) posY = 0.0;
                        if (tousLesAxes || iz >= 0 && portees[iz]) posZ = 0.0;
                    } else if (commande == EncodedStringTable.FP() || commande == EncodedStringTable.Fp()) {
                        // Speed persists until an F value changes it.
                        if (iF >= 0 && portees[iF]) vitesse = (float)lues[iF];
                        var depart = new UnityEngine.Vector3((float)posX, (float)posY, (float)posZ);
                        bool mouvement = false;
                        // Absolute mode replaces the coordinate and relative mode adds to it; any
                        // carried X, Y or Z counts as movement.
                        if (ix >= 0 && portees[ix]) { posX = positionsAbsolues ? lues[ix] : posX + lues[ix]; mouvement = true; }
                        if (iy >= 0 && portees[iy]) { posY = positionsAbsolues ? lues[iy] : posY + lues[iy]; mouvement = true; }
                        if (iz >= 0 && portees[iz]) { posZ = positionsAbsolues ? lues[iz] : posZ + lues[iz]; mouvement = true; }
                        bool extrude = false;
                        if (ie >= 0 && portees[ie]) {
                            // Extrusion is a positive advance of E. In absolute mode, a previous E
                            // of 5 and a new value of 5.3 give an advance of 0.3. In relative
                            // mode, -0.8 is a retraction and does not extrude.
                            double avance = extrusionAbsolue ? lues[ie] - posE : lues[ie];
                            posE = extrusionAbsolue ? lues[ie] : posE + lues[ie];
                            extrude = avance > 0.0;
                        }
                        if (mouvement) {
                            // Before the first moving point, the starting position is added once
                            // with no extrusion, so the path begins where the tool stood. A
                            // command without X, Y or Z adds no point.
                            if (points.Count == 0) {
                                points.Add(depart);
                                instructions.Add(instruction);
                                lignes.Add(ligne);
                                extrusions.Add(false);
                                typesParPoint.Add(typeCourant);
                                largeurs.Add(largeur);
                                hauteurs.Add(hauteur);
                                couches.Add(couche);
                                vitesses.Add(vitesse);
                            }
                            points.Add(new UnityEngine.Vector3((float)posX, (float)posY, (float)posZ));
                            instructions.Add(instruction);
                            lignes.Add(ligne);
                            extrusions.Add(extrude);
                            typesParPoint.Add(typeCourant);
                            largeurs.Add(largeur);
                            hauteurs.Add(hauteur);
                            couches.Add(couche);
                            vitesses.Add(vitesse);
                        }
                    }
                }
            }
            // All per-point arrays are filled together and share the same length and order.
            parcours.points = points.ToArray();
            parcours.instruction = instructions.ToArray();
            parcours.ligne = lignes.ToArray();
            parcours.extrusion = extrusions.ToArray();
            parcours.types = types.ToArray();
            parcours.type = typesParPoint.ToArray();
            parcours.largeur = largeurs.ToArray();
            parcours.hauteur = hauteurs.ToArray();
            parcours.couche = couches.ToArray();
            parcours.vitesse = vitesses.ToArray();
            return parcours;
        }

        /// <summary>
        /// Valeur d'une lettre portée par une instruction ; false si l'instruction ne la porte pas.
        /// </summary>
        public bool Valeur(int i, char lettre, out double v) {
            v = 0.0;
            int il = Array.IndexOf(lettres, lettre);
            // Returns false for an unknown letter, an index outside presence, or an instruction
            // that does not carry the letter.
            if (il < 0 || i < 0 || i >= presence.Length || (presence[i] & (1u << il)) == 0) return false;
            int rg = 0;
            uint bit = 1u << il;
            // The rank is the count of earlier instructions that carry the letter. For example,
            // with carriers at 0, 2 and 5, instruction 5 reads valeurs[il][2]. The scan is linear
            // in i on every call.
            for (int k = 0; k < i; k++) {
                if ((presence[k] & bit) != 0) rg++;
            }
            v = valeurs[il][rg] / Math.Pow(10.0, decimales[il]);
            return true;
        }

        /// <summary>
        /// Positions successives des instructions qui déplacent X, Y ou Z, avec l'index de
        /// l'instruction et l'indication d'une extrusion (E croissant).
        /// </summary>
        public UnityEngine.Vector3[] Points(out int[] instruction, out bool[] extrusion) {
            int n = nbInstructions;
            // Reads X, Y and Z as absolute coordinates and ignores the relative modes and the
            // zeroing or set-position commands that Parcours applies.
            int ix = Array.IndexOf(lettres, 'X'), iy = Array.IndexOf(lettres, 'Y'), iz = Array.IndexOf(lettres, 'Z'), ie = Array.IndexOf(lettres, 'E');
            double echelleX = ix < 0 ? 1.0 : Math.Pow(10.0, decimales[ix]);
            double echelleY = iy < 0 ? 1.0 : Math.Pow(10.0, decimales[iy]);
            double echelleZ = iz < 0 ? 1.0 : Math.Pow(10.0, decimales[iz]);
            int rgX = 0, rgY = 0, rgZ = 0, rgE = 0;
            double x = 0.0, y = 0.0, z = 0.0;
            // long.MinValue means no E has been seen yet, so the first instruction carrying E
            // never counts as extruding. After that, a strictly larger stored E extrudes.
            long dernierE = long.MinValue;
            var points = new List<UnityEngine.Vector3>(n);
            var instructions = new List<int>(n);
            var extrusions = new List<bool>(n);
            for (int i = 0; i < n; i++) {
                uint prs = presence[i];
                bool mouvement = false, extrude = false;
                if (ix >= 0 && (prs & (1u << ix)) != 0) { x = valeurs[ix][rgX++] / echelleX; mouvement = true; }
                if (iy >= 0 && (prs & (1u << iy)) != 0) { y = valeurs[iy][rgY++] / echelleY; mouvement = true; }
                if (iz >= 0 && (prs & (1u << iz)) != 0) { z = valeurs[iz][rgZ++] / echelleZ; mouvement = true; }
                if (ie >= 0 && (prs & (1u << ie)) != 0) {
                    long valeurE = valeurs[ie][rgE++];
                    extrude = dernierE != long.MinValue && valeurE > dernierE;
                    dernierE = valeurE;
                }
                // Instructions without X, Y or Z add no point, but their E value still updates
                // dernierE.
                if (mouvement) {
                    points.Add(new UnityEngine.Vector3((float)x, (float)y, (float)z));
                    instructions.Add(i);
                    extrusions.Add(extrude);
                }
            }
            instruction = instructions.ToArray();
            extrusion = extrusions.ToArray();
            return points.ToArray();
        }

        /// <summary>
        /// Keys that Parametres never takes from single comment markers.
        /// </summary>
        private static readonly string[] reservedKeys = new string[] {
            EncodedStringTable.hT(), EncodedStringTable.ht(), EncodedStringTable.hU(), EncodedStringTable.hu(), EncodedStringTable.hV(),
            EncodedStringTable.hv(), EncodedStringTable.hW(), EncodedStringTable.hw(), EncodedStringTable.hX(),
        };

        /// <summary>
        /// Lecture et écriture des valeurs d'axes d'un SlicedData, instruction par instruction.
        /// </summary>
        public sealed class EditeurTrajectoire {
            private readonly SlicedData source;
            /// <summary>
            /// Filled lazily, one map per letter on first use, and then reused for later calls.
            /// </summary>
            private readonly int[][] indexMaps;        // par lettre : instruction → index de valeur (-1 si absente)

            internal EditeurTrajectoire(SlicedData sd) {
                if (sd == null) throw new ArgumentNullException(EncodedStringTable.JJ());
                // Instances can only be created when the letter dictionary, the value columns and
                // the presence masks all exist.
                if (sd.lettres == null || sd.valeurs == null || sd.presence == null) throw new InvalidOperationException(EncodedStringTable.Jj());
                source = sd; indexMaps = new int[sd.lettres.Length][];
            }

            public int nbInstructions { get { return source.nbInstructions; } }

            public string Commande(int i) { CheckInstruction(i); return source.commandes[source.commandeParInstruction[i]]; }

            public bool Porte(int i, char lettre) {
                CheckInstruction(i);
                int il = System.Array.IndexOf(source.lettres, lettre);
                // Tests bit il of the instruction's mask, the same test used by Lire and Ecrire.
                return il >= 0 && (source.presence[i] & (1 << il)) != 0;
            }

            /// <summary>
            /// Lit la valeur d'une lettre portée par une instruction. Le rang de la valeur se
            /// compte parmi les seules instructions qui portent la lettre.
            /// </summary>
            public bool Lire(int i, char lettre, out double valeur) {
                valeur = 0.0;
                CheckInstruction(i);
                int il = System.Array.IndexOf(source.lettres, lettre);
                if (il < 0) return false;
                // Rank from the cached map, so repeated reads cost a lookup instead of a scan. A
                // value of -1 means the instruction does not carry the letter.
                int rg = BuildInstructionIndex(il)[i];
                if (rg < 0) return false;
                valeur = (double)source.valeurs[il][rg] / DecimalScales[source.decimales[il]];
                return true;
            }

            /// <summary>
            /// Modifie la valeur d'une lettre portée par une instruction, arrondie aux chiffres
            /// après la virgule de la lettre. Renvoie false quand la lettre n'existe pas ou que
            /// l'instruction ne la porte pas.
            /// </summary>
            public bool Ecrire(int i, char lettre, double valeur) {
                CheckInstruction(i);
                int il = System.Array.IndexOf(source.lettres, lettre);
                if (il < 0) return false;
                int rg = BuildInstructionIndex(il)[i];
                if (rg < 0) return false;
                // The value is quantized with the letter's decimals, and an out-of-range value
                // throws before anything is written.
                source.valeurs[il][rg] = ToScaledLong(valeur, source.decimales[il]);
                return true;
            }

            /// <summary>
            /// Décale toutes les valeurs d'une lettre. Renvoie le nombre de valeurs corrigées,
            /// 0 quand la lettre est inconnue ou que le décalage arrondi est nul.
            /// </summary>
            public int Decaler(char lettre, double delta) {
                int il = System.Array.IndexOf(source.lettres, lettre);
                if (il < 0) return 0;
                // The shift is quantized once and added to every stored value of the letter,
                // whichever instruction carries it.
                long dq = ToScaledLong(delta, source.decimales[il]);
                if (dq == 0) return 0;             // décalage nul : aucune écriture
                long[] vs = source.valeurs[il];
                for (int i = 0; i < vs.Length; i++) vs[i] += dq;
                return vs.Length;
            }

            /// <summary>
            /// Multiplie toutes les valeurs d'une lettre, arrondies à ses chiffres après la
            /// virgule. Renvoie le nombre de valeurs corrigées.
            /// </summary>
            public int Multiplier(char lettre, double facteur) {
                int il = System.Array.IndexOf(source.lettres, lettre);
                if (il < 0) return 0;
                long[] vs = source.valeurs[il];
                double fc = DecimalScales[source.decimales[il]];
                // Each value is turned back into a real number, multiplied and quantized again. If
                // one result is out of range it throws, and values before it are already
                // rewritten.
                for (int i = 0; i < vs.Length; i++) vs[i] = ToScaledLong(vs[i] / fc * facteur, source.decimales[il]);
                return vs.Length;
            }

            private int[] BuildInstructionIndex(int il) {
                if (indexMaps[il] == null) {
                    int n = source.nbInstructions; int[] arr = new int[n];
                    uint bit = (uint)(1 << il); int rg = 0;
                    // Assigns consecutive ranks to carrying instructions and -1 to the others. For
                    // example, presence bits at instructions 0, 2 and 3 out of 4 give [0,-1,1,2].
                    for (int i = 0; i < n; i++) arr[i] = (source.presence[i] & bit) != 0 ? rg++ : -1;
                    indexMaps[il] = arr;
                }
                return indexMaps[il];
            }

            private void CheckInstruction(int i) {
                // Accepts indexes from 0 to nbInstructions - 1; the error message includes the
                // index and the count.
                if (i < 0 || i >= source.nbInstructions) throw new ArgumentOutOfRangeException(EncodedStringTable.JK(), EncodedStringTable.Jk() + i + EncodedStringTable.JL() + source.nbInstructions + EncodedStringTable.Jl());
            }

            private static long ToScaledLong(double v, byte dc) {
                // Scales by the table entry for dc and rejects NaN, infinity and magnitudes above
                // 9e15, where doubles can no longer hold every integer exactly.
                double q = v * DecimalScales[dc];
                if (double.IsNaN(q) || double.IsInfinity(q) || System.Math.Abs(q) > 9e15) throw new ArgumentOutOfRangeException(EncodedStringTable.IG(), EncodedStringTable.JM() + v + EncodedStringTable.Iw() + dc + EncodedStringTable.IX());
                // Halves round away from zero, so 1234.5 becomes 1235 and -1234.5 becomes -1235.
                return (long)System.Math.Round(q, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Inconnue means nothing was found, Declaree means read from the parameters, and Deduite
        /// means inferred from the geometry by ModeVase.
        /// </summary>
        public enum provenance { Inconnue, Declaree, Deduite }

        /// <summary>
        /// Parcours de l'outil : points successifs, avec pour chacun l'instruction, la ligne,
        /// l'extrusion, le type déclaré, la largeur, la hauteur, la couche et la vitesse.
        /// </summary>
        public sealed class ParcoursSlicedData {
            public UnityEngine.Vector3[] points;
            /// <summary>
            /// Every per-point array has the same length as points and follows the same order.
            /// </summary>
            public int[] instruction;                // -1 pour une ligne brute
            public int[] ligne;
            public bool[] extrusion;
            public string[] types;                   // dictionnaire de types de parcours
            public int[] type;                       // par point (-1 : type non déclaré)
            public float[] largeur;
            public float[] hauteur;
            public int[] couche;
            public float[] vitesse;

            /// <summary>
            /// Zero when no path has been assigned.
            /// </summary>
            public int nbPoints { get { return points != null ? points.Length : 0; } }
        }
    }

    private sealed class ReaderSettings {
        public CellDefinition Source;
        /// <summary>
        /// The window size is three read chunks.
        /// </summary>
        public int ReadChunkSize = 1024; public int WindowSize = 3072;
    }

    /// <summary>
    /// Read-only, forward-only view of a byte range of another stream, starting at a fixed offset.
    /// </summary>
    private sealed class SubStream : System.IO.Stream {
        private readonly System.IO.Stream innerStream; private readonly long startOffset; private readonly long sectionLength;
        private long position;
        public SubStream(System.IO.Stream flux, long debut, long longueur) { innerStream = flux; startOffset = debut; sectionLength = longueur; position = 0; }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return sectionLength; } }
        public override long Position { get { return position; } set { throw new System.NotSupportedException(); } }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) {
            // Reads are capped at the bytes left in the section. For example, with start 100,
            // length 50 and position 40, a request for 20 bytes becomes 10 bytes read from offset
            // 140.
            long restant = sectionLength - position;
            if (restant <= 0) return 0;
            if (count > restant) count = (int)restant;
            // The inner stream is repositioned only when its position differs, so several views
            // over one stream each find their own place.
            if (innerStream.Position != startOffset + position)
                innerStream.Position = startOffset + position;
            int lus = innerStream.Read(buffer, offset, count);
            // Position advances only by the bytes actually returned; 0 means the end of the
            // section.
            if (lus > 0) position += lus;
            return lus;
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin) { throw new System.NotSupportedException(); }
        public override void SetLength(long value) { throw new System.NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new System.NotSupportedException(); }
        /// <summary>
        /// Disposing the view also disposes the inner stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) innerStream.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Plain record of a section's kind, flags, payload, checksum, length and CRC value.
    /// </summary>
    private sealed class Section { public byte Kind; public byte Flags; public byte[] Payload; public byte[] Checksum; public int PayloadLength; public uint Crc; }

    /// <summary>
    /// Plain container for decoding tables: blocks, offsets, sizes, counts, and row and column
    /// data.
    /// </summary>
    private sealed class DecodeTables {
        public System.Collections.Generic.List<Section> Blocks;
        public int[] Offsets; public short[] Indexes16; public int[] Sizes; public int[] Counts; public byte Flag;
        public int RowCount; public int ColumnCount;
        public byte[][] Rows; public byte[][] Columns; public byte[][] Tables;
    }

    /// <summary>
    /// Plain container for a chunk's codes, lengths, data window, buffers and per-axis integer
    /// values.
    /// </summary>
    private sealed class ChunkTable { public byte Marker; public byte Mode; public int TotalCount; public byte[] Codes; public byte[] Lengths; public byte[] Data; public int Offset; public int Limit; public byte[] Buffer; public byte[] Aux; public int[] XValues; public int[] YValues; public int[] ZValues; public int[] EValues; }
}

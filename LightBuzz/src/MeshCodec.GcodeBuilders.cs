using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using App.Encoding;
using UnityEngine;

/// <summary>
/// Variant Columnar Arrays (VCA) encoding & decoding for the OSH8 G-code format v5.
/// Each command line of a G-code file is split up into
/// a command symbol, a rest of line and an unordored set of lettered numbers.
/// An identified command is stored with an identifying number it uses.
/// Commands used in the file are entered in a list.
/// The rest of the line is stored as a string with an identifying number.
/// The numbers after a letter are registered for the letter.
/// Less shown digits allow to scale down numbers before it is registered.
/// The precision of numbers of each letter is stored.
/// If a letter is not present,
/// vca notes it with the corresponding bit.
/// </summary>
public static partial class MeshCodec
{
  /// <summary>Classe indexante qui renvoie l'index d'une suite d'octets déjà connue, 
  /// positionnée dans un large tableau.</summary>
  private sealed class ByteSequenceInterner
  {
    private readonly Dictionary<ulong, List<int>> sequenceIndex = new Dictionary<ulong, List<int>>();
    public readonly List<byte[]> sequences2 = new List<byte[]>();

    public int Intern(byte[] source, int offset, int length, bool add)
    {
      // Hash FNV-1a 64 bits
      ulong hash = 14695981039346656037UL;
      for (int i = 0; i < length; i++)
      {
        // FNV-1a over the bytes in range. Two different sequences can share a hash, so each hash
        // maps to a list of candidate indices that are compared byte by byte below.
        hash ^= source[offset + i]; hash *= 1099511628211UL;
      }
      if (sequenceIndex.TryGetValue(hash, out List<int> candidates))
      {
        for (int c = 0; c < candidates.Count; c++)
        {
          byte[] known = sequences2[candidates[c]];
          // The length test comes first, so the byte loop never reads past a shorter known
          // sequence.
          if (known.Length == length)
          {
            bool equal = true;
            for (int j = 0; j < length; j++) { if (known[j] != source[offset + j]) { equal = false; break; } }
            if (equal) { return candidates[c]; }
          }
        }
      }
      // With add false this is only a lookup, and -1 means the sequence is not known. Nothing is
      // stored.
      if (!add) { return -1; }
      // The bytes are copied because the caller's array may be a reused read buffer that will be
      // overwritten.
      byte[] copy = new byte[length];
      Buffer.BlockCopy(source, offset, copy, 0, length);
      sequences2.Add(copy);
      // candidates is null only when this hash was never seen, because TryGetValue sets it to null
      // on a miss.
      if (candidates == null) { candidates = new List<int>(1); sequenceIndex[hash] = candidates; }
      // Indices are handed out in order of first appearance, so an index stays valid for the life
      // of the interner.
      candidates.Add(sequences2.Count - 1);
      return sequences2.Count - 1;
    }

    public int Intern(byte[] source) { return Intern(source, 0, source.Length, true); }
  }

  /// <summary>Lit les lignes d'un fichier texte en traitant les octets.
  /// Renvoie les références d'index pour chaque ligne, 
  /// pour ne pas encombrer la collecte.</summary>
  private sealed class LineReader : IDisposable
  {
    private readonly byte[] data;
    private int dataOffset;
    private readonly FileStream stream;
    private byte[] buffer;
    private int bufferStart;
    private int bufferEnd;
    private bool endReached;
    public bool MissingFinalNewline { get { return missingFinalNewline; } private set { missingFinalNewline = value; } }
    private bool missingFinalNewline;

    public LineReader(byte[] source)
    {
      data = source;
      dataOffset = 0;
      // Set when a non-empty source does not end in '\n' (byte 10). An empty source counts as
      // having no missing newline.
      MissingFinalNewline = source.Length != 0 && source[source.Length - 1] != 10;
    }

    public LineReader(string path)
    {
      stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
      buffer = new byte[4 * 1024 * 1024];
      if (stream.Length > 0)
      { stream.Position = stream.Length - 1; MissingFinalNewline = stream.ReadByte() != 10; }
      Reset();
    }

    /// <summary>Replace la lecture au début.</summary>
    public void Reset()
    {
      if (data != null) { dataOffset = 0; } else { stream.Position = 0; bufferStart = 0; bufferEnd = 0; endReached = false; }
    }

    /// <summary>Renvoie les bornes de la prochaine ligne sans saut de ligne.</summary>
    public bool ReadLine(out byte[] lineBuffer, out int start, out int end)
    {
      if (data != null)
      {
        lineBuffer = data; start = dataOffset;
        if (start >= data.Length) { end = start; return false; }
        // The line excludes the '\n'. A '\r' before it stays inside the line.
        end = Array.IndexOf(data, (byte)10, start);
        if (end < 0) end = data.Length;
        // The offset may go one past data.Length after a final line with no newline. The start >=
        // data.Length test then ends reading.
        dataOffset = end + 1;
        return true;
      }
      while (true)
      {
        // Only the unread part [bufferStart, bufferEnd) is searched, so bytes already returned are
        // never scanned again.
        int newline = bufferStart < bufferEnd ? Array.IndexOf(buffer, (byte)10, bufferStart, bufferEnd - bufferStart) : -1;
        // lineBuffer is the reader's own buffer. The bounds are valid only until the next
        // ReadLine, which may shift or replace it.
        if (newline >= 0) { lineBuffer = buffer; start = bufferStart; end = newline; bufferStart = newline + 1; return true; }
        if (endReached)
        {
          // At end of stream, leftover bytes with no '\n' form the last line. Later calls return
          // false with an empty range.
          if (bufferStart < bufferEnd) { lineBuffer = buffer; start = bufferStart; end = bufferEnd; bufferStart = bufferEnd; return true; }
          lineBuffer = buffer; start = end = bufferEnd; return false;
        }
        // The unread partial line is moved to the front so the read below has room after it.
        if (bufferStart > 0)
        {
          Buffer.BlockCopy(buffer, bufferStart, buffer, 0, bufferEnd - bufferStart);
          bufferEnd -= bufferStart; bufferStart = 0;
        }
        // The buffer is still full after compaction, so one line fills it without a newline.
        // Doubling lets lines longer than the buffer be read whole. For example, a 5 MB line grows
        // the 4 MB buffer to 8 MB.
        if (bufferEnd == buffer.Length)
        {
          byte[] larger = new byte[buffer.Length * 2];
          Buffer.BlockCopy(buffer, 0, larger, 0, bufferEnd);
          buffer = larger;
        }
        int read = stream.Read(buffer, bufferEnd, buffer.Length - bufferEnd);
        // Looping once more after the end is reached lets the branch above return the leftover
        // bytes as a final line.
        if (read <= 0) { endReached = true; continue; }
        bufferEnd += read;
      }
    }

    public void Dispose()
    {
      if (stream != null) stream.Dispose();
    }
  }

  /// <summary>Construit un SlicedData par ajouts successifs, dans l'ordre des lignes, 
  /// sans passer par l'octet G-code intermédiaire.</summary>
  public sealed class SlicedDataBuilder
  {
    /// <summary>Commande de la ligne G-code en cours.</summary>
    private string currentCommand;
    /// <summary>Reste de ligne de la ligne G-code en cours.</summary>
    private string currentRest;
    /// <summary>Bits des champs déjà écrits, dans l'ordre, pour détecter un doublon.</summary>
    private uint currentFieldMask;
    /// <summary>Vrai tant qu'une ligne G-code est en cours de construction.</summary>
    private bool hasOpenInstruction;

    public string name;
    public bool finSansSautDeLigne;

    /// <summary>Nombre de lignes, la ligne d'instruction en cours comprise.</summary>
    public int nbLignes { get { return lineKinds.Count + (hasOpenInstruction ? 1 : 0); } }
    /// <summary>Nombre d'instructions, celle en cours comprise.</summary>
    public int nbInstructions { get { return commandByInstruction.Count + (hasOpenInstruction ? 1 : 0); } }

    /// <summary>Genre de chaque ligne du fichier.</summary>
    private readonly List<byte> lineKinds = new List<byte>();
    /// <summary>Table des commandes, index → texte.</summary>
    private readonly List<string> commands = new List<string>();
    /// <summary>Table des commandes, texte → index.</summary>
    private readonly Dictionary<string, int> commandIndex = new Dictionary<string, int>();
    /// <summary>Index de table des commandes, une entrée par instruction.</summary>
    private readonly List<int> commandByInstruction = new List<int>();
    /// <summary>Table des restes de ligne, index → texte.</summary>
    private readonly List<string> rests = new List<string>();
    /// <summary>Table des restes de ligne, texte → index.</summary>
    private readonly Dictionary<string, int> restIndex = new Dictionary<string, int>();
    /// <summary>Index de table des restes de ligne, une entrée par instruction.</summary>
    private readonly List<int> restByInstruction = new List<int>();

    /// <summary>Lettres actives, dans l'ordre de déclaration. Limité à 32.</summary>
    private readonly List<char> fieldLetters = new List<char>();
    /// <summary>letterFieldIndex[lettre - 65] = index du champ dans fieldLetters, ou -1.</summary>
    private readonly int[] letterFieldIndex = new int[26];
    /// <summary>Décimales voulues, une par lettre. letterDefined indique qu'elle a été fixée.</summary>
    private readonly int[] letterDecimals = new int[26];
    /// <summary>Format du champ, une par lettre : zéros de fin et zéro de tête. 
    /// Défaut : zéro de tête gardé, zéros de fin stripés.</summary>
    private readonly byte[] letterFormat = new byte[26];
    /// <summary>Vrai pour une lettre dont la précision a été fixée par DefinirChamp.</summary>
    private readonly bool[] letterDefined = new bool[26];
    /// <summary>Valeurs des champs, une liste par lettre, dans l'ordre des instructions.</summary>
    private readonly List<List<long>> fieldValues = new List<List<long>>();

    /// <summary>Séquences d'index de lettres, dédoublonnées, indexées par sequenceByInstruction.</summary>
    private readonly List<byte[]> sequences3 = new List<byte[]>();
    /// <summary>Une entrée par instruction, index dans sequences3.</summary>
    private readonly List<int> sequenceByInstruction = new List<int>();
    /// <summary>Un masque de bits par instruction, un bit par lettre présente.</summary>
    private readonly List<uint> presence2 = new List<uint>();

    /// <summary>Textes des marqueurs, index → texte.</summary>
    private readonly List<string> markers = new List<string>();
    /// <summary>Format de chaque marqueur.</summary>
    private readonly List<byte> markerFormat = new List<byte>();
    /// <summary>Décimales de chaque marqueur.</summary>
    private readonly List<byte> markerDecimals = new List<byte>();
    /// <summary>Clé format, décimales et texte → index dans markers, markerFormat et markerDecimals.</summary>
    private readonly Dictionary<string, int> markerIndex = new Dictionary<string, int>();

    /// <summary>Une entrée par ligne de genre 1, dans l'ordre du fichier : l'index de son marqueur.</summary>
    private readonly List<int> markerByLine = new List<int>();
    /// <summary>Valeurs entières des marqueurs numériques, dans l'ordre des lignes.</summary>
    private readonly List<long> markerValues = new List<long>();

    private readonly List<string> configuration2 = new List<string>();
    private readonly List<byte[]> rawLines = new List<byte[]>();

    /// <summary>Closes the current instruction line with the current rest of line and
    /// field set, pushing one row into each per-instruction parallel array.
    /// Does nothing if no instruction line is in progress.</summary>
    private void FlushInstruction()
    {
      if (!hasOpenInstruction) { return; }
      // Commands and rests are interned here, at close, so text changed by AjouterResteDeLigne
      // after the fields is the text stored.
      int commandIdx = InternString(currentCommand, commands, commandIndex);
      int restIdx = InternString(currentRest, rests, restIndex);
      int sequenceIdx = SequenceIndex(currentSequence);
      // One row is pushed into every per-instruction list at once. These lists must stay the same
      // length, one entry per line of kind 0.
      lineKinds.Add(0); commandByInstruction.Add(commandIdx); restByInstruction.Add(restIdx); sequenceByInstruction.Add(sequenceIdx); presence2.Add(currentFieldMask);
      hasOpenInstruction = false; currentCommand = null; currentRest = null; currentFieldMask = 0;
      // The shared buffer can be cleared safely because SequenceIndex stores a copy made with
      // ToArray.
      currentSequence.Clear();
    }

    /// <summary>Buffer réutilisé par instruction pour collecter les index de lettres actives, 
    /// avant déduplication dans sequences3.</summary>
    private readonly List<byte> currentSequence = new List<byte>(8);

    /// <summary>Nombre de décimales pour AjouterChamp sans préciser.</summary>
    public int decimalesParDefaut = 3;

    public SlicedDataBuilder()
    {
      for (int i = 0; i < 26; i++) { letterFieldIndex[i] = -1; letterDecimals[i] = -1; }
      // Rest index 0 is reserved for the default rest that AjouterInstruction sets. An instruction
      // with no explicit rest therefore always maps to 0.
      rests.Add(EncodedStringTable.a()); restIndex[EncodedStringTable.a()] = 0;
    }

    /// <summary>Retourne l'index de la lettre dans la table, en l'y ajoutant si besoin.</summary>
    private int FieldIndex(char letter, int letterIdx)
    {
      int index = letterFieldIndex[letterIdx];
      if (index >= 0) return index;
      // The limit is 32 because the presence mask is a uint with one bit per field index.
      if (fieldLetters.Count >= 32) throw new InvalidOperationException(EncodedStringTable.II() + 32 + EncodedStringTable.Ii());
      // The field index is the order in which a letter is first used, not its place in the
      // alphabet. For example, using Y then X gives Y=0 and X=1.
      index = fieldLetters.Count; letterFieldIndex[letterIdx] = index; fieldLetters.Add(letter);
      fieldValues.Add(new List<long>());
      return index;
    }

    /// <summary>Dedup stable des séquences d'index de lettre, dans l'ordre d'entrée.</summary>
    private int SequenceIndex(List<byte> sequence)
    {
      // Linear search. The number of distinct letter orders in a file is usually small.
      for (int s = 0; s < sequences3.Count; s++)
      {
        byte[] known = sequences3[s];
        if (known.Length != sequence.Count) continue;
        bool equal = true;
        for (int i = 0; i < known.Length; i++) { if (known[i] != sequence[i]) { equal = false; break; } }
        if (equal) return s;
      }
      byte[] copy = sequence.ToArray();
      sequences3.Add(copy);
      return sequences3.Count - 1;
    }

    /// <summary>Dedup stable des marqueurs, clé : format, décimales et texte.</summary>
    private int MarkerIndex(string text, byte format, byte decimals)
    {
      // The key joins format, decimals and text, so the same text with a different format or
      // precision becomes a separate marker.
      string key = format.ToString(CultureInfo.InvariantCulture) + EncodedStringTable.IJ()
        + decimals.ToString(CultureInfo.InvariantCulture) + EncodedStringTable.IJ() + text;
      if (markerIndex.TryGetValue(key, out int index)) return index;
      index = markers.Count; markerIndex[key] = index; markers.Add(text); markerFormat.Add(format); markerDecimals.Add(decimals);
      return index;
    }

    /// <summary>Dedup stable, réutilisable tel quel pour commandes et restes de ligne.</summary>
    private static int InternString(string text, List<string> table, Dictionary<string, int> index)
    {
      if (index.TryGetValue(text, out int position)) return position;
      position = table.Count; table.Add(text); index[text] = position; return position;
    }

    private static int LetterIndex(char letter)
    {
      if (letter < 'A' || letter > 'Z') throw new ArgumentException(EncodedStringTable.Ij());
      return letter - 65;
    }

    /// <summary>Même contrainte que l'écriture : 0 à 9.</summary>
    private static void CheckDecimals(int decimals)
    {
      if (decimals < 0 || decimals > 9) throw new ArgumentOutOfRangeException(EncodedStringTable.IK(), EncodedStringTable.Ik() + 9 + EncodedStringTable.CZ());
    }

    /// <summary>Une commande G0, M203 ou autre, avant ses champs.</summary>
    private static void CheckInstructionName(string command)
    {
      if (string.IsNullOrEmpty(command) || command.Length < 2 || command[0] < 'A' || command[0] > 'Z') throw new ArgumentException(EncodedStringTable.IL());
      for (int i = 1; i < command.Length; i++) { if (command[i] < '0' || command[i] > '9') throw new ArgumentException(EncodedStringTable.Il() + command); }
    }

    private static void CheckNoNewline(string text, string parameterName)
    {
      if (text != null && text.IndexOf('\n') >= 0) throw new ArgumentException(EncodedStringTable.IM() + parameterName + EncodedStringTable.CZ());
    }

    /// <summary>Conversion exacte, arrondi au plus proche. Même AwayFromZero que l'écriture.</summary>
    private static long ToScaledLong(double value, int decimals)
    {
      // Example: 12.3456 with 3 decimals scales to 12345.6, which rounds to 12346. -0.0005 scales
      // to -0.5, which rounds to -1 away from zero.
      double scaled = value * MeshCodec.DecimalScales[decimals];
      // The 9e15 bound stays below 2^53, about 9.007e15, where doubles still hold every integer
      // exactly. The cast to long is therefore exact.
      if (double.IsNaN(scaled) || double.IsInfinity(scaled) || Math.Abs(scaled) > 9e15)
        throw new ArgumentOutOfRangeException(EncodedStringTable.IG(), EncodedStringTable.Im());
      return (long)Math.Round(scaled, MidpointRounding.AwayFromZero);
    }

    /// <summary>Préfixe avec ou sans point-virgule de tête et deux-points de fin → forme canonique. 
    /// Un préfixe vide, ou contenant une espace ou un deux-points, est refusé.</summary>
    private static string ToMarkerPrefix(string prefix)
    {
      if (string.IsNullOrEmpty(prefix)) throw new ArgumentNullException(EncodedStringTable.IN());
      CheckNoNewline(prefix, EncodedStringTable.IN());
      // Example: ";Z:" gives start 1 and end 2, so the canonical core is "Z". A bare "Z" gives the
      // same result.
      int start = prefix[0] == ';' ? 1 : 0;
      int end = prefix[prefix.Length - 1] == ':' ? prefix.Length - 1 : prefix.Length;
      // A prefix made only of ";" and/or ":" leaves nothing between them and is refused.
      if (end <= start) throw new ArgumentException(EncodedStringTable.In());
      for (int i = start; i < end; i++)
      {
        if (prefix[i] == ' ' || prefix[i] == ':') throw new ArgumentException(EncodedStringTable.IO());
      }
      return EncodedStringTable.hF() + prefix.Substring(start, end - start) + EncodedStringTable.IJ();
    }

    /// <summary>Fixe la forme d'un champ : précision et les deux indicateurs.</summary>
    public SlicedDataBuilder DefinirChamp(char lettre, int decimales, bool zerosDeFinConserves = false, bool zeroDeTeteGarde = true)
    {
      int letterIdx = LetterIndex(lettre);
      CheckDecimals(decimales);
      // Field format bits: 1 keeps trailing zeros and 2 keeps the leading zero. Marker formats use
      // a different layout; see AjouterMarqueurNumerique.
      byte format = (byte)((zerosDeFinConserves ? 1 : 0) | (zeroDeTeteGarde ? 2 : 0));
      if (letterDefined[letterIdx])
      {
        // Redefining a letter with the same precision and format is allowed. Any change after the
        // first definition throws, because values already stored were scaled with the old
        // precision.
        if (letterDecimals[letterIdx] != decimales || letterFormat[letterIdx] != format) throw new InvalidOperationException(EncodedStringTable.hx() + lettre + EncodedStringTable.hY());
      }
      // letterDefined is set here, so a letter's first AjouterChamp fixes its precision for the
      // whole file.
      letterDecimals[letterIdx] = decimales; letterFormat[letterIdx] = format; letterDefined[letterIdx] = true;
      return this;
    }

    /// <summary>Commence une ligne G-code avec sa commande ; finit l'instruction en cours.</summary>
    public SlicedDataBuilder AjouterInstruction(string commande)
    {
      CheckInstructionName(commande); FlushInstruction(); currentCommand = commande; currentRest = EncodedStringTable.a(); currentFieldMask = 0; currentSequence.Clear(); hasOpenInstruction = true;
      return this;
    }

    /// <summary>Champ de la ligne en cours, avec sa précision par défaut.</summary>
    public SlicedDataBuilder AjouterChamp(char lettre, double valeur)
    {
      int letterIdx = LetterIndex(lettre);
      // A letter already defined keeps its pinned decimals. decimalesParDefaut only matters for a
      // letter's first use.
      int decimalesUtiles = letterDefined[letterIdx] ? letterDecimals[letterIdx] : decimalesParDefaut;
      return AjouterChamp(lettre, valeur, decimalesUtiles);
    }
    public SlicedDataBuilder AjouterChamp(char lettre, double valeur, int decimales)
    {
      if (!hasOpenInstruction) throw new InvalidOperationException(EncodedStringTable.hy());
      int letterIdx = LetterIndex(lettre); CheckDecimals(decimales);
      // A mismatch throws instead of rescaling, because every value of a letter shares one
      // decimals entry in the output.
      if (!letterDefined[letterIdx]) DefinirChamp(lettre, decimales);
      else if (letterDecimals[letterIdx] != decimales) throw new InvalidOperationException(EncodedStringTable.hZ() + lettre + EncodedStringTable.hz() + letterDecimals[letterIdx] + EncodedStringTable.IA() + decimales + EncodedStringTable.CZ());
      int fieldIndex = this.FieldIndex(lettre, letterIdx);     // position de la lettre dans l'ordre d'écriture
      // The bit is by field index, so presence masks match the column order of fieldLetters and
      // not the alphabet.
      uint bit = 1u << fieldIndex;
      // A repeated letter would add two values to one column for a single instruction and break
      // the match with the presence mask.
      if ((currentFieldMask & bit) != 0) throw new ArgumentException(EncodedStringTable.Ia() + lettre + EncodedStringTable.IB());
      currentFieldMask |= bit; currentSequence.Add((byte)fieldIndex);
      // A column grows only for instructions where its letter is present. Its values match up with
      // instructions through the presence bits, in instruction order.
      fieldValues[fieldIndex].Add(ToScaledLong(valeur, decimales));
      return this;
    }

    /// <summary>Le reste de ligne de l'instruction en cours.</summary>
    public SlicedDataBuilder AjouterResteDeLigne(string texte)
    {
      if (!hasOpenInstruction) throw new InvalidOperationException(EncodedStringTable.Ib());
      // A later call replaces an earlier rest. A null rest falls back to the reserved default at
      // index 0.
      CheckNoNewline(texte, EncodedStringTable.IC()); currentRest = texte == null ? EncodedStringTable.a() : texte; return this;
    }

    public SlicedDataBuilder AjouterMarqueurTexte(string ligneEntiere)
    {
      if (ligneEntiere == null) throw new ArgumentNullException(EncodedStringTable.Ic());
      CheckNoNewline(ligneEntiere, EncodedStringTable.ID());
      FlushInstruction();
      // A ';' is added only when the line does not already start with one, so ";abc" and "abc"
      // give the same marker text.
      string text = ligneEntiere.Length > 0 && ligneEntiere[0] == ';' ? ligneEntiere : EncodedStringTable.hF() + ligneEntiere;
      // Text markers use format 0 and 0 decimals. Format bit 1 is what marks a numeric marker.
      int index = this.MarkerIndex(text, 0, 0);
      lineKinds.Add(1);
      markerByLine.Add(index);
      return this;
    }

    public SlicedDataBuilder AjouterMarqueurNumerique(string prefixe, double valeur, int decimales = 3, bool zerosDeFinConserves = false, bool zeroDeTeteGarde = true)
    {
      CheckDecimals(decimales);
      string prefix = ToMarkerPrefix(prefixe);
      FlushInstruction();
      // Marker format bits: 1 means numeric, 2 keeps the leading zero, 4 keeps trailing zeros.
      // These differ from the field bits in DefinirChamp.
      byte format = (byte)(1 | (zeroDeTeteGarde ? 2 : 0) | (zerosDeFinConserves ? 4 : 0));
      int index = this.MarkerIndex(prefix, format, (byte)decimales);
      lineKinds.Add(1);
      markerByLine.Add(index);
      // markerValues has entries only for numeric markers, in line order. Text markers, blank
      // lines and comments add none.
      markerValues.Add(ToScaledLong(valeur, decimales));
      return this;
    }

    /// <summary>Un commentaire <c>; texte</c> ordinaire : une ligne de genre marqueur dont
    /// le texte-préfixe est le commentaire lui-même.</summary>
    public SlicedDataBuilder AjouterCommentaire(string texte)
    {
      CheckNoNewline(texte, EncodedStringTable.Id());
      return AjouterMarqueurTexte(EncodedStringTable.IE() + (texte == null ? EncodedStringTable.a() : texte));
    }

    /// <summary>Une ligne vide : un marqueur au texte-préfixe vide.</summary>
    public SlicedDataBuilder AjouterLigneVide()
    {
      FlushInstruction();
      // A blank line is a marker whose text is the default empty entry. It is deduplicated like
      // any other marker, so all blank lines share one index.
      int index = this.MarkerIndex(EncodedStringTable.a(), 0, 0);
      lineKinds.Add(1);
      markerByLine.Add(index);
      return this;
    }

    /// <summary>Une ligne de configuration, sans son point-virgule.</summary>
    public SlicedDataBuilder AjouterConfiguration(string ligneSansPointVirgule)
    {
      if (ligneSansPointVirgule == null) throw new ArgumentNullException(EncodedStringTable.Ie());
      CheckNoNewline(ligneSansPointVirgule, EncodedStringTable.IF());
      FlushInstruction();
      // Kind 2 lines take their text from configuration2 in order. Kind 3 lines take raw bytes
      // from rawLines.
      lineKinds.Add(2);
      configuration2.Add(ligneSansPointVirgule);
      return this;
    }

    /// <summary>Une paire clé/valeur d'en-tête, écrite « ; clé:valeur » dans l'ordre des appels.</summary>
    public SlicedDataBuilder AjouterParametre(string cle, string valeur)
    {
      if (string.IsNullOrEmpty(cle)) throw new ArgumentNullException(EncodedStringTable.If());
      CheckNoNewline(cle, EncodedStringTable.If());
      CheckNoNewline(valeur, EncodedStringTable.IG());
      // The stored line is the prefix, key, separator and value, so it replays as a header
      // parameter.
      return AjouterConfiguration(EncodedStringTable.k() + cle + EncodedStringTable.Gs() + (valeur == null ? EncodedStringTable.a() : valeur));
    }

    /// <summary>Ligne brute, rejouée telle quelle.</summary>
    public SlicedDataBuilder AjouterLigneBrute(string ligne)
    {
      CheckNoNewline(ligne, EncodedStringTable.Ig());
      return AjouterLigneBrute(MeshCodec.TextEncoding.GetBytes(ligne == null ? EncodedStringTable.a() : ligne));
    }
    public SlicedDataBuilder AjouterLigneBrute(byte[] ligneSansSaut)
    {
      if (ligneSansSaut == null) throw new ArgumentNullException(EncodedStringTable.IH());
      for (int i = 0; i < ligneSansSaut.Length; i++) { if (ligneSansSaut[i] == 10) throw new ArgumentException(EncodedStringTable.Ih()); }
      FlushInstruction();
      // The bytes are cloned, so later changes to the caller's array do not change the stored
      // line.
      lineKinds.Add(3); rawLines.Add((byte[])ligneSansSaut.Clone());
      return this;
    }

    /// <summary>Assemble le SlicedData, après avoir clos l'instruction en cours.</summary>
    public SlicedData Construire()
    {
      // Construire closes the open instruction. A later AjouterChamp without a new
      // AjouterInstruction therefore throws.
      FlushInstruction();
      SlicedData data = new SlicedData();
      // Every array is a fresh copy, so Construire can be called again after more lines are added.
      data.nom = name; data.finSansSautDeLigne = finSansSautDeLigne;
      data.genreLigne = lineKinds.ToArray();
      data.commandes = commands.ToArray(); data.commandeParInstruction = commandByInstruction.ToArray();
      data.restes = rests.ToArray(); data.resteParInstruction = restByInstruction.ToArray();
      data.lettres = fieldLetters.ToArray();
      data.decimales = new byte[fieldLetters.Count];
      data.formatChamp = new byte[fieldLetters.Count];
      data.valeurs = new long[fieldLetters.Count][];
      for (int j = 0; j < fieldLetters.Count; j++)
      {
        // Decimals and format are stored per letter but written per field index. This loop maps
        // one onto the other.
        int letterIdx = fieldLetters[j] - 65;
        data.decimales[j] = (byte)letterDecimals[letterIdx];
        data.formatChamp[j] = letterFormat[letterIdx];
        data.valeurs[j] = fieldValues[j].ToArray();
      }
      data.sequences = sequences3.ToArray();
      data.sequenceParInstruction = sequenceByInstruction.ToArray();
      data.presence = presence2.ToArray();
      data.marqueurs = markers.ToArray();
      data.marqueurFormat = markerFormat.ToArray();
      data.marqueurDecimales = markerDecimals.ToArray();
      data.marqueurParLigne = markerByLine.ToArray();
      data.marqueurValeurs = markerValues.ToArray();
      data.configuration = configuration2.ToArray();
      data.lignesBrutes = rawLines.ToArray();
      return data;
    }

    /// <summary>Rend le G-code texte de tout ce qu'on lui a ajouté jusqu'ici.</summary>
    public byte[] GenererGcodeOctets() { return MeshCodec.GcodeEcrire(Construire()); }
    public byte[] GenererBgcodeOctets() { return MeshCodec.BgcodeEcrire(Construire()); }
    public byte[] GenererOsh8Octets(cle_enum CLE = cle_enum.Libre, string HEADER_IN = null,
      bool compression = true, Apercu apercu = null, GeometryPrecisionTarget? geometryPrecision = null)
    {
      return MeshCodec.WriteSlicedData(new[] { Construire() }, CLE, HEADER_IN, compression, apercu, geometryPrecision);
    }
  }

  /// <summary>Builds a G-code file body line by line.</summary>
  public sealed class GcodeConstructeur
  {
    private readonly MemoryStream output = new MemoryStream();
    private readonly byte[] scratch = new byte[64];
    private readonly bool[] letterSeen = new bool[26];
    private readonly int[] letterDecimals = new int[26];
    /// <summary>Buffer réutilisé pour encoder le texte, pour éviter Encoding.GetBytes(string).</summary>
    private byte[] encodeBuffer = new byte[256];

    /// <summary>Vrai tant qu'une ligne d'instruction est ouverte.</summary>
    private bool instructionOpen;
    /// <summary>Vrai une fois le reste de ligne écrit pour l'instruction ouverte.</summary>
    private bool restWritten;
    /// <summary>Un bit par lettre déjà écrite dans l'instruction ouverte.</summary>
    private uint fieldMask;
    /// <summary>Nombre de lettres distinctes utilisées.</summary>
    private int fieldCount;

    /// <summary>Décimales prises par les lettres sans réglage propre. Défaut : 3.</summary>
    public int decimalesParDefaut = 3;

    /// <summary>Index de l'endroit où le bloc de paramètres sera réinséré dans <see cref="GenererGcodeOctets"/>, ou négatif pour la fin.</summary>
    private int parametersOffset = -1;

    /// <summary>Paramètres <c>; clé:valeur</c> du fichier lors de l'écriture. Construit vide.</summary>
    public readonly BlocParametres Parametres = new BlocParametres();

    public int nbLignes { get { return lineCount + Parametres.Nombre; } }
    public string name;
    private int lineCount;

    public GcodeConstructeur() : this(0) { }
    public GcodeConstructeur(int capaciteOctets)
    {
      // This only presizes the stream. Writing past the capacity still grows it.
      if (capaciteOctets > 0) output.Capacity = capaciteOctets;
      for (int i = 0; i < 26; i++) letterDecimals[i] = -1;
    }

    /// <summary>Pins the decimal count for letter <paramref name="lettre"/>.</summary>
    public GcodeConstructeur DefinirDecimalesDeLaLettre(char lettre, int decimales)
    { int letterIdx = LetterIndex(lettre); CheckDecimals(decimales); letterDecimals[letterIdx] = decimales; return this; }

    /// <summary>Fixe l'endroit où le bloc de paramètres sera réinséré dans
    /// <see cref="GenererGcodeOctets"/> : à la position du dernier appel. Sans appel,
    /// le bloc se place à la fin.</summary>
    public GcodeConstructeur PlacerBlocParametres()
    {
      // Flushing first ends any open instruction line, so the mark always falls at a line
      // boundary.
      FlushInstruction(); parametersOffset = (int)output.Length; return this;
    }

    /// <summary>Ligne numérique seule, avec les décimales par défaut.</summary>
    public GcodeConstructeur AjouterMarqueurNumerique(string prefixe, double valeur)
    {
      return AjouterMarqueurNumerique(prefixe, valeur, -1);
    }
    /// <summary>Ligne numérique seule : préfixe, deux-points et valeur.</summary>
    public GcodeConstructeur AjouterMarqueurNumerique(string prefixe, double valeur, int decimales)
    {
      if (string.IsNullOrEmpty(prefixe)) { throw new ArgumentNullException(EncodedStringTable.IN()); }
      CheckNoNewline(prefixe, EncodedStringTable.IN());
      // A ';' is written only when the prefix lacks one. The bounds below drop a trailing ':' so
      // it is not written twice.
      bool addSemicolon = prefixe[0] != ';';
      int start = addSemicolon ? 0 : 1, end = prefixe[prefixe.Length - 1] == ':' ? prefixe.Length - 1 : prefixe.Length;
      if (end <= start) { throw new ArgumentException(EncodedStringTable.Io()); }
      for (int i = start; i < end; i++) { if (prefixe[i] == ' ' || prefixe[i] == ':') { throw new ArgumentException(EncodedStringTable.IP()); } }
      int decimals = decimales < 0 ? decimalesParDefaut : decimales;
      CheckDecimals(decimals);
      // The ':' is written here after the core, so the line reads as the prefix, ':', then the
      // value.
      FlushInstruction(); if (addSemicolon) { WriteChar(';'); } WriteTextRange(prefixe, start, end - start); WriteChar(':'); WriteNumber(valeur, decimals); EndLine();
      return this;
    }
    public GcodeConstructeur AjouterMarqueurTexte(string ligneEntiere)
    {
      if (ligneEntiere == null) { throw new ArgumentNullException(EncodedStringTable.Ic()); }
      CheckNoNewline(ligneEntiere, EncodedStringTable.Ic());
      FlushInstruction();
      // As in the columnar builder, a ';' is added unless the line already starts with one.
      if (ligneEntiere.Length == 0 || ligneEntiere[0] != ';') { WriteChar(';'); }
      WriteText(ligneEntiere);
      EndLine();
      return this;
    }

    public GcodeConstructeur AjouterCommentaire(string texte)
    { CheckNoNewline(texte, EncodedStringTable.Fm()); FlushInstruction(); WriteChar(';'); WriteChar(' '); WriteText(texte); EndLine(); return this; }

    /// <summary>A bare <c>\n</c> for a blank line in the model.</summary>
    public GcodeConstructeur AjouterLigneVide()
    { FlushInstruction(); EndLine(); return this; }

    /// <summary>Ligne prise telle quelle, sans aucune décision côté C#.</summary>
    public GcodeConstructeur AjouterLigneBrute(string ligne)
    { CheckNoNewline(ligne, EncodedStringTable.Ip()); FlushInstruction(); WriteText(ligne == null ? EncodedStringTable.a() : ligne); EndLine(); return this; }

    /// <summary>A command char (A-Z) followed by digits.</summary>
    public GcodeConstructeur AjouterInstruction(string commande)
    {
      if (string.IsNullOrEmpty(commande)) { throw new ArgumentNullException(EncodedStringTable.IQ()); }
      if (commande[0] < 'A' || commande[0] > 'Z' || commande.Length < 2)
      { throw new ArgumentException(EncodedStringTable.Iq() + commande + EncodedStringTable.IR()); }
      for (int i = 1; i < commande.Length; i++)
      { if (commande[i] < '0' || commande[i] > '9') { throw new ArgumentException(EncodedStringTable.Iq() + commande + EncodedStringTable.Ir()); } }
      // An instruction line is counted when it opens. The newline comes later in FlushInstruction,
      // which does not count it again.
      FlushInstruction(); WriteText(commande); instructionOpen = true; restWritten = false; fieldMask = 0; lineCount++;
      return this;
    }

    /// <summary>A field. Same letter twice in the same line is an error.</summary>
    public GcodeConstructeur AjouterChamp(char lettre, double valeur)
    {
      return AjouterChamp(lettre, valeur, -1);
    }
    public GcodeConstructeur AjouterChamp(char lettre, double valeur, int decimales)
    {
      if (!instructionOpen) { throw new InvalidOperationException(EncodedStringTable.IS()); }
      // Fields must come before the rest of line, because both are written straight into the same
      // output line.
      if (restWritten) { throw new InvalidOperationException(EncodedStringTable.Is()); }
      int letterIdx = LetterIndex(lettre);
      // Here the duplicate mask is by letter index, using 26 bits, and it is cleared for each new
      // instruction.
      if ((fieldMask & (1u << letterIdx)) != 0) { throw new ArgumentException(EncodedStringTable.IT() + lettre + EncodedStringTable.It()); }
      // fieldCount counts distinct letters over the whole file. The cap of 32 matches the columnar
      // limit, so the result can still be read back into SlicedData.
      if (!letterSeen[letterIdx]) { if (fieldCount >= 32) { throw new InvalidOperationException(EncodedStringTable.IU() + 32 + EncodedStringTable.Iu()); } letterSeen[letterIdx] = true; fieldCount++; }
      fieldMask |= 1u << letterIdx;
      // Precedence: an explicit decimales argument, then the letter's pinned decimals, then
      // decimalesParDefaut.
      int decimals = decimales < 0 ? (letterDecimals[letterIdx] >= 0 ? letterDecimals[letterIdx] : decimalesParDefaut) : decimales;
      CheckDecimals(decimals);
      // Each field is written as a space, the letter, then the number. The command is not followed
      // by a separator of its own.
      scratch[0] = 32; scratch[1] = (byte)lettre; output.Write(scratch, 0, 2);
      WriteNumber(valeur, decimals);
      return this;
    }

    /// <summary>Le reste de la ligne de l'instruction en cours.</summary>
    public GcodeConstructeur AjouterResteDeLigne(string texte)
    {
      if (!instructionOpen) { throw new InvalidOperationException(EncodedStringTable.IV()); }
      if (restWritten) { throw new InvalidOperationException(EncodedStringTable.Iv()); }
      CheckNoNewline(texte, EncodedStringTable.Fm()); WriteText(texte == null ? EncodedStringTable.a() : texte); restWritten = true;
      return this;
    }

    public string GenererGcodeTexte()
    {
      byte[] bytes = GenererGcodeOctets();
      return MeshCodec.TextEncoding.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>G-code bytes built so far, with the parameter block inserted.</summary>
    public byte[] GenererGcodeOctets()
    {
      FlushInstruction();
      // With no parameters the body is returned unchanged and the mark is ignored.
      if (Parametres.Nombre == 0) return output.ToArray();
      // le corps garde sa place ; les paramètres sont réinjectés là où l'appelant a posé sa marque
      int bodyLength = (int)output.Length;
      // A mark past the current body length is treated as the end of the body.
      int insertAt = parametersOffset < 0 || parametersOffset > bodyLength ? bodyLength : parametersOffset;
      IList<string> keys = Parametres.Cles;
      // The block is first written after the body in the same stream, then spliced into place
      // below.
      for (int i = 0; i < keys.Count; i++) { WriteChar(';'); WriteChar(' '); WriteText(keys[i]); WriteText(EncodedStringTable.Gs()); WriteText(Parametres[keys[i]]); WriteChar('\n'); }
      int blockLength = (int)output.Length - bodyLength;
      // GetBuffer avoids a copy. Its array may be longer than Length, but only the first
      // bodyLength plus blockLength bytes are read.
      byte[] source = output.GetBuffer();
      byte[] result = new byte[bodyLength + blockLength];
      Buffer.BlockCopy(source, 0, result, 0, insertAt);
      Buffer.BlockCopy(source, bodyLength, result, insertAt, blockLength);
      // Example: with a body of 100 bytes, a mark at 40 and a 30-byte block, the result holds
      // body[0..40), then the block, then body[40..100), for 130 bytes.
      Buffer.BlockCopy(source, insertAt, result, insertAt + blockLength, bodyLength - insertAt);
      // Truncating removes the temporary block, so the builder holds only the body again and later
      // calls insert the current parameters fresh.
      output.SetLength(bodyLength);
      return result;
    }

    public byte[] GenererBgcodeOctets()
    {
      return BgcodeEcrire(GenererSlicedData());
    }

    /// <summary>Relit le G-code construit en SlicedData, sous le nom du constructeur.</summary>
    public SlicedData GenererSlicedData()
    {
      // This rereads the emitted text, so the SlicedData reflects exactly the bytes produced,
      // parameters included.
      SlicedData data = MeshCodec.GcodeLire(GenererGcodeOctets());
      data.nom = name;
      return data;
    }

    /// <summary>Termine la ligne d'instruction ouverte, s'il y en a une.</summary>
    private void FlushInstruction()
    {
      if (instructionOpen) { instructionOpen = false; restWritten = false; WriteNewline(); }
    }

    /// <summary>Termine une ligne qui n'est pas une instruction.</summary>
    private void EndLine() { lineCount++; WriteNewline(); }

    private void WriteNewline() { scratch[0] = 10; output.Write(scratch, 0, 1); }

    private void WriteText(string text)
    {
      if (string.IsNullOrEmpty(text)) { return; }
      WriteTextRange(text, 0, text.Length);
    }

    private void WriteTextRange(string text, int start, int count)
    {
      if (count <= 0) { return; }
      int maxBytes = MeshCodec.TextEncoding.GetMaxByteCount(count);
      // The buffer grows to at least double its size, which avoids a reallocation for every
      // slightly longer string.
      if (encodeBuffer.Length < maxBytes) { encodeBuffer = new byte[Math.Max(maxBytes, encodeBuffer.Length * 2)]; }
      int written = MeshCodec.TextEncoding.GetBytes(text, start, count, encodeBuffer, 0);
      output.Write(encodeBuffer, 0, written);
    }

    private void WriteChar(char c) { scratch[0] = (byte)c; output.Write(scratch, 0, 1); }

    /// <summary>Écrit la valeur arrondie au plus proche, AwayFromZero.</summary>
    private void WriteNumber(double value, int decimals)
    {
      // Same scaling and checks as ToScaledLong in SlicedDataBuilder, so both builders round a
      // value to the same integer.
      double scaled = value * MeshCodec.DecimalScales[decimals];
      if (double.IsNaN(scaled) || double.IsInfinity(scaled) || Math.Abs(scaled) > 9e15)
      { throw new ArgumentOutOfRangeException(EncodedStringTable.IG(), EncodedStringTable.IW() + value + EncodedStringTable.Iw() + decimals + EncodedStringTable.IX()); }
      long rounded = (long)Math.Round(scaled, MidpointRounding.AwayFromZero);
      // The 9e15 bound keeps the integer to at most 16 digits, well within the 64-byte scratch
      // together with the sign and point.
      int length = MeshCodec.WriteDecimal(scratch, 0, rounded, decimals, true, false);
      output.Write(scratch, 0, length);
    }

    private static int LetterIndex(char letter)
    {
      if (letter < 'A' || letter > 'Z') { throw new ArgumentException(EncodedStringTable.Ix() + letter + EncodedStringTable.IY()); }
      return letter - 65;
    }

    private static void CheckDecimals(int decimals)
    {
      if (decimals < 0 || decimals > 9) { throw new ArgumentOutOfRangeException(EncodedStringTable.IK(), EncodedStringTable.Iy() + 9 + EncodedStringTable.CZ()); }
    }

    private static void CheckNoNewline(string text, string parameterName)
    {
      if (text == null) { return; }
      if (text.IndexOf('\n') >= 0) { throw new ArgumentException(EncodedStringTable.IZ() + parameterName + EncodedStringTable.Iz()); }
    }

    /// <summary>Le bloc de paramètres d'en-tête du fichier (<c>; clé:valeur</c>), construit au
    /// fil des ajouts. Les clés renvoyées par <see cref="BlocParametres.Cles"/>
    /// suivent l'ordre des premiers ajouts.</summary>
    public sealed class BlocParametres
    {
      private readonly List<string> orderedKeys = new List<string>();
      private readonly Dictionary<string, string> values = new Dictionary<string, string>();

      /// <summary>Nombre de paramètres du bloc.</summary>
      public int Nombre { get { return orderedKeys.Count; } }

      /// <summary>Valeur de la clé <paramref name="cle"/>, <c>null</c> si absente.</summary>
      public string this[string cle]
      {
        get { return values.TryGetValue(cle, out string value) ? value : null; }
        set
        {
          if (string.IsNullOrEmpty(cle)) { throw new ArgumentNullException(EncodedStringTable.If()); }
          GcodeConstructeur.CheckNoNewline(cle, EncodedStringTable.If());
          GcodeConstructeur.CheckNoNewline(value, EncodedStringTable.IG());
          // The key may not contain the separator, since the line is split at its first occurrence
          // when read back.
          if (cle.IndexOf(EncodedStringTable.Gs(), StringComparison.Ordinal) >= 0) { throw new ArgumentException(EncodedStringTable.Jm()); }
          // Replacing a value keeps the key's original position. Only a new key is appended to the
          // order.
          if (!values.ContainsKey(cle)) { orderedKeys.Add(cle); }
          // A null value is stored as the default empty text, so Lire returns true with an empty
          // value rather than null.
          values[cle] = value == null ? EncodedStringTable.a() : value;
        }
      }

      /// <summary>Vrai si la clé est présente.</summary>
      public bool Contient(string cle) { return cle != null && values.ContainsKey(cle); }

      /// <summary>Valeur de la clé, false si absente. La valeur peut être vide (clé sans valeur).</summary>
      public bool Lire(string cle, out string valeur)
      { valeur = null; return cle != null && values.TryGetValue(cle, out valeur); }

      /// <summary>Retire la clé, false si elle n'y est pas.</summary>
      public bool Retirer(string cle)
      {
        if (cle == null || !values.Remove(cle)) return false;
        // Removed from the order list too, so Cles and Nombre stay in step with the dictionary.
        orderedKeys.Remove(cle);
        return true;
      }

      /// <summary>Retire tous les paramètres du bloc.</summary>
      public void Vider() { orderedKeys.Clear(); values.Clear(); }

      /// <summary>Ajoute ou remplace chaque paramètre de la collection.</summary>
      public void AjouterTous(IEnumerable<KeyValuePair<string, string>> parametres)
      {
        if (parametres == null) { throw new ArgumentNullException(EncodedStringTable.JN()); }
        // Later duplicates in the collection overwrite earlier ones but keep the first position.
        foreach (KeyValuePair<string, string> pair in parametres) { this[pair.Key] = pair.Value; }
      }

      /// <summary>Liste en lecture seule des clés du bloc, dans l'ordre des premiers ajouts.</summary>
      public IList<string> Cles { get { return orderedKeys.AsReadOnly(); } }
    }
  }

  /// <summary>Options spécifiques au G-code.</summary>
  public sealed partial class OptionsGcode
  {
    /// <summary>Commande de déplacement à vide. Nulle si absente.</summary>
    public string commandeDeplacementAVide;
  }
}

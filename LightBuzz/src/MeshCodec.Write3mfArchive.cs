/*
 * Packs a set of mesh sections into a package archive on a caller-supplied stream, together with
 * XML metadata entries and optional caller-supplied files. WriteArchive drives the whole run. It
 * first builds the scene, manifest and content-type XML strings. Then it writes one entry per
 * section: a single section is streamed straight into its entry, while several are rendered and
 * deflated in batches that may run in parallel. Last come the metadata entries and the extra
 * files, and the PackageWriter is closed. Each section passes through WriteSectionStream, which
 * uses a hand-built byte writer when there are no named attachments and an XmlWriter path through
 * WriteSectionXml otherwise. Axis and winding conversion of vertex data depends on the shared
 * _modifRepereUnity flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using UnityEngine;
using App.Encoding;

public static partial class MeshCodec
{
    /// <summary>
    /// sectionVertices must be non-empty, and sectionIndices must have at least as many entries,
    /// because both are indexed by the same section number. sphere_control_names and attachments
    /// may be null or shorter than the section count; a missing slot becomes null, which sends that
    /// section down the fast byte-writing path. Entries are written in a fixed order: sections in
    /// index order, then four metadata entries, then the extra files, then Close.
    /// </summary>
    private static void WriteArchive(Stream fluxSortie,
                                        Vector3[][] sectionVertices, int[][] sectionIndices,
                                        string[] names,
                                        Vector3 extremityStart,
                                        Vector3 extremityEnd,
                                        List<string>[] sphere_control_names,
                                        List<int[]>[] attachments,
                                        List<string> componentFilesNames,
                                        List<byte[]> componentFilesData)
    {
        // This check runs before the PackageWriter exists, so an empty input throws without
        // writing anything to fluxSortie.
        if (sectionVertices == null || sectionVertices.Length == 0)
        {
            throw new ArgumentException(EncodedStringTable.AucunSegmentAGenerer());
        }
        // The first non-empty name is used as both the scene name and its file-name value. With no
        // usable name, the ObjetConnecteur constant is used instead.
        String appName = (names != null && names.Length > 0 && !string.IsNullOrEmpty(names[0]))
            ? names[0]
            : EncodedStringTable.ObjetConnecteur();
        // All metadata XML is built before the PackageWriter is created, so an exception here also
        // leaves the output stream untouched. The extremities are passed through unchanged.
        string geomMetadataContent = BuildSceneXml(appName, appName, sectionVertices.Length, extremityStart, extremityEnd);
        
        // Manifest targets use the same FichierSegment() + one-based index + ExtVTK() pattern that
        // BuildSceneXml writes into its file-path attributes. For example, 3 sections give indices
        // 1, 2 and 3, each paired with the SegmentGeometrie type.
        List<String> vtkNames = new List<String>();
        List<String> sampleNames = new List<String>();
        for (int i = 0; i < sectionVertices.Length; i++)
        {
            vtkNames.Add(EncodedStringTable.FichierSegment() + (i + 1) + EncodedStringTable.ExtVTK());
            sampleNames.Add(EncodedStringTable.SegmentGeometrie());
        }
        String geomRelationshipContent = BuildManifestXml(vtkNames, sampleNames);
        
        bool hasAttestation;
        bool hasPortrait;
        bool hasPaysage;
        // The content-type XML depends only on the extension of each extra file name, not on
        // whether that file's data is present.
        string metadataContentAttestation = BuildContentTypesXml(componentFilesNames, out hasAttestation, out hasPortrait, out hasPaysage);
        
        // relNames and relTypes are parallel lists. BuildManifestXml numbers the relations in
        // insertion order, so the Rel() entry always gets the first id.
        List<String> relNames = new List<String>();
        List<String> relTypes = new List<String>();
        relNames.Add(EncodedStringTable.Rel());
        relTypes.Add(EncodedStringTable.SegmentGeometrie());

        // A match only counts when its data entry is non-null. When it matches, the same FileURI()
        // target is listed twice, with two different relation types.
        if (HasMatchingEntry(componentFilesNames, componentFilesData, EncodedStringTable.Profil_Ends()))
        {
            relNames.Add(EncodedStringTable.FileURI());
            relTypes.Add(EncodedStringTable.Type_Profile());
            relNames.Add(EncodedStringTable.FileURI());
            relTypes.Add(EncodedStringTable.Type_Profile_Alt());
        }
        if (HasMatchingEntry(componentFilesNames, componentFilesData, EncodedStringTable.Profil_AB()))
        {
            relNames.Add(EncodedStringTable.FileURIModele());
            relTypes.Add(EncodedStringTable.Type_Model());
        }
        
        string relAttestationContent = BuildManifestXml(relNames, relTypes);

        // From this point the output stream receives data. A single XmlWriterSettings instance is
        // shared by every section written through the XmlWriter path.
        PackageWriter stream = new PackageWriter(fluxSortie);
        XmlWriterSettings xmlSettings = CreateXmlSettings();

        // Empty input has already thrown, so this branch handles exactly one section. It is
        // rendered straight into its archive entry with no intermediate buffer.
        if (sectionVertices.Length <= 1)
        {
            for (int iSection = 0; iSection < sectionVertices.Length; iSection++)
            {
                // A missing or short list yields null here, which CanUseFastPath treats as having
                // no attachments.
                List<String> openNames = sphere_control_names != null && iSection < sphere_control_names.Length ? sphere_control_names[iSection] : null;
                List<int[]> openValues = attachments != null && iSection < attachments.Length ? attachments[iSection] : null;
                using (Stream entryStream = stream.BeginEntry(EncodedStringTable.CheminSegment() + (iSection + 1) + EncodedStringTable.ExtVTK()))
                {
                    WriteSectionStream(entryStream, sectionVertices[iSection], sectionIndices[iSection], iSection, openNames, openValues, xmlSettings);
                }
            }
        }
        else
        {
            // The batch size is the section count capped at twice the processor count, and never
            // below 1. For example, 10 sections on 4 processors give min(10, 8) = 8, so batches
            // start at offsets 0 (count 8) and 8 (count 2).
            int procCount = Math.Max(1, Math.Min(sectionVertices.Length, 2 * Environment.ProcessorCount));
            // These slot arrays are reused for every batch. Slot cIdx holds the data for section
            // iOffset + cIdx until it is written out.
            byte[][] rawBufs = new byte[procCount][];
            byte[][] compressedBufs = new byte[procCount][];
            uint[] crcs = new uint[procCount];
            for (int iOffset = 0; iOffset < sectionVertices.Length; iOffset += procCount)
            {
                int count = Math.Min(procCount, sectionVertices.Length - iOffset);
                // The lambda reads the loop variable iOffset. This works because every call for a
                // batch finishes before the for loop advances iOffset. Each call writes only its
                // own slot, so concurrent calls touch distinct array elements.
                Action<int> compressEntry = cIdx =>
                {
                    int idx = iOffset + cIdx;
                    List<String> openNames = sphere_control_names != null && idx < sphere_control_names.Length
                        ? sphere_control_names[idx] : null;
                    List<int[]> openValues = attachments != null && idx < attachments.Length
                        ? attachments[idx] : null;
                    using (MemoryStream rawStream = new MemoryStream())
                    {
                        // The section is rendered uncompressed into memory first, so its exact
                        // length and CRC are known before the entry is added.
                        WriteSectionStream(rawStream, sectionVertices[idx], sectionIndices[idx], idx, openNames, openValues, xmlSettings);
                        rawBufs[cIdx] = rawStream.ToArray();
                    }
                    // The CRC is computed over the uncompressed bytes, and the raw length travels
                    // with the deflated data to WriteRawEntry.
                    compressedBufs[cIdx] = DeflateBytes(rawBufs[cIdx]);
                    crcs[cIdx] = PackageWriter.ComputeCrc32(rawBufs[cIdx]);
                };
                // Work runs on Parallel.For only when the _v7SectionsParallel flag is set and the
                // batch holds more than one section. Otherwise the slots are filled one by one on
                // the calling thread.
                if (_v7SectionsParallel && count > 1)
                {
                    try { Parallel.For(0, count, compressEntry); }
                    catch (AggregateException ae)
                    {
                        // Flatten unwraps nested aggregates, and InnerException then gives the
                        // first failure. Out-of-memory is rethrown as is. Any other failure is
                        // wrapped in InvalidDataException with the original as its cause.
                        Exception inner = ae.Flatten().InnerException;
                        if (inner is OutOfMemoryException) throw inner;
                        throw new InvalidDataException(EncodedStringTable.ErreurParallele(), inner);
                    }
                }
                else
                {
                    for (int cIdx = 0; cIdx < count; cIdx++)
                        compressEntry(cIdx);
                }
                // Entries are added sequentially in index order after the batch completes, so
                // archive order does not depend on which thread finished first. Nulling the slots
                // releases each batch's buffers before the next batch fills them.
                for (int cIdx = 0; cIdx < count; cIdx++)
                {
                    stream.WriteRawEntry(EncodedStringTable.CheminSegment() + (iOffset + cIdx + 1) + EncodedStringTable.ExtVTK(),
                        compressedBufs[cIdx], crcs[cIdx], rawBufs[cIdx].Length);
                    compressedBufs[cIdx] = null;
                    rawBufs[cIdx] = null;
                }
            }
        }
        // The metadata entries follow all section entries and are encoded with TextEncoding, the
        // same encoding the XML builders were given.
        stream.WriteEntry(EncodedStringTable.FichierGeom(), TextEncoding.GetBytes(geomMetadataContent));
        stream.WriteEntry(EncodedStringTable.FichierRelations(), TextEncoding.GetBytes(geomRelationshipContent));
        stream.WriteEntry(EncodedStringTable.FichierRelationsAttestation(), TextEncoding.GetBytes(relAttestationContent));
        stream.WriteEntry(EncodedStringTable.FichierAtt(), TextEncoding.GetBytes(metadataContentAttestation));

        // Caller-supplied files go last. Close must come after every entry, because it finalizes
        // the archive.
        WriteExtraEntries(stream, componentFilesNames, componentFilesData);

        stream.Close();
    }
    /// <summary>
    /// Copies caller-supplied files into the archive under FichierPluginPrefix() plus the file's
    /// own name. The whole set is skipped when either list is missing, the name list is empty, or
    /// the two counts differ. Within a valid set, an entry with null data or an empty name is
    /// skipped on its own.
    /// </summary>
    private static void WriteExtraEntries(PackageWriter stream,
                                                    List<string> componentFilesNames,
                                                    List<byte[]> componentFilesData)
    {
        if (componentFilesNames == null || componentFilesNames.Count == 0 || componentFilesData == null) return;
        if (componentFilesData.Count != componentFilesNames.Count) return;
        for (int i = 0; i < componentFilesNames.Count; i++)
        {
            if (componentFilesData[i] == null || string.IsNullOrEmpty(componentFilesNames[i])) continue;
            stream.WriteEntry(EncodedStringTable.FichierPluginPrefix() + componentFilesNames[i],
                                 componentFilesData[i]);
        }
    }
    /// <summary>
    /// Returns true when some entry with non-null data has a name equal to cible, compared
    /// ordinally and ignoring case. Missing lists, or lists of different lengths, give false, so
    /// mismatched inputs never add relations.
    /// </summary>
    private static bool HasMatchingEntry(List<string> names, List<byte[]> data, string cible)
    {
        if (names == null || data == null || data.Count != names.Count) return false;
        for (int i = 0; i < names.Count; i++)
        {
            if (data[i] == null) continue;
            if (string.Equals(names[i], cible, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
    /// <summary>
    /// Builds the content-type XML and reports through three flags which of three known extensions
    /// occur among the file names. A fixed title property and id property always come first, and a
    /// closing property always comes last. Each matched extension adds its own property once, in
    /// the order the names are scanned.
    /// </summary>
    private static string BuildContentTypesXml(List<string> componentFilesNames, out bool hasAttestation, out bool hasPortrait, out bool hasPaysage)
    {
        StringBuilder builder = new StringBuilder();
        StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(builder, TextEncoding);
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.CloseOutput = true;
        settings.CheckCharacters = false;
        settings.NamespaceHandling = NamespaceHandling.Default;

        XmlWriter writer = XmlWriter.Create(stringWriter, settings);
        writer.WriteStartElement(EncodedStringTable.RacineOfficeDocInstance());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.PrefixePrincipal(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NS_O2023());
        writer.WriteStartElement(EncodedStringTable.Property());
        writer.WriteAttributeString(EncodedStringTable.Ref(), EncodedStringTable.OPS_Title_Ref());
        writer.WriteAttributeString(EncodedStringTable.Value(), EncodedStringTable.OPS_Title_Val());
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Property());
        writer.WriteAttributeString(EncodedStringTable.Ref(), EncodedStringTable.NomRacine());
        writer.WriteAttributeString(EncodedStringTable.Value(), EncodedStringTable.OPS_ID_Val());
        writer.WriteEndElement();

        // Path.GetExtension keeps the leading dot, and the result is lower-cased. For example,
        // "Scan.PNG" yields ".png", so names that differ only in case or share an extension are
        // handled once.
        HashSet<string> distinctExtensions = new HashSet<string>();
        hasAttestation = false;
        hasPortrait = false;
        hasPaysage = false;

        if (componentFilesNames != null)
        {
            for (int i = 0; i < componentFilesNames.Count; i++)
            {
                if (string.IsNullOrEmpty(componentFilesNames[i]))
                    continue;
                    
                string ext = System.IO.Path.GetExtension(componentFilesNames[i]);
                if (!string.IsNullOrEmpty(ext))
                {
                    ext = ext.ToLowerInvariant();
                    if (distinctExtensions.Contains(ext))
                        continue;

                    // The comparison is ordinal and case-sensitive against the lower-cased
                    // extension, so only a lowercase constant can ever match. Each flag guards its
                    // property, so it is emitted at most once.
                    if (!hasAttestation && ext.Equals(EncodedStringTable.ExtPDF()))
                    {
                        writer.WriteStartElement(EncodedStringTable.Property());
                        writer.WriteAttributeString(EncodedStringTable.Ref(), EncodedStringTable.OPS_Rev_1_1());
                        writer.WriteAttributeString(EncodedStringTable.Value(), EncodedStringTable.NS_Attestation());
                        writer.WriteEndElement();
                        hasAttestation = true;
                    }
                    if (!hasPortrait && ext.Equals(EncodedStringTable.ExtPNG()))
                    {
                        writer.WriteStartElement(EncodedStringTable.Property());
                        writer.WriteAttributeString(EncodedStringTable.Ref(), EncodedStringTable.OPS_Rev_1_2());
                        writer.WriteAttributeString(EncodedStringTable.Value(), EncodedStringTable.NS_Portrait());
                        writer.WriteEndElement();
                        hasPortrait = true;
                    }
                    if (!hasPaysage && ext.Equals(EncodedStringTable.ExtJPG()))
                    {
                        writer.WriteStartElement(EncodedStringTable.Property());
                        writer.WriteAttributeString(EncodedStringTable.Ref(), EncodedStringTable.OPS_Rev_1_3());
                        writer.WriteAttributeString(EncodedStringTable.Value(), EncodedStringTable.NS_Paysage());
                        writer.WriteEndElement();
                        hasPaysage = true;
                    }

                    distinctExtensions.Add(ext);
                }
                // The scan stops early once all three properties have been written, since later
                // names could add nothing.
                if (hasAttestation && hasPortrait && hasPaysage) break;
            }
        }

        // This property is written whether or not any file names were given, so even an empty list
        // produces a complete document.
        writer.WriteStartElement(EncodedStringTable.Property());
        writer.WriteAttributeString(EncodedStringTable.Ref(), EncodedStringTable.OPS_Rev_2_3());
        writer.WriteAttributeString(EncodedStringTable.Value(), EncodedStringTable.NS_Segment());
        writer.WriteEndElement();

        writer.WriteEndElement();
        // Closing the writer flushes buffered output into the builder before ToString reads it.
        // CloseOutput also closes the string writer.
        writer.Close();

        return builder.ToString();
    }

    /// <summary>
    /// Builds a relations document whose first relation is fixed, with id IdRelationPrincipale()
    /// and the SegmentGeometrie type. Each target then gets a numbered relation of type
    /// Type_Profile, but only when at least one flag is set. With all three flags false, the
    /// targets are ignored and only the fixed relation is written.
    /// </summary>
    private static string BuildRelsXml(List<string> targets, bool hasAttestation, bool hasPortrait, bool hasPaysage)
    {
        StringBuilder builder = new StringBuilder();
        StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(builder, TextEncoding);
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.CloseOutput = true;
        settings.CheckCharacters = false;
        settings.NamespaceHandling = NamespaceHandling.Default;

        XmlWriter writer = XmlWriter.Create(stringWriter, settings);
        writer.WriteStartElement(EncodedStringTable.RacineRelations());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.PrefixePrincipal(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NamespaceRelations());

        writer.WriteStartElement(EncodedStringTable.ElementRelation());
        writer.WriteAttributeString(EncodedStringTable.AttributCible(), EncodedStringTable.Rel());
        writer.WriteAttributeString(EncodedStringTable.AttributId(), EncodedStringTable.IdRelationPrincipale());
        writer.WriteAttributeString(EncodedStringTable.AttributTypeRelation(), EncodedStringTable.SegmentGeometrie());
        writer.WriteEndElement();

        // Numbering starts at 2, following the fixed first relation. For example, two targets get
        // PrefixeId() + "2" and PrefixeId() + "3".
        int currentRid = 2;
        if (targets != null && targets.Count > 0 && (hasAttestation || hasPortrait || hasPaysage))
        {
            for (int i = 0; i < targets.Count; i++)
            {
                writer.WriteStartElement(EncodedStringTable.ElementRelation());
                writer.WriteAttributeString(EncodedStringTable.AttributCible(), targets[i]);
                writer.WriteAttributeString(EncodedStringTable.AttributId(), EncodedStringTable.PrefixeId() + currentRid);
                writer.WriteAttributeString(EncodedStringTable.AttributTypeRelation(), EncodedStringTable.Type_Profile());
                writer.WriteEndElement();
                currentRid++;
            }
        }

        writer.WriteEndElement();
        writer.Close();

        return builder.ToString();
    }
    /// <summary>
    /// Writes one relation per target with ids PrefixeId() + 1, 2, 3 and so on, in list order.
    /// targets must be non-null, and types must have at least targets.Count entries, because types
    /// is read at the same index.
    /// </summary>
    private static string BuildManifestXml(List<string> targets, List<string> types)
    {
        StringBuilder builder = new StringBuilder();
        StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(builder, TextEncoding);
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.CloseOutput = true;
        settings.CheckCharacters = false;
        settings.NamespaceHandling = NamespaceHandling.Default;

        XmlWriter writer = XmlWriter.Create(stringWriter, settings);
        writer.WriteStartElement(EncodedStringTable.RacineRelations());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.PrefixePrincipal(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NamespaceRelations());

        int currentRid = 1;
        for (int i = 0; i < targets.Count; i++)
        {
            writer.WriteStartElement(EncodedStringTable.ElementRelation());
            writer.WriteAttributeString(EncodedStringTable.AttributCible(), targets[i]);
            writer.WriteAttributeString(EncodedStringTable.AttributId(), EncodedStringTable.PrefixeId() + currentRid);
            writer.WriteAttributeString(EncodedStringTable.AttributTypeRelation(), types[i]);
            writer.WriteEndElement();
            currentRid++;
        }

        writer.WriteEndElement();
        writer.Close();

        return builder.ToString();
    }
    /// <summary>
    /// Splits name at its first colon into a prefix and a local name, and binds the prefix to
    /// NamespaceAttributs(). For example, "a:b" gives prefix "a" and local name "b". A name with no
    /// colon is written as a plain attribute, and a leading colon yields an empty prefix.
    /// </summary>
    private static void WriteAttributeWithPrefix(XmlWriter writer, string name, string value)
    {
        int colon = name.IndexOf(':');
        if (colon < 0)
        {
            writer.WriteAttributeString(name, value);
            return;
        }

        string prefix = name.Substring(0, colon);
        string localName = name.Substring(colon + 1);

        writer.WriteAttributeString(prefix, localName, EncodedStringTable.NamespaceAttributs(), value);
    }

    /// <summary>
    /// Builds the scene document for all sections at once. It writes a fixed series of key/value
    /// entries, then one component per segment that points at that segment's file, then one frame
    /// per segment. New GUIDs are drawn on every call, so two calls with the same input never
    /// produce identical text.
    /// </summary>
    private static string BuildSceneXml(string nom, string alignmentVoie, int nombreSegments, Vector3 extremityStart, Vector3 extremityEnd)
    {
        StringBuilder builder = new StringBuilder();
        StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(builder, TextEncoding);
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.CloseOutput = true;
        settings.CheckCharacters = false;
        settings.NamespaceHandling = NamespaceHandling.Default;
        // The invariant culture keeps the coordinate text independent of the machine's regional
        // settings, such as its decimal separator.
        CultureInfo provider = CultureInfo.InvariantCulture;
        // Despite its name, fmt holds the namespace URI that every GUID and file-path attribute
        // below is qualified with.
        string fmt = EncodedStringTable.NamespaceGeometrie();
        XmlWriter writer = XmlWriter.Create(stringWriter, settings);
        writer.WriteStartElement(EncodedStringTable.NomRacine());
        writer.WriteAttributeString(EncodedStringTable.Version(), EncodedStringTable.Version_1_3());

        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.NS_Database(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NamespaceDatabase());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.PrefixePrincipal(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NS_Geom_V1());
        writer.WriteAttributeString(EncodedStringTable.PrefixePrincipal(), EncodedStringTable.UserAttribute(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.ValeurUserAttribute());
        writer.WriteAttributeString(EncodedStringTable.PrefixePrincipal(), EncodedStringTable.NS_Geometry(), EncodedStringTable.ValeurParDefaut(), fmt);

        writer.WriteAttributeString(EncodedStringTable.Attr_DB(), EncodedStringTable.NS_Geometry());

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleColdepth());
        writer.WriteValue(EncodedStringTable.ValeurColdepth());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleRawDepth());
        writer.WriteValue(EncodedStringTable.ValeurReference());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleEssaiAcc());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleEssaiAtm());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFileName());
        writer.WriteValue(alignmentVoie);
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondEssAtm());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondEssAtmh());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondEssBoue());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondEssBouh());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondRef());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondRefh());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        // This entry is the only one given an integer value rather than a string constant or name.
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondVeg());
        writer.WriteValue(1);
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondVeg5());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondVegh());
        writer.WriteValue(EncodedStringTable.ValeurParDefaut());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleMediumName());
        writer.WriteValue(nom);
        writer.WriteEndElement();

        // For segment i, the component gets DbId i + 2 and the referenced file gets index i + 1.
        // For example, the first segment has DbId 2 and points at file 1, matching the names used
        // in WriteArchive's manifest.
        writer.WriteStartElement(EncodedStringTable.Componentlist());
        string geomGuid;
        for (int i = 0; i < nombreSegments; i++)
        {
            string instanceGuid = System.Guid.NewGuid().ToString();
            writer.WriteStartElement(EncodedStringTable.Component());
            writer.WriteAttributeString(EncodedStringTable.DbId(), (i + 2).ToString());
            writer.WriteAttributeString(EncodedStringTable.NS_Geometry(), EncodedStringTable.GuidLabel(), fmt, instanceGuid);
            writer.WriteAttributeString(EncodedStringTable.ComponentType(), EncodedStringTable.NomRacine());
            writer.WriteStartElement(EncodedStringTable.URISource());
            writer.WriteStartElement(EncodedStringTable.PieceReference());
            // geomGuid is reassigned for every segment, so each file reference gets its own GUID,
            // separate from the component's instanceGuid.
            geomGuid = System.Guid.NewGuid().ToString();
            writer.WriteAttributeString(EncodedStringTable.NS_Geometry(), EncodedStringTable.FilePath(), fmt, EncodedStringTable.FichierSegment() + (i + 1) + EncodedStringTable.ExtVTK());
            writer.WriteAttributeString(EncodedStringTable.PieceIndex(), (i + 1).ToString());
            writer.WriteAttributeString(EncodedStringTable.NS_Geometry(), EncodedStringTable.GuidLabel(), fmt, geomGuid);
            writer.WriteAttributeString(EncodedStringTable.PartType(), EncodedStringTable.VtkGeomPart());
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.FrameList());
        string frameListGuid = System.Guid.NewGuid().ToString();
        writer.WriteAttributeString(EncodedStringTable.NS_Geometry(), EncodedStringTable.GuidLabel(), fmt, frameListGuid);
        
        // The end point comes first: its three components are joined by Space(), then the start
        // point's components follow, each preceded by Semicolon(). The values are written as
        // given, with no axis remapping.
        string extremities = extremityEnd.x.ToString(provider) + EncodedStringTable.Space() +
                             extremityEnd.y.ToString(provider) + EncodedStringTable.Space() +
                             extremityEnd.z.ToString(provider) + EncodedStringTable.Semicolon() +
                             extremityStart.x.ToString(provider) + EncodedStringTable.Semicolon() +
                             extremityStart.y.ToString(provider) + EncodedStringTable.Semicolon() +
                             extremityStart.z.ToString(provider);

        // Frames use PieceIndex i + 2, the same number as the matching component's DbId. Every
        // frame carries the identical extremities string, and each frame gets a fresh GUID.
        for (int i = 0; i < nombreSegments; i++)
        {
            string frameGuid = System.Guid.NewGuid().ToString();
            writer.WriteStartElement(EncodedStringTable.Frame());
            writer.WriteAttributeString(EncodedStringTable.PieceIndex(), (i + 2).ToString());
            writer.WriteAttributeString(EncodedStringTable.NS_Geometry(), EncodedStringTable.GuidLabel(), fmt, frameGuid);
            writer.WriteAttributeString(EncodedStringTable.PartType(), extremities);
            writer.WriteAttributeString(EncodedStringTable.MappingDbIds(), EncodedStringTable.ValeurReference());
            writer.WriteEndElement();
        }
        // The first call closes FrameList and the second closes the root element.
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.Close();

        return builder.ToString();
    }

    /// <summary>
    /// The fast byte writer is allowed when either the name list or the attachment list is null or
    /// empty. Only when both have entries is the XmlWriter path needed.
    /// </summary>
    private static bool CanUseFastPath(List<string> openValues, List<int[]> attachments)
    {
        return attachments == null || attachments.Count <= 0 || openValues == null || !(openValues.Count > 0);
    }
    /// <summary>
    /// Renders one section's XML as raw bytes, bypassing XmlWriter. Prebuilt byte fragments,
    /// formatted numbers and literal quote and attribute bytes are appended into one reusable
    /// buffer, which is flushed to entryStream whenever it passes FlushThreshold.
    /// </summary>
    private static unsafe void WriteGeometryStream(Stream entryStream, Vector3[] sectionVertices, int[] sectionIndices, int sectionNum)
    {
        // Null arrays are treated as empty, so the empty-tag variants below are chosen and the
        // fixed statement pins nothing.
        if (sectionVertices == null) sectionVertices = new Vector3[0];
        if (sectionIndices == null) sectionIndices = new int[0];

        CultureInfo cif = CultureInfo.InvariantCulture;
        // The buffer is only flushed after a check against FlushThreshold. Everything appended
        // between two checks, whether one vertex or triangle record or the opening and closing tag
        // runs, must fit in the extra 256 bytes.
        byte[] buf = new byte[FlushThreshold + 256];
        // numBuf is scratch space for AppendFloat, reused for every number.
        char[] numBuf = new char[64];
        int pos = 0;
        // The flag is read into a local once, so a whole section uses one consistent setting for
        // both vertices and triangle winding.
        bool modifRepereUnity = _modifRepereUnity;

        Buffer.BlockCopy(KeyBytes01, 0, buf, pos, KeyBytes01.Length);
        pos += KeyBytes01.Length;

        // Section numbers are written one-based, so section index 0 appears as 1.
        pos = AppendInt(buf, pos, sectionNum + 1);

        Buffer.BlockCopy(KeyBytes02, 0, buf, pos, KeyBytes02.Length);
        pos += KeyBytes02.Length;

        // Each call writes a freshly generated GUID, so output differs between runs even for
        // identical geometry.
        Guid geomGuid = Guid.NewGuid();
        byte[] guidBytes = TextEncoding.GetBytes(geomGuid.ToString());
        Buffer.BlockCopy(guidBytes, 0, buf, pos, guidBytes.Length);
        pos += guidBytes.Length;

        Buffer.BlockCopy(KeyBytes03, 0, buf, pos, KeyBytes03.Length);
        pos += KeyBytes03.Length;

        // With no vertices, the alternate EmptyPositionsStart tag is written instead, and the
        // closing KeyBytes06 tag is omitted below.
        byte[] vertTagBytes = sectionVertices.Length == 0 ? EmptyPositionsStart : KeyBytes05;
        Buffer.BlockCopy(vertTagBytes, 0, buf, pos, vertTagBytes.Length);
        pos += vertTagBytes.Length;

        // Pinning the array lets the loop walk it by pointer without bounds checks. For an empty
        // array the start and end pointers are equal, so the loop body never runs.
        fixed (Vector3* pStart = sectionVertices)
        {
            for (Vector3* pEnd = pStart + sectionVertices.Length, pV = pStart; pV < pEnd; pV++)
            {
                float cm_x, cm_y, cm_z;
                // The remap sends (x, y, z) to (-z, x, y). For example, (1, 2, 3) becomes (-3, 1,
                // 2). This mapping has determinant -1, so it mirrors the geometry.
                if (modifRepereUnity)
                {
                    cm_x = -pV->z;
                    cm_y = pV->x;
                    cm_z = pV->y;
                }
                else
                {
                    cm_x = pV->x;
                    cm_y = pV->y;
                    cm_z = pV->z;
                }
                Buffer.BlockCopy(KeyBytes11, 0, buf, pos, KeyBytes11.Length);
                pos += KeyBytes11.Length;
                pos = AppendFloat(buf, pos, cm_x, numBuf, cif);
                buf[pos++] = 34; // '"'
                buf[pos++] = 32; // ' '
                buf[pos++] = 121; // 'y'
                buf[pos++] = 61; // '='
                buf[pos++] = 34; // '"'
                pos = AppendFloat(buf, pos, cm_y, numBuf, cif);
                buf[pos++] = 34; // '"'
                buf[pos++] = 32; // ' '
                buf[pos++] = 122; // 'z'
                buf[pos++] = 61; // '='
                buf[pos++] = 34; // '"'
                pos = AppendFloat(buf, pos, cm_z, numBuf, cif);
                Buffer.BlockCopy(ElementClose, 0, buf, pos, ElementClose.Length);
                pos += ElementClose.Length;

                // The flush happens after the whole record is appended, so a record is never split
                // across the threshold check, and pos is at most FlushThreshold before the next
                // record.
                if (pos > FlushThreshold)
                {
                    entryStream.Write(buf, 0, pos);
                    pos = 0;
                }
            }
        }
        if (sectionVertices.Length != 0)
        {
            Buffer.BlockCopy(KeyBytes06, 0, buf, pos, KeyBytes06.Length);
            pos += KeyBytes06.Length;
        }

        // As with vertices, an empty index array selects EmptyTrianglesStart and skips the closing
        // KeyBytes09 tag.
        byte[] idxTagBytes = sectionIndices.Length == 0 ? EmptyTrianglesStart : KeyBytes08;
        Buffer.BlockCopy(idxTagBytes, 0, buf, pos, idxTagBytes.Length);
        pos += idxTagBytes.Length;

        // Indices are consumed in triples, so the length must be a multiple of 3, or the reads at
        // i + 1 and i + 2 run off the end. When remapping, the first and third indices are
        // swapped. For example, (0, 1, 2) is written as (2, 1, 0), reversing the winding to match
        // the mirrored vertices.
        for (int i = 0; i < sectionIndices.Length; i += 3)
        {
            int iv1 = modifRepereUnity ? sectionIndices[i + 2] : sectionIndices[i];
            int iv2 = sectionIndices[i + 1];
            int iv3 = modifRepereUnity ? sectionIndices[i] : sectionIndices[i + 2];
            Buffer.BlockCopy(KeyBytes12, 0, buf, pos, KeyBytes12.Length);
            pos += KeyBytes12.Length;
            pos = AppendInt(buf, pos, iv1);
            buf[pos++] = 34; // '"'
            buf[pos++] = 32; // ' '
            buf[pos++] = 118; // 'v'
            buf[pos++] = 50; // '2'
            buf[pos++] = 61; // '='
            buf[pos++] = 34; // '"'
            pos = AppendInt(buf, pos, iv2);
            buf[pos++] = 34; // '"'
            buf[pos++] = 32; // ' '
            buf[pos++] = 118; // 'v'
            buf[pos++] = 51; // '3'
            buf[pos++] = 61; // '='
            buf[pos++] = 34; // '"'
            pos = AppendInt(buf, pos, iv3);
            Buffer.BlockCopy(ElementClose, 0, buf, pos, ElementClose.Length);
            pos += ElementClose.Length;

            if (pos > FlushThreshold)
            {
                entryStream.Write(buf, 0, pos);
                pos = 0;
            }
        }

        if (sectionIndices.Length != 0)
        {
            Buffer.BlockCopy(KeyBytes09, 0, buf, pos, KeyBytes09.Length);
            pos += KeyBytes09.Length;
        }

        // The closing fragment goes in last, and whatever is still buffered is written in one
        // final call.
        Buffer.BlockCopy(KeyBytes10, 0, buf, pos, KeyBytes10.Length);
        pos += KeyBytes10.Length;
        if (pos > 0)
        {
            entryStream.Write(buf, 0, pos);
        }
    }

    /// <summary>
    /// Sends a section to the byte writer when it has no named attachments. Otherwise it wraps
    /// entryStream in an XmlWriter with the shared settings and delegates to WriteSectionXml.
    /// </summary>
    private static void WriteSectionStream(Stream entryStream, Vector3[] sectionVertices, int[] sectionIndices, int sectionNum, List<String> openName, List<int[]> attachments, XmlWriterSettings xmlSettings)
    {
        if (CanUseFastPath(openName, attachments))
        {
            WriteGeometryStream(entryStream, sectionVertices, sectionIndices, sectionNum);
            return;
        }

        // Disposing the writer at the end of the using block flushes any buffered XML into
        // entryStream before the caller closes or reads that stream.
        using (XmlWriter writer = XmlWriter.Create(entryStream, xmlSettings))
        {
            WriteSectionXml(writer, sectionVertices, sectionIndices, sectionNum, openName, attachments);
        }
    }
    /// <summary>
    /// Writes a full section document through an XmlWriter: the root with its namespace
    /// declarations, one entry, and a single component whose mesh, including attachments, is
    /// emitted by WriteMesh.
    /// </summary>
    private static void WriteSectionXml(XmlWriter writer, Vector3[] sectionVertices, int[] sectionIndices, int sectionNum, List<String> openName, List<int[]> attachments)
    {
        CultureInfo provider = CultureInfo.InvariantCulture;
        string fmt = EncodedStringTable.NamespaceGeometrie();

        writer.WriteStartElement(EncodedStringTable.NomRacine());
        writer.WriteAttributeString(EncodedStringTable.Version(), EncodedStringTable.Version_1_3());

        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.NS_Database(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NamespaceDatabase());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.PrefixePrincipal(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NS_Geom_V1());
        writer.WriteAttributeString(EncodedStringTable.PrefixePrincipal(), EncodedStringTable.UserAttribute(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.ValeurUserAttribute());
        writer.WriteAttributeString(EncodedStringTable.PrefixePrincipal(), EncodedStringTable.NS_Geometry(), null, fmt);

        writer.WriteAttributeString(EncodedStringTable.Attr_DB(), EncodedStringTable.NS_Geometry());

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleRawDepth());
        writer.WriteValue(EncodedStringTable.ValeurReference());
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.Componentlist());
        string partGuid = System.Guid.NewGuid().ToString();
        writer.WriteStartElement(EncodedStringTable.Component());
        // The component's DbId is the one-based section number, formatted with the invariant
        // culture.
        writer.WriteAttributeString(EncodedStringTable.DbId(), (sectionNum + 1).ToString(provider));
        writer.WriteAttributeString(EncodedStringTable.NS_Geometry(), EncodedStringTable.GuidLabel(), fmt, partGuid);
        writer.WriteAttributeString(EncodedStringTable.ComponentType(), EncodedStringTable.NomRacine());
        // WriteMesh receives the writer by reference and starts at depth 0. The two
        // WriteEndElement calls after it close the component and the component list.
        WriteMesh(ref writer, sectionVertices, sectionIndices, openName, attachments, provider, 0);
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteEndElement();
        // Only Flush is called here, because the caller's using block owns and disposes the
        // writer.
        writer.Flush();
    }

    /// <summary>
    /// Writes a single-model document. The entries use either the application name or the voie
    /// name, with today's date in two of them. A single component holds the mesh, and a single
    /// frame carries the extremity pair.
    /// </summary>
    private static void WriteModelXml(XmlWriter writer, Vector3[] sectionVertices, int[] sectionIndices, string voieName, Vector3 extremityStart, Vector3 extremityEnd, List<String> openName, List<int[]> attachments)
    {
        // Both names fall back to the ObjetConnecteur constant when empty, so no entry is written
        // with an empty key or value.
        string appName = _appName;
        if (string.IsNullOrEmpty(appName)) appName = EncodedStringTable.ObjetConnecteur();
        if (string.IsNullOrEmpty(voieName)) voieName = EncodedStringTable.ObjetConnecteur();

        // DateTime.Now gives local time. The date is built by concatenating the year, month and
        // day numbers with TimeSep(), so month and day are not zero-padded, and a single-digit
        // month appears as one digit.
        DateTime now = System.DateTime.Now;
        CultureInfo provider = CultureInfo.InvariantCulture;

        writer.WriteStartElement(EncodedStringTable.NomRacine());
        writer.WriteAttributeString(EncodedStringTable.Version(), EncodedStringTable.Version_1_3());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.NS_Database(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NamespaceDatabase());
        writer.WriteAttributeString(EncodedStringTable.PrefixeXmlns(), EncodedStringTable.PrefixePrincipal(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NS_Geom_V1());
        writer.WriteAttributeString(EncodedStringTable.PrefixePrincipal(), EncodedStringTable.PrefixeAttributs(), EncodedStringTable.ValeurParDefaut(), EncodedStringTable.NamespaceAttributs());

        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), appName);
        writer.WriteValue(EncodedStringTable.ValeurReference());
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleMediumName());
        writer.WriteValue(voieName);
        writer.WriteEndElement();
        // Some entries are written with a key only and no value, producing empty elements.
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondEssAtm());
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFileName());
        writer.WriteValue(voieName);
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleEssaiAcc());
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondRef());
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondVegh());
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleEssaiAtm());
        writer.WriteValue(now.Year + EncodedStringTable.TimeSep() + now.Month + EncodedStringTable.TimeSep() + now.Day);
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleFondRefh());
        writer.WriteValue(now.Year + EncodedStringTable.TimeSep() + now.Month + EncodedStringTable.TimeSep() + now.Day);
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Entree());
        writer.WriteAttributeString(EncodedStringTable.Clef(), EncodedStringTable.CleColdepth());
        writer.WriteValue(appName);
        writer.WriteEndElement();
        writer.WriteStartElement(EncodedStringTable.Componentlist());
        writer.WriteStartElement(EncodedStringTable.Component());
        writer.WriteAttributeString(EncodedStringTable.DbId(), EncodedStringTable.ValeurReference());
        writer.WriteAttributeString(EncodedStringTable.ComponentType(), EncodedStringTable.NomRacine());
        WriteMesh(ref writer, sectionVertices, sectionIndices, openName, attachments, provider, 0);
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement(EncodedStringTable.FrameList());
        writer.WriteStartElement(EncodedStringTable.Frame());
        writer.WriteAttributeString(EncodedStringTable.PieceIndex(), EncodedStringTable.ValeurReference());
        // When the flag is set, both extremities are rebuilt from their z, x and y components in
        // that order before formatting.
        if (_modifRepereUnity)
        {
            extremityStart = new Vector3(-extremityStart.z, extremityStart.x, extremityStart.y);
            extremityEnd = new Vector3(extremityEnd.z, extremityEnd.x, extremityEnd.y);
        }
        // The layout matches BuildSceneXml: the end point's components separated by Space(), then
        // the start point's components each preceded by Semicolon().
        writer.WriteAttributeString(EncodedStringTable.PartType(), extremityEnd.x.ToString(provider) + EncodedStringTable.Space() + extremityEnd.y.ToString(provider) + EncodedStringTable.Space() + extremityEnd.z.ToString(provider) + EncodedStringTable.Semicolon() + extremityStart.x.ToString(provider) + EncodedStringTable.Semicolon() + extremityStart.y.ToString(provider) + EncodedStringTable.Semicolon() + extremityStart.z.ToString(provider));
        writer.WriteAttributeString(EncodedStringTable.MappingDbIds(), EncodedStringTable.ValeurReference());
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        // The writer is flushed but not closed, leaving it open for the caller that owns it.
        writer.Flush();
    }
}

/*
 * Builds the three XML parts of a 3MF package as strings (content types, root relationships and
 * the 3D model) and provides Read and ReadMultiple overloads that forward to ReadWithValueKey or
 * ReadMultipleWithValueKey. GeneratecontentTypeXMLFile reports through out flags which image
 * extensions it saw. Those flags are meant to be passed to GenerateRelsFile, which adds thumbnail
 * relationships only when at least one flag is true. Generate3DModelFile reads the shared static
 * fields _appName and _modifRepereUnity, and all three writers use encoderUTF8. When
 * _modifRepereUnity is set, vertices, triangle winding, position and scale are remapped together
 * so the exported mesh stays consistent. Each Read overload converts its cle_enum with getValueKey
 * and fills locals for outputs it does not expose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Text;
using System.Xml;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Serialization;
using LightBuzz.Jpeg;

namespace cyveTra
{
    public static partial class GtkMeshOSHAlgorithm
    {
        #region Methods to conceive 3mf file

        /// <summary>
        /// Returns the package content-types XML as a string and sets one flag per image type found
        /// among the metadata file names. The caller can pass these flags on to GenerateRelsFile. A
        /// null or empty list yields only the two fixed Default entries, with every flag false.
        /// </summary>
        static string GeneratecontentTypeXMLFile(List<string> lstMetadatasFilenames, out bool png_finded, out bool jpg_finded, out bool bmp_finded)
        {
            // The text accumulates in stringBuilder through the encoding-aware string writer.
            // Because CloseOutput is true, closing xmlWriter at the end also closes that string
            // writer.
            StringBuilder stringBuilder = new StringBuilder();
            StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(stringBuilder, encoderUTF8);
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.CloseOutput = true;
            // With CheckCharacters off, characters that are invalid in XML are written as given
            // instead of raising an error.
            xmlWriterSettings.CheckCharacters = false;
            xmlWriterSettings.NamespaceHandling = NamespaceHandling.Default;
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings);


            xmlWriter.WriteStartElement("Types");
            // Writes the package content-types namespace URI as an attribute of the root Types
            // element.
            xmlWriter.WriteAttributeString("xml", "xmlns", "", "http://schemas.openxmlformats.org/package/2006/content-types");

            // The rels and model Default entries are written unconditionally, matching the two
            // parts that GenerateRelsFile and Generate3DModelFile always produce.
            xmlWriter.WriteStartElement("Default");
            xmlWriter.WriteAttributeString("Extension", "rels");
            xmlWriter.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
            xmlWriter.WriteEndElement();//Default
            xmlWriter.WriteStartElement("Default");
            xmlWriter.WriteAttributeString("Extension", "model");
            xmlWriter.WriteAttributeString("ContentType", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml");
            xmlWriter.WriteEndElement();//Default
            // Out parameters must be assigned on every path, so all three start false before the
            // loop may set them.
            png_finded = false;
            jpg_finded = false;
            bmp_finded = false;
            if (lstMetadatasFilenames != null)
            {
                // Each image type is emitted at most once. Only .png, .jpg and .bmp are matched,
                // after lowercasing. Example: ["a.PNG", "b.png", "c.jpg"] gives one png entry
                // (from a.PNG), one jpg entry and bmp_finded false. Names without an extension,
                // and null or empty entries, are skipped.
                for (int i = 0; i < lstMetadatasFilenames.Count; i++)
                {
                    if (!string.IsNullOrEmpty(lstMetadatasFilenames[i]))
                    {
                        string extension = Path.GetExtension(lstMetadatasFilenames[i]);
                        if (!string.IsNullOrEmpty(extension))
                        {
                            extension = extension.ToLowerInvariant();
                            if (!png_finded && extension.Equals(".png"))
                            {
                                xmlWriter.WriteStartElement("Default");
                                xmlWriter.WriteAttributeString("Extension", "png");
                                xmlWriter.WriteAttributeString("ContentType", "image/png");
                                xmlWriter.WriteEndElement();//Default
                                png_finded = true;
                            }
                            if (!jpg_finded && extension.Equals(".jpg"))
                            {
                                xmlWriter.WriteStartElement("Default");
                                xmlWriter.WriteAttributeString("Extension", "jpg");
                                xmlWriter.WriteAttributeString("ContentType", "image/jpg");
                                xmlWriter.WriteEndElement();//Default
                                jpg_finded = true;
                            }
                            if (!bmp_finded && extension.Equals(".bmp"))
                            {
                                xmlWriter.WriteStartElement("Default");
                                xmlWriter.WriteAttributeString("Extension", "bmp");
                                xmlWriter.WriteAttributeString("ContentType", "image/bmp");
                                xmlWriter.WriteEndElement();//Default
                                bmp_finded = true;
                            }
                        }
                        // Stops scanning once all three types are recorded, because no further
                        // entry could be added.
                        if (png_finded && jpg_finded && bmp_finded)
                        {
                            break;
                        }
                    }
                }
            }
            xmlWriter.WriteEndElement();//Types

            // Close flushes the writer's buffer into stringBuilder. Calling ToString before this
            // could return truncated XML.
            xmlWriter.Close();
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the root relationships XML. It always links rel-1 to the model part, then adds
        /// one thumbnail relationship per metadata file name when at least one image flag is true.
        /// </summary>
        static string GenerateRelsFile(List<string> lstMetadatasFilenames, bool hasPng, bool hasJpg, bool hasBmp)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(stringBuilder, encoderUTF8);
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.CloseOutput = true;
            xmlWriterSettings.CheckCharacters = false;
            xmlWriterSettings.NamespaceHandling = NamespaceHandling.Default;
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings);

            xmlWriter.WriteStartElement("Relationships");
            xmlWriter.WriteAttributeString("xml", "xmlns", "", "http://schemas.openxmlformats.org/package/2006/relationships");

            xmlWriter.WriteStartElement("Relationship");
            // This target path must match the location where the caller stores the output of
            // Generate3DModelFile inside the archive.
            xmlWriter.WriteAttributeString("Target", "/3D/3dmodel.model");
            xmlWriter.WriteAttributeString("Id", "rel-1");
            xmlWriter.WriteAttributeString("Type", "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel");
            xmlWriter.WriteEndElement();

            // Numbering continues after rel-1, so each metadata entry gets a unique Id in list
            // order.
            int rel = 2;

            // Every entry in the list gets a relationship, not only those whose extension set a
            // flag. Example: ["thumb.png", "icon.jpg"] with hasPng true yields rel-2 pointing to
            // /Metadata/thumb.png and rel-3 pointing to /Metadata/icon.jpg.
            if (lstMetadatasFilenames != null && lstMetadatasFilenames.Count > 0 && (hasPng | hasJpg | hasBmp))
            {
                for (int i = 0; i < lstMetadatasFilenames.Count; i++)
                {
                    xmlWriter.WriteStartElement("Relationship");
                    // The name is appended to /Metadata/ unchanged, so it must be a path relative
                    // to that folder, and the file must be stored there in the archive.
                    xmlWriter.WriteAttributeString("Target", "/Metadata/" + lstMetadatasFilenames[i]);
                    xmlWriter.WriteAttributeString("Id", "rel-" + rel);
                    xmlWriter.WriteAttributeString("Type", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail");
                    xmlWriter.WriteEndElement();
                    rel++;
                }
            }

            xmlWriter.WriteEndElement();

            xmlWriter.Close();
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the 3MF model XML for a single mesh object with id 1, plus one build item that
        /// places it using scale and worldPosition. Optional per-triangle integer properties become
        /// extra triangle attributes. The triangles array is read in groups of three vertex
        /// indices.
        /// </summary>
        static string Generate3DModelFile(Vector3[] vertices, int[] triangles, string title, Vector3 worldPosition, Vector3 scale, List<string> trianglesProperty_name, List<int[]> trianglesProperty_values)
        {
            // A null or empty _appName or title falls back to the same default string, so the
            // metadata values are never empty.
            string app = _appName;
            if (string.IsNullOrEmpty(app))
                app = "OshClass";
            if (string.IsNullOrEmpty(title))
                title = "OshClass";


            // Uses local time. Month and day come from integer concatenation, so single-digit
            // values are written without a leading zero.
            DateTime dt = DateTime.Now;
            // Invariant culture keeps '.' as the decimal separator, so 1.5 is written as "1.5" on
            // any locale rather than "1,5".
            var cultureInfo = CultureInfo.InvariantCulture;

            StringBuilder stringBuilder = new StringBuilder();
            StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(stringBuilder, encoderUTF8);
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.CloseOutput = true;
            xmlWriterSettings.CheckCharacters = false;
            xmlWriterSettings.NamespaceHandling = NamespaceHandling.Default;
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings);



            // The unit attribute declares every coordinate and translation below as millimetres.
            // No scaling is applied to convert Unity units.
            xmlWriter.WriteStartElement("model");
            xmlWriter.WriteAttributeString("unit", "millimeter");
            xmlWriter.WriteAttributeString("xml", "lang", "", "en-US");
            xmlWriter.WriteAttributeString("xml", "xmlns", "", "http://schemas.microsoft.com/3dmanufacturing/core/2015/02");
            // Declares the slic3rpe namespace prefix on the root, which property names given in
            // trianglesProperty_name may rely on.
            xmlWriter.WriteAttributeString("xmlns", "slic3rpe", "", "http://schemas.slic3r.org/3mf/2017/06");

            // A metadata entry named after the application, with the fixed value "1".
            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", app);
            xmlWriter.WriteValue("1");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "Title");
            xmlWriter.WriteValue(title);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "Designer");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "Description");
            xmlWriter.WriteValue(title);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "Copyright");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "LicenseTerms");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "Rating");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "CreationDate");
            xmlWriter.WriteValue(dt.Year + "-" + dt.Month + "-" + dt.Day);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "ModificationDate");
            xmlWriter.WriteValue(dt.Year + "-" + dt.Month + "-" + dt.Day);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("metadata");
            xmlWriter.WriteAttributeString("name", "Application");
            xmlWriter.WriteValue(app);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("resources");

            // The object id "1" must match the objectid written on the build item further down.
            xmlWriter.WriteStartElement("object");
            xmlWriter.WriteAttributeString("id", "1");
            xmlWriter.WriteAttributeString("type", "model");

            xmlWriter.WriteStartElement("mesh");
            xmlWriter.WriteStartElement("vertices");

            //Changement de repère directe=> invariance de l'orientation pour 3Doh!
            if (_modifRepereUnity)
            {
                // Maps each vertex (x, y, z) to (-z, x, y). For example, (1, 2, 3) becomes (-3, 1,
                // 2). This mapping has determinant -1, so it flips handedness; that is why the
                // triangle winding and the build transform are changed under the same flag.
                for (int i = 0; i < vertices.Length; i++)
                {
                    xmlWriter.WriteStartElement("vertex");
                    xmlWriter.WriteAttributeString("x", (-vertices[i].z).ToString(cultureInfo));
                    xmlWriter.WriteAttributeString("y", (vertices[i].x).ToString(cultureInfo));
                    xmlWriter.WriteAttributeString("z", (vertices[i].y).ToString(cultureInfo));
                    xmlWriter.WriteEndElement();
                }
            }
            else
            {
                // No remap: components are written as stored.
                for (int i = 0; i < vertices.Length; i++)
                {
                    xmlWriter.WriteStartElement("vertex");
                    xmlWriter.WriteAttributeString("x", vertices[i].x.ToString(cultureInfo));
                    xmlWriter.WriteAttributeString("y", vertices[i].y.ToString(cultureInfo));
                    xmlWriter.WriteAttributeString("z", vertices[i].z.ToString(cultureInfo));
                    xmlWriter.WriteEndElement();
                }
            }
            xmlWriter.WriteEndElement();//"vertices"

            xmlWriter.WriteStartElement("triangles");
            // Property attributes are written only when both lists are non-null and non-empty.
            // trianglesProperty_name is indexed with the same index as trianglesProperty_values,
            // so it needs at least as many entries.
            if (trianglesProperty_values != null && trianglesProperty_values.Count > 0 &&
                trianglesProperty_name != null && trianglesProperty_name.Count > 0)
            {
                // Counts triangles rather than indices. It selects the per-triangle property value
                // while i advances three indices at a time.
                int iteration_without_unity = 0;
                //Changement de repère directe=> invariance de l'orientation pour 3Doh!
                if (_modifRepereUnity)
                {
                    // Reads triangles[i + 2] for each group, so the array length is expected to be
                    // a multiple of three.
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        xmlWriter.WriteStartElement("triangle");
                        // Indices are written in reverse order (third, second, first). This
                        // cancels the handedness flip of the vertex remap, so faces keep their
                        // outward orientation.
                        xmlWriter.WriteAttributeString("v1", triangles[i + 2].ToString(cultureInfo));
                        xmlWriter.WriteAttributeString("v2", triangles[i + 1].ToString(cultureInfo));
                        xmlWriter.WriteAttributeString("v3", triangles[i].ToString(cultureInfo));
                        // Property k is written only if its array has an entry for this triangle
                        // and that entry is positive. Example: name list ["p"] and values[0] = {0,
                        // 4}. Triangle 0 gets no p attribute, triangle 1 gets p="4", and later
                        // triangles get none because the array is too short.
                        for (int indexStatique = 0; indexStatique < trianglesProperty_values.Count; indexStatique++)
                        {
                            //ecriture de la propriété[i] seulement si la valeur associée a cette propriété est non nulle
                            //Il faut évidement que l'index soit valide
                            if (iteration_without_unity < trianglesProperty_values[indexStatique].Length &&
                                trianglesProperty_values[indexStatique][iteration_without_unity] > 0)
                            {
                                // The property name is used directly as the XML attribute name,
                                // and its value is formatted with the invariant culture.
                                xmlWriter.WriteAttributeString(trianglesProperty_name[indexStatique], trianglesProperty_values[indexStatique][iteration_without_unity].ToString(cultureInfo));
                            }
                        }
                        xmlWriter.WriteEndElement();

                        iteration_without_unity++;
                    }
                }
                else
                {
                    // Same traversal as i += 3 but with the increments interleaved, keeping the
                    // original index order v1, v2, v3.
                    for (int i = 0; i < triangles.Length;)
                    {
                        xmlWriter.WriteStartElement("triangle");
                        xmlWriter.WriteAttributeString("v1", triangles[i].ToString(cultureInfo));

                        i++;
                        xmlWriter.WriteAttributeString("v2", triangles[i].ToString(cultureInfo));

                        i++;
                        xmlWriter.WriteAttributeString("v3", triangles[i].ToString(cultureInfo));

                        i++;
                        for (int indexStatique = 0; indexStatique < trianglesProperty_values.Count; indexStatique++)
                        {
                            //ecriture de la propriété[i] seulement si la valeur associée a cette propriété est non nulle
                            //Il faut évidement que l'index soit valide
                            if (iteration_without_unity < trianglesProperty_values[indexStatique].Length &&
                                trianglesProperty_values[indexStatique][iteration_without_unity] > 0)
                            {
                                xmlWriter.WriteAttributeString(trianglesProperty_name[indexStatique], trianglesProperty_values[indexStatique][iteration_without_unity].ToString(cultureInfo));
                            }
                        }
                        xmlWriter.WriteEndElement();

                        // Advances once per triangle, after all of that triangle's property
                        // attributes are written.
                        iteration_without_unity++;
                    }

                }
            }
            else if (_modifRepereUnity)
            {
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    xmlWriter.WriteStartElement("triangle");
                    xmlWriter.WriteAttributeString("v1", triangles[i + 2].ToString(cultureInfo));
                    xmlWriter.WriteAttributeString("v2", triangles[i + 1].ToString(cultureInfo));
                    xmlWriter.WriteAttributeString("v3", triangles[i].ToString(cultureInfo));
                    xmlWriter.WriteEndElement();
                }
            }
            else
            {
                // Plain path: indices are copied in stored order, three per triangle.
                for (int i = 0; i < triangles.Length;)
                {
                    xmlWriter.WriteStartElement("triangle");
                    xmlWriter.WriteAttributeString("v1", triangles[i].ToString(cultureInfo));

                    i++;
                    xmlWriter.WriteAttributeString("v2", triangles[i].ToString(cultureInfo));

                    i++;
                    xmlWriter.WriteAttributeString("v3", triangles[i].ToString(cultureInfo));

                    i++;
                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();//"triangles"

            xmlWriter.WriteEndElement();//"mesh"
            xmlWriter.WriteEndElement();//"object"
            xmlWriter.WriteEndElement();//"resources"

            xmlWriter.WriteStartElement("build");

            xmlWriter.WriteStartElement("item");
            // References the single object declared in resources.
            xmlWriter.WriteAttributeString("objectid", "1");
            //Pour rappel toute les transformations unitaires doivent apparaître sur la dernière ligne de la matrice 4*4.
            //TRANSLATION X - TRANSLATION Y - TRANSLATION Z
            if (_modifRepereUnity)
            {
                // Position gets the same (-z, x, y) mapping as the vertices. Scale is only
                // permuted without a sign change, because scaling by s along an axis is the same
                // as scaling by s along its negated axis.
                worldPosition = new Vector3(-worldPosition.z, worldPosition.x, worldPosition.y);
                scale = new Vector3(scale.z, scale.x, scale.y);
            }
            // Writes the 3MF twelve-value affine matrix: three rows of a diagonal scale, then the
            // translation row. Example: scale (2, 2, 2) and position (10, 0, 5) without remap give
            // "2 0 0 0 2 0 0 0 2 10 0 5". No rotation terms are written.
            xmlWriter.WriteAttributeString("transform", scale.x.ToString(cultureInfo) + " 0 0 0 " + scale.y.ToString(cultureInfo) + " 0 0 0 " + scale.z.ToString(cultureInfo) + " " + worldPosition.x.ToString(cultureInfo) + " " + worldPosition.y.ToString(cultureInfo) + " " +
                        worldPosition.z.ToString(cultureInfo));//scale x0 0,0 Scale y0,0 0 scale z x y z
            xmlWriter.WriteAttributeString("printable", "1");
            xmlWriter.WriteEndElement();//"item"

            xmlWriter.WriteEndElement();//"build"

            xmlWriter.WriteEndElement();//"model"

            // Flushes into stringBuilder before it is read.
            xmlWriter.Close();
            return stringBuilder.ToString();
        }

        #endregion

        #region  cle == "libre"

        /// <summary>
        /// Reads a mesh from a file path and returns only vertices and faces; the mesh name is
        /// discarded. Every Read and ReadMultiple overload below converts CLE through getValueKey
        /// and returns whatever cle_enum the forwarded call returns.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Same as the previous overload, but also returns the mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out nomMaillage, getValueKey(CLE)); }

        /// <summary>
        /// Adds the string-to-Vector3 dictionary output and discards the mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Dictionary output together with the mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE)); }

        /// <summary>
        /// Adds per-vertex colors and discards the mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Colors together with the mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out nomMaillage, getValueKey(CLE)); }


        /// <summary>
        /// Colors and dictionary; the mesh name is discarded.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Colors, dictionary and mesh name, with no texture data.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE)); }

        /// <summary>
        /// Calls the full texture-aware reader with TexToColors false, then discards the UVs,
        /// texture bytes and texture size while returning the type string and mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out string TYPE_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre)
        {
            Vector2[] UVS;
            byte[] TEXTURE_THROW_OUT;
            bool TexToColors = false;
            int width, height;
            return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS, out TEXTURE_THROW_OUT, out width, out height, TexToColors, out nomMaillage, out TYPE_OUT, getValueKey(CLE));
        }

        /// <summary>
        /// Full path-based overload that exposes UVs, texture bytes, texture width and height, the
        /// TexToColors option, the type string and the mesh name.
        /// </summary>
        public static cle_enum Read(string pathosh_in, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS_OUT, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURE_OUT, out width, out height, TexToColors, out nomMaillage, out TYPE_OUT, getValueKey(CLE)); }


        /// <summary>
        /// Reads every mesh in the file into jagged arrays indexed by mesh. Colors, dictionaries
        /// and names are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string[] nomMaillage;
            return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] COULEURS, out Dictionary<string, Vector3>[] DICO_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Per-mesh vertices and faces, plus the mesh names.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] COULEURS, out Dictionary<string, Vector3>[] DICO_OUT, out nomMaillage, getValueKey(CLE)); }

        /// <summary>
        /// Per-mesh dictionaries; colors and names are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Dictionary<string, Vector3>[] DICO_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string[] nomMaillage;
            return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] COULEURS, out DICO_OUT, out nomMaillage, getValueKey(CLE));
        }
        /// <summary>
        /// Per-mesh dictionaries and names; colors are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out Color[][] COULEURS, out DICO_OUT, out nomMaillage, getValueKey(CLE)); }

        /// <summary>
        /// Per-mesh colors; dictionaries and names are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string[] nomMaillage;
            return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out nomMaillage, getValueKey(CLE));
        }
        /// <summary>
        /// Per-mesh colors and names; dictionaries are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out nomMaillage, getValueKey(CLE)); }


        /// <summary>
        /// Per-mesh colors and dictionaries; names are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string[] nomMaillage;
            return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Per-mesh colors, dictionaries and names, with no texture data.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE)); }


        /// <summary>
        /// Texture-aware multi-mesh read that returns per-mesh UVs, texture bytes and sizes. Only
        /// the type string is discarded.
        /// </summary>
        public static cle_enum ReadMultiple(string pathosh_in, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out Vector2[][] UVS_OUT, out byte[][] TEXTURES_OUT, out int[] width, out int[] height, bool TexToColors, out string[] nomMaillage, cle_enum CLE = cle_enum.Libre)
        {
            string TYPE_OUT;
            return ReadMultipleWithValueKey(pathosh_in, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS_OUT, out TEXTURES_OUT, out width, out height, TexToColors, out nomMaillage, out TYPE_OUT, getValueKey(CLE));
        }

        /// <summary>
        /// In-memory variant: parses the given byte array instead of a file path and returns
        /// vertices and faces only.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Byte-array read with the dictionary output; the name is discarded.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Dictionary<string, Vector3> DICO_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out DICO_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Byte-array read with per-vertex colors; the name is discarded.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Byte-array read with colors and dictionary.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OU, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out nomMaillage, getValueKey(CLE));
        }

        /// <summary>
        /// Calls the texture-aware byte reader with TexToColors false and keeps only the type
        /// string beyond colors and dictionary. The UVs, texture and size go into unused locals.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OU, out string TYPE_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            Vector2[] UVS;
            byte[] TEXTURE_THROW_OUT;
            bool TexToColors = false;
            int width, height;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OU, out UVS, out TEXTURE_THROW_OUT, out width, out height, TexToColors, out TYPE_OUT, out nomMaillage, getValueKey(CLE));
        }


        /// <summary>
        /// Full byte-array overload without the mesh name.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string nomMaillage;
            return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS, out TEXTURE_OUT, out width, out height, TexToColors, out TYPE_OUT, out nomMaillage, getValueKey(CLE));
        }
        /// <summary>
        /// Full byte-array overload that also returns the mesh name.
        /// </summary>
        public static cle_enum Read(byte[] BYTES_IN, out Vector3[] VERTICES_OUT, out int[] FACES_OUT, out Color[] COULEURS_OUT, out Dictionary<string, Vector3> DICO_OUT, out Vector2[] UVS, out byte[] TEXTURE_OUT, out int width, out int height, bool TexToColors, out string TYPE_OUT, out string nomMaillage, cle_enum CLE = cle_enum.Libre) { return ReadWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out UVS, out TEXTURE_OUT, out width, out height, TexToColors, out TYPE_OUT, out nomMaillage, getValueKey(CLE)); }


        /// <summary>
        /// Multi-mesh read from bytes returning only per-mesh vertices and faces. The texture path
        /// runs with TexToColors false, and colors, dictionaries, UVs, textures, sizes, names, type
        /// and file name are discarded.
        /// </summary>
        public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string[] nomMaillage;
            Vector2[][] UVS;
            byte[][] TEXTURE_THROW_OUT;
            bool TexToColors = false;
            int[] width, height;
            string TYPE_OUT, FILENAME_OUT;
            return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out UVS, out TEXTURE_THROW_OUT, out width, out height, TexToColors, out nomMaillage, out TYPE_OUT, out FILENAME_OUT, getValueKey(CLE));
        }
        /// <summary>
        /// Same as the previous overload, but keeps the per-mesh dictionaries.
        /// </summary>
        public static cle_enum ReadMultiple(byte[] BYTES_IN, out Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out Dictionary<string, Vector3>[] DICO_OUT, cle_enum CLE = cle_enum.Libre)
        {
            string[] nomMaillage;
            Vector2[][] UVS;
            byte[][] TEXTURE_THROW_OUT;
            bool TexToColors = false;
            int[] width, height;
            string TYPE_OUT, FILENAME_OUT;
            return ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out Color[][] COULEURS_OUT, out DICO_OUT, out UVS, out TEXTURE_THROW_OUT, out width, out height, TexToColors, out nomMaillage, out TYPE_OUT, out FILENAME_OUT, getValueKey(CLE));
        }

        #endregion



    }
}

/*
 * Parses an XML model document held in a byte array into per-instance arrays of vertices, triangle
 * indices, UVs, colours, names and texture paths. One streaming pass fills typed records (meshes,
 * colour channels, texture-coordinate channels, materials, colour groups) into a dictionary keyed
 * by id and collects placement bindings. The parse depends on element order: the current mesh,
 * channel, material and colour group variables are replaced at each start element and stored at
 * the matching end element. Later passes link container objects to their children and attach
 * placements as transforms. They then walk each mesh's ancestors, turn per-face property indices
 * into per-vertex colours and UVs, and emit one output entry per instance transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using System.Xml;
using System.IO;
using App.Encoding;

public static partial class MeshCodec
{
    /// <summary>
    /// All six out arrays end up the same length, one entry per instance transform found for a
    /// mesh. Instances of the same mesh share their triangle, UV and colour arrays. Malformed
    /// numbers make the ReadContentAs calls, int.Parse or float.Parse throw, and the method returns
    /// nothing partial in that case.
    /// </summary>
    private static void LoadMeshes(
      byte[] data,
      out Vector3[][] vertices,
      out int[][] triangles,
      out Vector2[][] uvs,
      out string[] textures,
      out Color[][] colors,
      out string[] names,
      int mode,
      bool splitVertices)
    {
      string xml = TextEncoding.GetString(data);
      // meshCount counts closed BW() elements, not objects. It only sizes the scratch arrays
      // indexed by meshIndex, so each mesh record with vertices needs one slot.
      int meshCount = 0;
      // Every parsed record is stored here under its id attribute, and a later record with the
      // same id replaces the earlier one. Kind later decides the cast: 0 is read as MeshData, 1 as
      // VertexChannel and 3 as ColorGroup.
      Dictionary<int, DataRecord> records = new Dictionary<int, DataRecord>();
      // Placements from aJ() elements are only resolved against records after the whole document
      // has been read.
      List<BoneBinding> bindings = new List<BoneBinding>();
      using (XmlTextReader xmlTextReader = new XmlTextReader((TextReader) new StringReader(xml)))
      {
        // With XmlResolver set to null, the reader does not resolve external resources such as
        // DTDs referenced by the document.
        xmlTextReader.XmlResolver = null;
        // inComponents admits Bt() elements only between an object start and its end. inBuild
        // starts true, so aJ() placements that appear before any ai() element are also taken.
        bool inComponents = true;
        bool inBuild = true;
        bool inColorGroup = false;
        // color is a struct reused for every parsed hex colour. Each Add stores a copy, so parsing
        // the next colour does not change entries already added.
        Color color = new Color();
        // These hold the record currently being filled. A start element replaces the matching
        // variable, and child elements add to whichever one was opened last.
        VertexChannel channel = new VertexChannel();
        MeshData mesh = new MeshData();
        MaterialDef material = (MaterialDef) null;
        ColorGroup colorGroup = new ColorGroup();
        NumberStyles style = NumberStyles.Float;
        IFormatProvider invariantCulture = (IFormatProvider) CultureInfo.InvariantCulture;
        // Scales a byte to the 0..1 range: 255 gives 1 and 128 gives about 0.502.
        float byteToUnit = 1f / (float) byte.MaxValue;
        // Each node is dispatched on its Name alone, so start and end elements of the same name
        // reach the same branch, and branches that care check NodeType. Once one branch matches,
        // no other branch sees that node.
        while (xmlTextReader.Read())
        {
          if (xmlTextReader.Name == EncodedStringTable.Bz())
          {
            // Three attributes are read by position as the vertex indices of a face with no
            // property: Submeshes gets -1 and each corner a -1 property index. In the positional
            // forms BoneIndices always gets three entries per face, which keeps it aligned one to
            // one with Triangles.
            if (xmlTextReader.AttributeCount == 3)
            {
              xmlTextReader.MoveToAttribute(0);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(1);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(2);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              mesh.Submeshes.Add(-1);
              mesh.BoneIndices.Add(-1);
              mesh.BoneIndices.Add(-1);
              mesh.BoneIndices.Add(-1);
            }
            else if (xmlTextReader.AttributeCount == 5)
            {
              // Five attributes give three indices, a property record id, and then one property
              // index shared by all three corners.
              xmlTextReader.MoveToAttribute(0);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(1);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(2);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(3);
              mesh.Submeshes.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(4);
              int propertyIndex = xmlTextReader.ReadContentAsInt();
              mesh.BoneIndices.Add(propertyIndex);
              mesh.BoneIndices.Add(propertyIndex);
              mesh.BoneIndices.Add(propertyIndex);
            }
            else if (xmlTextReader.AttributeCount == 7)
            {
              // Seven attributes give three indices, a property record id, and a separate property
              // index for each corner. All are read by position, so attribute order in the file
              // matters.
              xmlTextReader.MoveToAttribute(0);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(1);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(2);
              mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(3);
              mesh.Submeshes.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(4);
              mesh.BoneIndices.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(5);
              mesh.BoneIndices.Add(xmlTextReader.ReadContentAsInt());
              xmlTextReader.MoveToAttribute(6);
              mesh.BoneIndices.Add(xmlTextReader.ReadContentAsInt());
            }
            else
            {
              // Any other attribute count is matched by name, taking the names in attribute order.
              // A corner whose index attribute is missing leaves BoneIndices shorter than
              // Triangles, and the later colour and UV steps then skip the whole mesh.
              int submeshesBefore = mesh.Submeshes.Count;
              for (int i = 0; i < xmlTextReader.AttributeCount; ++i)
              {
                xmlTextReader.MoveToAttribute(i);
                if (xmlTextReader.Name == EncodedStringTable.bA() || xmlTextReader.Name == EncodedStringTable.ba() || xmlTextReader.Name == EncodedStringTable.bB())
                {
                  mesh.Triangles.Add(xmlTextReader.ReadContentAsInt());
                }
                else if (xmlTextReader.Name == EncodedStringTable.bb())
                {
                  mesh.Submeshes.Add(xmlTextReader.ReadContentAsInt());
                }

                if (xmlTextReader.Name == EncodedStringTable.bC() || xmlTextReader.Name == EncodedStringTable.bc() || xmlTextReader.Name == EncodedStringTable.bD())
                {
                  mesh.BoneIndices.Add(xmlTextReader.ReadContentAsInt());
                }
              }
              // A face without its own property id inherits the object's Layout, which is -1 when
              // the object start had none.
              if (mesh.Submeshes.Count == submeshesBefore)
                mesh.Submeshes.Add(mesh.Layout);
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.BX())
          {
            // Positions come from the first three attributes by position, and an element with
            // fewer attributes adds no vertex.
            if (xmlTextReader.AttributeCount >= 3)
            {
              xmlTextReader.MoveToAttribute(0);
              float attfX = xmlTextReader.ReadContentAsFloat();
              xmlTextReader.MoveToAttribute(1);
              float attfY = xmlTextReader.ReadContentAsFloat();
              xmlTextReader.MoveToAttribute(2);
              float attfZ = xmlTextReader.ReadContentAsFloat();
              mesh.Vertices.Add(new Vector3(attfX, attfY, attfZ));
            }
          }
          else if (inComponents && xmlTextReader.Name == EncodedStringTable.Bt())
          {
            // Each aj() attribute appends a child object id to Weights. BindPoses is kept
            // index-aligned with Weights, which the ancestor walk relies on when it matches
            // parent.Weights[j] to a child id. Both lists come from the BT() start element of the
            // current object.
            int objectId = -1;
            for (int i = 0; i < xmlTextReader.AttributeCount; ++i)
            {
              xmlTextReader.MoveToAttribute(i);
              if (xmlTextReader.Name == EncodedStringTable.aj())
              {
                objectId = xmlTextReader.ReadContentAsInt();
                mesh.Weights.Add(objectId);
              }
              else if (xmlTextReader.Name == EncodedStringTable.aK())
              {
                // The transform text is split on single spaces. Consecutive spaces give empty
                // parts, on which float.Parse throws.
                string[] parts = xmlTextReader.ReadContentAsString().Split(' ');
                Matrix4x4 matrix = default(Matrix4x4);
                // Twelve numbers fill the first three columns row by row: parts 0-2 go to row 0,
                // 3-5 to row 1, 6-8 to row 2, and 9-11 to the bottom row m30..m32. With fewer than
                // twelve parts those entries stay zero.
                if (parts.Length >= 12)
                {
                  matrix.m00 = float.Parse(parts[0], style, invariantCulture);
                  matrix.m01 = float.Parse(parts[1], style, invariantCulture);
                  matrix.m02 = float.Parse(parts[2], style, invariantCulture);
                  matrix.m10 = float.Parse(parts[3], style, invariantCulture);
                  matrix.m11 = float.Parse(parts[4], style, invariantCulture);
                  matrix.m12 = float.Parse(parts[5], style, invariantCulture);
                  matrix.m20 = float.Parse(parts[6], style, invariantCulture);
                  matrix.m21 = float.Parse(parts[7], style, invariantCulture);
                  matrix.m22 = float.Parse(parts[8], style, invariantCulture);
                  matrix.m30 = float.Parse(parts[9], style, invariantCulture);
                  matrix.m31 = float.Parse(parts[10], style, invariantCulture);
                  matrix.m32 = float.Parse(parts[11], style, invariantCulture);
                }
                // The last column is forced to (0,0,0,1). MultiplyPoint3x4 reads translation from
                // m03, m13 and m23, not from the bottom row filled above, so these matrices go
                // through Transpose before they are applied to points.
                matrix.m03 = 0.0f;
                matrix.m13 = 0.0f;
                matrix.m23 = 0.0f;
                matrix.m33 = 1f;
                mesh.BindPoses.Add(matrix);
              }
            }
            // A component without a transform attribute gets identity so the two lists stay the
            // same length. Example: only aj=12 gives Weights [12] and BindPoses [identity].
            if (mesh.BindPoses.Count < mesh.Weights.Count)
              mesh.BindPoses.Add(Matrix4x4.identity);
          }
          else if (xmlTextReader.Name == EncodedStringTable.bM())
          {
            // Colours go to the channel opened by the last bO() start. An element whose af()
            // attribute is missing or empty adds nothing, which shifts the index of every later
            // colour.
            string attribute = xmlTextReader.GetAttribute(EncodedStringTable.af());
            if (!string.IsNullOrEmpty(attribute))
            {
              // Hex pairs are read after a one-character prefix. For a value like #FF8000, r =
              // 255/255 = 1, g = 128/255 ≈ 0.502, b = 0, and a = 1 because the text is shorter
              // than nine characters. A value shorter than seven characters makes Substring throw.
              color.r = (float) int.Parse(attribute.Substring(1, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              color.g = (float) int.Parse(attribute.Substring(3, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              color.b = (float) int.Parse(attribute.Substring(5, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              if (attribute.Length >= 9)
                color.a = (float) int.Parse(attribute.Substring(7, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              else
                color.a = 1f;
              channel.Colors.Add(color);
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.bm())
          {
            // U and V come from the first two attributes into the channel opened by the last bo()
            // start. Their position in TexCoordList is the index that face corners later use.
            if (xmlTextReader.AttributeCount >= 2)
            {
              xmlTextReader.MoveToAttribute(0);
              float attfU = xmlTextReader.ReadContentAsFloat();
              xmlTextReader.MoveToAttribute(1);
              float attfV = xmlTextReader.ReadContentAsFloat();
              channel.TexCoordList.Add(new Vector2(attfU, attfV));
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.bN())
          {
            // Cells go into the atlas created by the last br() start. Two attributes give column
            // and row with Scale set to -1, four add scale and offset, and any other count is
            // ignored.
            if (xmlTextReader.AttributeCount == 2)
            {
              AtlasCell cell = new AtlasCell();
              xmlTextReader.MoveToAttribute(0);
              cell.Column = xmlTextReader.ReadContentAsInt();
              xmlTextReader.MoveToAttribute(1);
              cell.Row = xmlTextReader.ReadContentAsInt();
              cell.Scale = -1f;
              mesh.UvAtlas.Cells.Add(cell);
            }
            else if (xmlTextReader.AttributeCount == 4)
            {
              AtlasCell cell = new AtlasCell();
              xmlTextReader.MoveToAttribute(0);
              cell.Column = xmlTextReader.ReadContentAsInt();
              xmlTextReader.MoveToAttribute(1);
              cell.Row = xmlTextReader.ReadContentAsInt();
              xmlTextReader.MoveToAttribute(2);
              cell.Scale = xmlTextReader.ReadContentAsFloat();
              xmlTextReader.MoveToAttribute(3);
              cell.Offset = xmlTextReader.ReadContentAsFloat();
              mesh.UvAtlas.Cells.Add(cell);
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.aH())
          {
            // At the end of an object, Prepare runs, the mesh is stored under its Id, and Bt()
            // elements are ignored until the next object starts. XmlTextReader reports no
            // EndElement for an empty element, so an object written as a self-closing element is
            // not stored.
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
            {
              mesh.Prepare();
              records[mesh.Id] = (DataRecord) mesh;
              inComponents = false;
            }
            else
            {
              // A new object starts with Layout -1, so faces without a property id fall back to
              // none. Its geometry lists are created at a BW() start, and the second pass treats a
              // mesh whose Vertices is null as a container of components.
              mesh = new MeshData();
              mesh.Layout = -1;
              inComponents = true;
              for (int i = 0; i < xmlTextReader.AttributeCount; ++i)
              {
                xmlTextReader.MoveToAttribute(i);
                if (xmlTextReader.Name == EncodedStringTable.Z())
                  mesh.Id = xmlTextReader.ReadContentAsInt();
                else if (xmlTextReader.Name == EncodedStringTable.aI())
                  mesh.Name = xmlTextReader.ReadContentAsString();
                else if (xmlTextReader.Name == EncodedStringTable.ah())
                  mesh.SourcePath = xmlTextReader.ReadContentAsString();
                else if (xmlTextReader.Name == EncodedStringTable.bb())
                  mesh.Layout = xmlTextReader.ReadContentAsInt();
                else if (xmlTextReader.Name == EncodedStringTable.bn())
                  mesh.Version = xmlTextReader.ReadContentAsInt();
              }
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.BW())
          {
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
            {
              ++meshCount;
            }
            else
            {
              // Fresh lists per BW() start mean a second BW() in the same object discards the
              // geometry of the first.
              mesh.Triangles = new List<int>();
              mesh.Vertices = new List<Vector3>();
              mesh.Submeshes = new List<int>();
              mesh.BoneIndices = new List<int>();
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.bO())
          {
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
            {
              // The colour channel is stored under its id when it closes.
              channel.Prepare();
              records[channel.Id] = (DataRecord) channel;
            }
            else
            {
              // A colour channel reads its id from its first attribute by position and gets
              // ChannelIndex -1. Later steps tell colour channels from texture channels by which
              // of Colors or TexCoords is non-null.
              channel = new VertexChannel();
              channel.ChannelIndex = -1;
              xmlTextReader.MoveToAttribute(0);
              channel.Id = xmlTextReader.ReadContentAsInt();
              channel.Colors = new List<Color>();
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.bo())
          {
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
            {
              channel.Prepare();
              records[channel.Id] = (DataRecord) channel;
            }
            else
            {
              channel = new VertexChannel();
              // A texture-coordinate channel reads its id by name. ChannelIndex is the id of the
              // MaterialDef whose ImagePath becomes the mesh texture, and it and Mode fall back to
              // -1 when absent.
              xmlTextReader.MoveToAttribute(EncodedStringTable.Z());
              channel.Id = xmlTextReader.ReadContentAsInt();
              if (xmlTextReader.MoveToAttribute(EncodedStringTable.aD()))
              {
                channel.ChannelIndex = xmlTextReader.ReadContentAsInt();
              }
              else
              {
                channel.ChannelIndex = -1;
              }
              if (xmlTextReader.MoveToAttribute(EncodedStringTable.bP()))
              {
                channel.Mode = xmlTextReader.ReadContentAsInt();
              }
              else
              {
                channel.Mode = -1;
              }
              channel.TexCoordList = new List<Vector2>();
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.bp())
          {
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
            {
              material.Prepare();
              records[material.Id] = (DataRecord) material;
              material = (MaterialDef) null;
            }
            else
            {
              // A material start closes a pending material that saw no end element, but only if
              // that material has an ImagePath; otherwise it is dropped when material is replaced.
              if (material != null && !string.IsNullOrEmpty(material.ImagePath))
              {
                material.Prepare();
                records[material.Id] = (DataRecord) material;
                material = (MaterialDef) null;
              }
              // IsEmptyElement must be read before the MoveToAttribute calls, because on an
              // attribute node the property reports false.
              bool isEmpty = xmlTextReader.IsEmptyElement;
              material = new MaterialDef();
              xmlTextReader.MoveToAttribute(EncodedStringTable.Z());
              material.Id = xmlTextReader.ReadContentAsInt();
              xmlTextReader.MoveToAttribute(EncodedStringTable.z());
              material.ImagePath = xmlTextReader.ReadContentAsString();
              // The optional name, group and suffix attributes are looked up only when there is
              // something beyond the id and image path.
              if (xmlTextReader.AttributeCount >= 3)
              {
                if (xmlTextReader.MoveToAttribute(EncodedStringTable.aA()))
                  material.MapName = xmlTextReader.ReadContentAsString();
                if (xmlTextReader.MoveToAttribute(EncodedStringTable.aB()))
                  material.Group = xmlTextReader.ReadContentAsString();
                if (xmlTextReader.MoveToAttribute(EncodedStringTable.aC()))
                  material.Suffix = xmlTextReader.ReadContentAsString();
              }
              // A self-closing material produces no EndElement, so it is stored here at once.
              if (isEmpty)
              {
                material.Prepare();
                records[material.Id] = (DataRecord) material;
                material = (MaterialDef) null;
              }
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.BT())
          {
            if (xmlTextReader.NodeType != XmlNodeType.EndElement)
            {
              // A BT() start resets the current mesh's child ids and bind poses, while its end tag
              // does nothing.
              mesh.Weights = new List<int>();
              mesh.BindPoses = new List<Matrix4x4>();
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.bQ())
          {
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
            {
              colorGroup.Prepare();
              records[colorGroup.Id] = (DataRecord) colorGroup;
              inColorGroup = false;
            }
            else
            {
              // A colour group takes its Id by name and its Priority from bP(), or -1 when absent.
              // inColorGroup admits bq() entries until the group's end element.
              colorGroup = new ColorGroup();
              inColorGroup = true;
              xmlTextReader.MoveToAttribute(EncodedStringTable.Z());
              colorGroup.Id = xmlTextReader.ReadContentAsInt();
              if (xmlTextReader.MoveToAttribute(EncodedStringTable.bP()))
              {
                colorGroup.Priority = xmlTextReader.ReadContentAsInt();
              }
              else
              {
                colorGroup.Priority = -1;
              }
              colorGroup.Tints = new List<Color>();
              colorGroup.TextureNames = new List<string>();
            }
          }
          else if (inColorGroup && xmlTextReader.Name == EncodedStringTable.bq())
          {
            // Every bq() entry adds its aI() name, but a tint only when bR() is present and
            // non-empty, so TextureNames and Tints can differ in length. Later code indexes Tints
            // alone.
            xmlTextReader.MoveToAttribute(EncodedStringTable.aI());
            colorGroup.TextureNames.Add(xmlTextReader.ReadContentAsString());
            string attribute = xmlTextReader.GetAttribute(EncodedStringTable.bR());
            if (!string.IsNullOrEmpty(attribute))
            {
              color.r = (float) int.Parse(attribute.Substring(1, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              color.g = (float) int.Parse(attribute.Substring(3, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              color.b = (float) int.Parse(attribute.Substring(5, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              if (attribute.Length >= 9)
                color.a = (float) int.Parse(attribute.Substring(7, 2), NumberStyles.HexNumber, invariantCulture) * byteToUnit;
              else
                color.a = 1f;
              colorGroup.Tints.Add(color);
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.br())
          {
            if (xmlTextReader.NodeType != XmlNodeType.EndElement)
            {
              // A br() start gives the current mesh a new atlas with an empty cell list for the
              // following bN() elements.
              mesh.UvAtlas = new Atlas();
              mesh.UvAtlas.Cells = new List<AtlasCell>();
              for (int i = 0; i < xmlTextReader.AttributeCount; ++i)
              {
                xmlTextReader.MoveToAttribute(i);
                if (xmlTextReader.Name == EncodedStringTable.bS())
                {
                  mesh.UvAtlas.Width = xmlTextReader.ReadContentAsFloat();
                }
                else if (xmlTextReader.Name == EncodedStringTable.bs())
                {
                  mesh.UvAtlas.Height = xmlTextReader.ReadContentAsFloat();
                }
                else if (xmlTextReader.Name == EncodedStringTable.bT())
                {
                  // The unit text is compared case-insensitively with bt(). Only a match changes
                  // Columns, setting it to 0; any other value leaves the new atlas as created.
                  string unit = xmlTextReader.ReadContentAsString();
                  if (!string.IsNullOrEmpty(unit))
                  {
                    unit = unit.ToLowerInvariant();
                    if (unit == EncodedStringTable.bt())
                      mesh.UvAtlas.Columns = (byte) 0;
                  }
                }
                else if (xmlTextReader.Name == EncodedStringTable.bU())
                {
                  mesh.UvAtlas.Rows = xmlTextReader.ReadContentAsInt();
                }
                else if (xmlTextReader.Name == EncodedStringTable.bu())
                {
                  mesh.UvAtlas.Name = xmlTextReader.ReadContentAsString();
                }
              }
            }
          }
          else if (xmlTextReader.Name == EncodedStringTable.ai())
          {
            // The start and end of ai() toggle inBuild, which gates aJ() placements.
            if (xmlTextReader.NodeType == XmlNodeType.EndElement)
              inBuild = false;
            else
              inBuild = true;
          }
          else if (xmlTextReader.Name == EncodedStringTable.aJ())
          {
            if (inBuild)
            {
              // A placement records the target object id in BoneIndex. IsSkinned is set true only
              // when a transform attribute is read, and it later becomes the Visibility flag that
              // decides whether the instance is transformed.
              BoneBinding binding = new BoneBinding();
              int objectId = -1;
              for (int i = 0; i < xmlTextReader.AttributeCount; ++i)
              {
                xmlTextReader.MoveToAttribute(i);
                if (xmlTextReader.Name == EncodedStringTable.aj())
                {
                  objectId = xmlTextReader.ReadContentAsInt();
                  binding.BoneIndex = objectId;
                }
                else if (xmlTextReader.Name == EncodedStringTable.aK())
                {
                  string[] parts = xmlTextReader.ReadContentAsString().Split(' ');
                  Matrix4x4 matrix = default(Matrix4x4);
                  if (parts.Length >= 12)
                  {
                    matrix.m00 = float.Parse(parts[0], style, invariantCulture);
                    matrix.m01 = float.Parse(parts[1], style, invariantCulture);
                    matrix.m02 = float.Parse(parts[2], style, invariantCulture);
                    matrix.m10 = float.Parse(parts[3], style, invariantCulture);
                    matrix.m11 = float.Parse(parts[4], style, invariantCulture);
                    matrix.m12 = float.Parse(parts[5], style, invariantCulture);
                    matrix.m20 = float.Parse(parts[6], style, invariantCulture);
                    matrix.m21 = float.Parse(parts[7], style, invariantCulture);
                    matrix.m22 = float.Parse(parts[8], style, invariantCulture);
                    matrix.m30 = float.Parse(parts[9], style, invariantCulture);
                    matrix.m31 = float.Parse(parts[10], style, invariantCulture);
                    matrix.m32 = float.Parse(parts[11], style, invariantCulture);
                  }
                  matrix.m03 = 0.0f;
                  matrix.m13 = 0.0f;
                  matrix.m23 = 0.0f;
                  matrix.m33 = 1f;
                  binding.BindPose = matrix;
                  binding.IsSkinned = true;
                }
              }
              // The placement is kept even without an object id. The resolve loop skips any whose
              // BoneIndex is negative or not a known record id.
              bindings.Add(binding);
            }
          }
        }
        // After the last node, a material still open with an ImagePath is stored, and one without
        // is discarded.
        if (material != null && !string.IsNullOrEmpty(material.ImagePath))
        {
          material.Prepare();
          records[material.Id] = (DataRecord) material;
          material = (MaterialDef) null;
        }
      }
      // Each placement is attached to the record it names, which is cast to MeshData, so an id
      // naming a record of another type makes the cast throw. Transforms, Visibility and Groups
      // stay index-aligned, with one entry each per placement.
      for (int i = 0; i < bindings.Count; ++i)
      {
        DataRecord record;
        if (bindings[i].BoneIndex >= 0 && records.TryGetValue(bindings[i].BoneIndex, out record))
        {
          MeshData target = (MeshData) record;
          if (target.Transforms == null)
            target.Transforms = new List<Matrix4x4>();
          if (target.Visibility == null)
            target.Visibility = new List<bool>();
          if (target.Groups == null)
            target.Groups = new List<int>();
          // bindings[i] is assigned through the List indexer, which compiles only because
          // BoneBinding is a reference type, so the transposed pose is written back into the
          // stored binding. Poses of unskinned placements stay untransposed, but their Visibility
          // is false and they are never applied to vertices.
          if (bindings[i].IsSkinned)
            bindings[i].BindPose = Transpose(bindings[i].BindPose);
          target.Transforms.Add(bindings[i].BindPose);
          target.Visibility.Add(bindings[i].IsSkinned);
          target.Groups.Add(bindings[i].BoneIndex);
        }
      }
      // Objects without their own Vertices are treated as containers. Each child id in Weights
      // gets the container's id appended to ParentIds, which gives the upward links the ancestor
      // walk follows. A child listed twice gets the parent twice, and Weights is read without a
      // null check.
      foreach (KeyValuePair<int, DataRecord> entry in records)
      {
        if (entry.Value.Kind == (byte) 0)
        {
          MeshData meshRecord = (MeshData) entry.Value;
          if (meshRecord.Vertices == null)
          {
            for (int i = 0; i < meshRecord.Weights.Count; ++i)
            {
              DataRecord childRecord;
              if (meshRecord.Weights[i] >= 0 && records.TryGetValue(meshRecord.Weights[i], out childRecord))
              {
                MeshData child = (MeshData) childRecord;
                if (child.ParentIds == null)
                  child.ParentIds = new List<int>() { meshRecord.Id };
                else
                  child.ParentIds.Add(meshRecord.Id);
              }
            }
            // A container's own Layout is kept for its descendants. A colour group with at least
            // one tint and one name goes into BottomIndices, and a colour channel goes into
            // MaterialIds when Version is not negative. The ancestor walk later averages both into
            // the mesh tint.
            if (meshRecord.Layout >= 0 && records.TryGetValue(meshRecord.Layout, out DataRecord layoutRecord))
            {
              if (layoutRecord.Kind == (byte) 3)
              {
                ColorGroup group = (ColorGroup) layoutRecord;
                if (group.Tints != null && group.TextureNames != null && group.Tints.Count > 0 && group.TextureNames.Count > 0)
                {
                  if (meshRecord.BottomIndices == null)
                    meshRecord.BottomIndices = new List<int>() { layoutRecord.Id };
                  else
                    meshRecord.BottomIndices.Add(layoutRecord.Id);
                }
              }
              else if (layoutRecord.Kind == (byte) 1)
              {
                VertexChannel layoutChannel = (VertexChannel) layoutRecord;
                if (meshRecord.Version >= 0 && layoutChannel.Colors != null && layoutChannel.Colors != null)
                {
                  if (meshRecord.MaterialIds == null)
                    meshRecord.MaterialIds = new List<int>() { layoutRecord.Id };
                  else
                    meshRecord.MaterialIds.Add(layoutRecord.Id);
                }
              }
            }
          }
        }
      }
      // From here on, the arrays sized by meshCount are scratch slots indexed by meshIndex. The
      // final out values are rebuilt from the all* lists, which hold one entry per instance.
      int meshIndex = 0;
      vertices = new Vector3[meshCount][];
      uvs = new Vector2[meshCount][];
      triangles = new int[meshCount][];
      colors = new Color[meshCount][];
      names = new string[meshCount];
      textures = new string[meshCount];
      List<Vector3[]> allVertices = new List<Vector3[]>();
      List<Vector2[]> allUvs = new List<Vector2[]>();
      List<int[]> allTriangles = new List<int[]>();
      List<Color[]> allColors = new List<Color[]>();
      List<string> allNames = new List<string>();
      List<string> allTextures = new List<string>();
      // Meshes are visited in the dictionary's enumeration order, which also sets the order of the
      // output entries.
      foreach (KeyValuePair<int, DataRecord> entry in records)
      {
        if (entry.Value.Kind == (byte) 0)
        {
          MeshData meshData = (MeshData) entry.Value;
          // A mesh with no vertices produces no output and takes no slot.
          if (meshData.Vertices != null && meshData.Vertices.Count > 0)
          {
            // These sums and colorSamples collect an inherited tint from the ancestors and from
            // the mesh's own Layout. It is blended into the vertex colours after the geometry is
            // built.
            float sumR = 0.0f;
            float sumB = 0.0f;
            float sumG = 0.0f;
            float sumA = 0.0f;
            int colorSamples = 0;
            // Ancestor placements are collected first and the mesh's own placements after them;
            // each entry yields one output instance.
            List<Matrix4x4> instanceTransforms = new List<Matrix4x4>();
            List<bool> instanceFlags = new List<bool>();
            int[] colorCounts;
            // With faces, the geometry is built from Triangles. Without faces, an atlas or an
            // empty mesh is used further down.
            if (meshData.Triangles.Count > 0)
            {
              names[meshIndex] = meshData.Name;
              List<int> parents = meshData.ParentIds;
              List<Matrix4x4> bindTransforms = new List<Matrix4x4>();
              List<int> bindOwners = new List<int>();
              if (parents == null)
              {
                parents = new List<int>();
              }
              else
              {
                // This is a breadth-first walk up ParentIds, and frontierParents[k] is the child
                // from which frontier[k] was reached, so only the poses a parent lists for that
                // child are taken. Example: mesh 5 sits in container 7 with pose P, and 7 is
                // placed with transform B. Depth 0 has frontier [7] and parents [5], so P joins
                // bindTransforms with owner 7 and B joins instanceTransforms. Container 7 has no
                // ParentIds, so the walk ends.
                List<int> frontier = new List<int>();
                frontier.AddRange((IEnumerable<int>) parents);
                List<int> frontierParents = new List<int>(frontier.Count);
                for (int k = 0; k < frontier.Count; ++k)
                  frontierParents.Add(meshData.Id);
                int depth = 0;
                bool hasName = false;
                // The mesh keeps its own name only when that name is longer than two characters
                // and lacks bV(). Otherwise the first ancestor that carries colour-group layouts
                // and has a name longer than three characters supplies the name.
                if (!string.IsNullOrEmpty(names[meshIndex]) && names[meshIndex].Length > 2 && !names[meshIndex].Contains(EncodedStringTable.bV()))
                  hasName = true;
                // depth < 6 caps the walk at six levels, which also ends it if ParentIds form a
                // cycle.
                while (frontier.Count > 0 && depth < 6)
                {
                  List<int> nextFrontier = new List<int>();
                  List<int> nextParents = new List<int>();
                  for (int k = 0; k < frontier.Count; ++k)
                  {
                    // Every frontier id came from ParentIds and therefore names a container
                    // record, read here as MeshData.
                    MeshData parent = (MeshData) records[frontier[k]];
                    if (parent.BindPoses != null)
                    {
                      for (int j = 0; j < parent.BindPoses.Count; ++j)
                      {
                        // parent.Weights is indexed with j taken from BindPoses, which relies on
                        // the two lists being the same length.
                        if (parent.Weights[j] == frontierParents[k])
                        {
                          bindTransforms.Add(parent.BindPoses[j]);
                          bindOwners.Add(parent.Id);
                        }
                      }
                    }
                    // An ancestor's placements become instances of this mesh, in the order the
                    // ancestors are visited.
                    if (parent.Transforms != null)
                    {
                      for (int j = 0; j < parent.Transforms.Count; ++j)
                      {
                        instanceTransforms.Add(parent.Transforms[j]);
                        instanceFlags.Add(parent.Visibility[j]);
                      }
                    }
                    // Next level's frontier is this parent's own parents, each tagged with this
                    // parent as the child reached from.
                    if (parent.ParentIds != null)
                    {
                      nextFrontier.AddRange((IEnumerable<int>) parent.ParentIds);
                      for (int j = 0; j < parent.ParentIds.Count; ++j)
                        nextParents.Add(frontier[k]);
                    }
                    // Each colour group kept in BottomIndices contributes its first tint as one
                    // colour sample.
                    if (parent.BottomIndices != null && parent.BottomIndices.Count >= 1)
                    {
                      for (int j = 0; j < parent.BottomIndices.Count; ++j)
                      {
                        ColorGroup group = (ColorGroup) records[parent.BottomIndices[j]];
                        sumR += group.Tints[0].r;
                        sumG += group.Tints[0].g;
                        sumB += group.Tints[0].b;
                        sumA += group.Tints[0].a;
                        ++colorSamples;
                      }
                      if (!hasName && !string.IsNullOrEmpty(parent.Name) && parent.Name.Length > 3)
                      {
                        names[meshIndex] = parent.Name;
                        hasName = true;
                      }
                    }
                    // Each kept colour channel contributes the colour at the ancestor's Version,
                    // when Version falls inside the channel's colour list.
                    if (parent.MaterialIds != null && parent.MaterialIds.Count >= 1)
                    {
                      for (int j = 0; j < parent.MaterialIds.Count; ++j)
                      {
                        VertexChannel parentChannel = (VertexChannel) records[parent.MaterialIds[j]];
                        if (parent.Version >= 0 && parent.Version < parentChannel.Colors.Count)
                        {
                          Color channelColor = parentChannel.Colors[parent.Version];
                          sumR += channelColor.r;
                          sumG += channelColor.g;
                          sumB += channelColor.b;
                          sumA += channelColor.a;
                          ++colorSamples;
                        }
                      }
                    }
                  }
                  frontier = nextFrontier;
                  frontierParents = nextParents;
                  ++depth;
                }
              }
              // Without splitting, each vertex gets one colour and one UV. Colours of all faces
              // touching the vertex are averaged, and UVs are first come, first served.
              if (!splitVertices)
              {
                triangles[meshIndex] = meshData.Triangles.ToArray();
                // Per-corner colours and UVs are used only when BoneIndices has exactly one entry
                // per triangle index; otherwise the mesh gets no colours or UVs.
                if (meshData.Submeshes != null && meshData.BoneIndices.Count == triangles[meshIndex].Length)
                {
                  // colorSums keeps red in w, green in x, blue in y and alpha in z, and the
                  // averaging loop reads them back with the same mapping.
                  Vector4[] colorSums = new Vector4[meshData.Vertices.Count];
                  colorCounts = new int[colorSums.Length];
                  Vector2[] uvValues = new Vector2[meshData.Vertices.Count];
                  int[] uvCounts = new int[colorSums.Length];
                  int textureId = -1;
                  bool hasColor = false;
                  for (int v0 = 0; v0 < triangles[meshIndex].Length; v0 += 3)
                  {
                    int face = v0 / 3;
                    // The face's property id picks a record: a channel (Kind 1) with colours or
                    // texture coordinates, or a colour group (Kind 3). Each corner's BoneIndices
                    // entry indexes that record's list.
                    int propertyId = meshData.Submeshes[face];
                    if (propertyId >= 0)
                    {
                      if (records[propertyId].Kind == (byte) 1)
                      {
                        VertexChannel faceChannel = (VertexChannel) records[propertyId];
                        int v1 = v0 + 1;
                        int v2 = v0 + 2;
                        // Each face adds its corner colours to the three vertices it uses and
                        // counts one sample per vertex. Example: a vertex shared by a red face and
                        // a blue face sums to (1,0,1,2) over two samples.
                        if (faceChannel.Colors != null)
                        {
                          hasColor = true;
                          colorSums[triangles[meshIndex][v0]].w += faceChannel.Colors[meshData.BoneIndices[v0]].r;
                          colorSums[triangles[meshIndex][v0]].x += faceChannel.Colors[meshData.BoneIndices[v0]].g;
                          colorSums[triangles[meshIndex][v0]].y += faceChannel.Colors[meshData.BoneIndices[v0]].b;
                          colorSums[triangles[meshIndex][v0]].z += faceChannel.Colors[meshData.BoneIndices[v0]].a;
                          colorSums[triangles[meshIndex][v1]].w += faceChannel.Colors[meshData.BoneIndices[v1]].r;
                          colorSums[triangles[meshIndex][v1]].x += faceChannel.Colors[meshData.BoneIndices[v1]].g;
                          colorSums[triangles[meshIndex][v1]].y += faceChannel.Colors[meshData.BoneIndices[v1]].b;
                          colorSums[triangles[meshIndex][v1]].z += faceChannel.Colors[meshData.BoneIndices[v1]].a;
                          colorSums[triangles[meshIndex][v2]].w += faceChannel.Colors[meshData.BoneIndices[v2]].r;
                          colorSums[triangles[meshIndex][v2]].x += faceChannel.Colors[meshData.BoneIndices[v2]].g;
                          colorSums[triangles[meshIndex][v2]].y += faceChannel.Colors[meshData.BoneIndices[v2]].b;
                          colorSums[triangles[meshIndex][v2]].z += faceChannel.Colors[meshData.BoneIndices[v2]].a;
                          colorCounts[triangles[meshIndex][v0]] += 1;
                          colorCounts[triangles[meshIndex][v1]] += 1;
                          colorCounts[triangles[meshIndex][v2]] += 1;
                        }
                        else if (faceChannel.TexCoords != null)
                        {
                          // The first texture channel found fixes textureId and takes the mesh's
                          // texture path from the MaterialDef with that id. A channel with a
                          // negative ChannelIndex leaves it unset, so a later channel can still
                          // set it.
                          if (textureId < 0)
                          {
                            textureId = faceChannel.ChannelIndex;
                            if (textureId >= 0)
                            {
                              MaterialDef materialDef = (MaterialDef) records[textureId];
                              textures[meshIndex] = materialDef.ImagePath;
                            }
                            else
                              textureId = -1;
                          }
                          // A vertex's UV is written only while it is still (0,0), so the first
                          // face to reach the vertex wins. A UV that is exactly (0,0) leaves the
                          // slot open for a later face.
                          if (uvValues[triangles[meshIndex][v0]].x == 0.0f && uvValues[triangles[meshIndex][v0]].y == 0.0f)
                          {
                            uvValues[triangles[meshIndex][v0]].x = faceChannel.TexCoords[meshData.BoneIndices[v0]].x;
                            uvValues[triangles[meshIndex][v0]].y = faceChannel.TexCoords[meshData.BoneIndices[v0]].y;
                            ++uvCounts[triangles[meshIndex][v0]];
                          }
                          if (uvValues[triangles[meshIndex][v1]].x == 0.0f && uvValues[triangles[meshIndex][v1]].y == 0.0f)
                          {
                            uvValues[triangles[meshIndex][v1]].x = faceChannel.TexCoords[meshData.BoneIndices[v1]].x;
                            uvValues[triangles[meshIndex][v1]].y = faceChannel.TexCoords[meshData.BoneIndices[v1]].y;
                            ++uvCounts[triangles[meshIndex][v1]];
                          }
                          if (uvValues[triangles[meshIndex][v2]].x == 0.0f && uvValues[triangles[meshIndex][v2]].y == 0.0f)
                          {
                            uvValues[triangles[meshIndex][v2]].x = faceChannel.TexCoords[meshData.BoneIndices[v2]].x;
                            uvValues[triangles[meshIndex][v2]].y = faceChannel.TexCoords[meshData.BoneIndices[v2]].y;
                            ++uvCounts[triangles[meshIndex][v2]];
                          }
                        }
                      }
                      else if (records[propertyId].Kind == (byte) 3)
                      {
                        // A colour group adds the tints chosen by the corner indices, in the same
                        // way as a colour channel.
                        ColorGroup group = (ColorGroup) records[propertyId];
                        int v1 = v0 + 1;
                        int v2 = v0 + 2;
                        hasColor = true;
                        colorSums[triangles[meshIndex][v0]].w += group.Tints[meshData.BoneIndices[v0]].r;
                        colorSums[triangles[meshIndex][v0]].x += group.Tints[meshData.BoneIndices[v0]].g;
                        colorSums[triangles[meshIndex][v0]].y += group.Tints[meshData.BoneIndices[v0]].b;
                        colorSums[triangles[meshIndex][v0]].z += group.Tints[meshData.BoneIndices[v0]].a;
                        colorSums[triangles[meshIndex][v1]].w += group.Tints[meshData.BoneIndices[v1]].r;
                        colorSums[triangles[meshIndex][v1]].x += group.Tints[meshData.BoneIndices[v1]].g;
                        colorSums[triangles[meshIndex][v1]].y += group.Tints[meshData.BoneIndices[v1]].b;
                        colorSums[triangles[meshIndex][v1]].z += group.Tints[meshData.BoneIndices[v1]].a;
                        colorSums[triangles[meshIndex][v2]].w += group.Tints[meshData.BoneIndices[v2]].r;
                        colorSums[triangles[meshIndex][v2]].x += group.Tints[meshData.BoneIndices[v2]].g;
                        colorSums[triangles[meshIndex][v2]].y += group.Tints[meshData.BoneIndices[v2]].b;
                        colorSums[triangles[meshIndex][v2]].z += group.Tints[meshData.BoneIndices[v2]].a;
                        colorCounts[triangles[meshIndex][v0]] += 1;
                        colorCounts[triangles[meshIndex][v1]] += 1;
                        colorCounts[triangles[meshIndex][v2]] += 1;
                      }
                    }
                  }
                  // A vertex with n samples gets its sum divided by n, so the red and blue example
                  // above gives (0.5,0,0.5,1). A vertex that no face coloured becomes black with
                  // count -1, which the tint blend reads as replacing it with the tint.
                  colors[meshIndex] = new Color[meshData.Vertices.Count];
                  uvs[meshIndex] = new Vector2[meshData.Vertices.Count];
                  for (int v = 0; v < colorSums.Length; ++v)
                  {
                    if (colorCounts[v] >= 1)
                    {
                      float scale = 1f / (float) colorCounts[v];
                      colors[meshIndex][v].r = colorSums[v].w * scale;
                      colors[meshIndex][v].g = colorSums[v].x * scale;
                      colors[meshIndex][v].b = colorSums[v].y * scale;
                      colors[meshIndex][v].a = colorSums[v].z * scale;
                    }
                    else
                    {
                      colors[meshIndex][v] = Color.black;
                      colorCounts[v] = -1;
                    }
                    if (uvCounts[v] < 1)
                    {
                      uvs[meshIndex][v].x = 0.0f;
                      uvs[meshIndex][v].y = 0.0f;
                    }
                    else
                    {
                      uvs[meshIndex][v].x = uvValues[v].x;
                      uvs[meshIndex][v].y = uvValues[v].y;
                    }
                  }
                  // Colours are dropped when no face carried colour, and also when every vertex
                  // came out exactly opaque white.
                  if (!hasColor)
                  {
                    colors[meshIndex] = new Color[0];
                  }
                  else
                  {
                    hasColor = false;
                    for (int v = 0; v < colors[meshIndex].Length; ++v)
                    {
                      if (colors[meshIndex][v].r != 1f || colors[meshIndex][v].g != 1f || colors[meshIndex][v].b != 1f || colors[meshIndex][v].a != 1f)
                      {
                        hasColor = true;
                        break;
                      }
                    }
                    if (!hasColor)
                      colors[meshIndex] = new Color[0];
                  }
                  // UVs are dropped unless a texture channel with a material id was found.
                  if (textureId < 0)
                    uvs[meshIndex] = new Vector2[0];
                }
                else
                {
                  colors[meshIndex] = new Color[0];
                  uvs[meshIndex] = new Vector2[0];
                  colorCounts = (int[]) null;
                }
                // With no bind transforms gathered, the stored vertices are used as they are.
                if (parents == null || bindTransforms.Count == 0)
                {
                  vertices[meshIndex] = meshData.Vertices.ToArray();
                }
                else
                {
                  List<Vector3[]> copies = new List<Vector3[]>();
                  Vector3[] current = new Vector3[meshData.Vertices.Count];
                  for (int v = 0; v < meshData.Vertices.Count; ++v)
                    current[v] = meshData.Vertices[v];
                  // Bind transforms are applied in walk order. A transform from a different owner
                  // than the one before is composed onto the current copy, so poses up the
                  // hierarchy stack. One from the same owner means the mesh sits in that parent
                  // more than once, so the current copy is closed and a new one starts from the
                  // original vertices. Example: owners [7, 9] give one copy T9(T7(v)); owners [7,
                  // 7] give two copies.
                  int lastOwner = -1;
                  for (int b = 0; b < bindTransforms.Count; ++b)
                  {
                    Matrix4x4 matrix = Transpose(bindTransforms[b]);
                    if (bindOwners[b] != lastOwner)
                    {
                      for (int v = 0; v < current.Length; ++v)
                        current[v] = matrix.MultiplyPoint3x4(current[v]);
                    }
                    else
                    {
                      copies.Add(current);
                      current = new Vector3[meshData.Vertices.Count];
                      for (int v = 0; v < current.Length; ++v)
                        current[v] = matrix.MultiplyPoint3x4(meshData.Vertices[v]);
                    }
                    lastOwner = bindOwners[b];
                  }
                  // The last copy in progress is always added, so there is at least one copy.
                  copies.Add(current);
                  if (copies.Count == 1)
                  {
                    vertices[meshIndex] = copies[0];
                  }
                  else
                  {
                    // Copies are merged into one mesh: copy c starts at vertex c × copyLength, its
                    // triangle indices are raised by that offset, and UVs, colours and counts are
                    // repeated per copy. Example: 4 vertices and 2 copies give 8 vertices, with
                    // copy 1's indices raised by 4.
                    int copyCount = copies.Count;
                    int copyLength = copies[0].Length;
                    Vector3[] mergedVertices = new Vector3[copies[0].Length * copyCount];
                    int[] mergedTriangles = new int[triangles[meshIndex].Length * copyCount];
                    Vector2[] mergedUvs = new Vector2[uvs[meshIndex].Length * copyCount];
                    Color[] mergedColors = new Color[colors[meshIndex].Length * copyCount];
                    int[] mergedCounts = new int[(colorCounts == null ? 0 : colorCounts.Length) * copyCount];
                    int offset = 0;
                    int cursor = 0;
                    for (int c = 0; c < copyCount; ++c)
                    {
                      Array.Copy((Array) copies[c], 0, (Array) mergedVertices, offset, copyLength);
                      for (int t = 0; t < triangles[meshIndex].Length; ++t)
                      {
                        mergedTriangles[cursor] = triangles[meshIndex][t] + offset;
                        ++cursor;
                      }
                      // An empty UV or colour array stays empty, because its merged length is 0 ×
                      // copyCount.
                      if (mergedUvs.Length != 0)
                        Array.Copy((Array) uvs[meshIndex], 0, (Array) mergedUvs, offset, copyLength);
                      if (mergedColors.Length != 0)
                      {
                        Array.Copy((Array) colors[meshIndex], 0, (Array) mergedColors, offset, copyLength);
                        Array.Copy((Array) colorCounts, 0, (Array) mergedCounts, offset, copyLength);
                      }
                      offset += copyLength;
                    }
                    vertices[meshIndex] = mergedVertices;
                    triangles[meshIndex] = mergedTriangles;
                    uvs[meshIndex] = mergedUvs;
                    colors[meshIndex] = mergedColors;
                    colorCounts = mergedCounts;
                  }
                }
              }
              else
              {
                // With splitting, a vertex used with different colour or UV indices is duplicated,
                // so each output vertex carries one exact value instead of an average.
                if (meshData.Submeshes != null && meshData.BoneIndices.Count == meshData.Triangles.Count)
                {
                  int vertexCount = meshData.Vertices.Count;
                  // For each original vertex, colorRefs and uvRefs hold pairs of (property index,
                  // output vertex index). refChannels holds the channel behind each ref (null for
                  // a colour group), uvChannels the channel behind each uvRefs entry, and
                  // refGroups the first colour group seen at that vertex.
                  List<int[]>[] uvRefs = new List<int[]>[vertexCount];
                  List<int[]>[] colorRefs = new List<int[]>[vertexCount];
                  List<VertexChannel>[] refChannels = new List<VertexChannel>[vertexCount];
                  List<VertexChannel>[] uvChannels = new List<VertexChannel>[vertexCount];
                  ColorGroup[] refGroups = new ColorGroup[vertexCount];
                  for (int v = 0; v < uvRefs.Length; ++v)
                  {
                    uvRefs[v] = new List<int[]>();
                    refChannels[v] = new List<VertexChannel>();
                    uvChannels[v] = new List<VertexChannel>();
                    colorRefs[v] = new List<int[]>();
                  }
                  // Duplicates get the indices vertexCount, vertexCount+1 and so on. The extra
                  // lists hold each duplicate's source vertex, UV, colour and count, in creation
                  // order.
                  int extraCount = 0;
                  List<int> extraSources = new List<int>();
                  List<Vector2> extraUvs = new List<Vector2>();
                  List<Color> extraColors = new List<Color>();
                  List<int> extraCounts = new List<int>();
                  int textureId = -1;
                  VertexChannel textureChannel = (VertexChannel) null;
                  int newIndex0 = -1;
                  int newIndex1 = -1;
                  int newIndex2 = -1;
                  // Triangles are rewritten corner by corner into a new array, so the original
                  // Triangles list keeps the source indices used to copy positions.
                  triangles[meshIndex] = new int[meshData.Triangles.Count];
                  bool hasColor = false;
                  for (int v0 = 0; v0 < meshData.Triangles.Count; v0 += 3)
                  {
                    int face = v0 / 3;
                    int v1 = v0 + 1;
                    int v2 = v0 + 2;
                    int propertyId = meshData.Submeshes[face];
                    if (propertyId >= 0)
                    {
                      if (records[propertyId].Kind == (byte) 1)
                      {
                        VertexChannel faceChannel = (VertexChannel) records[propertyId];
                        // Only a channel that has texture coordinates and a material id can fix
                        // the texture, and the first such channel wins.
                        if (textureId < 0 && faceChannel.TexCoords != null && faceChannel.ChannelIndex >= 0)
                        {
                          textureId = faceChannel.ChannelIndex;
                          textureChannel = faceChannel;
                          MaterialDef materialDef = (MaterialDef) records[textureId];
                          textures[meshIndex] = materialDef.ImagePath;
                        }
                        if (faceChannel.Colors != null)
                        {
                          hasColor = true;
                          // A vertex's first colour use keeps its own index. Later uses look for
                          // an earlier ref with the same colour index and channel id and reuse its
                          // output index, or else a duplicate is appended. Example with 10
                          // vertices: vertex 3 first used with index 0 stays 3, then with index 2
                          // becomes 10, and a third face with index 2 reuses 10.
                          if (colorRefs[meshData.Triangles[v0]].Count == 0 && refChannels[meshData.Triangles[v0]].Count == 0)
                          {
                            newIndex0 = meshData.Triangles[v0];
                            colorRefs[newIndex0].Add(new int[2]
                            {
                              meshData.BoneIndices[v0],
                              newIndex0
                            });
                            refChannels[newIndex0].Add(faceChannel);
                          }
                          else
                          {
                            // A vertex already referenced for UVs has refChannels entries, so its
                            // first colour use lands here, finds no colour ref and is duplicated.
                            newIndex0 = -1;
                            for (int n = 0; n < colorRefs[meshData.Triangles[v0]].Count; ++n)
                            {
                              if (n < refChannels[meshData.Triangles[v0]].Count)
                              {
                                VertexChannel candidate = refChannels[meshData.Triangles[v0]][n];
                                if (meshData.BoneIndices[v0] == colorRefs[meshData.Triangles[v0]][n][0] && candidate != null && candidate.Id == faceChannel.Id)
                                {
                                  newIndex0 = colorRefs[meshData.Triangles[v0]][n][1];
                                  break;
                                }
                              }
                            }
                            if (newIndex0 < 0)
                            {
                              newIndex0 = extraCount + vertexCount;
                              extraSources.Add(meshData.Triangles[v0]);
                              extraColors.Add(faceChannel.Colors[meshData.BoneIndices[v0]]);
                              extraCounts.Add(1);
                              extraUvs.Add(Vector2.zero);
                              colorRefs[meshData.Triangles[v0]].Add(new int[2]
                              {
                                meshData.BoneIndices[v0],
                                newIndex0
                              });
                              refChannels[meshData.Triangles[v0]].Add(faceChannel);
                              ++extraCount;
                            }
                          }
                          // Corners v1 and v2 go through the same lookup as v0, each against its
                          // own vertex.
                          if (colorRefs[meshData.Triangles[v1]].Count == 0 && refChannels[meshData.Triangles[v1]].Count == 0)
                          {
                            newIndex1 = meshData.Triangles[v1];
                            colorRefs[newIndex1].Add(new int[2]
                            {
                              meshData.BoneIndices[v1],
                              newIndex1
                            });
                            refChannels[newIndex1].Add(faceChannel);
                          }
                          else
                          {
                            newIndex1 = -1;
                            for (int n = 0; n < colorRefs[meshData.Triangles[v1]].Count; ++n)
                            {
                              if (n < refChannels[meshData.Triangles[v1]].Count)
                              {
                                VertexChannel candidate = refChannels[meshData.Triangles[v1]][n];
                                if (meshData.BoneIndices[v1] == colorRefs[meshData.Triangles[v1]][n][0] && candidate != null && candidate.Id == faceChannel.Id)
                                {
                                  newIndex1 = colorRefs[meshData.Triangles[v1]][n][1];
                                  break;
                                }
                              }
                            }
                            if (newIndex1 < 0)
                            {
                              newIndex1 = extraCount + vertexCount;
                              extraSources.Add(meshData.Triangles[v1]);
                              extraColors.Add(faceChannel.Colors[meshData.BoneIndices[v1]]);
                              extraCounts.Add(1);
                              extraUvs.Add(Vector2.zero);
                              colorRefs[meshData.Triangles[v1]].Add(new int[2]
                              {
                                meshData.BoneIndices[v1],
                                newIndex1
                              });
                              refChannels[meshData.Triangles[v1]].Add(faceChannel);
                              ++extraCount;
                            }
                          }
                          if (colorRefs[meshData.Triangles[v2]].Count == 0 && refChannels[meshData.Triangles[v2]].Count == 0)
                          {
                            newIndex2 = meshData.Triangles[v2];
                            colorRefs[newIndex2].Add(new int[2]
                            {
                              meshData.BoneIndices[v2],
                              newIndex2
                            });
                            refChannels[newIndex2].Add(faceChannel);
                          }
                          else
                          {
                            newIndex2 = -1;
                            for (int n = 0; n < colorRefs[meshData.Triangles[v2]].Count; ++n)
                            {
                              if (n < refChannels[meshData.Triangles[v2]].Count)
                              {
                                VertexChannel candidate = refChannels[meshData.Triangles[v2]][n];
                                if (meshData.BoneIndices[v2] == colorRefs[meshData.Triangles[v2]][n][0] && candidate != null && candidate.Id == faceChannel.Id)
                                {
                                  newIndex2 = colorRefs[meshData.Triangles[v2]][n][1];
                                  break;
                                }
                              }
                            }
                            if (newIndex2 < 0)
                            {
                              newIndex2 = extraCount + vertexCount;
                              extraSources.Add(meshData.Triangles[v2]);
                              extraColors.Add(faceChannel.Colors[meshData.BoneIndices[v2]]);
                              extraCounts.Add(1);
                              extraUvs.Add(Vector2.zero);
                              colorRefs[meshData.Triangles[v2]].Add(new int[2]
                              {
                                meshData.BoneIndices[v2],
                                newIndex2
                              });
                              refChannels[meshData.Triangles[v2]].Add(faceChannel);
                              ++extraCount;
                            }
                          }
                        }
                        else if (faceChannel.TexCoords != null)
                        {
                          // A face that uses a texture channel other than the first one chosen
                          // keeps its original indices and adds nothing to the extra lists.
                          if (faceChannel.ChannelIndex != textureId)
                          {
                            newIndex0 = meshData.Triangles[v0];
                            newIndex1 = meshData.Triangles[v1];
                            newIndex2 = meshData.Triangles[v2];
                          }
                          else
                          {
                            // UV refs follow the same scheme as colour refs, with uvChannels
                            // recording the channel for each uvRefs entry.
                            if (uvRefs[meshData.Triangles[v0]].Count == 0 && refChannels[meshData.Triangles[v0]].Count == 0)
                            {
                              newIndex0 = meshData.Triangles[v0];
                              uvRefs[newIndex0].Add(new int[2]
                              {
                                meshData.BoneIndices[v0],
                                newIndex0
                              });
                              refChannels[newIndex0].Add(faceChannel);
                              uvChannels[newIndex0].Add(faceChannel);
                            }
                            else
                            {
                              newIndex0 = -1;
                              for (int n = 0; n < uvRefs[meshData.Triangles[v0]].Count; ++n)
                              {
                                if (meshData.BoneIndices[v0] == uvRefs[meshData.Triangles[v0]][n][0] && uvChannels[meshData.Triangles[v0]][n].Id == faceChannel.Id)
                                {
                                  newIndex0 = uvRefs[meshData.Triangles[v0]][n][1];
                                  break;
                                }
                              }
                              if (newIndex0 < 0)
                              {
                                newIndex0 = extraCount + vertexCount;
                                extraSources.Add(meshData.Triangles[v0]);
                                extraColors.Add(Color.black);
                                // A duplicate made for a UV is black with count -1, so a later
                                // tint blend replaces its colour with the tint.
                                extraCounts.Add(-1);
                                extraUvs.Add(faceChannel.TexCoords[meshData.BoneIndices[v0]]);
                                uvRefs[meshData.Triangles[v0]].Add(new int[2]
                                {
                                  meshData.BoneIndices[v0],
                                  newIndex0
                                });
                                refChannels[meshData.Triangles[v0]].Add(faceChannel);
                                uvChannels[meshData.Triangles[v0]].Add(faceChannel);
                                ++extraCount;
                              }
                            }
                            if (uvRefs[meshData.Triangles[v1]].Count == 0 && refChannels[meshData.Triangles[v1]].Count == 0)
                            {
                              newIndex1 = meshData.Triangles[v1];
                              uvRefs[newIndex1].Add(new int[2]
                              {
                                meshData.BoneIndices[v1],
                                newIndex1
                              });
                              refChannels[newIndex1].Add(faceChannel);
                              uvChannels[newIndex1].Add(faceChannel);
                            }
                            else
                            {
                              newIndex1 = -1;
                              for (int n = 0; n < uvRefs[meshData.Triangles[v1]].Count; ++n)
                              {
                                if (meshData.BoneIndices[v1] == uvRefs[meshData.Triangles[v1]][n][0] && uvChannels[meshData.Triangles[v1]][n].Id == faceChannel.Id)
                                {
                                  newIndex1 = uvRefs[meshData.Triangles[v1]][n][1];
                                  break;
                                }
                              }
                              if (newIndex1 < 0)
                              {
                                newIndex1 = extraCount + vertexCount;
                                extraSources.Add(meshData.Triangles[v1]);
                                extraColors.Add(Color.black);
                                extraCounts.Add(-1);
                                extraUvs.Add(faceChannel.TexCoords[meshData.BoneIndices[v1]]);
                                uvRefs[meshData.Triangles[v1]].Add(new int[2]
                                {
                                  meshData.BoneIndices[v1],
                                  newIndex1
                                });
                                refChannels[meshData.Triangles[v1]].Add(faceChannel);
                                uvChannels[meshData.Triangles[v1]].Add(faceChannel);
                                ++extraCount;
                              }
                            }
                            if (uvRefs[meshData.Triangles[v2]].Count == 0 && refChannels[meshData.Triangles[v2]].Count == 0)
                            {
                              newIndex2 = meshData.Triangles[v2];
                              uvRefs[newIndex2].Add(new int[2]
                              {
                                meshData.BoneIndices[v2],
                                newIndex2
                              });
                              refChannels[newIndex2].Add(faceChannel);
                              uvChannels[newIndex2].Add(faceChannel);
                            }
                            else
                            {
                              newIndex2 = -1;
                              for (int n = 0; n < uvRefs[meshData.Triangles[v2]].Count; ++n)
                              {
                                if (meshData.BoneIndices[v2] == uvRefs[meshData.Triangles[v2]][n][0] && uvChannels[meshData.Triangles[v2]][n].Id == faceChannel.Id)
                                {
                                  newIndex2 = uvRefs[meshData.Triangles[v2]][n][1];
                                  break;
                                }
                              }
                              if (newIndex2 < 0)
                              {
                                newIndex2 = extraCount + vertexCount;
                                extraSources.Add(meshData.Triangles[v2]);
                                extraColors.Add(Color.black);
                                extraCounts.Add(-1);
                                extraUvs.Add(faceChannel.TexCoords[meshData.BoneIndices[v2]]);
                                uvRefs[meshData.Triangles[v2]].Add(new int[2]
                                {
                                  meshData.BoneIndices[v2],
                                  newIndex2
                                });
                                refChannels[meshData.Triangles[v2]].Add(faceChannel);
                                uvChannels[meshData.Triangles[v2]].Add(faceChannel);
                                ++extraCount;
                              }
                            }
                          }
                        }
                      }
                      else if (records[propertyId].Kind == (byte) 3)
                      {
                        // Colour-group faces keep their original indices. The first group seen at
                        // a vertex claims it and records a null channel. Further corners from that
                        // same group add their tint indices for averaging, while tints from any
                        // other group are ignored for that vertex.
                        hasColor = true;
                        ColorGroup group = (ColorGroup) records[propertyId];
                        newIndex0 = meshData.Triangles[v0];
                        newIndex1 = meshData.Triangles[v1];
                        newIndex2 = meshData.Triangles[v2];
                        if (colorRefs[newIndex0].Count == 0)
                        {
                          colorRefs[newIndex0].Add(new int[2]
                          {
                            meshData.BoneIndices[v0],
                            newIndex0
                          });
                          refChannels[newIndex0].Add((VertexChannel) null);
                          refGroups[newIndex0] = group;
                        }
                        else if (refGroups[newIndex0] == group)
                        {
                          colorRefs[newIndex0].Add(new int[2]
                          {
                            meshData.BoneIndices[v0],
                            newIndex0
                          });
                        }
                        if (colorRefs[newIndex1].Count == 0)
                        {
                          colorRefs[newIndex1].Add(new int[2]
                          {
                            meshData.BoneIndices[v1],
                            newIndex1
                          });
                          refChannels[newIndex1].Add((VertexChannel) null);
                          refGroups[newIndex1] = group;
                        }
                        else if (refGroups[newIndex1] == group)
                        {
                          colorRefs[newIndex1].Add(new int[2]
                          {
                            meshData.BoneIndices[v1],
                            newIndex1
                          });
                        }
                        if (colorRefs[newIndex2].Count == 0)
                        {
                          colorRefs[newIndex2].Add(new int[2]
                          {
                            meshData.BoneIndices[v2],
                            newIndex2
                          });
                          refChannels[newIndex2].Add((VertexChannel) null);
                          refGroups[newIndex2] = group;
                        }
                        else if (refGroups[newIndex2] == group)
                        {
                          colorRefs[newIndex2].Add(new int[2]
                          {
                            meshData.BoneIndices[v2],
                            newIndex2
                          });
                        }
                      }
                      else
                      {
                        // Property records of any other kind leave the face's indices unchanged.
                        newIndex0 = meshData.Triangles[v0];
                        newIndex1 = meshData.Triangles[v1];
                        newIndex2 = meshData.Triangles[v2];
                      }
                    }
                    else
                    {
                      // A face without a property id keeps its indices.
                      newIndex0 = meshData.Triangles[v0];
                      newIndex1 = meshData.Triangles[v1];
                      newIndex2 = meshData.Triangles[v2];
                    }
                    // Even faces whose property led nowhere are written here, so every slot of the
                    // new triangle array is filled.
                    triangles[meshIndex][v0] = newIndex0;
                    triangles[meshIndex][v1] = newIndex1;
                    triangles[meshIndex][v2] = newIndex2;
                  }
                  // The output holds the original vertices followed by the duplicates. colorCounts
                  // marks each vertex with 1 for a colour of its own and -1 for none.
                  vertices[meshIndex] = new Vector3[vertexCount + extraCount];
                  uvs[meshIndex] = new Vector2[vertexCount + extraCount];
                  colors[meshIndex] = new Color[vertexCount + extraCount];
                  colorCounts = new int[colors[meshIndex].Length];
                  for (int v = 0; v < vertexCount; ++v)
                  {
                    vertices[meshIndex][v] = meshData.Vertices[v];
                    // An original vertex takes its UV from its first UV ref when the first channel
                    // recorded at that vertex has texture coordinates; otherwise it gets (0,0).
                    if (uvRefs[v].Count >= 1)
                    {
                      if (refChannels[v][0] != null && refChannels[v][0].TexCoords != null)
                        uvs[meshIndex][v] = refChannels[v][0].TexCoords[uvRefs[v][0][0]];
                      else
                        uvs[meshIndex][v] = Vector2.zero;
                    }
                    else
                      uvs[meshIndex][v] = Vector2.zero;
                    // An original vertex's colour is the channel colour picked by its first colour
                    // ref, black when that channel has no colours, or, for a colour group (null
                    // channel), its single tint or the average of all tints collected. Example:
                    // tints (1,0,0,1) and (0,0,1,1) average to (0.5,0,0.5,1).
                    if (colorRefs[v].Count >= 1)
                    {
                      if (refChannels[v].Count > 0 && refChannels[v][0] != null)
                      {
                        if (refChannels[v][0] != null && refChannels[v][0].Colors != null)
                        {
                          colors[meshIndex][v] = refChannels[v][0].Colors[colorRefs[v][0][0]];
                          ++colorCounts[v];
                        }
                        else
                        {
                          colors[meshIndex][v] = Color.black;
                          --colorCounts[v];
                        }
                      }
                      else
                      {
                        if (colorRefs[v].Count == 1)
                        {
                          colors[meshIndex][v] = refGroups[v].Tints[colorRefs[v][0][0]];
                        }
                        else
                        {
                          float groupR = 0.0f;
                          float groupG = 0.0f;
                          float groupB = 0.0f;
                          float groupA = 0.0f;
                          for (int n = 0; n < colorRefs[v].Count; ++n)
                          {
                            groupR += refGroups[v].Tints[colorRefs[v][n][0]].r;
                            groupG += refGroups[v].Tints[colorRefs[v][n][0]].g;
                            groupB += refGroups[v].Tints[colorRefs[v][n][0]].b;
                            groupA += refGroups[v].Tints[colorRefs[v][n][0]].a;
                          }
                          colors[meshIndex][v].r = groupR / (float) colorRefs[v].Count;
                          colors[meshIndex][v].g = groupG / (float) colorRefs[v].Count;
                          colors[meshIndex][v].b = groupB / (float) colorRefs[v].Count;
                          colors[meshIndex][v].a = groupA / (float) colorRefs[v].Count;
                        }
                        ++colorCounts[v];
                      }
                    }
                    else
                    {
                      colors[meshIndex][v] = Color.black;
                      --colorCounts[v];
                    }
                  }
                  // Duplicated vertices are filled in from their source vertex and the values
                  // recorded when they were created.
                  if (extraSources.Count > 0)
                  {
                    for (int v = 0; v < extraSources.Count; ++v)
                    {
                      int target = v + vertexCount;
                      vertices[meshIndex][target] = meshData.Vertices[extraSources[v]];
                      uvs[meshIndex][target] = extraUvs[v];
                      colors[meshIndex][target] = extraColors[v];
                      colorCounts[target] = extraCounts[v];
                    }
                  }
                  // As in the unsplit path, colours are dropped when no face had colour.
                  if (!hasColor)
                  {
                    colors[meshIndex] = new Color[0];
                  }
                  else
                  {
                    hasColor = false;
                    for (int v = 0; v < colors[meshIndex].Length; ++v)
                    {
                      // Colours are kept once a vertex has a positive count and red other than 1,
                      // or has green, blue or alpha other than 1.
                      if (colorCounts[v] > 0 && colors[meshIndex][v].r != 1f || (colors[meshIndex][v].g != 1f || colors[meshIndex][v].b != 1f || colors[meshIndex][v].a != 1f))
                      {
                        hasColor = true;
                        break;
                      }
                    }
                    if (!hasColor)
                      colors[meshIndex] = new Color[0];
                  }
                  // UVs are kept only when a texture was chosen.
                  if (textureId < 0)
                    uvs[meshIndex] = new Vector2[0];
                }
                else
                {
                  // Without one property index per triangle corner, the mesh keeps its plain
                  // geometry and has no colours or UVs.
                  triangles[meshIndex] = meshData.Triangles.ToArray();
                  colors[meshIndex] = new Color[0];
                  uvs[meshIndex] = new Vector2[0];
                  vertices[meshIndex] = meshData.Vertices.ToArray();
                  colorCounts = (int[]) null;
                }
                // Bind-transform copies are built as in the unsplit path, but from the already
                // split vertex array, so duplicates move with their source vertices. With no bind
                // transforms the loop adds only the untouched copy, which replaces the vertices
                // unchanged.
                if (parents != null || bindTransforms.Count >= 0)
                {
                  List<Vector3[]> copies = new List<Vector3[]>();
                  Vector3[] current = new Vector3[vertices[meshIndex].Length];
                  Array.Copy((Array) vertices[meshIndex], (Array) current, current.Length);
                  int lastOwner = -1;
                  for (int b = 0; b < bindTransforms.Count; ++b)
                  {
                    Matrix4x4 matrix = Transpose(bindTransforms[b]);
                    if (bindOwners[b] != lastOwner)
                    {
                      for (int v = 0; v < vertices[meshIndex].Length; ++v)
                        current[v] = matrix.MultiplyPoint3x4(current[v]);
                    }
                    else
                    {
                      copies.Add(current);
                      current = new Vector3[vertices[meshIndex].Length];
                      for (int v = 0; v < vertices[meshIndex].Length; ++v)
                        current[v] = matrix.MultiplyPoint3x4(vertices[meshIndex][v]);
                    }
                    lastOwner = bindOwners[b];
                  }
                  copies.Add(current);
                  if (copies.Count == 1)
                  {
                    vertices[meshIndex] = copies[0];
                  }
                  else
                  {
                    int copyCount = copies.Count;
                    int copyLength = copies[0].Length;
                    Vector3[] mergedVertices = new Vector3[vertices[meshIndex].Length * copyCount];
                    int[] mergedTriangles = new int[triangles[meshIndex].Length * copyCount];
                    Vector2[] mergedUvs = new Vector2[uvs[meshIndex].Length * copyCount];
                    Color[] mergedColors = new Color[colors[meshIndex].Length * copyCount];
                    int[] mergedCounts = new int[(colorCounts == null ? 0 : colorCounts.Length) * copyCount];
                    int offset = 0;
                    int cursor = 0;
                    for (int c = 0; c < copyCount; ++c)
                    {
                      Array.Copy((Array) copies[c], 0, (Array) mergedVertices, offset, copyLength);
                      for (int t = 0; t < triangles[meshIndex].Length; ++t)
                      {
                        mergedTriangles[cursor] = triangles[meshIndex][t] + offset;
                        ++cursor;
                      }
                      if (mergedUvs.Length != 0)
                        Array.Copy((Array) uvs[meshIndex], 0, (Array) mergedUvs, offset, copyLength);
                      if (mergedColors.Length != 0)
                      {
                        Array.Copy((Array) colors[meshIndex], 0, (Array) mergedColors, offset, copyLength);
                        Array.Copy((Array) colorCounts, 0, (Array) mergedCounts, offset, copyLength);
                      }
                      offset += copyLength;
                    }
                    vertices[meshIndex] = mergedVertices;
                    triangles[meshIndex] = mergedTriangles;
                    uvs[meshIndex] = mergedUvs;
                    colors[meshIndex] = mergedColors;
                    colorCounts = mergedCounts;
                  }
                }
              }
              // The mesh's own Layout adds to the tint: a colour channel contributes every colour
              // it holds, and a colour group contributes the tint at the mesh's Version.
              if (meshData.Layout >= 0 && records.TryGetValue(meshData.Layout, out DataRecord layoutRecord))
              {
                if (layoutRecord.Kind == (byte) 1)
                {
                  VertexChannel layoutChannel = (VertexChannel) layoutRecord;
                  if (layoutChannel.Colors != null)
                  {
                    for (int c = 0; c < layoutChannel.Colors.Count; ++c)
                    {
                      sumR += layoutChannel.Colors[c].r;
                      sumG += layoutChannel.Colors[c].g;
                      sumB += layoutChannel.Colors[c].b;
                      sumA += layoutChannel.Colors[c].a;
                      ++colorSamples;
                    }
                  }
                }
                else if (layoutRecord.Kind == (byte) 3)
                {
                  ColorGroup layoutGroup = (ColorGroup) layoutRecord;
                  if (layoutGroup.Tints != null && meshData.Version >= 0 && meshData.Version < layoutGroup.Tints.Count)
                  {
                    sumR += layoutGroup.Tints[meshData.Version].r;
                    sumG += layoutGroup.Tints[meshData.Version].g;
                    sumB += layoutGroup.Tints[meshData.Version].b;
                    sumA += layoutGroup.Tints[meshData.Version].a;
                    ++colorSamples;
                  }
                }
              }
            }
            else if (meshData.UvAtlas != null)
            {
              // A mesh with vertices and an atlas but no faces gets its triangles and vertices
              // from MeshBuilder.BuildSliceArrays, with no colours or UVs.
              names[meshIndex] = meshData.Name;
              Vector3[] sliceVertices;
              int[] sliceTriangles;
              MeshBuilder.BuildSliceArrays(ref meshData.UvAtlas, ref meshData.Vertices, out sliceVertices, out sliceTriangles, 8);
              colors[meshIndex] = new Color[0];
              colorCounts = (int[]) null;
              uvs[meshIndex] = new Vector2[0];
              triangles[meshIndex] = sliceTriangles;
              vertices[meshIndex] = sliceVertices;
            }
            else
            {
              // Vertices without faces or an atlas give an empty mesh, which still takes a slot
              // and still yields an output entry per instance transform.
              colors[meshIndex] = new Color[0];
              uvs[meshIndex] = new Vector2[0];
              triangles[meshIndex] = new int[0];
              vertices[meshIndex] = new Vector3[0];
              colorCounts = (int[]) null;
            }
            // The inherited tint is the plain average of all samples gathered from ancestors and
            // the mesh's own Layout.
            if (colorSamples > 0)
            {
              float avgR = sumR / (float) colorSamples;
              float avgG = sumG / (float) colorSamples;
              float avgB = sumB / (float) colorSamples;
              float avgA = sumA / (float) colorSamples;
              // Blending needs one colour per vertex; after the merge steps the colour array can
              // be empty while vertices are not.
              if (colors[meshIndex] != null && colors[meshIndex].Length == vertices[meshIndex].Length)
              {
                float halfR = avgR * 0.5f;
                float halfG = avgG * 0.5f;
                float halfB = avgB * 0.5f;
                float halfA = avgA * 0.5f;
                // With no counts available, each colour becomes half its own value plus half the
                // tint.
                if (colorCounts == null || colorCounts.Length == 0)
                {
                  for (int v = 0; v < colors[meshIndex].Length; ++v)
                  {
                    colors[meshIndex][v].r = colors[meshIndex][v].r * 0.5f + halfR;
                    colors[meshIndex][v].g = colors[meshIndex][v].g * 0.5f + halfG;
                    colors[meshIndex][v].b = colors[meshIndex][v].b * 0.5f + halfB;
                    colors[meshIndex][v].a = colors[meshIndex][v].a * 0.5f + halfA;
                  }
                }
                else
                {
                  for (int v = 0; v < colors[meshIndex].Length; ++v)
                  {
                    // Count 1 is a 50/50 blend. A count n above 1 keeps n/(n+1) of the vertex
                    // colour, so 3 keeps 0.75 and takes 0.25 of the tint. A count of 0 or -1 means
                    // the vertex had no colour of its own and takes the tint outright.
                    if (colorCounts[v] == 1)
                    {
                      colors[meshIndex][v].r = colors[meshIndex][v].r * 0.5f + halfR;
                      colors[meshIndex][v].g = colors[meshIndex][v].g * 0.5f + halfG;
                      colors[meshIndex][v].b = colors[meshIndex][v].b * 0.5f + halfB;
                      colors[meshIndex][v].a = colors[meshIndex][v].a * 0.5f + halfA;
                    }
                    else if (colorCounts[v] > 1)
                    {
                      float keep = (float) colorCounts[v] / ((float) colorCounts[v] + 1f);
                      float blend = 1f - keep;
                      colors[meshIndex][v].r = colors[meshIndex][v].r * keep + avgR * blend;
                      colors[meshIndex][v].g = colors[meshIndex][v].g * keep + avgG * blend;
                      colors[meshIndex][v].b = colors[meshIndex][v].b * keep + avgB * blend;
                      colors[meshIndex][v].a = colors[meshIndex][v].a * keep + avgA * blend;
                    }
                    else
                    {
                      colors[meshIndex][v].r = avgR;
                      colors[meshIndex][v].g = avgG;
                      colors[meshIndex][v].b = avgB;
                      colors[meshIndex][v].a = avgA;
                    }
                  }
                }
              }
              else if (avgR != 1f || avgG != 1f || avgB != 1f || avgA != 1f)
              {
                // Without per-vertex colours, every vertex gets the tint, unless the tint is
                // exactly opaque white, in which case colours stay as they were.
                colors[meshIndex] = new Color[vertices[meshIndex].Length];
                for (int v = 0; v < colors[meshIndex].Length; ++v)
                {
                  colors[meshIndex][v].r = avgR;
                  colors[meshIndex][v].g = avgG;
                  colors[meshIndex][v].b = avgB;
                  colors[meshIndex][v].a = avgA;
                }
              }
            }
            // When _modifRepereUnity is set, the first and third indices of each triangle are
            // swapped, which reverses the winding order: [0,1,2] becomes [2,1,0]. Vertex positions
            // are converted separately at the end.
            if (_modifRepereUnity)
            {
              for (int t = 0; t < triangles[meshIndex].Length; t += 3)
              {
                int swap = triangles[meshIndex][t];
                triangles[meshIndex][t] = triangles[meshIndex][t + 2];
                triangles[meshIndex][t + 2] = swap;
              }
            }
            // The mesh's own placements come after those inherited from its ancestors.
            if (meshData.Transforms != null)
            {
              for (int t = 0; t < meshData.Transforms.Count; ++t)
              {
                instanceTransforms.Add(meshData.Transforms[t]);
                instanceFlags.Add(meshData.Visibility[t]);
              }
            }
            // Instances share these arrays by reference. Only the vertex arrays differ, and only
            // for instances whose flag is set.
            int[] meshTriangles = triangles[meshIndex];
            Vector2[] meshUvs = uvs[meshIndex];
            Color[] meshColors = colors[meshIndex];
            string texture = textures[meshIndex];
            // A mesh with no placement, neither its own nor any ancestor's, adds nothing to the
            // output.
            for (int n = 0; n < instanceTransforms.Count; ++n)
            {
              Vector3[] instanceVertices;
              string instanceName;
              if (n == 0)
              {
                instanceName = names[meshIndex];
              }
              else
              {
                // The first instance keeps the plain name, and later ones append I() and their
                // index; instance 2 gets the name, then I(), then 2.
                instanceName = names[meshIndex] + EncodedStringTable.I() + n.ToString();
              }
              // A set flag (a placement that had a transform) moves a copy of the vertices by that
              // transform; otherwise the mesh's vertex array is reused as it is.
              if (instanceFlags[n])
              {
                instanceVertices = new Vector3[vertices[meshIndex].Length];
                for (int v = 0; v < vertices[meshIndex].Length; ++v)
                  instanceVertices[v] = instanceTransforms[n].MultiplyPoint3x4(vertices[meshIndex][v]);
              }
              else
                instanceVertices = vertices[meshIndex];
              allVertices.Add(instanceVertices);
              allUvs.Add(meshUvs);
              allTriangles.Add(meshTriangles);
              allColors.Add(meshColors);
              allNames.Add(instanceName);
              allTextures.Add(texture);
            }
            // meshIndex advances once per mesh that had vertices, whatever number of instances it
            // produced.
            ++meshIndex;
          }
        }
      }
      // The out arrays are rebuilt from the instance lists, so their length is the instance count
      // rather than meshCount. With _modifRepereUnity set, every vertex goes through
      // Repere_world_to_unity into new arrays, so instances that shared a vertex array get
      // separate converted arrays.
      vertices = new Vector3[allVertices.Count][];
      if (_modifRepereUnity)
      {
        for (int i = 0; i < allVertices.Count; ++i)
        {
          vertices[i] = new Vector3[allVertices[i].Length];
          for (int j = 0; j < vertices[i].Length; ++j)
            vertices[i][j] = Repere_world_to_unity(allVertices[i][j]);
        }
      }
      else
      {
        for (int i = 0; i < allVertices.Count; ++i)
          vertices[i] = allVertices[i];
      }
      // The other outputs keep the arrays stored per instance, including those shared between
      // instances of one mesh.
      uvs = allUvs.ToArray();
      triangles = allTriangles.ToArray();
      colors = allColors.ToArray();
      names = allNames.ToArray();
      textures = allTextures.ToArray();
    }
}

/*
 * Holds the nested working types of the mesh codec: record classes that carry mesh,
 * vertex-channel, material and colour-group data, a vertex-normal solver, a byte-level XML
 * tokenizer, a read-ahead stream and an opcode buffer for decoded geometry. XmlScanner pulls bytes
 * from a Stream, or reads a caller's array in place, and reports one tag at a time. Its name and
 * attribute accessors index straight into that byte buffer. A caller must therefore read them
 * before the next ReadNextNode, because a refill shifts the buffer contents. PrefetchStream is a
 * read-only Stream that fills one buffer on a background task while the caller drains the other.
 * DecodedBlock collects points, index triples and string tables as a run-length log of opcodes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using EncodedStringTable = Localization.EncodedStringTable;

public static partial class MeshCodec
{
    private partial class DataRecord
    {
        /// <summary>
        /// Builds a multi-line debug dump: a header made from Id, then a line naming the Kind, then
        /// one section for each of the three id/index lists. Subclasses call this first and append
        /// their own fields after it.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(EncodedStringTable.Hk() + Id.ToString() + EncodedStringTable.HL());
            // Subclass constructors set Kind: MeshData 0, VertexChannel 1, MaterialDef 2,
            // ColorGroup 3. Any other value falls through to the last branch, so an unknown kind
            // still prints its number.
            if (Kind == 0)
            {
                builder.AppendLine(EncodedStringTable.Hl() + Kind.ToString() + EncodedStringTable.HM());
            }
            else if (Kind == 1)
            {
                builder.AppendLine(EncodedStringTable.Hm() + Kind.ToString() + EncodedStringTable.HM());
            }
            else if (Kind == 2)
            {
                builder.AppendLine(EncodedStringTable.HN() + Kind.ToString() + EncodedStringTable.HM());
            }
            else if (Kind == 3)
            {
                builder.AppendLine(EncodedStringTable.Hn() + Kind.ToString() + EncodedStringTable.HM());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.HO() + Kind.ToString() + EncodedStringTable.HM());
            }
            // A null list prints a single placeholder line. A non-null list, even an empty one,
            // prints its count and then every element, so the dump grows with the list length.
            if (ParentIds != null)
            {
                builder.Append(EncodedStringTable.Ho() + ParentIds.Count.ToString() + EncodedStringTable.CZ());
                for (int i = 0; i < ParentIds.Count; i++)
                {
                    builder.Append(EncodedStringTable.HP() + ParentIds[i].ToString() + EncodedStringTable.HL());
                }
                builder.Append(EncodedStringTable.bL());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.Hp());
            }
            if (BottomIndices != null)
            {
                builder.Append(EncodedStringTable.HQ() + BottomIndices.Count.ToString() + EncodedStringTable.CZ());
                for (int i = 0; i < BottomIndices.Count; i++)
                {
                    builder.Append(EncodedStringTable.Hq() + BottomIndices[i].ToString() + EncodedStringTable.HL());
                }
                builder.Append(EncodedStringTable.bL());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.HR());
            }
            if (MaterialIds != null)
            {
                builder.Append(EncodedStringTable.Hr() + MaterialIds.Count.ToString() + EncodedStringTable.CZ());
                for (int i = 0; i < MaterialIds.Count; i++)
                {
                    builder.Append(EncodedStringTable.HS() + MaterialIds[i].ToString() + EncodedStringTable.HL());
                }
                builder.Append(EncodedStringTable.bL());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.Hs());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Hook that the loader can call once a record's fields are filled in. The base version
        /// does nothing, so overrides may call it or skip it with no effect.
        /// </summary>
        public virtual void Prepare()
        {
        }
    }

    /// <summary>
    /// Skinning data for one bone.
    /// </summary>
    private class BoneBinding
    {
        public int BoneIndex;

        public Matrix4x4 BindPose;

        public bool IsSkinned;

        /// <summary>
        /// BoneIndex starts at -1 and IsSkinned at false. BindPose keeps the struct default, which
        /// is the all-zero matrix rather than the identity.
        /// </summary>
        public BoneBinding()
        {
            this.BoneIndex = -1;
            IsSkinned = false;
        }
    }

    /// <summary>
    /// Per-vertex extra data (colours and texture coordinates) stored as a record of Kind 1.
    /// </summary>
    private class VertexChannel : DataRecord
    {
        public List<Color> Colors;

        public List<Vector2> TexCoordList;

        public Vector2[] TexCoords;

        public int ChannelIndex;

        public int Mode;

        public string Label;

        /// <summary>
        /// Copies the growable TexCoordList into the fixed TexCoords array, one component at a
        /// time. Code that reads TexCoords needs Prepare to have run first.
        /// </summary>
        public override void Prepare()
        {
            base.Prepare();
            // When TexCoordList is null, TexCoords is left as it was, which may be null or an
            // array assigned earlier.
            if (TexCoordList != null)
            {
                TexCoords = new Vector2[TexCoordList.Count];
                for (int i = 0; i < TexCoords.Length; i++)
                {
                    TexCoords[i].x = TexCoordList[i].x;
                    TexCoords[i].y = TexCoordList[i].y;
                }
            }
        }

        public VertexChannel()
        {
            base.Kind = 1;
        }

        /// <summary>
        /// Reports counts only, never the colour or UV values. The UV count is taken from the
        /// TexCoords array, so a channel dumped before Prepare shows the null placeholder even when
        /// TexCoordList has entries.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(base.ToString() + EncodedStringTable.bL());
            builder.AppendLine(EncodedStringTable.iO() + ChannelIndex.ToString());
            builder.AppendLine(EncodedStringTable.io() + Mode.ToString());
            if (Colors != null)
            {
                builder.AppendLine(EncodedStringTable.iP() + Colors.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.ip());
            }
            if (TexCoords != null)
            {
                builder.AppendLine(EncodedStringTable.iQ() + TexCoords.Length.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.iq());
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Group of tints and texture names with a shader name and a priority, stored as a record of
    /// Kind 3.
    /// </summary>
    private class ColorGroup : DataRecord
    {
        public List<Color> Tints;

        public List<string> TextureNames;

        public int Priority;

        public string ShaderName;

        public ColorGroup()
        {
            Kind = 3;
        }

        /// <summary>
        /// Prints the two list sizes, or placeholders when they are null, followed by ShaderName
        /// and Priority. A null ShaderName prints as just the label.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(base.ToString() + EncodedStringTable.bL());
            if (Tints != null)
            {
                builder.AppendLine(EncodedStringTable.iR() + Tints.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.ir());
            }
            if (TextureNames != null)
            {
                builder.AppendLine(EncodedStringTable.iS() + TextureNames.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.@is());
            }
            builder.AppendLine(EncodedStringTable.iT() + ShaderName);
            builder.AppendLine(EncodedStringTable.io() + Priority.ToString());
            return builder.ToString();
        }
    }

    /// <summary>
    /// Material entry that points at an image by path, stored as a record of Kind 2.
    /// </summary>
    private class MaterialDef : DataRecord
    {
        public string ImagePath;

        public string MapName;

        public string Group;

        public string Suffix;

        public MaterialDef()
        {
            base.Kind = 2;
        }

        /// <summary>
        /// Normalises ImagePath so that paths can be compared. Backslashes become forward slashes,
        /// one string-table substring is replaced by another, at most one leading slash is removed
        /// and the result is lower-cased. For example, "//A" keeps one slash, giving "/a".
        /// ImagePath must be non-null and non-empty, because reading index 0 of an empty string
        /// throws.
        /// </summary>
        public override void Prepare()
        {
            ImagePath = ImagePath.Replace('\\', '/').Replace(EncodedStringTable.bH(), EncodedStringTable.M());
            _ = ImagePath[0];
            if (ImagePath[0] == '/')
            {
                ImagePath = ImagePath.Substring(1);
            }
            ImagePath = ImagePath.ToLowerInvariant();
        }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(base.ToString() + EncodedStringTable.bL());
            builder.AppendLine(EncodedStringTable.it() + ImagePath);
            builder.AppendLine(EncodedStringTable.iU() + MapName);
            builder.AppendLine(EncodedStringTable.iu() + Group);
            builder.AppendLine(EncodedStringTable.iV() + Suffix);
            return builder.ToString();
        }
    }

    /// <summary>
    /// Grid description: overall size, column and row counts, a name and the list of occupied
    /// cells.
    /// </summary>
    private class Atlas
    {
        public float Width;

        public float Height;

        public int Columns;

        public int Rows;

        public string Name;

        public List<AtlasCell> Cells;
    }

    private class AtlasCell
    {
        public int Column;

        public int Row;

        public float Scale;

        public float Offset;

        public AtlasCell()
        {
        }

        /// <summary>
        /// Sets Scale to -1 and leaves Offset at its default of 0.
        /// </summary>
        public AtlasCell(int column, int row)
        {
            Column = column;
            Row = row;
            Scale = -1f;
            Scale = -1f;
        }

        /// <summary>
        /// Takes scale and offset as ints and stores them widened to float.
        /// </summary>
        public AtlasCell(int column, int row, int scale, int offset)
        {
            Column = column;
            Row = row;
            Scale = scale;
            Offset = offset;
        }
    }

    /// <summary>
    /// Geometry record of Kind 0: vertices, triangle indices, submesh and bone data, and per-node
    /// transforms, flags and visibility.
    /// </summary>
    private class MeshData : DataRecord
    {
        public List<Vector3> Vertices;

        public List<int> Triangles;

        public List<int> Submeshes;

        public List<int> BoneIndices;

        public string Name;

        public string SourcePath;

        public int Layout;

        public int Version;

        public Atlas UvAtlas;

        public List<int> Weights;

        public List<Matrix4x4> BindPoses;

        public List<int> Groups;

        public List<Matrix4x4> Transforms;

        public List<bool> Visibility;

        public List<int> Flags;

        /// <summary>
        /// Most lists print only their size. Weights and Groups print every element, so dumping a
        /// large skinned mesh yields a long string.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(base.ToString() + EncodedStringTable.bL());
            if (Vertices != null)
            {
                builder.AppendLine(EncodedStringTable.iv() + Vertices.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.iW());
            }
            if (Triangles != null)
            {
                builder.AppendLine(EncodedStringTable.iw() + Triangles.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.iX());
            }
            if (Submeshes != null)
            {
                builder.AppendLine(EncodedStringTable.ix() + Submeshes.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.iY());
            }
            if (BoneIndices != null)
            {
                builder.AppendLine(EncodedStringTable.iy() + BoneIndices.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.iZ());
            }
            builder.AppendLine(EncodedStringTable.iz() + Name);
            builder.AppendLine(EncodedStringTable.JA() + SourcePath);
            builder.AppendLine(EncodedStringTable.Ja() + Layout.ToString());
            builder.AppendLine(EncodedStringTable.JB() + Version.ToString());
            if (Weights != null)
            {
                builder.Append(EncodedStringTable.Jb() + Weights.Count.ToString() + EncodedStringTable.JC());
                for (int i = 0; i < Weights.Count; i++)
                {
                    builder.Append(EncodedStringTable.Jc() + Weights[i].ToString());
                }
                builder.Append(EncodedStringTable.bL());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.JD());
            }
            if (BindPoses != null)
            {
                builder.AppendLine(EncodedStringTable.Jd() + BindPoses.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.JE());
            }
            if (Groups != null)
            {
                builder.Append(EncodedStringTable.Je() + Groups.Count.ToString() + EncodedStringTable.JC());
                for (int i = 0; i < Groups.Count; i++)
                {
                    builder.Append(EncodedStringTable.HL() + Groups[i].ToString());
                }
                builder.Append(EncodedStringTable.bL());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.JF());
            }
            if (Transforms != null)
            {
                builder.AppendLine(EncodedStringTable.Jf() + Transforms.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.JG());
            }
            if (Visibility != null)
            {
                builder.AppendLine(EncodedStringTable.Jg() + Visibility.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.JH());
            }
            if (Flags != null)
            {
                builder.AppendLine(EncodedStringTable.Jh() + Flags.Count.ToString());
            }
            else
            {
                builder.AppendLine(EncodedStringTable.JI());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Name is built from Id once, here, so changing Id after construction does not rename the
        /// mesh.
        /// </summary>
        public MeshData()
        {
            base.Kind = 0;
            Name = EncodedStringTable.Ji() + Id.ToString();
        }
    }

    /// <summary>
    /// Computes smooth per-vertex normals by averaging the face normals of the triangles that share
    /// each vertex.
    /// </summary>
    public static class NormalSolver_osh5
    {
        /// <summary>
        /// Shared scratch results of the per-triangle helpers. Each call overwrites them, so a
        /// caller must read triangleNormal before the next call.
        /// </summary>
        private static Vector3 triangleNormal;

        private static float inverseMagnitude;

        /// <summary>
        /// Returns a new array with one normal per vertex, and leaves the inputs unchanged. Each
        /// face normal is scaled to unit length before it is added, so every triangle counts
        /// equally no matter its area.
        /// </summary>
        public static Vector3[] RecalculateNormals(Vector3[] vertices, int[] triangles)
        {
            Vector3 normal;
            normal = default(Vector3);
            float scale;
            int index0;
            int index1;
            int index2;
            float edge1X;
            float edge1Y;
            float edge1Z;
            float edge2Y;
            float edge2Z;
            float edge2X;
            Vector3[] normals = new Vector3[vertices.Length];
            // Consumes triangles three indices at a time. The length must be a multiple of 3 and
            // each index must be below vertices.Length, or the array access throws.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                index0 = triangles[i];
                index1 = triangles[i + 1];
                index2 = triangles[i + 2];
                edge1Y = vertices[index1].y - vertices[index0].y;
                edge1Z = vertices[index1].z - vertices[index0].z;
                edge2Y = vertices[index2].y - vertices[index0].y;
                edge2Z = vertices[index2].z - vertices[index0].z;
                // Cross product (v1-v0)×(v2-v0), computed one component at a time. For example,
                // v0=(0,0,0), v1=(1,0,0) and v2=(0,1,0) give edges (1,0,0) and (0,1,0), so the
                // normal is (0·0-0·1, 0·0-1·0, 1·1-0·0) = (0,0,1).
                normal.x = edge1Y * edge2Z - edge1Z * edge2Y;
                edge2X = vertices[index2].x - vertices[index0].x;
                edge1X = vertices[index1].x - vertices[index0].x;
                normal.y = edge1Z * edge2X - edge1X * edge2Z;
                normal.z = edge1X * edge2Y - edge1Y * edge2X;
                // A degenerate triangle, whose three points lie on a line, has magnitude 0. The
                // scale is then 0, so the triangle adds nothing instead of dividing by zero.
                scale = normal.magnitude > 0f ? 1f / normal.magnitude : 0f;
                normal.x *= scale;
                normal.y *= scale;
                normal.z *= scale;
                // Adds the same unit face normal to all three corners, so a vertex shared by N
                // triangles ends up holding the sum of N unit vectors.
                normals[index0].x += normal.x;
                normals[index0].y += normal.y;
                normals[index0].z += normal.z;
                normals[index1].x += normal.x;
                normals[index1].y += normal.y;
                normals[index1].z += normal.z;
                normals[index2].x += normal.x;
                normals[index2].y += normal.y;
                normals[index2].z += normal.z;
            }
            // Rescales each summed vector to unit length, which gives the direction of the mean of
            // the adjacent face normals.
            for (int j = 0; j < normals.Length; j++)
            {
                scale = 1f / normals[j].magnitude;
                normals[j].x *= scale;
                normals[j].y *= scale;
                normals[j].z *= scale;
            }
            return normals;
        }

        /// <summary>
        /// Same cross-product and scaling steps as the main loop, but for a single triangle. The
        /// result is written to the static triangleNormal instead of being returned.
        /// </summary>
        public static void ComputeTriangleNormal(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            float edge1Y = p2.y - p1.y;
            float edge1Z = p2.z - p1.z;
            float edge2Y = p3.y - p1.y;
            float edge2Z = p3.z - p1.z;
            triangleNormal.x = edge1Y * edge2Z - edge1Z * edge2Y;
            float edge2X = p3.x - p1.x;
            float edge1X = p2.x - p1.x;
            triangleNormal.y = edge1Z * edge2X - edge1X * edge2Z;
            triangleNormal.z = edge1X * edge2Y - edge1Y * edge2X;
            inverseMagnitude = 1f / triangleNormal.magnitude;
            triangleNormal.x *= inverseMagnitude;
            triangleNormal.y *= inverseMagnitude;
            triangleNormal.z *= inverseMagnitude;
        }

        /// <summary>
        /// Produces the same kind of per-vertex sums as RecalculateNormals, but goes through the
        /// static helper and Vector3.Normalize instead of inline arithmetic.
        /// </summary>
        public static Vector3[] RecalculateNormalsSLOW(Vector3[] vertices, int[] triangles)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            int index0, index1, index2;
            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i < triangles.Length; i += 3)
            {
                index0 = triangles[i];
                index1 = triangles[i + 1];
                index2 = triangles[i + 2];
                Vn_triSLOW(vertices[index0], vertices[index1], vertices[index2]);
                normals[index0].x += triangleNormal.x;
                normals[index0].y += triangleNormal.y;
                normals[index0].z += triangleNormal.z;
                normals[index1].x += triangleNormal.x;
                normals[index1].y += triangleNormal.y;
                normals[index1].z += triangleNormal.z;
                normals[index2].x += triangleNormal.x;
                normals[index2].y += triangleNormal.y;
                normals[index2].z += triangleNormal.z;
            }
            for (int j = 0; j < normals.Length; j++)
            {
                // Unity's Normalize sets a vector whose length is too small to zero, so such sums
                // come out as (0,0,0) here.
                normals[j].Normalize();
            }
            return normals;
        }

        /// <summary>
        /// Per-triangle unit normal written into triangleNormal. It relies on Normalize, which
        /// turns degenerate triangles into a zero vector.
        /// </summary>
        public static void Vn_triSLOW(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            float edge1Y = p2.y - p1.y;
            float edge1Z = p2.z - p1.z;
            float edge2Y = p3.y - p1.y;
            float edge2Z = p3.z - p1.z;
            triangleNormal.x = edge1Y * edge2Z - edge1Z * edge2Y;
            float edge2X = p3.x - p1.x;
            float edge1X = p2.x - p1.x;
            triangleNormal.y = edge1Z * edge2X - edge1X * edge2Z;
            triangleNormal.z = edge1X * edge2Y - edge1Y * edge2X;
            triangleNormal.Normalize();
        }
    }

    private sealed class LoadState
    {
        public bool IsStrict;

        public bool IsFragment;
    }

    /// <summary>
    /// SourceIndex starts at -1 until it is assigned.
    /// </summary>
    private sealed class CellDefinition
    {
        public string Name;

        public bool IsEnabled;

        public List<Vector3> Vertices;

        public List<int> Triangles;

        public List<string> Tags;

        public List<Matrix4x4> Transforms;

        public int SourceIndex = -1;
    }

    /// <summary>
    /// Forward-only XML tokenizer that works on raw bytes. It skips text, comments, processing
    /// instructions and CDATA, and stops at each start, end or self-closing tag. Tag names and
    /// attribute names lose any namespace prefix. Outcomes such as malformed data or buffer
    /// overflow raise InvalidDataException in stream mode. In fixed-buffer mode, running out of
    /// data sets IsTruncated instead.
    /// </summary>
    private sealed class XmlScanner
    {
        /// <summary>
        /// 1 MiB starting buffer for stream mode.
        /// </summary>
        private const int InitialBufferSize = 1048576;

        /// <summary>
        /// 256 MiB ceiling. Fill throws once a full buffer has already reached this size.
        /// </summary>
        private const int MaxBufferSize = 268435456;

        private readonly Stream stream;

        private byte[] buffer;

        /// <summary>
        /// The unread window is buffer[position..end). Fill moves it to the start of the buffer, so
        /// stored absolute indices become stale after any refill.
        /// </summary>
        private int position;

        private int end;

        private bool endOfStream;

        /// <summary>
        /// True when the scanner reads a caller-supplied array. In that mode no refill is possible,
        /// and running out of data is reported through IsTruncated rather than an exception.
        /// </summary>
        private readonly bool isFixedBuffer;

        /// <summary>
        /// Set by ReadNextNode when data ends inside a construct. ErrorPosition then holds the
        /// index of the '&lt;' that began it.
        /// </summary>
        public bool IsTruncated;

        public int ErrorPosition;

        /// <summary>
        /// Index of the '&lt;' of the tag most recently returned by ReadNextNode.
        /// </summary>
        public int TextStart;

        /// <summary>
        /// Position just after the last skipped comment, processing instruction or CDATA section.
        /// It stays -1 until one has been skipped.
        /// </summary>
        public int LastSkipEnd = -1;

        /// <summary>
        /// Four parallel arrays hold the start and length of each attribute's name and value within
        /// buffer. They start with room for 16 attributes and double when full.
        /// </summary>
        private int[] attributeNameStarts = new int[16];

        private int[] attributeNameLengths = new int[16];

        private int[] attributeValueStarts = new int[16];

        private int[] attributeValueLengths = new int[16];

        public bool IsEndTag;

        public bool IsSelfClosing;

        public int AttributeCount;

        private int nameStart;

        private int nameLength;

        /// <summary>
        /// Stream mode. Nothing is read until ReadHeader or ReadNextNode asks for data.
        /// </summary>
        public XmlScanner(Stream source)
        {
            stream = source;
            buffer = new byte[1048576];
            position = 0;
            end = 0;
            endOfStream = false;
        }

        /// <summary>
        /// Scans data[start..dataEnd) in place without copying it. endOfStream is set to true, so
        /// Fill never reads and never moves the bytes, and positions stay absolute indices into
        /// data.
        /// </summary>
        public XmlScanner(byte[] data, int start, int dataEnd)
        {
            stream = null;
            buffer = data;
            position = start;
            end = dataEnd;
            endOfStream = true;
            isFixedBuffer = true;
        }

        public int GetPosition()
        {
            return position;
        }

        public int GetNameLength()
        {
            return nameLength;
        }

        /// <summary>
        /// Index is relative to the local name, with no check against nameLength.
        /// </summary>
        public byte NameByteAt(int index)
        {
            return buffer[nameStart + index];
        }

        /// <summary>
        /// Compares raw bytes with chars cast to byte, so the match is only meaningful for ASCII
        /// names. A multi-byte UTF-8 name cannot equal its string form here.
        /// </summary>
        public bool NameEquals(string name)
        {
            if (nameLength != name.Length)
            {
                return false;
            }
            for (int i = 0; i < nameLength; i++)
            {
                if (buffer[nameStart + i] != (byte)name[i])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetAttributeNameLength(int index)
        {
            return attributeNameLengths[index];
        }

        public byte AttributeNameByteAt(int index, int offset)
        {
            return buffer[attributeNameStarts[index] + offset];
        }

        /// <summary>
        /// Same byte-by-char comparison as NameEquals, applied to one stored attribute name, which
        /// has already lost any prefix.
        /// </summary>
        public bool AttributeNameEquals(int index, string name)
        {
            int length = attributeNameLengths[index];
            if (length != name.Length)
            {
                return false;
            }
            int start = attributeNameStarts[index];
            for (int i = 0; i < length; i++)
            {
                if (buffer[start + i] != (byte)name[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decodes the value bytes as UTF-8. The entity pass runs only when an '&amp;' (byte 38)
        /// appears, so plain values skip that second scan.
        /// </summary>
        public string GetAttributeValue(int index)
        {
            int start = attributeValueStarts[index];
            int length = attributeValueLengths[index];
            bool hasEntity = false;
            for (int i = 0; i < length; i++)
            {
                if (buffer[start + i] == 38)
                {
                    hasEntity = true;
                    break;
                }
            }
            string @string = System.Text.Encoding.UTF8.GetString(buffer, start, length);
            if (!hasEntity)
            {
                return @string;
            }
            return DecodeEntities(@string);
        }

        /// <summary>
        /// When MeshCodec.A returns true, its out value is used. Otherwise the decoded string is
        /// parsed with the invariant culture, which throws FormatException if the text is not a
        /// number.
        /// </summary>
        public float GetAttributeFloat(int index)
        {
            if (MeshCodec.A(buffer, attributeValueStarts[index], attributeValueLengths[index], out float value))
            {
                return value;
            }
            return float.Parse(GetAttributeValue(index), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same two-step path as GetAttributeFloat, with an integer parse as the fallback.
        /// </summary>
        public int GetAttributeInt(int index)
        {
            if (MeshCodec.A(buffer, attributeValueStarts[index], attributeValueLengths[index], out int value))
            {
                return value;
            }
            return int.Parse(GetAttributeValue(index), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the start of the document before any ReadNextNode call. It returns false for
        /// encodings the byte scanner cannot handle or for a declaration it rejects. On success,
        /// position is left past any UTF-8 BOM and leading whitespace.
        /// </summary>
        public bool ReadHeader()
        {
            EnsureAvailable(4);
            int available = end - position;
            // Bytes FF FE or FE FF are a UTF-16 byte order mark. A two-byte encoding would break
            // the byte-wise '<' search.
            if (available >= 2 && ((buffer[position] == byte.MaxValue && buffer[position + 1] == 254) || (buffer[position] == 254 && buffer[position + 1] == byte.MaxValue)))
            {
                return false;
            }
            // 00 00 FE FF is the UTF-32 big-endian byte order mark.
            if (available >= 4 && buffer[position] == 0 && buffer[position + 1] == 0 && buffer[position + 2] == 254 && buffer[position + 3] == byte.MaxValue)
            {
                return false;
            }
            // '<' followed by a zero byte, or a zero byte followed by '<', is UTF-16 text without
            // a byte order mark.
            if (available >= 2 && buffer[position] == 60 && buffer[position + 1] == 0)
            {
                return false;
            }
            if (available >= 2 && buffer[position] == 0 && buffer[position + 1] == 60)
            {
                return false;
            }
            // EF BB BF is the UTF-8 byte order mark. It is consumed so that the declaration check
            // sees '<' first.
            if (available >= 3 && buffer[position] == 239 && buffer[position + 1] == 187 && buffer[position + 2] == 191)
            {
                position += 3;
            }
            SkipWhitespace();
            EnsureAvailable(5);
            // Checks for the literal "<?xml". A document without a declaration skips straight to
            // returning true.
            if (end - position >= 5 && buffer[position] == 60 && buffer[position + 1] == 63 && buffer[position + 2] == 120 && buffer[position + 3] == 109 && buffer[position + 4] == 108)
            {
                // Returns the index of the closing '?'. The text examined therefore runs from '<'
                // up to, but not including, "?>".
                int declarationEnd = FindPattern(position, 63, 62);
                if (declarationEnd < 0)
                {
                    return false;
                }
                string text = System.Text.Encoding.ASCII.GetString(buffer, position, declarationEnd - position).ToLowerInvariant();
                // When the lower-cased declaration contains the string-table key, the first quote
                // after that key opens the value, and it must be closed by the same quote
                // character. A missing quote on either side rejects the header.
                int keyIndex = text.IndexOf(EncodedStringTable.HT(), StringComparison.Ordinal);
                if (keyIndex >= 0)
                {
                    int quoteStart = text.IndexOfAny(new char[] { '"', '\'' }, keyIndex);
                    if (quoteStart < 0)
                    {
                        return false;
                    }
                    int quoteEnd = text.IndexOf(text[quoteStart], quoteStart + 1);
                    if (quoteEnd < 0)
                    {
                        return false;
                    }
                    string value = text.Substring(quoteStart + 1, quoteEnd - quoteStart - 1).Trim();
                    // Only the four string-table values are accepted. Trimming and the earlier
                    // lower-casing make the comparison ignore surrounding spaces and case.
                    if (value != EncodedStringTable.Ht() && value != EncodedStringTable.HU() && value != EncodedStringTable.Hu() && value != EncodedStringTable.HV())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Advances to the next tag and fills IsEndTag, IsSelfClosing, the name and the attributes.
        /// Character data between tags is skipped and never exposed. It returns false at a clean
        /// end of input or on truncation in fixed mode.
        /// </summary>
        public bool ReadNextNode()
        {
            IsTruncated = false;
            while (true)
            {
                int scan = position;
                byte marker;
                while (true)
                {
                    if (scan < end)
                    {
                        // Array.IndexOf finds the next '<' (byte 60). When there is none, scan is
                        // set to end.
                        int found = Array.IndexOf(buffer, (byte)60, scan, end - scan);
                        scan = ((found >= 0) ? found : end);
                    }
                    if (scan < end)
                    {
                        break;
                    }
                    // No '<' was found in the window, so every unread byte is text and can be
                    // dropped before refilling. If the input is exhausted here, the document has
                    // ended normally.
                    position = end;
                    if (!Fill())
                    {
                        return false;
                    }
                    scan = position;
                }
                position = scan;
                // Nine bytes are enough to recognise "<![CDATA[", the longest prefix tested below.
                // Near the end of the input fewer bytes may be available.
                EnsureAvailable(9);
                if (end - position < 2)
                {
                    if (isFixedBuffer)
                    {
                        IsTruncated = true;
                        ErrorPosition = position;
                        return false;
                    }
                    throw CreateError(EncodedStringTable.Hv());
                }
                marker = buffer[position + 1];
                // '?' opens a processing instruction, which is skipped up to and past its "?>". In
                // stream mode an unterminated one makes FindPattern throw, so the truncation
                // branch is reached only in fixed mode.
                if (marker == 63)
                {
                    int instructionEnd = FindPattern(position + 2, 63, 62);
                    if (instructionEnd < 0)
                    {
                        IsTruncated = true;
                        ErrorPosition = position;
                        return false;
                    }
                    position = instructionEnd + 2;
                    LastSkipEnd = position;
                    continue;
                }
                if (marker == 33)
                {
                    // In fixed mode no refill can help, so a "<!" construct with fewer than 9
                    // bytes left is reported as truncated.
                    if (isFixedBuffer && end - position < 9)
                    {
                        IsTruncated = true;
                        ErrorPosition = position;
                        return false;
                    }
                    // "<!--" comment: commentEnd is the index of the first '-' of "-->", so adding
                    // 3 lands just past the '>'.
                    if (end - position >= 4 && buffer[position + 2] == 45 && buffer[position + 3] == 45)
                    {
                        int commentEnd = FindPattern(position + 4, 45, 45, 62);
                        if (commentEnd < 0)
                        {
                            IsTruncated = true;
                            ErrorPosition = position;
                            return false;
                        }
                        position = commentEnd + 3;
                        LastSkipEnd = position;
                        continue;
                    }
                    // The bytes must spell "<![CDATA[". Any other "<!" construct, such as a
                    // document type declaration, leaves the loop and reaches the throw below.
                    if (end - position < 9 || buffer[position + 2] != 91 || buffer[position + 3] != 67 || buffer[position + 4] != 68 || buffer[position + 5] != 65 || buffer[position + 6] != 84 || buffer[position + 7] != 65 || buffer[position + 8] != 91)
                    {
                        break;
                    }
                    int sectionEnd = FindPattern(position + 9, 93, 93, 62);
                    if (sectionEnd < 0)
                    {
                        IsTruncated = true;
                        ErrorPosition = position;
                        return false;
                    }
                    position = sectionEnd + 3;
                    LastSkipEnd = position;
                    continue;
                }
                int tagEnd;
                // ParseTag returns -1 when the tag runs past end. Fill then compacts the buffer,
                // which rebases position to 0, and the tag is parsed again from its start.
                while ((tagEnd = ParseTag(position)) < 0)
                {
                    if (!Fill())
                    {
                        if (isFixedBuffer)
                        {
                            IsTruncated = true;
                            ErrorPosition = position;
                            return false;
                        }
                        throw CreateError(EncodedStringTable.Hw());
                    }
                }
                // ParseTag returns the index of the closing '>', and scanning resumes right after
                // it.
                TextStart = position;
                position = tagEnd + 1;
                return true;
            }
            // Reached only through the break for an unsupported "<!" construct.
            throw CreateError(EncodedStringTable.HW());
        }

        /// <summary>
        /// Parses the tag whose '&lt;' is at start. It returns the index of the final '&gt;', or -1
        /// if more bytes are needed. Malformed syntax throws at once. Attribute state is reset on
        /// entry, so a partial parse followed by a retry starts clean.
        /// </summary>
        private int ParseTag(int start)
        {
            byte[] data = buffer;
            int limit = end;
            int index = start + 1;
            IsEndTag = false;
            IsSelfClosing = false;
            AttributeCount = 0;
            if (index >= limit)
            {
                return -1;
            }
            // A '/' right after '<' marks an end tag.
            if (data[index] == 47)
            {
                IsEndTag = true;
                index++;
            }
            int nameBegin = index;
            // The name runs until whitespace, '/', '=' or '>'.
            while (index < limit && !IsWhitespace(data[index]) && data[index] != 47 && data[index] != 61 && data[index] != 62)
            {
                index++;
            }
            if (index >= limit)
            {
                return -1;
            }
            // A tag with no name, such as "<>" or "< a>", is an error.
            if (index == nameBegin)
            {
                throw CreateError(EncodedStringTable.HX());
            }
            // Stores only the part after the last ':', so prefixed and unprefixed names compare
            // the same.
            SetName(nameBegin, index - nameBegin);
            // An end tag may contain only trailing whitespace before '>'. End tags never carry
            // attributes.
            if (IsEndTag)
            {
                while (index < limit && IsWhitespace(data[index]))
                {
                    index++;
                }
                if (index >= limit)
                {
                    return -1;
                }
                if (data[index] != 62)
                {
                    throw CreateError(EncodedStringTable.Hx());
                }
                return index;
            }
            while (true)
            {
                while (index < limit && IsWhitespace(data[index]))
                {
                    index++;
                }
                if (index >= limit)
                {
                    return -1;
                }
                byte current = data[index];
                switch (current)
                {
                    // '>' ends a start tag. '/' must be followed directly by '>', and the returned
                    // index then points at that '>'.
                    case 62:
                        return index;
                    case 47:
                        if (index + 1 >= limit)
                        {
                            return -1;
                        }
                        if (data[index + 1] != 62)
                        {
                            throw CreateError(EncodedStringTable.HY());
                        }
                        IsSelfClosing = true;
                        return index + 1;
                }
                // Attribute names stop at whitespace, '=' or '>'. A '/' does not stop them, so a
                // name may contain '/'.
                int attributeNameStart = index;
                while (index < limit && !IsWhitespace(data[index]) && data[index] != 61 && data[index] != 62)
                {
                    index++;
                }
                if (index >= limit)
                {
                    return -1;
                }
                int attributeNameLength = index - attributeNameStart;
                if (attributeNameLength == 0)
                {
                    throw CreateError(EncodedStringTable.Hy());
                }
                while (index < limit && IsWhitespace(data[index]))
                {
                    index++;
                }
                if (index >= limit)
                {
                    return -1;
                }
                if (data[index] != 61)
                {
                    throw CreateError(EncodedStringTable.HZ());
                }
                index++;
                while (index < limit && IsWhitespace(data[index]))
                {
                    index++;
                }
                if (index >= limit)
                {
                    return -1;
                }
                // Values must be quoted with " or '. An unquoted value throws.
                byte quote = data[index];
                switch (quote)
                {
                    default:
                        throw CreateError(EncodedStringTable.Hz());
                    case 34:
                    case 39:
                        break;
                }
                index++;
                int valueStart = index;
                // The value ends at the next matching quote. The other quote character and '>' may
                // appear inside it, and entities are decoded only later, in GetAttributeValue.
                while (index < limit && data[index] != quote)
                {
                    index++;
                }
                // An unterminated value means the tag is incomplete, so the method returns -1 to
                // request more data.
                if (index >= limit)
                {
                    break;
                }
                AddAttribute(attributeNameStart, attributeNameLength, valueStart, index - valueStart);
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Drops any namespace prefix by searching backwards for ':'. For example, start 10 and
        /// length 8 with ':' at index 13 give nameStart 14 and nameLength 10+8-13-1 = 4.
        /// </summary>
        private void SetName(int start, int length)
        {
            for (int i = start + length - 1; i >= start; i--)
            {
                if (buffer[i] == 58)
                {
                    nameStart = i + 1;
                    nameLength = start + length - i - 1;
                    return;
                }
            }
            nameStart = start;
            nameLength = length;
        }

        /// <summary>
        /// Records one attribute's byte ranges. The four arrays are doubled together so that their
        /// indices stay aligned, for example from 16 to 32 slots.
        /// </summary>
        private void AddAttribute(int nameBegin, int nameSize, int valueStart, int valueLength)
        {
            if (AttributeCount == attributeNameStarts.Length)
            {
                int capacity = AttributeCount * 2;
                Array.Resize(ref attributeNameStarts, capacity);
                Array.Resize(ref attributeNameLengths, capacity);
                Array.Resize(ref attributeValueStarts, capacity);
                Array.Resize(ref attributeValueLengths, capacity);
            }
            // Removes any prefix from the attribute name in the same way SetName does. The value
            // range is left untouched.
            for (int i = nameBegin + nameSize - 1; i >= nameBegin; i--)
            {
                if (buffer[i] == 58)
                {
                    nameSize = nameBegin + nameSize - i - 1;
                    nameBegin = i + 1;
                    break;
                }
            }
            attributeNameStarts[AttributeCount] = nameBegin;
            attributeNameLengths[AttributeCount] = nameSize;
            attributeValueStarts[AttributeCount] = valueStart;
            attributeValueLengths[AttributeCount] = valueLength;
            AttributeCount++;
        }

        private int FindPattern(int start, byte first, byte second)
        {
            return FindPattern(start, first, second, 0, 2);
        }

        private int FindPattern(int start, byte first, byte second, byte third)
        {
            return FindPattern(start, first, second, third, 3);
        }

        /// <summary>
        /// Searches forward from start for a two- or three-byte sequence and returns the index of
        /// its first byte. When the pattern would run past end, it refills. It returns -1 only in
        /// fixed mode; in stream mode it throws at end of input.
        /// </summary>
        private int FindPattern(int start, byte first, byte second, byte third, int patternLength)
        {
            int index = start;
            while (true)
            {
                while (index + patternLength > end)
                {
                    int previousPosition = position;
                    if (!Fill())
                    {
                        if (isFixedBuffer)
                        {
                            return -1;
                        }
                        throw CreateError(EncodedStringTable.hA());
                    }
                    // Fill moves the window so that position becomes 0, so the search index is
                    // shifted back by the same distance. For example, position 1000 and index 1500
                    // become index 500.
                    index -= previousPosition - position;
                }
                if (buffer[index] == first && buffer[index + 1] == second && (patternLength == 2 || buffer[index + 2] == third))
                {
                    return index;
                }
                index++;
            }
        }

        /// <summary>
        /// Skips whitespace, refilling as needed. It stops at the first other byte or when the
        /// input runs out.
        /// </summary>
        private void SkipWhitespace()
        {
            do
            {
                while (position < end && IsWhitespace(buffer[position]))
                {
                    position++;
                }
                if (position < end)
                {
                    return;
                }
            }
            while (Fill());
        }

        /// <summary>
        /// Tries to make count unread bytes available. Near the end of the input it can return with
        /// fewer, so callers recheck end - position.
        /// </summary>
        private void EnsureAvailable(int count)
        {
            while (end - position < count && Fill())
            {
            }
        }

        /// <summary>
        /// Reads more bytes from the stream and returns true only if at least one byte was added.
        /// It always returns false in fixed mode or after the stream has ended.
        /// </summary>
        private bool Fill()
        {
            if (endOfStream)
            {
                return false;
            }
            // Compaction: the unread bytes move to index 0. Every stored buffer offset, including
            // name and attribute offsets, refers to the old layout afterwards.
            if (position > 0)
            {
                int remaining = end - position;
                if (remaining > 0)
                {
                    Buffer.BlockCopy(buffer, position, buffer, 0, remaining);
                }
                position = 0;
                end = remaining;
            }
            // The buffer doubles only when the unread data already fills it completely. This
            // happens when a single construct, such as a long comment or tag, is larger than the
            // buffer.
            if (end == buffer.Length)
            {
                if (buffer.Length >= 268435456)
                {
                    throw CreateError(EncodedStringTable.ha());
                }
                Array.Resize(ref buffer, buffer.Length * 2);
            }
            int totalRead = 0;
            while (end < buffer.Length)
            {
                int read = stream.Read(buffer, end, buffer.Length - end);
                if (read <= 0)
                {
                    endOfStream = true;
                    break;
                }
                end += read;
                totalRead += read;
                // Stops after at least 64 KiB per call, so a large buffer is not filled in one go
                // before scanning resumes.
                if (totalRead >= 65536)
                {
                    break;
                }
            }
            return totalRead > 0;
        }

        /// <summary>
        /// Treats only space, LF, CR and tab as whitespace, the four characters XML defines.
        /// </summary>
        private static bool IsWhitespace(byte value)
        {
            if (value != 32 && value != 10 && value != 13)
            {
                return value == 9;
            }
            return true;
        }

        /// <summary>
        /// Wraps the message between two string-table pieces in an InvalidDataException.
        /// </summary>
        private static InvalidDataException CreateError(string message)
        {
            return new InvalidDataException(EncodedStringTable.hB() + message + EncodedStringTable.CZ());
        }

        /// <summary>
        /// Replaces the five named entities from the string table and numeric character references.
        /// An '&amp;' without a later ';', or an unknown named entity, throws.
        /// </summary>
        private static string DecodeEntities(string text)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(text.Length);
            int index = 0;
            while (index < text.Length)
            {
                char current = text[index];
                if (current != '&')
                {
                    stringBuilder.Append(current);
                    index++;
                    continue;
                }
                int entityEnd = text.IndexOf(';', index + 1);
                if (entityEnd < 0)
                {
                    throw CreateError(EncodedStringTable.hb());
                }
                string entity = text.Substring(index + 1, entityEnd - index - 1);
                if (entity == EncodedStringTable.hC())
                {
                    stringBuilder.Append('&');
                }
                else if (entity == EncodedStringTable.hc())
                {
                    stringBuilder.Append('<');
                }
                else if (entity == EncodedStringTable.hD())
                {
                    stringBuilder.Append('>');
                }
                else if (entity == EncodedStringTable.hd())
                {
                    stringBuilder.Append('"');
                }
                else if (entity == EncodedStringTable.hE())
                {
                    stringBuilder.Append('\'');
                }
                else
                {
                    // A numeric reference needs "#" followed by at least one character. "#x" or
                    // "#X" selects hexadecimal.
                    if (entity.Length <= 1 || entity[0] != '#')
                    {
                        throw CreateError(EncodedStringTable.he() + entity + EncodedStringTable.hF());
                    }
                    // For example, "&#x41;" yields the entity "#x41", whose hex digits "41" give
                    // 65. ConvertFromUtf32 then turns that into "A". A value outside the Unicode
                    // range makes ConvertFromUtf32 throw.
                    int value = ((entity[1] == 'x' || entity[1] == 'X') ? int.Parse(entity.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) : int.Parse(entity.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture));
                    stringBuilder.Append(char.ConvertFromUtf32(value));
                }
                index = entityEnd + 1;
            }
            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// Double-buffered reader. While the caller drains currentBuffer, a thread-pool task fills
    /// nextBuffer from the source. The two arrays swap roles only after the task has finished, so
    /// the task never writes into the array being read.
    /// </summary>
    private sealed class PrefetchStream : Stream
    {
        private readonly Stream source;

        private byte[] currentBuffer;

        private byte[] nextBuffer;

        private int readPosition;

        private int readEnd;

        private Task<int> pendingRead;

        private bool endReached;

        public PrefetchStream(Stream source, int bufferSize)
        {
            this.source = source;
            currentBuffer = new byte[bufferSize];
            nextBuffer = new byte[bufferSize];
            readPosition = 0;
            readEnd = 0;
            // The first background read starts as soon as the stream is constructed.
            pendingRead = StartRead(nextBuffer);
        }

        /// <summary>
        /// Runs FillBuffer on the thread pool and returns the task. The task's result is the number
        /// of bytes written into target.
        /// </summary>
        private Task<int> StartRead(byte[] target)
        {
            ReadAheadJob job = new ReadAheadJob();
            job.Target = target;
            job.Source = source;
            return Task.Run(new Func<int>(job.Run));
        }

        /// <summary>
        /// Keeps reading until target is full or the source returns 0. A short total therefore
        /// means the source has ended.
        /// </summary>
        private static int FillBuffer(Stream stream, byte[] target)
        {
            int total = 0;
            while (total < target.Length)
            {
                int read = stream.Read(target, total, target.Length - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Returns bytes from the current buffer, at most count of them and never more than remain
        /// in that buffer. When the buffer is empty, it first waits for the prefetch and swaps. It
        /// returns 0 only at end of data.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (readPosition >= readEnd)
            {
                if (endReached || pendingRead == null)
                {
                    return 0;
                }
                int result;
                try
                {
                    // Blocks until the background fill finishes. A failure in the task is rethrown
                    // as its inner exception rather than as an AggregateException.
                    result = pendingRead.Result;
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException ?? ex;
                }
                // Swaps the arrays so that the freshly filled one becomes current and the drained
                // one is free for the next prefetch.
                byte[] array = currentBuffer;
                currentBuffer = nextBuffer;
                nextBuffer = array;
                readPosition = 0;
                readEnd = result;
                // A partial buffer marks the end of the source, so no further read is started.
                // When the source length is an exact multiple of the buffer size, the final
                // prefetch returns 0 and is caught by the check below.
                if (result < currentBuffer.Length)
                {
                    endReached = true;
                    pendingRead = null;
                }
                else
                {
                    pendingRead = StartRead(nextBuffer);
                }
                if (result == 0)
                {
                    return 0;
                }
            }
            int available = readEnd - readPosition;
            if (available > count)
            {
                available = count;
            }
            Buffer.BlockCopy(currentBuffer, readPosition, buffer, offset, available);
            readPosition += available;
            return available;
        }

        /// <summary>
        /// Waits for any prefetch still in flight and ignores its errors before disposing the
        /// source, so the task is not left reading from a closed stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    pendingRead?.Wait();
                }
                catch
                {
                }
                pendingRead = null;
                source.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// The stream is forward-only, so length, position, seeking and writing all throw
        /// NotSupportedException.
        /// </summary>
        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Carries the source and target into Task.Run.
        /// </summary>
        private sealed class ReadAheadJob
        {
            public Stream Source;

            public byte[] Target;

            internal int Run()
            {
                return FillBuffer(Source, Target);
            }
        }
    }

    /// <summary>
    /// Accumulates decoded geometry as flat float and int arrays plus a parallel log in which
    /// Opcodes[i] is an operation kind and OpCounts[i] is its argument. Kind 0 is a run of points,
    /// 1 is a run of index triples, 2 is a string table, and 3 and 4 are group markers.
    /// </summary>
    private sealed class DecodedBlock
    {
        /// <summary>
        /// Initial room for 16384 points (49152 floats) and 32768 index triples (98304 ints). Both
        /// arrays double when full.
        /// </summary>
        public float[] FloatData = new float[49152];

        public int[] IntData = new int[98304];

        public List<byte> Opcodes = new List<byte>(256);

        public List<int> OpCounts = new List<int>(256);

        public List<string[]> StringTables = new List<string[]>();

        public int FloatCount;

        public int IntCount;

        public int Cursor;

        public bool IsDirty;

        /// <summary>
        /// Appends a point and extends the current run when the previous opcode is also 0. For
        /// example, three AddPoint calls followed by one AddIndices call give Opcodes [0,1],
        /// OpCounts [3,1], FloatCount 9 and IntCount 3.
        /// </summary>
        public void AddPoint(float x, float y, float z)
        {
            if (FloatCount + 3 > FloatData.Length)
            {
                Array.Resize(ref FloatData, FloatData.Length * 2);
            }
            FloatData[FloatCount++] = x;
            FloatData[FloatCount++] = y;
            FloatData[FloatCount++] = z;
            int count = Opcodes.Count;
            if (count > 0 && Opcodes[count - 1] == 0)
            {
                OpCounts[count - 1]++;
                return;
            }
            Opcodes.Add(0);
            OpCounts.Add(1);
        }

        /// <summary>
        /// Appends one index triple, merging it into a preceding opcode-1 run in the same way
        /// AddPoint does.
        /// </summary>
        public void AddIndices(int first, int second, int third)
        {
            if (IntCount + 3 > IntData.Length)
            {
                Array.Resize(ref IntData, IntData.Length * 2);
            }
            IntData[IntCount++] = first;
            IntData[IntCount++] = second;
            IntData[IntCount++] = third;
            int count = Opcodes.Count;
            if (count > 0 && Opcodes[count - 1] == 1)
            {
                OpCounts[count - 1]++;
                return;
            }
            Opcodes.Add(1);
            OpCounts.Add(1);
        }

        /// <summary>
        /// For opcode 2, OpCounts holds the index of the table in StringTables rather than a count.
        /// The table is never merged with a neighbour.
        /// </summary>
        public void AddStrings(string[] strings)
        {
            Opcodes.Add(2);
            OpCounts.Add(StringTables.Count);
            StringTables.Add(strings);
        }

        /// <summary>
        /// Empties all logs and counters but keeps the grown array capacities, so the block can be
        /// reused without reallocating.
        /// </summary>
        public void Reset()
        {
            FloatCount = 0;
            IntCount = 0;
            Opcodes.Clear();
            OpCounts.Clear();
            StringTables.Clear();
            Cursor = 0;
            IsDirty = false;
        }

        /// <summary>
        /// Group markers carry a count of 0. They also end any point or index run, so points added
        /// after a marker start a new opcode entry.
        /// </summary>
        public void BeginGroup()
        {
            Opcodes.Add(3);
            OpCounts.Add(0);
        }

        public void EndGroup()
        {
            Opcodes.Add(4);
            OpCounts.Add(0);
        }
    }
}

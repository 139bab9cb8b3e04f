// Stands in for netDxf, the DXF library that cyveTra/src/ExportIO/IODxfExports.cs uses; netDxf
// is not served by any registry here. It holds only the members IODxfExports calls: a DxfDocument
// that saves and loads ASCII DXF text whose ENTITIES section holds LINE, LWPOLYLINE and SPLINE
// entities, with their points, their normal (extrusion, groups 210/220/230) and their closed flag
// (group 70, bit 1). Other entities and sections of a file are read past.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using netDxf.Entities;

namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3
    {
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class DxfDocument
    {
        readonly List<EntityObject> entities = new List<EntityObject>();

        public IEnumerable<Line> Lines => entities.OfType<Line>();
        public IEnumerable<LwPolyline> LwPolylines => entities.OfType<LwPolyline>();
        public IEnumerable<Spline> Splines => entities.OfType<Spline>();

        public void AddEntity(EntityObject entity) => entities.Add(entity);

        /// <summary>Writes a HEADER naming the DXF version (AutoCAD 2000, the first with LWPOLYLINE)
        /// and the ENTITIES section, as group code / value line pairs.</summary>
        public void Save(string file)
        {
            var text = new StringBuilder();
            Action<int, object> pair = (code, value) => text.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append('\n')
                .Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\n');
            pair(0, "SECTION"); pair(2, "HEADER"); pair(9, "$ACADVER"); pair(1, "AC1015"); pair(0, "ENDSEC");
            pair(0, "SECTION"); pair(2, "ENTITIES");
            foreach (EntityObject entity in entities)
                entity.Write(pair);
            pair(0, "ENDSEC"); pair(0, "EOF");
            File.WriteAllText(file, text.ToString());
        }

        /// <summary>Returns null when the file cannot be read or is not DXF text: a group code that is
        /// not a number, a value that does not parse, or no closing EOF.</summary>
        public static DxfDocument Load(string file)
        {
            try
            {
                string[] lines = File.ReadAllLines(file);
                var groups = new List<(int code, string value)>();
                for (int i = 0; i + 1 < lines.Length; i += 2)
                    groups.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1].Trim()));
                if (groups.Count == 0 || groups[groups.Count - 1] != (0, "EOF"))
                    return null;

                var doc = new DxfDocument();
                string section = null;
                for (int i = 0; i < groups.Count - 1; i++) // the last group is the EOF
                {
                    if (groups[i] == (0, "SECTION") && i + 1 < groups.Count && groups[i + 1].code == 2)
                        section = groups[i + 1].value;
                    if (section != "ENTITIES" || groups[i].code != 0)
                        continue;
                    // an entity's groups run up to the next group 0
                    int end = groups.FindIndex(i + 1, g => g.code == 0);
                    EntityObject entity = EntityObject.Read(groups[i].value, new Groups(groups.GetRange(i + 1, end - i - 1)));
                    if (entity != null)
                        doc.AddEntity(entity);
                }
                return doc;
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>The groups of one entity, looked up by code.</summary>
    class Groups
    {
        readonly List<(int code, string value)> list;
        public Groups(List<(int code, string value)> list) { this.list = list; }

        public IEnumerable<double> All(int code) =>
            list.Where(g => g.code == code).Select(g => double.Parse(g.value, CultureInfo.InvariantCulture));

        public double Get(int code, double missing) => All(code).DefaultIfEmpty(missing).First();

        // a point's X group code is c, its Y c + 10 and its Z c + 20
        public Vector3 Point(int code, Vector3 missing) =>
            new Vector3(Get(code, missing.X), Get(code + 10, missing.Y), Get(code + 20, missing.Z));

        public bool Closed => ((int)Get(70, 0) & 1) != 0;
    }
}

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        /// <summary>The extrusion direction; DXF's default is the Z axis.</summary>
        public Vector3 Normal { get; set; } = new Vector3(0, 0, 1);

        internal abstract void Write(Action<int, object> pair);

        internal static void WriteHead(Action<int, object> pair, string type, string subclass)
        {
            pair(0, type); pair(100, "AcDbEntity"); pair(8, "0"); pair(100, subclass);
        }

        internal static void WritePoint(Action<int, object> pair, int code, Vector3 point)
        {
            pair(code, point.X); pair(code + 10, point.Y); pair(code + 20, point.Z);
        }

        internal static EntityObject Read(string type, Groups groups)
        {
            EntityObject entity;
            if (type == "LINE")
                entity = new Line(groups.Point(10, default), groups.Point(11, default));
            else if (type == "LWPOLYLINE")
                entity = new LwPolyline(groups.All(10).Zip(groups.All(20), (x, y) => new LwPolylineVertex(x, y)), groups.Closed);
            else if (type == "SPLINE")
                entity = new Spline(groups.All(10).Zip(groups.All(20), groups.All(30)).Select(p => new SplineVertex(p.First, p.Second, p.Third)).ToList()) { IsClosed = groups.Closed };
            else
                return null;
            entity.Normal = groups.Point(210, entity.Normal);
            return entity;
        }
    }

    public class Line : EntityObject
    {
        public Line(Vector2 startPoint, Vector2 endPoint)
            : this(new Vector3(startPoint.X, startPoint.Y, 0), new Vector3(endPoint.X, endPoint.Y, 0)) { }

        internal Line(Vector3 startPoint, Vector3 endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        public Vector3 StartPoint { get; set; }
        public Vector3 EndPoint { get; set; }

        internal override void Write(Action<int, object> pair)
        {
            WriteHead(pair, "LINE", "AcDbLine");
            WritePoint(pair, 10, StartPoint);
            WritePoint(pair, 11, EndPoint);
            WritePoint(pair, 210, Normal);
        }
    }

    public class LwPolylineVertex
    {
        public LwPolylineVertex(double x, double y) { Position = new Vector2(x, y); }
        public Vector2 Position { get; set; }
    }

    public class LwPolyline : EntityObject
    {
        public LwPolyline() { }

        internal LwPolyline(IEnumerable<LwPolylineVertex> vertexes, bool isClosed) { Vertexes.AddRange(vertexes); IsClosed = isClosed; }

        public List<LwPolylineVertex> Vertexes { get; } = new List<LwPolylineVertex>();
        public bool IsClosed { get; set; }

        /// <summary>The polygon through the vertexes. The arguments say how a bulged (arc) segment is
        /// cut into straight ones; this replacement keeps no bulges, so every segment is straight
        /// already and the polygon is the vertexes themselves.</summary>
        public List<Vector2> PolygonalVertexes(int bulgePrecision, double weldThreshold, double bulgeThreshold) =>
            Vertexes.Select(v => v.Position).ToList();

        internal override void Write(Action<int, object> pair)
        {
            WriteHead(pair, "LWPOLYLINE", "AcDbPolyline");
            pair(90, Vertexes.Count);
            pair(70, IsClosed ? 1 : 0);
            foreach (LwPolylineVertex v in Vertexes)
            {
                pair(10, v.Position.X); pair(20, v.Position.Y);
            }
            WritePoint(pair, 210, Normal);
        }
    }

    public class SplineVertex
    {
        public SplineVertex(double x, double y, double z) { Position = new Vector3(x, y, z); }
        public Vector3 Position { get; set; }
    }

    public class Spline : EntityObject
    {
        public Spline(List<SplineVertex> controlPoints) { ControlPoints = controlPoints; }

        public IReadOnlyList<SplineVertex> ControlPoints { get; }
        public bool IsClosed { get; set; }

        /// <summary>Cubic where there are four control points or more, of lower degree below that,
        /// with a clamped uniform knot vector (count: control points + degree + 1).</summary>
        internal override void Write(Action<int, object> pair)
        {
            int n = ControlPoints.Count, degree = Math.Min(3, n - 1);
            WriteHead(pair, "SPLINE", "AcDbSpline");
            WritePoint(pair, 210, Normal);
            pair(70, IsClosed ? 1 : 0);
            pair(71, degree); pair(72, n + degree + 1); pair(73, n); pair(74, 0);
            for (int i = 0; i < n + degree + 1; i++)
                pair(40, Math.Clamp(i - degree, 0, n - degree));
            foreach (SplineVertex v in ControlPoints)
                WritePoint(pair, 10, v.Position);
        }
    }
}

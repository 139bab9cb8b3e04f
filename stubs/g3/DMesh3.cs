// Stand-in for geometry3Sharp (namespace g3), which no package registry here serves: the mesh
// DMesh3 and its small value types, written from the members the library's callers use.
// A DMesh3 keeps vertices (3 doubles per id), triangles (3 vertex ids per id) and the edges
// between them (two vertices, one or two triangles); removed elements keep their ids as gaps.
using System;
using System.Collections.Generic;

namespace g3
{
    public struct Vector3d
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : z); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }

        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double Dot(Vector3d o) => x * o.x + y * o.y + z * o.z;
        public Vector3d Cross(Vector3d o) => new Vector3d(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator *(double s, Vector3d a) => new Vector3d(s * a.x, s * a.y, s * a.z);
    }

    public struct Index2i
    {
        public int a, b;
        public Index2i(int a, int b) { this.a = a; this.b = b; }
    }

    public struct Index3i
    {
        public int a, b, c;
        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }
        public int[] array => new int[] { a, b, c };
    }

    public struct NewVertexInfo
    {
        public Vector3d v;
    }

    /// <summary>Growable buffer read through Length and an indexer.</summary>
    public class DVector<T>
    {
        internal List<T> items;
        public DVector() { items = new List<T>(); }
        public DVector(DVector<T> copy) { items = new List<T>(copy.items); }
        public int Length => items.Count;
        public T this[int i] { get { return items[i]; } set { items[i] = value; } }
        internal void Add(T value) { items.Add(value); }
    }

    public class DMesh3
    {
        public const int InvalidID = -1;
        public const int NonManifoldID = -2;

        DVector<double> vertices = new DVector<double>();
        DVector<int> triangles = new DVector<int>();
        List<bool> vertexLive = new List<bool>();
        List<bool> triangleLive = new List<bool>();
        List<List<int>> vertexEdges = new List<List<int>>();
        List<int> triangleEdges = new List<int>();   // 3 edge ids per triangle: ab, bc, ca
        List<int> edges = new List<int>();           // 4 ints per edge: a, b, t0, t1 (t1 -1 on a border)
        int vertexCount, triangleCount;

        /// <summary>Only positions and triangles are kept, so the flags change nothing.</summary>
        public DMesh3(bool bWantNormals = true, bool bWantColors = false, bool bWantUVs = false, bool bWantTriGroups = false) { }

        /// <summary>A copy keeps every id (gaps included) unless bCompact renumbers densely.</summary>
        public DMesh3(DMesh3 copy, bool bCompact = false, bool bNormals = true, bool bColors = true, bool bUVs = true)
        {
            if (bCompact) { CompactCopy(copy); return; }
            vertices = new DVector<double>(copy.vertices);
            triangles = new DVector<int>(copy.triangles);
            vertexLive = new List<bool>(copy.vertexLive);
            triangleLive = new List<bool>(copy.triangleLive);
            foreach (var l in copy.vertexEdges) vertexEdges.Add(new List<int>(l));
            triangleEdges = new List<int>(copy.triangleEdges);
            edges = new List<int>(copy.edges);
            vertexCount = copy.vertexCount;
            triangleCount = copy.triangleCount;
        }

        public DVector<double> VerticesBuffer => vertices;
        public DVector<int> TrianglesBuffer => triangles;
        public int VertexCount => vertexCount;
        public int TriangleCount => triangleCount;
        public int MaxTriangleID => triangleLive.Count;

        public bool IsVertex(int vid) => vid >= 0 && vid < vertexLive.Count && vertexLive[vid];
        public bool IsTriangle(int tid) => tid >= 0 && tid < triangleLive.Count && triangleLive[tid];

        public int AppendVertex(NewVertexInfo info)
        {
            vertices.Add(info.v.x); vertices.Add(info.v.y); vertices.Add(info.v.z);
            vertexLive.Add(true);
            vertexEdges.Add(new List<int>());
            vertexCount++;
            return vertexLive.Count - 1;
        }

        /// <summary>
        /// Returns the new triangle's id, InvalidID for a dead or repeated vertex, NonManifoldID when
        /// one of its edges already has two triangles. The group id is not kept.
        /// </summary>
        public int AppendTriangle(int a, int b, int c, int gid = -1)
        {
            if (!IsVertex(a) || !IsVertex(b) || !IsVertex(c) || a == b || b == c || c == a)
                return InvalidID;
            int[] v = { a, b, c };
            for (int j = 0; j < 3; j++)
            {
                int e = FindEdge(v[j], v[(j + 1) % 3]);
                if (e >= 0 && edges[4 * e + 3] >= 0)
                    return NonManifoldID;
            }
            int tid = triangleLive.Count;
            triangleLive.Add(true);
            triangleCount++;
            for (int j = 0; j < 3; j++)
            {
                triangles.Add(v[j]);
                int e = FindEdge(v[j], v[(j + 1) % 3]);
                if (e < 0)
                {
                    e = edges.Count / 4;
                    edges.AddRange(new[] { v[j], v[(j + 1) % 3], tid, InvalidID });
                    vertexEdges[v[j]].Add(e);
                    vertexEdges[v[(j + 1) % 3]].Add(e);
                }
                else
                    edges[4 * e + 3] = tid;
                triangleEdges.Add(e);
            }
            return tid;
        }

        /// <summary>Removes a live triangle, its edges left with no triangle and, if asked, the vertices left with no edge.</summary>
        public bool RemoveTriangle(int tid, bool bRemoveIsolatedVertices)
        {
            if (!IsTriangle(tid))
                return false;
            triangleLive[tid] = false;
            triangleCount--;
            for (int j = 0; j < 3; j++)
            {
                int e = triangleEdges[3 * tid + j];
                if (edges[4 * e + 2] == tid) edges[4 * e + 2] = edges[4 * e + 3];
                edges[4 * e + 3] = InvalidID;
                if (edges[4 * e + 2] >= 0)
                    continue;
                for (int k = 0; k < 2; k++)
                {
                    int vid = edges[4 * e + k];
                    vertexEdges[vid].Remove(e);
                    if (bRemoveIsolatedVertices && vertexEdges[vid].Count == 0 && vertexLive[vid])
                    {
                        vertexLive[vid] = false;
                        vertexCount--;
                    }
                }
            }
            return true;
        }

        public Vector3d GetVertex(int vid) => new Vector3d(vertices[3 * vid], vertices[3 * vid + 1], vertices[3 * vid + 2]);

        public Index3i GetTriangle(int tid) => new Index3i(triangles[3 * tid], triangles[3 * tid + 1], triangles[3 * tid + 2]);

        /// <summary>Live triangles in id order.</summary>
        public IEnumerable<Index3i> Triangles()
        {
            for (int tid = 0; tid < triangleLive.Count; tid++)
                if (triangleLive[tid])
                    yield return GetTriangle(tid);
        }

        /// <summary>The edge's two triangles; b is -1 on a border edge.</summary>
        public Index2i GetEdgeT(int eid) => new Index2i(edges[4 * eid + 2], edges[4 * eid + 3]);

        public Index2i GetEdgeV(int eid) => new Index2i(edges[4 * eid], edges[4 * eid + 1]);

        public int FindEdge(int a, int b)
        {
            foreach (int e in vertexEdges[a])
                if (edges[4 * e] == b || edges[4 * e + 1] == b)
                    return e;
            return InvalidID;
        }

        public bool IsBoundaryEdge(int eid) => edges[4 * eid + 3] < 0;

        public bool IsBoundaryVertex(int vid)
        {
            foreach (int e in vertexEdges[vid])
                if (IsBoundaryEdge(e))
                    return true;
            return false;
        }

        /// <summary>
        /// True when the triangle touches the border, by an edge or by a vertex alone: the caller
        /// keeps such triangles so that a removed region does not open onto the border.
        /// </summary>
        public bool IsBoundaryTriangle(int tid)
        {
            for (int j = 0; j < 3; j++)
                if (IsBoundaryVertex(triangles[3 * tid + j]))
                    return true;
            return false;
        }

        /// <summary>The edge ids of a triangle: ab, bc, ca.</summary>
        public Index3i GetTriEdges(int tid) => new Index3i(triangleEdges[3 * tid], triangleEdges[3 * tid + 1], triangleEdges[3 * tid + 2]);

        /// <summary>Replaces this mesh by the live part of source, renumbered densely in id order.</summary>
        public void CompactCopy(DMesh3 source, bool bNormals = true, bool bColors = true, bool bUVs = true)
        {
            var fresh = new DMesh3();
            var map = new int[source.vertexLive.Count];
            for (int vid = 0; vid < map.Length; vid++)
                map[vid] = source.vertexLive[vid] ? fresh.AppendVertex(new NewVertexInfo { v = source.GetVertex(vid) }) : InvalidID;
            foreach (Index3i t in source.Triangles())
                fresh.AppendTriangle(map[t.a], map[t.b], map[t.c]);
            vertices = fresh.vertices; triangles = fresh.triangles;
            vertexLive = fresh.vertexLive; triangleLive = fresh.triangleLive;
            vertexEdges = fresh.vertexEdges; triangleEdges = fresh.triangleEdges; edges = fresh.edges;
            vertexCount = fresh.vertexCount; triangleCount = fresh.triangleCount;
        }
    }
}

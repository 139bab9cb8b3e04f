// Stand-in for geometry3Sharp (namespace g3): edge loops, the mesh's border loops, triangle
// selections and triangle removal, written from the members the library's callers use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    /// <summary>A closed chain of mesh vertices, with the edges between them when they are known.</summary>
    public class EdgeLoop
    {
        public DMesh3 Mesh;
        public int[] Vertices;
        public int[] Edges;

        public EdgeLoop(DMesh3 mesh) { Mesh = mesh; }

        public int VertexCount => Vertices.Length;
        public int EdgeCount => Edges.Length;

        /// <summary>True when every edge of the loop lies on the mesh's border.</summary>
        public bool IsBoundaryLoop()
        {
            foreach (int e in Edges)
                if (!Mesh.IsBoundaryEdge(e))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// The loops of the mesh's border edges, each walked in the direction its triangles give it.
    /// </summary>
    public class MeshBoundaryLoops : IEnumerable<EdgeLoop>
    {
        public DMesh3 Mesh;
        public List<EdgeLoop> Loops = new List<EdgeLoop>();

        public MeshBoundaryLoops(DMesh3 mesh, bool bAutoCompute = true)
        {
            Mesh = mesh;
            if (bAutoCompute)
                Compute();
        }

        public int Count => Loops.Count;
        public EdgeLoop this[int i] => Loops[i];
        public IEnumerator<EdgeLoop> GetEnumerator() => Loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>False when some border edges do not close into a loop.</summary>
        public bool Compute()
        {
            Loops.Clear();
            // border edge leaving each vertex, in its triangle's direction
            var next = new Dictionary<int, List<int>>();
            for (int tid = 0; tid < Mesh.MaxTriangleID; tid++)
            {
                if (!Mesh.IsTriangle(tid))
                    continue;
                Index3i tv = Mesh.GetTriangle(tid);
                Index3i te = Mesh.GetTriEdges(tid);
                int[] v = tv.array, e = te.array;
                for (int j = 0; j < 3; j++)
                    if (Mesh.IsBoundaryEdge(e[j]))
                    {
                        if (!next.ContainsKey(v[j])) next[v[j]] = new List<int>();
                        next[v[j]].Add(e[j]);
                    }
            }
            bool closed = true;
            foreach (int start in next.Keys.ToList())
            {
                while (next[start].Count > 0)
                {
                    var verts = new List<int>();
                    var loopEdges = new List<int>();
                    int vid = start;
                    while (next.TryGetValue(vid, out var outs) && outs.Count > 0)
                    {
                        int e = outs[0];
                        outs.RemoveAt(0);
                        verts.Add(vid);
                        loopEdges.Add(e);
                        Index2i ev = Mesh.GetEdgeV(e);
                        vid = ev.a == vid ? ev.b : ev.a;
                        if (vid == start)
                            break;
                    }
                    closed &= vid == start;
                    Loops.Add(new EdgeLoop(Mesh) { Vertices = verts.ToArray(), Edges = loopEdges.ToArray() });
                }
            }
            return closed;
        }
    }

    /// <summary>A set of triangle ids of one mesh.</summary>
    public class MeshFaceSelection
    {
        DMesh3 mesh;
        HashSet<int> selected = new HashSet<int>();

        public MeshFaceSelection(DMesh3 mesh) { this.mesh = mesh; }

        public void Select(IEnumerable<int> triangles)
        {
            foreach (int tid in triangles)
                if (mesh.IsTriangle(tid))
                    selected.Add(tid);
        }

        /// <summary>Adds every triangle that shares a vertex with the selection (those FilterF accepts, if given).</summary>
        public void ExpandToOneRingNeighbours(Func<int, bool> FilterF)
        {
            var verts = new HashSet<int>(selected.SelectMany(tid => mesh.GetTriangle(tid).array));
            for (int tid = 0; tid < mesh.MaxTriangleID; tid++)
                if (mesh.IsTriangle(tid) && (FilterF == null || FilterF(tid)) && mesh.GetTriangle(tid).array.Any(verts.Contains))
                    selected.Add(tid);
        }

        /// <summary>
        /// Smooths the selection's edge: adds triangles with two or three selected edge neighbours
        /// and, with bClipFins, drops selected triangles with at most one, until nothing changes.
        /// </summary>
        public void LocalOptimize(bool bClipFins)
        {
            for (int pass = 0; pass < 100; pass++)
            {
                bool changed = false;
                for (int tid = 0; tid < mesh.MaxTriangleID; tid++)
                {
                    if (!mesh.IsTriangle(tid))
                        continue;
                    int n = 0;
                    foreach (int e in mesh.GetTriEdges(tid).array)
                    {
                        Index2i et = mesh.GetEdgeT(e);
                        int other = et.a == tid ? et.b : et.a;
                        if (other >= 0 && selected.Contains(other)) n++;
                    }
                    if (!selected.Contains(tid) && n >= 2)
                        changed |= selected.Add(tid);
                    else if (bClipFins && selected.Contains(tid) && n <= 1)
                        changed |= selected.Remove(tid);
                }
                if (!changed)
                    break;
            }
        }

        public int[] ToArray()
        {
            var list = selected.ToList();
            list.Sort();
            return list.ToArray();
        }
    }

    public static class MeshEditor
    {
        /// <summary>False when some id was not a live triangle; the others are removed anyway.</summary>
        public static bool RemoveTriangles(DMesh3 mesh, IEnumerable<int> triangles, bool bRemoveIsolatedVerts)
        {
            bool ok = true;
            foreach (int tid in triangles)
                ok &= mesh.RemoveTriangle(tid, bRemoveIsolatedVerts);
            return ok;
        }

        /// <summary>
        /// Removes, until none is left, the triangles held to the rest of the mesh by at most one
        /// edge (two or three border edges); their vertices stay. Returns how many were removed.
        /// </summary>
        public static int RemoveFinTriangles(DMesh3 mesh)
        {
            int removed = 0;
            for (bool again = true; again;)
            {
                again = false;
                for (int tid = 0; tid < mesh.MaxTriangleID; tid++)
                    if (mesh.IsTriangle(tid) && mesh.GetTriEdges(tid).array.Count(mesh.IsBoundaryEdge) >= 2)
                    {
                        mesh.RemoveTriangle(tid, false);
                        removed++;
                        again = true;
                    }
            }
            return removed;
        }
    }
}

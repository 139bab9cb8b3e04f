// Stand-in for geometry3Sharp (namespace g3): the hole filler SmoothedHoleFill, written from what
// its callers set and expect. The loop is triangulated by ear clipping as seen along its mean
// normal, its long inner edges are split, edges are flipped towards a Delaunay triangulation,
// and only the new inner vertices are smoothed. Every triangle keeps a positive area as seen
// along that normal, so the patch does not fold over even for a non-convex, non-planar loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public class SmoothedHoleFill
    {
        public DMesh3 Mesh;
        public EdgeLoop FillLoop;
        /// <summary>Inner edges longer than 4/3 of this are split.</summary>
        public double TargetEdgeLength = 2.5;
        /// <summary>How far (0..1) each smoothing step moves a new vertex to its neighbours' mean.</summary>
        public double SmoothAlpha = 1.0;
        /// <summary>Refuses smoothing moves that would turn a patch triangle over (seen along the loop's normal).</summary>
        public bool ConstrainToHoleInterior = false;

        int[] loop;
        List<Vector3d> pos;
        List<int[]> tris;
        Vector3d normal, u, w;

        public SmoothedHoleFill(DMesh3 mesh, EdgeLoop fillLoop)
        {
            Mesh = mesh;
            FillLoop = fillLoop;
        }

        /// <summary>Fills the hole that FillLoop.Vertices goes around; false if some triangle could not be added.</summary>
        public bool Apply()
        {
            loop = FillLoop.Vertices;
            int n = loop.Length;
            if (n < 3)
                return false;
            if (RunsLikeNeighbours())
                loop = loop.Reverse().ToArray();
            pos = loop.Select(Mesh.GetVertex).ToList();
            normal = new Vector3d(0, 0, 0);
            for (int i = 0; i < n; i++)
                normal = normal + pos[i].Cross(pos[(i + 1) % n]);
            if (normal.Length == 0)
                return false;
            normal = (1 / normal.Length) * normal;
            u = Math.Abs(normal.x) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            u = u - u.Dot(normal) * normal;
            u = (1 / u.Length) * u;
            w = normal.Cross(u);

            EarClip();
            for (int round = 0; round < 100; round++)
            {
                int changes = Split() + Flip();
                Smooth(3);
                if (changes == 0)
                    break;
            }
            Smooth(10);

            var ids = new int[pos.Count];
            for (int k = 0; k < pos.Count; k++)
                ids[k] = k < n ? loop[k] : Mesh.AppendVertex(new NewVertexInfo { v = pos[k] });
            bool ok = true;
            foreach (int[] t in tris)
                ok &= Mesh.AppendTriangle(ids[t[0]], ids[t[1]], ids[t[2]]) >= 0;
            return ok;
        }

        /// <summary>True when the mesh's triangles run along the loop in its own order, so the fill must run the other way.</summary>
        bool RunsLikeNeighbours()
        {
            for (int i = 0; i < loop.Length; i++)
            {
                int a = loop[i], b = loop[(i + 1) % loop.Length];
                int e = Mesh.FindEdge(a, b);
                if (e < 0)
                    continue;
                int[] t = Mesh.GetTriangle(Mesh.GetEdgeT(e).a).array;
                for (int j = 0; j < 3; j++)
                    if (t[j] == a)
                        return t[(j + 1) % 3] == b;
            }
            return false;
        }

        /// <summary>Twice the area of triangle a,b,c seen along the normal (positive when counter-clockwise).</summary>
        double Area2(int a, int b, int c)
        {
            Vector3d ab = pos[b] - pos[a], ac = pos[c] - pos[a];
            return ab.Dot(u) * ac.Dot(w) - ab.Dot(w) * ac.Dot(u);
        }

        void EarClip()
        {
            tris = new List<int[]>();
            var idx = Enumerable.Range(0, loop.Length).ToList();
            while (idx.Count > 3)
            {
                int m = idx.Count, best = -1, fallback = 0;
                double bestLen = double.MaxValue, mostConvex = double.MinValue;
                for (int k = 0; k < m; k++)
                {
                    int a = idx[(k + m - 1) % m], b = idx[k], c = idx[(k + 1) % m];
                    double area = Area2(a, b, c);
                    if (area > mostConvex) { mostConvex = area; fallback = k; }
                    if (area <= 0 || Mesh.FindEdge(loop[a], loop[c]) >= 0)
                        continue;
                    bool blocked = idx.Any(p => loop[p] != loop[a] && loop[p] != loop[b] && loop[p] != loop[c]
                        && Area2(a, b, p) >= 0 && Area2(b, c, p) >= 0 && Area2(c, a, p) >= 0);
                    double len = (pos[c] - pos[a]).Length;
                    if (!blocked && len < bestLen) { bestLen = len; best = k; }
                }
                if (best < 0)
                    best = fallback;
                tris.Add(new[] { idx[(best + m - 1) % m], idx[best], idx[(best + 1) % m] });
                idx.RemoveAt(best);
            }
            tris.Add(idx.ToArray());
        }

        Dictionary<(int, int), List<int>> EdgeMap()
        {
            var map = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < tris.Count; t++)
                for (int j = 0; j < 3; j++)
                {
                    int a = tris[t][j], b = tris[t][(j + 1) % 3];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>();
                    list.Add(t);
                }
            return map;
        }

        /// <summary>Turns triangle t so that it starts at vertex a.</summary>
        int[] From(int t, int a)
        {
            int[] tr = tris[t];
            int j = Array.IndexOf(tr, a);
            return new[] { tr[j], tr[(j + 1) % 3], tr[(j + 2) % 3] };
        }

        /// <summary>Splits at their midpoint the inner edges longer than 4/3 of the target, longest first.</summary>
        int Split()
        {
            var touched = new HashSet<int>();
            int splits = 0;
            var longEdges = EdgeMap().Where(kv => kv.Value.Count == 2)
                .Select(kv => (kv.Key, kv.Value, len: (pos[kv.Key.Item1] - pos[kv.Key.Item2]).Length))
                .Where(x => x.len > TargetEdgeLength * 4 / 3).OrderByDescending(x => x.len).ToList();
            foreach (var (key, ts, len) in longEdges)
            {
                if (touched.Contains(ts[0]) || touched.Contains(ts[1]))
                    continue;
                int mid = pos.Count;
                splits++;
                pos.Add(0.5 * (pos[key.Item1] + pos[key.Item2]));
                foreach (int t in ts)
                {
                    // p,q is the split edge in this triangle's direction, r the opposite vertex
                    int[] tr = From(t, key.Item1);
                    if (tr[1] != key.Item2)
                        tr = From(t, key.Item2);
                    tris[t] = new[] { tr[0], mid, tr[2] };
                    tris.Add(new[] { mid, tr[1], tr[2] });
                    touched.Add(t);
                    touched.Add(tris.Count - 1);
                }
            }
            return splits;
        }

        double Angle(int at, int a, int b)
        {
            Vector3d da = pos[a] - pos[at], db = pos[b] - pos[at];
            return Math.Acos(Math.Max(-1, Math.Min(1, da.Dot(db) / (da.Length * db.Length))));
        }

        /// <summary>Flips inner edges whose two opposite angles sum above pi, where the flipped pair stays convex.</summary>
        int Flip()
        {
            var map = EdgeMap();
            var touched = new HashSet<int>();
            var made = new HashSet<(int, int)>();
            int flips = 0;
            foreach (var kv in map)
            {
                if (kv.Value.Count != 2 || touched.Contains(kv.Value[0]) || touched.Contains(kv.Value[1]))
                    continue;
                int t0 = kv.Value[0], t1 = kv.Value[1];
                int[] a = From(t0, kv.Key.Item1);
                if (a[1] != kv.Key.Item2)
                    a = From(t0, kv.Key.Item2);
                int p = a[0], q = a[1], c = a[2], d = From(t1, q)[2];
                var cd = (Math.Min(c, d), Math.Max(c, d));
                if (map.ContainsKey(cd) || made.Contains(cd) || c < loop.Length && d < loop.Length && Mesh.FindEdge(loop[c], loop[d]) >= 0)
                    continue;
                if (Angle(c, p, q) + Angle(d, p, q) <= Math.PI + 1e-9 || Area2(p, d, c) <= 0 || Area2(d, q, c) <= 0)
                    continue;
                tris[t0] = new[] { p, d, c };
                tris[t1] = new[] { d, q, c };
                touched.Add(t0);
                touched.Add(t1);
                made.Add(cd);
                flips++;
            }
            return flips;
        }

        /// <summary>Moves each new vertex by SmoothAlpha towards the mean of its neighbours; the loop's vertices stay.</summary>
        void Smooth(int iterations)
        {
            var around = new List<int>[pos.Count];
            for (int t = 0; t < tris.Count; t++)
                foreach (int v in tris[t])
                    (around[v] ??= new List<int>()).Add(t);
            for (int it = 0; it < iterations; it++)
                for (int k = loop.Length; k < pos.Count; k++)
                {
                    var ring = around[k].SelectMany(t => tris[t]).Where(v => v != k).Distinct().ToList();
                    Vector3d mean = new Vector3d(0, 0, 0);
                    foreach (int v in ring)
                        mean = mean + pos[v];
                    mean = (1.0 / ring.Count) * mean;
                    Vector3d old = pos[k];
                    pos[k] = (1 - SmoothAlpha) * old + SmoothAlpha * mean;
                    if (ConstrainToHoleInterior && around[k].Any(t => Area2(tris[t][0], tris[t][1], tris[t][2]) <= 0))
                        pos[k] = old;
                }
        }
    }
}

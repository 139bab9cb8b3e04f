/*
 * Tests the hole filling in FilterExports, the gtkMeshReader file reader and two falloff curves. A
 * cube builder makes welded, outward-facing grid meshes with chosen faces left out. Border checks
 * that a result is consistently wound and lists its open edges. NewTrianglesFacing finds the
 * triangles absent from the input and checks that they all face one way. Resurfacing must close
 * the hole it is given, keep the original points first and leave a closed mesh unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyveTra;
using Exports;
using gs;
using Xunit;

public class GeometryTests
{
    /// <summary>
    /// Surface of the cube [0,size]^3, each face an n x n grid of squares cut in two triangles
    /// facing outwards; faces for which skip(axis, side) holds are left out.
    /// </summary>
    static (double[] points, int[] triangles) Cube(int n, double size, Func<int, int, bool> skip = null)
    {
        var points = new List<double>();
        // Maps each position to its vertex id, so corners shared by faces and grid squares become
        // one vertex.
        var ids = new Dictionary<(double, double, double), int>();
        var tris = new List<int>();
        int Id(double[] p)
        {
            if (!ids.TryGetValue((p[0], p[1], p[2]), out int id))
            {
                ids[(p[0], p[1], p[2])] = id = ids.Count;
                points.AddRange(p);
            }
            return id;
        }
        // d is the axis held fixed on this face; side places the face at 0 or at size along it.
        for (int d = 0; d < 3; d++)
            for (int side = 0; side < 2; side++)
            {
                if (skip != null && skip(d, side))
                    continue;
                // Corner (i, j) steps along the next two axes in cyclic order, so those two axes
                // and d form a right-handed set.
                int Corner(int i, int j)
                {
                    var p = new double[3];
                    p[d] = side * size;
                    p[(d + 1) % 3] = i * size / n;
                    p[(d + 2) % 3] = j * size / n;
                    return Id(p);
                }
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                    {
                        int a = Corner(i, j), b = Corner(i + 1, j), c = Corner(i + 1, j + 1), e = Corner(i, j + 1);
                        // a, b, c turn counterclockwise seen from +d, giving normals along +d; the
                        // side-0 faces take the reverse order to face -d. For n = 1, size = 1 and
                        // the top skipped, the result is 8 vertices and 10 triangles.
                        tris.AddRange(side == 1 ? new[] { a, b, c, a, c, e } : new[] { a, c, b, a, e, c });
                    }
            }
        return (points.ToArray(), tris.ToArray());
    }

    /// <summary>
    /// Every index names a vertex and each directed edge is met once; returns the directed edges
    /// whose reverse is not met: the open border.
    /// </summary>
    static List<(int, int)> Border(double[] points, int[] tris)
    {
        Assert.All(tris, i => Assert.InRange(i, 0, points.Length / 3 - 1));
        var edges = new HashSet<(int, int)>();
        for (int t = 0; t < tris.Length; t += 3)
            for (int j = 0; j < 3; j++)
                Assert.True(edges.Add((tris[t + j], tris[t + (j + 1) % 3])), "edge met twice the same way");
        // On a closed, consistently wound mesh every edge has its reverse, so the list is empty.
        return edges.Where(e => !edges.Contains((e.Item2, e.Item1))).ToList();
    }

    /// <summary>
    /// The triangles that are not in the input (compared by corner positions) all face along
    /// dir, so the fill is not folded over; returns how many there are.
    /// </summary>
    static int NewTrianglesFacing(double[] points, int[] tris, double[] outPoints, int[] outTris, double[] dir)
    {
        // The key is the three corner positions as sorted text, so a triangle matches whatever its
        // vertex ids or starting corner.
        string Key(double[] p, int[] t, int k) => string.Join(";", Enumerable.Range(0, 3)
            .Select(j => string.Join(",", p.Skip(3 * t[k + j]).Take(3))).OrderBy(x => x, StringComparer.Ordinal));
        var old = new HashSet<string>(Enumerable.Range(0, tris.Length / 3).Select(t => Key(points, tris, 3 * t)));
        int count = 0;
        for (int t = 0; t < outTris.Length; t += 3)
        {
            if (old.Contains(Key(outPoints, outTris, t)))
                continue;
            double[] D(int k) => Enumerable.Range(0, 3).Select(j => outPoints[3 * outTris[t + k] + j] - outPoints[3 * outTris[t] + j]).ToArray();
            double[] u = D(1), v = D(2);
            // Dot product of the triangle's normal u x v with dir; it is positive when the
            // triangle faces along dir.
            double facing = (u[1] * v[2] - u[2] * v[1]) * dir[0] + (u[2] * v[0] - u[0] * v[2]) * dir[1] + (u[0] * v[1] - u[1] * v[0]) * dir[2];
            Assert.True(facing > 0, "new triangle " + t / 3 + " is folded over");
            count++;
        }
        return count;
    }

    [Fact]
    public void DoResurfaceClosesAnOpenBoxAroundItsVertices()
    {
        // Unit cube with one square per face and the top (z = 1) left out: an open box.
        var (points, tris) = Cube(1, 1, (axis, side) => axis == 2 && side == 1);
        // Passed by ref, so the call may write to it.
        double target = 0.3;
        FilterExports.DoResurface(points, tris, ref target, out double[] outPoints, out int[] outTris);

        Assert.Empty(Border(outPoints, outTris));
        // The original vertices stay first and unchanged; new ones are appended after them.
        Assert.Equal(points, outPoints.Take(points.Length));
        Assert.True(outPoints.Length > points.Length, "the top is filled with vertices inside it");
        Assert.True(NewTrianglesFacing(points, tris, outPoints, outTris, new double[] { 0, 0, 1 }) > 2);
        // Every new vertex lies in the plane z = 1 of the missing top.
        for (int k = points.Length; k < outPoints.Length; k += 3)
            Assert.Equal(1, outPoints[k + 2], 9);

        var (closedPoints, closedTris) = Cube(1, 1);
        FilterExports.DoResurface(closedPoints, closedTris, ref target, out outPoints, out outTris);
        // A closed cube has no hole, so its points and triangles come back as given.
        Assert.Equal(closedPoints, outPoints);
        Assert.Equal(closedTris, outTris);
    }

    /// <summary>Ids of the triangles whose centre c (x, y, z) passes inPatch.</summary>
    static int[] Patch(double[] points, int[] tris, Func<double[], bool> inPatch)
    {
        // A triangle's centre is the average of its three corners, coordinate by coordinate.
        return Enumerable.Range(0, tris.Length / 3).Where(t => inPatch(Enumerable.Range(0, 3)
            .Select(k => Enumerable.Range(0, 3).Average(j => points[3 * tris[3 * t + j] + k])).ToArray())).ToArray();
    }

    [Fact]
    public void DoResurfaceSelectionRemovesAndRefillsAPatch()
    {
        // A cube of side 8 with 8 by 8 unit squares per face.
        var (points, tris) = Cube(8, 8);
        // an L-shaped patch folding over the cube's edge x = y = 8: its hole is neither convex
        // nor planar
        int[] patch = Patch(points, tris, c => c[0] > 4 && c[1] > 5 && c[2] > 2 && c[2] < 4 || c[0] > 6 && c[1] > 6 && c[2] > 2 && c[2] < 6);
        double target = 1;
        // The patch's triangles are removed and the hole they leave is filled.
        FilterExports.DoResurfaceSelection(points, tris, patch, ref target, out double[] outPoints, out int[] outTris);

        Assert.Empty(Border(outPoints, outTris));
        // The new triangles face along (1, 1, 0), outward across the cut corner.
        Assert.True(NewTrianglesFacing(points, tris, outPoints, outTris, new double[] { 1, 1, 0 }) > 0);
        // the cube's edge inside the patch is gone: the fill cuts the corner
        for (int k = 0; k < outPoints.Length; k += 3)
            Assert.False(outPoints[k] == 8 && outPoints[k + 1] == 8 && outPoints[k + 2] == 4, "vertex (8,8,4) kept");
    }

    [Fact]
    public void DoResurfaceSelectionLeavesTheMeshsOwnBorderOpen()
    {
        // a box without its top, and a patch at a corner of the open top
        var (points, tris) = Cube(8, 8, (axis, side) => axis == 2 && side == 1);
        // Triangles on the x = 8 and y = 8 faces near the open top edge, with centres above z = 4.
        int[] patch = Patch(points, tris, c => c[0] > 6 && c[1] > 6 && c[2] > 4);
        double target = 1;
        FilterExports.DoResurfaceSelection(points, tris, patch, ref target, out double[] outPoints, out int[] outTris);

        var border = Border(outPoints, outTris);
        // The open top's rim is 4 sides of 8 unit edges each, 32 in all, every one at z = 8; the
        // patch's hole is filled without closing the rim.
        Assert.Equal(32, border.Count);
        Assert.All(border, e => Assert.Equal(8, outPoints[3 * e.Item1 + 2]));
        Assert.True(NewTrianglesFacing(points, tris, outPoints, outTris, new double[] { 1, 1, 0 }) > 0);
    }

    [Fact]
    public void GtkMeshReaderReadsObjAndStl()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string obj = Path.Combine(dir, "quad.obj");
        // Negative face indices count back from the last vertex read: with four vertices, -4, -2
        // and -1 name vertices 1, 3 and 4.
        File.WriteAllText(obj, "# two faces\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nf 1/1 2/1 3/1\nf -4 -2 -1\n");
        var reader = new gtkMeshReader();
        reader.SetFileName(obj);
        // Update returns 0 on success, and the output is read after it.
        Assert.Equal(0, reader.Update());
        Assert.Equal(4, reader.GetOutput().VertexCount);
        Assert.Equal(2, reader.GetOutput().TriangleCount);

        // a tetrahedron, each facet with its own copies of the corners
        float[][] corner = { new float[] { 0, 0, 0 }, new float[] { 1, 0, 0 }, new float[] { 0, 1, 0 }, new float[] { 0, 0, 1 } };
        int[][] faces = { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 0, 3, 2 }, new[] { 1, 2, 3 } };
        string stl = Path.Combine(dir, "tetra.stl");
        // Binary STL: an 80-byte header and the triangle count, then for each triangle 12 bytes of
        // normal, nine floats and a 2-byte attribute.
        using (var w = new BinaryWriter(File.Create(stl)))
        {
            w.Write(new byte[80]);
            w.Write((uint)faces.Length);
            foreach (int[] f in faces)
            {
                w.Write(new byte[12]);
                foreach (int c in f)
                    foreach (float x in corner[c])
                        w.Write(x);
                w.Write((ushort)0);
            }
        }
        reader.SetFileName(stl);
        Assert.Equal(0, reader.Update());
        // The 12 corners written are welded back into 4 vertices.
        Assert.Equal(4, reader.GetOutput().VertexCount);
        Assert.Equal(4, reader.GetOutput().TriangleCount);

        // Same file name, now holding ASCII; Update reads the file again.
        File.WriteAllText(stl, "solid one\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid one\n");
        Assert.Equal(0, reader.Update());
        Assert.Equal(3, reader.GetOutput().VertexCount);
        Assert.Equal(1, reader.GetOutput().TriangleCount);

        reader.SetFileName("");
        // An empty file name gives -1, and a missing file gives -2.
        Assert.Equal(-1, reader.Update());
        reader.SetFileName(Path.Combine(dir, "missing.stl"));
        Assert.Equal(-2, reader.Update());
    }

    [Fact]
    public void FalloffsRunFromOneToZeroAndHoldOneInsideTheConstantRange()
    {
        // Both curves map t = 0 to 1 and t = 1 to 0.
        foreach (g3.IFalloffFunction f in new g3.IFalloffFunction[] { new LinearFalloff(), new WyvillFalloff() })
        {
            Assert.Equal(1, f.FalloffT(0));
            Assert.Equal(0, f.FalloffT(1));
        }
        Assert.Equal(1, new LinearFalloff { ConstantRange = 0.5 }.FalloffT(0.4));
        // With a constant range of 0.5, linear falloff holds 1 up to 0.5, then drops straight to 0
        // at 1; t = 0.75 is halfway along, giving 0.5.
        Assert.Equal(0.5, new LinearFalloff { ConstantRange = 0.5 }.FalloffT(0.75), 9);
        Assert.Equal(1, new WyvillFalloff { ConstantRange = 0.5 }.FalloffT(0.4));
        Assert.Equal(0, new WyvillFalloff { ConstantRange = 0.5 }.FalloffT(1));
    }
}

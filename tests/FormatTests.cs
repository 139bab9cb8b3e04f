/*
 * Round-trips a tetrahedron through the STL, OBJ, 3MF and osh readers and writers and the texture
 * helpers of GtkMeshOSHAlgorithm. The caller's side is always in Unity axes. Writers take
 * Unity-axis vertices and face indices, and readers convert file coordinates back, so an OBJ point
 * (x, y, z) returns as (y, z, -x) with each triangle's corners reversed. Texture tests use a 16 by
 * 8 picture, blue below and red above, so decoded pixels and sampled vertex colours can be checked
 * per half. Lossy JPEG gets a tolerance of 20, with its two edge rows skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using cyveTra;
using UnityEngine;
using Xunit;

// GtkMeshOSHAlgorithm keeps its axis switch (_modifRepereUnity), writer state and byte count in
// statics, IOGeometry sets the switch, and some tests redirect the console: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FormatTests
{
    // A tetrahedron in Unity's axes, as the host gives it.
    static readonly Vector3[] V = { new Vector3(0.5f, -1f, 2f), new Vector3(3f, 0.25f, -1.5f), new Vector3(-2f, 4f, 1f), new Vector3(1f, 1.5f, 5f) };
    /// <summary>
    /// Four triangles over the four corners, each index used three times, closing the tetrahedron.
    /// </summary>
    static readonly int[] F = { 0, 1, 2, 0, 3, 1, 1, 3, 2, 0, 2, 3 };
    // The first two corners sit in the picture's bottom half, the last two in its top half.
    static readonly Vector2[] Uvs = { new Vector2(0.1f, 0.2f), new Vector2(0.9f, 0.3f), new Vector2(0.2f, 0.7f), new Vector2(0.8f, 0.9f) };
    /// <summary>
    /// Picture size: 16 pixels wide and 8 rows; in RGBA that is 64 bytes a row.
    /// </summary>
    const int W = 16, H = 8;
    static readonly byte[] Blue = { 30, 30, 220, 255 }, Red = { 220, 30, 30, 255 };

    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into its own temporary
    /// folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Turns the static axis switch back on before each test, since one test turns it off and
    /// statics outlive the instance.
    /// </summary>
    public FormatTests() { GtkMeshOSHAlgorithm._modifRepereUnity = true; }

    /// <summary>
    /// Lists the position at each face corner, so meshes compare equal whatever their vertex
    /// numbering or welding, as long as triangle and corner order hold.
    /// </summary>
    static Vector3[] Corners(Vector3[] v, int[] f) => f.Select(i => v[i]).ToArray();

    // RGBA rows bottom row first (Unity's order): bottom half blue, top half red.
    static byte[] Picture() => Enumerable.Range(0, W * H).SelectMany(i => i < W * H / 2 ? Blue : Red).ToArray();

    /// <summary>
    /// Checks bytes within a tolerance, row by row. The row is i / 64 and the middle is 3.5, so
    /// rows 3 and 4 (distance 0.5) are skipped, while rows 0 to 2 and 5 to 7 (distance 1.5 or more)
    /// are checked.
    /// </summary>
    static void AssertClose(byte[] expected, byte[] actual, int tolerance)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
            if (Math.Abs(i / (W * 4) - (H - 1) / 2f) > 1) // 4:2:0 JPEG blends the two rows at the edge
                Assert.InRange(actual[i], expected[i] - tolerance, expected[i] + tolerance);
    }

    // The same picture as a file: JPEG, PNG (top row first) or 24-bit BMP (bottom row first).
    static byte[] PictureFile(string format)
    {
        byte[] raw = Picture();
        if (format == "jpg")
            return GtkMeshOSHAlgorithm.GetJpgtexture(raw, W, H, 0.9f);
        if (format == "png")
        {
            // PNG stores the top row first, so pixel i of the bottom-first raw bytes goes to row H
            // - 1 - i / W; pixel 0 lands at (0, 7).
            var png = BigGustave.PngBuilder.Create(W, H, true);
            for (int i = 0; i < W * H; i++)
                png.SetPixel(new BigGustave.Pixel(raw[4 * i], raw[4 * i + 1], raw[4 * i + 2], raw[4 * i + 3], false), i % W, H - 1 - i / W);
            return png.Save();
        }
        // A minimal 24-bit BMP: a 14-byte file header and a 40-byte info header, 54 bytes in all,
        // then the pixels. The positive height marks rows stored bottom first, matching the raw
        // order. A row of 16 pixels is 48 bytes, a multiple of four, so no padding is needed.
        var bmp = new MemoryStream();
        var bw = new BinaryWriter(bmp);
        bw.Write((ushort)0x4D42); bw.Write(54 + W * H * 3); bw.Write(0); bw.Write(54);
        bw.Write(40); bw.Write(W); bw.Write(H); bw.Write((ushort)1); bw.Write((ushort)24);
        bw.Write(0); bw.Write(W * H * 3); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
        // BMP keeps each pixel as blue, green, red; alpha is dropped.
        for (int i = 0; i < W * H; i++)
            bw.Write(new[] { raw[4 * i + 2], raw[4 * i + 1], raw[4 * i] });
        return bmp.ToArray();
    }

    [Fact]
    public void StlWrittenWithOrWithoutNormalsReadsBackAsTheSameTrianglesAndSoDoesAsciiStl()
    {
        // Any unit vectors serve as normals; the test only checks that passing them changes
        // nothing that is read back.
        Vector3[] normals = V.Select(p => p.normalized).ToArray();
        string path = Path.Combine(dir, "a.stl");
        var written = new List<byte[]>();
        GtkMeshOSHAlgorithm.exportSTL(path, V, F);
        written.Add(File.ReadAllBytes(path));
        GtkMeshOSHAlgorithm.exportSTL(path, V, F, normals);
        written.Add(File.ReadAllBytes(path));
        // The path-based read returns 84 + 4 * 50 = 284 here: an 80-byte header, a 4-byte triangle
        // count and 50 bytes for each of the four triangles.
        Assert.Equal(84 + 4 * 50, GtkMeshOSHAlgorithm.ReadStl(path, out Vector3[] v, out int[] f));
        written.Add(GtkMeshOSHAlgorithm.exportSTL_byte(V, F));
        written.Add(GtkMeshOSHAlgorithm.exportSTL_byte(V, F, normals));
        // Two files and two in-memory exports, with and without normals, must all read back alike.
        foreach (byte[] stl in written)
        {
            GtkMeshOSHAlgorithm.ReadStl(stl, out v, out f);
            // STL stores three copies of each corner, one per triangle; the reader merges equal
            // positions back into the tetrahedron's 4 vertices.
            Assert.Equal(4, v.Length); // shared corners are welded
            Assert.Equal(Corners(V, F), Corners(v, f));
        }

        // The same triangles as text, in the file's axes.
        GtkMeshOSHAlgorithm.Repere_unity_to_world(V, F, out Vector3[] world, out int[] worldFaces);
        var text = new StringBuilder("solid t\n");
        for (int t = 0; t < worldFaces.Length; t += 3)
        {
            // The read-back must match even with zero normals, so the reader goes by the corners
            // alone.
            text.Append("facet normal 0 0 0\n outer loop\n");
            for (int k = 0; k < 3; k++)
                text.Append(FormattableString.Invariant($"  vertex {world[worldFaces[t + k]].x} {world[worldFaces[t + k]].y} {world[worldFaces[t + k]].z}\n"));
            text.Append(" endloop\nendfacet\n");
        }
        text.Append("endsolid t\n");
        GtkMeshOSHAlgorithm.ReadStl(Encoding.ASCII.GetBytes(text.ToString()), out Vector3[] va, out int[] fa);
        Assert.Equal(v, va);
        Assert.Equal(f, fa);
        // Coordinates apart by several spaces or a tab read the same.
        GtkMeshOSHAlgorithm.ReadStl(Encoding.ASCII.GetBytes(text.ToString().Replace(" ", " \t ")), out va, out fa);
        Assert.Equal(v, va);
        Assert.Equal(f, fa);

        // A flat triangle added on two corners leaves the facet normals of the others numbers.
        byte[] withFlat = GtkMeshOSHAlgorithm.exportSTL_byte(V, F.Concat(new[] { 0, 0, 1 }).ToArray());
        for (int t = 0; t < 4; t++)
            Assert.False(float.IsNaN(BitConverter.ToSingle(withFlat, 84 + 50 * t)));
    }

    [Fact]
    public void BinaryStlWithAWrongTriangleCountStillReadsItsFacesInOrder()
    {
        // With the switch off there is no axis change; the next test's constructor turns it back
        // on.
        GtkMeshOSHAlgorithm._modifRepereUnity = false;
        byte[] stl = GtkMeshOSHAlgorithm.exportSTL_byte(V, F);
        GtkMeshOSHAlgorithm.ReadStl(stl, out Vector3[] v, out int[] f);
        // A header line starting with 'v' stops the text parser, so a count that does not match
        // the size sends the bytes to the guarded binary reader.
        Encoding.ASCII.GetBytes("version 1\n").CopyTo(stl, 0);
        // Claims 1000 triangles, which would need 50 084 bytes where only 284 exist.
        BitConverter.GetBytes(1000).CopyTo(stl, 80);
        GtkMeshOSHAlgorithm.ReadStl(stl, out Vector3[] vw, out int[] fw);
        Assert.Equal(Corners(V, F), Corners(vw, fw));
        // The guarded reader gives the same face list as the plain read of the untouched bytes.
        Assert.Equal(f, fw);
        // Two bytes past the declared triangles: the text parser finds no triangle there.
        GtkMeshOSHAlgorithm.ReadStl(GtkMeshOSHAlgorithm.exportSTL_byte(V, F).Concat(new byte[2]).ToArray(), out vw, out fw);
        Assert.Equal(f, fw);
    }

    [Fact]
    public void ObjWrittenWithColoursOrWithUvsAndAJpegReadsBack()
    {
        // One colour per vertex, written into the OBJ and read back unchanged.
        Color[] colours = { new Color(1f, 0f, 0f), new Color(0f, 0.5f, 0f), new Color(0f, 0f, 1f), new Color(0.25f, 0.75f, 1f) };
        string path = Path.Combine(dir, "c.obj");
        GtkMeshOSHAlgorithm.exportOBJ(path, V, F, colours);
        GtkMeshOSHAlgorithm.ReadObj(path, out Vector3[] v, out int[] f, out Color[] c);
        Assert.Equal(V, v);
        Assert.Equal(F, f);
        Assert.Equal(colours, c);

        path = Path.Combine(dir, "t.obj");
        // Writing UVs and JPEG bytes also writes a material file and the picture beside the OBJ,
        // under the OBJ's base name.
        GtkMeshOSHAlgorithm.exportOBJ(path, V, F, Uvs, PictureFile("jpg"));
        Assert.Contains("map_Kd t.jpg", File.ReadAllText(Path.Combine(dir, "t.mtl")));
        // The reader takes the texture path itself and reports the picture's size.
        GtkMeshOSHAlgorithm.ReadObj(path, Path.Combine(dir, "t.jpg"), out v, out f, out Vector2[] uvs, out _, out int width, out int height);
        Assert.Equal(V, v);
        Assert.Equal(F, f);
        Assert.Equal(Uvs, uvs);
        Assert.Equal((W, H), (width, height));
    }

    [Theory]
    [InlineData("jpg")]
    [InlineData("png")]
    [InlineData("bmp")]
    public void ObjWithATextureBesideItGivesRgbaBytesAndColoursPerVertex(string format)
    {
        string path = Path.Combine(dir, "m.obj"), texture = Path.Combine(dir, "m." + format);
        // One vt line per UV, in invariant culture so decimals keep a point.
        string vts = string.Concat(Uvs.Select(uv => FormattableString.Invariant($"vt {uv.x} {uv.y}\n")));
        File.WriteAllBytes(texture, PictureFile(format));
        // Vertices with no face get no colour and no UV.
        File.WriteAllText(path, "v 1 0 0\nv 0 1 0\n" + vts);
        GtkMeshOSHAlgorithm.ReadObj(path, texture, out Vector3[] v, out int[] f, out Vector2[] uvs, out byte[] raw, out int width, out int height, out Color[] colours);
        // Colours come one per vertex, and UVs stop at the vertex count even though four vt lines
        // were given.
        Assert.Equal((2, 0, 2, 2), (v.Length, f.Length, uvs.Length, colours.Length));
        // The fourth vertex comes before the faces, or after the first face as in a file of
        // several objects.
        foreach (string text in new[] { "v 1 0 0\nv 0 1 0\nv 0 0 1\nv 1 1 1\n" + vts + "f 1/1 2/2 3/3\nf 1/1 4/4 2/2\n",
            "v 1 0 0\nv 0 1 0\nv 0 0 1\n" + vts + "f 1/1 2/2 3/3\nv 1 1 1\nf 1/1 4/4 2/2\n" })
        {
            File.WriteAllText(path, text);
            GtkMeshOSHAlgorithm.ReadObj(path, texture, out v, out f, out uvs, out raw, out width, out height, out colours);
            // Each OBJ point (x, y, z) comes back as (y, z, -x): (1, 0, 0) becomes (0, 0, -1), and
            // (1, 1, 1) becomes (1, 1, -1).
            Assert.Equal(new[] { new Vector3(0, 0, -1), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, -1) }, v);
            // One-based indices become zero-based and each triangle's order is reversed: f 1 4 2
            // gives 0, 3, 1, stored as 1, 3, 0.
            Assert.Equal(new[] { 2, 1, 0, 1, 3, 0 }, f);
            Assert.Equal(Uvs, uvs);
            Assert.Equal((W, H), (width, height));
            // JPEG is lossy, so bytes may differ by 20; PNG and BMP must decode exactly.
            AssertClose(Picture(), raw, format == "jpg" ? 20 : 0);
            // Each vertex takes the colour under its UV. The first two UVs (v of 0.2 and 0.3) fall
            // in the blue bottom rows and the last two in the red top rows; green is 30 in both
            // halves, so it is not checked.
            for (int i = 0; i < 4; i++)
            {
                byte[] expected = i < 2 ? Blue : Red;
                Assert.InRange(colours[i].r * 255, expected[0] - 20, expected[0] + 20);
                Assert.InRange(colours[i].b * 255, expected[2] - 20, expected[2] + 20);
            }
        }
    }

    [Fact]
    public void ThreeMfFromExport3MFReadsBackInUnityAxesLikeTheOtherFormats()
    {
        string path = Path.Combine(dir, "e.3mf");
        // Stored in the file's axes; the reader converts back, so V and F return unchanged.
        File.WriteAllBytes(path, GtkMeshOSHAlgorithm.export3MF(V, F, "tetra", Vector3.zero, new Vector3(1f, 1f, 1f)));
        GtkMeshOSHAlgorithm.Read3MFFirstShape(path, out Vector3[] v, out int[] f, out _, out _, out _, out _, out _, false);
        Assert.Equal(V, v);
        Assert.Equal(F, f);
        // The position is given in Unity's axes too.
        Vector3 position = new Vector3(1f, 2f, 3f);
        File.WriteAllBytes(path, GtkMeshOSHAlgorithm.export3MF(V, F, "tetra", position, new Vector3(1f, 1f, 1f)));
        GtkMeshOSHAlgorithm.Read3MFFirstShape(path, out v, out f, out _, out _, out _, out _, out _, false);
        // The position shifts every read vertex by the same Unity-axis offset.
        Assert.Equal(V.Select(p => p + position), v);
    }

    [Fact]
    public void ThreeMfWithSeveralObjectsReadsEachOneOrAllJoined()
    {
        // The second object sits 10 along Unity's x. Both objects are converted to file axes
        // before going into the hand-made model.
        Vector3[] V2 = V.Select(p => p + new Vector3(10f, 0f, 0f)).ToArray();
        GtkMeshOSHAlgorithm.Repere_unity_to_world(V, F, out Vector3[] w1, out int[] f1);
        GtkMeshOSHAlgorithm.Repere_unity_to_world(V2, F, out Vector3[] w2, out _);
        XNamespace ns = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
        // Builds one 3MF object element. Both objects take the face list f1, and the second
        // conversion's faces are discarded.
        XElement Object(int id, string name, Vector3[] w) => new XElement(ns + "object", new XAttribute("id", id), new XAttribute("name", name), new XAttribute("type", "model"),
            new XElement(ns + "mesh",
                new XElement(ns + "vertices", w.Select(p => new XElement(ns + "vertex", new XAttribute("x", p.x), new XAttribute("y", p.y), new XAttribute("z", p.z)))),
                new XElement(ns + "triangles", Enumerable.Range(0, f1.Length / 3).Select(t => new XElement(ns + "triangle", new XAttribute("v1", f1[3 * t]), new XAttribute("v2", f1[3 * t + 1]), new XAttribute("v3", f1[3 * t + 2]))))));
        var model = new XElement(ns + "model", new XAttribute("unit", "millimeter"),
            new XElement(ns + "resources", Object(1, "first", w1), Object(2, "second", w2)),
            new XElement(ns + "build", new XElement(ns + "item", new XAttribute("objectid", 1)), new XElement(ns + "item", new XAttribute("objectid", 2))));
        string path = Path.Combine(dir, "two.3mf");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("3D/3dmodel.model").Open()))
            writer.Write(model.ToString());

        // Objects come back in file order with their names, each in Unity axes.
        GtkMeshOSHAlgorithm.Read3MFMultiple(path, out Vector3[][] v, out int[][] f, out _, out _, out _, out _, out _, out string[] names, false);
        Assert.Equal(new[] { "first", "second" }, names);
        Assert.Equal(new[] { V, V2 }, v);
        Assert.Equal(new[] { F, F }, f);

        GtkMeshOSHAlgorithm.Read3MFCombined(path, out Vector3[] vc, out int[] fc, out _, out _, out _, out _, out _, out int shapes, false, false);
        Assert.Equal(2, shapes);
        Assert.Equal(V.Concat(V2), vc);
        // When joined, the second object's indices are raised by 4, the first object's vertex
        // count.
        Assert.Equal(F.Concat(F.Select(i => i + 4)), fc);

        // An object placed twice through components, once with no transform; its triangles name a
        // material group but no property.
        XElement part = Object(1, "part", w1);
        foreach (XElement t in part.Descendants(ns + "triangle"))
            t.Add(new XAttribute("pid", 9));
        // The second component's transform is a 3 by 3 identity followed by the translation (0,
        // 10, 0) in file axes. In Unity axes that is (10, 0, 0), so this placement lands on V2.
        model = new XElement(ns + "model", new XAttribute("unit", "millimeter"),
            new XElement(ns + "resources", new XElement(ns + "basematerials", new XAttribute("id", 9), new XElement(ns + "base", new XAttribute("name", "red"), new XAttribute("displaycolor", "#FF0000"))), part,
                new XElement(ns + "object", new XAttribute("id", 2), new XAttribute("type", "model"), new XElement(ns + "components",
                    new XElement(ns + "component", new XAttribute("objectid", 1)),
                    new XElement(ns + "component", new XAttribute("objectid", 1), new XAttribute("transform", "1 0 0 0 1 0 0 0 1 0 10 0"))))),
            new XElement(ns + "build", new XElement(ns + "item", new XAttribute("objectid", 2))));
        path = Path.Combine(dir, "parts.3mf");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("3D/3dmodel.model").Open()))
            writer.Write(model.ToString());
        // Whether vertices are duplicated changes their count and order, so only the set of
        // positions is compared.
        foreach (bool duplicateVertices in new[] { false, true })
        {
            GtkMeshOSHAlgorithm.Read3MFCombined(path, out vc, out _, out _, out _, out _, out _, out _, out _, false, duplicateVertices);
            Assert.Equal(V.Concat(V2).ToHashSet(), vc.ToHashSet());
        }
    }

    [Fact]
    public void ThreeMfWithATextureInItsPackageGivesItsPixelsAndUvs()
    {
        GtkMeshOSHAlgorithm.Repere_unity_to_world(V, F, out Vector3[] w, out int[] wf);
        // Invariant culture keeps a decimal point in the XML numbers whatever the machine's
        // locale.
        string I(float x) => x.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A BMP in a capitalised folder, a PNG in a lower-case plural one.
        foreach (var (folder, format) in new[] { ("3D/Textures", "bmp"), ("3D/textures", "png") })
        {
            // The tex2coord entries follow vertex order, and each triangle's p1 to p3 repeat its
            // vertex indices, so UV k belongs to vertex k.
            string model = "<model unit=\"millimeter\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\" xmlns:m=\"http://schemas.microsoft.com/3dmanufacturing/material/2015/02\"><resources>"
                + $"<m:texture2d id=\"1\" path=\"/{folder}/t.{format}\" contenttype=\"image/{format}\" /><m:texture2dgroup id=\"2\" texid=\"1\">"
                + string.Concat(Uvs.Select(uv => $"<m:tex2coord u=\"{I(uv.x)}\" v=\"{I(uv.y)}\" />")) + "</m:texture2dgroup><object id=\"3\" type=\"model\"><mesh><vertices>"
                + string.Concat(w.Select(p => $"<vertex x=\"{I(p.x)}\" y=\"{I(p.y)}\" z=\"{I(p.z)}\" />")) + "</vertices><triangles>"
                + string.Concat(wf.Chunk(3).Select(t => $"<triangle v1=\"{t[0]}\" v2=\"{t[1]}\" v3=\"{t[2]}\" pid=\"2\" p1=\"{t[0]}\" p2=\"{t[1]}\" p3=\"{t[2]}\" />"))
                + "</triangles></mesh></object></resources><build><item objectid=\"3\" /></build></model>";
            string path = Path.Combine(dir, format + ".3mf");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("3D/3dmodel.model").Open()))
                    writer.Write(model);
                using (var texture = zip.CreateEntry(folder + "/t." + format).Open())
                    texture.Write(PictureFile(format));
            }
            // UVs come back per vertex; tolerance 0 holds because BMP and PNG are lossless.
            GtkMeshOSHAlgorithm.Read3MFFirstShape(path, out Vector3[] v, out _, out Vector2[] uvs, out byte[] raw, out int width, out int height, out _, false);
            Assert.Equal(V, v);
            Assert.Equal(Uvs, uvs);
            Assert.Equal((W, H), (width, height));
            AssertClose(Picture(), raw, 0);
        }
    }

    [Fact]
    public void Export3MFThumbnailRelationshipTargetsThePartItStored()
    {
        byte[] package = GtkMeshOSHAlgorithm.export3MF(V, F, "tetra", Vector3.zero, new Vector3(1f, 1f, 1f), null, null,
            new List<string> { "thumbnail.png" }, new List<byte[]> { PictureFile("png") });
        using var zip = new ZipArchive(new MemoryStream(package));
        XDocument rels = XDocument.Load(zip.GetEntry("_rels/.rels").Open());
        // Picks the single relationship of the thumbnail type from the package's root
        // relationships.
        string target = rels.Descendants().Single(e => (string)e.Attribute("Type") == "http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail").Attribute("Target").Value;
        // The relationship target starts with '/' but zip entry names do not, so the slash is
        // trimmed before the lookup.
        Assert.NotNull(zip.GetEntry(target.TrimStart('/')));
    }

    [Fact]
    public void ConversionsBetweenOshObjAndStlKeepTheGeometry()
    {
        // OBJ goes to osh, then osh back to OBJ and to STL. Each read is compared by corner
        // positions, since these formats may renumber or weld vertices.
        string obj = Path.Combine(dir, "in.obj"), osh = Path.Combine(dir, "c.osh"), objOut = Path.Combine(dir, "out.obj"), stl = Path.Combine(dir, "out.stl");
        GtkMeshOSHAlgorithm.exportOBJ(obj, V, F);
        GtkMeshOSHAlgorithm.Obj_to_osh5(obj, osh);
        GtkMeshOSHAlgorithm.Read(osh, out Vector3[] v, out int[] f);
        Assert.Equal(Corners(V, F), Corners(v, f));
        GtkMeshOSHAlgorithm.osh5_to_obj(osh, objOut);
        GtkMeshOSHAlgorithm.ReadObj(objOut, out v, out f);
        Assert.Equal(Corners(V, F), Corners(v, f));
        GtkMeshOSHAlgorithm.osh5_to_stl(osh, stl);
        GtkMeshOSHAlgorithm.ReadStl(stl, out v, out f);
        Assert.Equal(Corners(V, F), Corners(v, f));
    }

    [Fact]
    public void UnityTextureHelpersGiveTheImagesSizeAndPixels()
    {
        // Raw RGBA in, the same bytes out: no flipping or reordering.
        Texture2D fromRaw = GtkMeshOSHAlgorithm.GetUnityTexture_fromRawDatas(Picture(), W, H);
        Assert.Equal((W, H), (fromRaw.width, fromRaw.height));
        Assert.Equal(Picture(), fromRaw.GetRawTextureData());
        // A JPEG round trip with the same 0.9 setting; the result is lossy, hence the tolerance of
        // 20.
        Texture2D fromJpg = GtkMeshOSHAlgorithm.GetUnityTexture_fromJpgDatas(GtkMeshOSHAlgorithm.GetJpgtexture(fromRaw, 0.9f));
        Assert.Equal((W, H), (fromJpg.width, fromJpg.height));
        AssertClose(Picture(), fromJpg.GetRawTextureData(), 20);
        // RGB24 bytes, three a pixel, give the same picture.
        byte[] rgb = Picture().Where((b, i) => i % 4 != 3).ToArray();
        AssertClose(Picture(), GtkMeshOSHAlgorithm.GetUnityTexture_fromJpgDatas(GtkMeshOSHAlgorithm.GetJpgtexture(rgb, W, H, 0.9f)).GetRawTextureData(), 20);
    }

    [Fact]
    public void ReadersGiveTheirEmptyResultForAnEmptyObjOrAnStlShorterThanItsHeader()
    {
        // An empty OBJ text gives 0 and empty arrays.
        Assert.Equal(0, GtkMeshOSHAlgorithm.ReadObj_contenu("", out Vector3[] v, out int[] f));
        Assert.Equal((0, 0), (v.Length, f.Length));
        // 40 bytes is shorter than the 84-byte header and count, so no triangles are read.
        GtkMeshOSHAlgorithm.ReadStl(GtkMeshOSHAlgorithm.exportSTL_byte(V, F)[..40], out v, out f);
        Assert.Equal((0, 0), (v.Length, f.Length));
    }
}

/*
 * Drives the flat-array entry points of IOGeometry the way a host calls them. Writers take xyz
 * doubles and triangle indices. Readers hand back points, triangles, feature coordinates,
 * per-vertex colours and a count array, and most also return a comma-joined string of feature
 * names with the file's key appended. Fixture files come either from those writers or straight
 * from GtkMeshOSHAlgorithm (several meshes in one OSH, a 3MF, a textured OBJ), plus one hand-built
 * 3MF archive. Each file lands in its own fresh temporary directory, so tests share no files; they
 * do share the static frame flag set in TwoShapesOsh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyveTra;
using ExportIO;
using LightBuzz.Jpeg;
using UnityEngine;
using Xunit;

/// <summary>The host entry points of ExportIO.IOGeometry, called with flat arrays as a host does.</summary>
public class HostTests
{
    // A tetrahedron and a square pyramid: closed, so DMesh3 keeps every triangle.
    static readonly double[] Tetra = { 0, 0, 0, 1.5, 0, 0, 0, 2.25, 0, 0, 0, 3.125 };
    /// <summary>
    /// Four triangles over the four corners, 12 indices in all; these are the 4 and 12 that lead
    /// every count array for the tetrahedron.
    /// </summary>
    static readonly int[] TetraTris = { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };
    /// <summary>
    /// Five points: a 2 by 2 square base and an apex at height 1.5. Its six triangles (18 indices)
    /// are two for the base and one for each side. Every coordinate here and in Tetra is a sum of
    /// powers of two, so the float round trip in Vectors is exact and the readers' doubles compare
    /// equal with no tolerance.
    /// </summary>
    static readonly double[] Pyramid = { 0, 0, 0, 2, 0, 0, 2, 2, 0, 0, 2, 0, 1, 1, 1.5 };
    static readonly int[] PyramidTris = { 0, 2, 1, 0, 3, 2, 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4 };
    /// <summary>
    /// Six values, read as two xyz feature points. The names passed with them ("nose,chin") give
    /// one name per point, which is why the feature count reads back as 2.
    /// </summary>
    static readonly double[] Marks = { 0.25, 0.5, 0.75, 1, 1.25, 1.5 };

    /// <summary>
    /// Each call makes a new temporary subdirectory, so two tests using the same file name never
    /// meet; the directories are left in place.
    /// </summary>
    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    /// <summary>
    /// Groups the flat array by threes into float vectors; integer division drops a trailing
    /// partial triple.
    /// </summary>
    static Vector3[] Vectors(double[] xyz) =>
        Enumerable.Range(0, xyz.Length / 3).Select(i => new Vector3((float)xyz[3 * i], (float)xyz[3 * i + 1], (float)xyz[3 * i + 2])).ToArray();

    /// <summary>
    /// These are exact comparisons, and they hold only because the fixtures are exactly
    /// representable as floats.
    /// </summary>
    static void AssertShape(double[] expectedPoints, int[] expectedTriangles, double[] points, int[] triangles)
    {
        Assert.Equal(expectedPoints, points);
        Assert.Equal(expectedTriangles, triangles);
    }

    /// <summary>The tetrahedron, then the pyramid with the feature point "apex", in one OSH file.</summary>
    static string TwoShapesOsh()
    {
        string path = Temp("two.osh");
        // The flag is static, so once set it stays false for every later test in the same process.
        GtkMeshOSHAlgorithm._modifRepereUnity = false; // the frame the host readers read in
        // The first mesh gets an empty feature dictionary and the second gets the single point
        // "apex", so a reader that keeps only the first mesh sees no feature points.
        GtkMeshOSHAlgorithm.WriteMultiple(path, new[] { Vectors(Tetra), Vectors(Pyramid) }, new[] { TetraTris, PyramidTris },
            DICO_IN: new[] { new Dictionary<string, Vector3>(), new Dictionary<string, Vector3> { ["apex"] = new Vector3(1, 1, 1.5f) } });
        return path;
    }

    static string Pyramid3mf()
    {
        string path = Temp("pyramid.3mf");
        // export3MF returns the whole archive as bytes, which are written out as they are.
        File.WriteAllBytes(path, GtkMeshOSHAlgorithm.export3MF(Vectors(Pyramid), PyramidTris, "pyramid", new Vector3(0, 0, 0), new Vector3(1, 1, 1)));
        return path;
    }

    [Fact]
    public void WritersThenReadersGiveBackTheShapeItsFeaturePointsAndKey()
    {
        // Passed by reference to every writer; it is false throughout.
        bool unity = false;
        string plain = Temp("plain.osh"), marked = Temp("marked.osh"), keyed = Temp("keyed.osh");
        // One tetrahedron is written three ways: plain, with feature points and their names, and
        // with those plus the key "Demo".
        IOGeometry.gtkMeshOSHWriter(plain, "HostApp", ref unity, Tetra, TetraTris);
        IOGeometry.gtkMeshOSHWriter2(marked, "HostApp", ref unity, Tetra, TetraTris, Marks, "nose,chin");
        IOGeometry.gtkMeshOSHWriter4(keyed, "HostApp", ref unity, "Demo", Tetra, TetraTris, Marks, "nose,chin");

        IOGeometry.gtkMeshOSHReader(plain, out double[] points, out int[] triangles);
        AssertShape(Tetra, TetraTris, points, triangles);

        // Reader2 returns the names as written, while Reader4 appends the file's key after them,
        // giving "nose,chin,Demo".
        Assert.Equal("nose,chin", IOGeometry.gtkMeshOSHReader2(marked, out points, out triangles, out double[] features));
        AssertShape(Tetra, TetraTris, points, triangles);
        Assert.Equal(Marks, features);

        Assert.Equal("nose,chin,Demo", IOGeometry.gtkMeshOSHReader4(keyed, out points, out triangles, out features));
        AssertShape(Tetra, TetraTris, points, triangles);
        Assert.Equal(Marks, features);

        // Both start at -1, so the asserts prove that the header reader overwrote them.
        int shapes = -1, version = -1;
        Assert.Equal("HostApp", IOGeometry.gtkOSHReadHeader(plain, ref shapes, ref version));
        Assert.Equal(1, shapes);
        // Only a lower bound on the format version is checked.
        Assert.True(version >= 5, "version " + version);
    }

    [Fact]
    public void Writers5And6KeepTheShapeTypeAndColoursAndWriteObjForAnObjName()
    {
        bool unity = false;
        string typed = Temp("typed.osh"), coloured = Temp("coloured.osh"), obj = Temp("coloured.obj");
        double[] colours = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 1, 1, 0 };
        // Writer5 stores the key "Modele" and the shape type "crane"; Writer6 adds one RGB triple
        // per vertex.
        IOGeometry.gtkMeshOSHWriter5(typed, "HostApp", ref unity, "Modele", Tetra, TetraTris, Marks, "nose,chin", "crane");
        IOGeometry.gtkMeshOSHWriter6(coloured, "HostApp", ref unity, "Libre", Tetra, TetraTris, colours, Marks, "nose,chin", "crane");
        // The same Writer6 call with an .obj path writes an OBJ file instead of an OSH one.
        IOGeometry.gtkMeshOSHWriter6(obj, "HostApp", ref unity, "Libre", Tetra, TetraTris, colours, Marks, "nose,chin", "crane");

        // The shape type is read back with the key the file was written with.
        GtkMeshOSHAlgorithm.Read(typed, out Vector3[] v, out int[] f, out Color[] c, out Dictionary<string, Vector3> d, out Vector2[] uv,
            out byte[] tex, out int w, out int h, false, out string type, out string name, GtkMeshOSHAlgorithm.cle_enum.Modele);
        Assert.Equal("crane", type);
        Assert.Equal(Vectors(Tetra), v);

        Assert.Equal("nose,chin,Libre", IOGeometry.gtkMeshOSHReader6(coloured, out int[] counts, out double[] points, out int[] triangles, out double[] features, out double[] readColours));
        // Counts for one shape: 4 vertices, 12 triangle indices, 2 feature points and 4 colours.
        // The 12 colour doubles are those 4 RGB triples.
        Assert.Equal(new[] { 4, 12, 2, 4 }, counts);
        AssertShape(Tetra, TetraTris, points, triangles);
        Assert.Equal(Marks, features);
        // Colours are compared after rounding to two decimals, so they need not come back bit for
        // bit.
        Assert.Equal(colours, readColours.Select(x => Math.Round(x, 2)));

        // The OBJ file keeps points, triangles and colours; feature points and key are OSH only.
        Assert.Equal("None", IOGeometry.gtkMeshOSHReader6(obj, out counts, out points, out triangles, out features, out readColours));
        // Only the feature count drops to 0, and the name string is "None"; the colours survive in
        // the OBJ.
        Assert.Equal(new[] { 4, 12, 0, 4 }, counts);
        AssertShape(Tetra, TetraTris, points, triangles);
        Assert.Equal(colours, readColours.Select(x => Math.Round(x, 2)));
    }

    [Fact]
    public void Readers5And6ReadEveryShapeOfAnOshA3mfAndATexturedObjFile()
    {
        // Reader5 gives three counts per shape (vertices, indices, features): 4,12,0 for the
        // tetrahedron, then 5,18,1 for the pyramid. Points and triangles of all shapes are
        // concatenated in file order, with triangle indices staying local to their own shape. The
        // only feature is the apex.
        Assert.Equal("apex,Libre", IOGeometry.gtkMeshOSHReader5(TwoShapesOsh(), out int[] counts, out double[] points, out int[] triangles, out double[] features));
        Assert.Equal(new[] { 4, 12, 0, 5, 18, 1 }, counts);
        AssertShape(Tetra.Concat(Pyramid).ToArray(), TetraTris.Concat(PyramidTris).ToArray(), points, triangles);
        Assert.Equal(new double[] { 1, 1, 1.5 }, features);

        string tmf = Pyramid3mf();
        // For the 3MF, Reader5 returns "Libre" while Reader6 returns "None". Both give the pyramid
        // with no feature points, and Reader6 reports no colours.
        Assert.Equal("Libre", IOGeometry.gtkMeshOSHReader5(tmf, out counts, out points, out triangles, out features));
        Assert.Equal(new[] { 5, 18, 0 }, counts);
        AssertShape(Pyramid, PyramidTris, points, triangles);
        Assert.Equal("None", IOGeometry.gtkMeshOSHReader6(tmf, out counts, out points, out triangles, out features, out double[] colours));
        Assert.Equal(new[] { 5, 18, 0, 0 }, counts);
        AssertShape(Pyramid, PyramidTris, points, triangles);

        // A plain red texture beside the OBJ gives every vertex its colour.
        string obj = Temp("textured.obj");
        // A 16 by 16 RGBA image of 1024 bytes, every pixel (200, 40, 40, 255), JPEG-encoded at
        // quality 90.
        byte[] red = Enumerable.Range(0, 16 * 16).SelectMany(i => new byte[] { 200, 40, 40, 255 }).ToArray();
        // One texture coordinate per vertex; with a single-colour image, any coordinate samples
        // the same red.
        Vector2[] uvs = { new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.1f), new Vector2(0.1f, 0.9f), new Vector2(0.5f, 0.5f) };
        GtkMeshOSHAlgorithm.exportOBJ(obj, Vectors(Tetra), TetraTris, uvs, new JpegEncoder().Encode(red, 16, 16, 90));
        Assert.Equal("None", IOGeometry.gtkMeshOSHReader6(obj, out counts, out points, out triangles, out features, out colours));
        Assert.Equal(new[] { 4, 12, 0, 4 }, counts);
        AssertShape(Tetra, TetraTris, points, triangles);
        // Each vertex's colour comes back as doubles in 0..1. Multiplied by 255 and rounded, each
        // triple must equal 200, 40, 40 exactly.
        Assert.All(colours.Chunk(3), rgb => Assert.Equal(new[] { 200, 40, 40 }, rgb.Select(x => (int)Math.Round(x * 255))));
        // The same texture named on an indented line of the material file.
        File.WriteAllText(Path.ChangeExtension(obj, ".mtl"), "newmtl textured\n    map_Kd textured.jpg\n");
        // The material file sits beside the OBJ with the same base name. Only the counts are
        // checked here, with 4 colours still found.
        IOGeometry.gtkMeshOSHReader6(obj, out counts, out _, out _, out _, out colours);
        Assert.Equal(new[] { 4, 12, 0, 4 }, counts);
    }

    [Fact]
    public void Reader6GivesTheColoursOfAOneObject3mf()
    {
        // One vertex element per xyz triple and one triangle element per index triple, taken from
        // the flat tetrahedron arrays.
        string vertices = string.Concat(Enumerable.Range(0, 4).Select(i => $"<vertex x=\"{Tetra[3 * i]}\" y=\"{Tetra[3 * i + 1]}\" z=\"{Tetra[3 * i + 2]}\"/>"));
        string triangles = string.Concat(TetraTris.Chunk(3).Select(t => $"<triangle v1=\"{t[0]}\" v2=\"{t[1]}\" v3=\"{t[2]}\"/>"));
        string path = Temp("coloured.3mf");
        // The archive is only written out when disposed, so the using block must close before the
        // reader opens the file.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        {
            // Disposing the writer flushes the text into the entry before the next entry is
            // created.
            void Entry(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }
            Entry("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
            Entry("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");
            // The object refers to material group 1, index 0, whose single base colour is #CC3300,
            // so every vertex should take that colour.
            Entry("3D/3dmodel.model", "<model unit=\"millimeter\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources>"
                + "<basematerials id=\"1\"><base name=\"red\" displaycolor=\"#CC3300\"/></basematerials>"
                + $"<object id=\"2\" type=\"model\" pid=\"1\" pindex=\"0\"><mesh><vertices>{vertices}</vertices><triangles>{triangles}</triangles></mesh></object>"
                + "</resources><build><item objectid=\"2\"/></build></model>");
        }

        IOGeometry.gtkMeshOSHReader6(path, out int[] counts, out _, out _, out _, out double[] colours);
        Assert.Equal(new[] { 4, 12, 0, 4 }, counts);
        Assert.Equal(12, colours.Length);
        // #CC3300 is 204, 51, 0 on a 0..255 scale. The colours come back in 0..1 and are scaled
        // and rounded before comparing.
        Assert.All(colours.Chunk(3), rgb => Assert.Equal(new[] { 204, 51, 0 }, rgb.Select(x => (int)Math.Round(x * 255))));
    }

    [Fact]
    public void ReaderObjectGivesTheFirstMeshAndItsFeaturePointsFromOshAnd3mf()
    {
        // The reader object needs SetFileName before Update, and Update must return 0 before
        // GetOutput is read.
        cyveTra.gtkMeshOSHReader reader = new cyveTra.gtkMeshOSHReader();
        reader.SetFileName(TwoShapesOsh());
        Assert.Equal(0, reader.Update());
        // Only the first mesh of the two-shape file comes out: the tetrahedron's 4 vertices and 4
        // triangles. The apex belongs to the second mesh, so there are no feature points.
        Assert.Equal((4, 4), (reader.GetOutput().VertexCount, reader.GetOutput().TriangleCount));
        Assert.Empty(reader.GetFeaturePoints());

        reader = new cyveTra.gtkMeshOSHReader();
        reader.SetFileName(Pyramid3mf());
        Assert.Equal(0, reader.Update());
        g3.DMesh3 mesh = reader.GetOutput();
        // The DMesh3 buffers are compared element by element with the flat pyramid arrays, so
        // vertex and triangle order must stay as written.
        Assert.Equal(Pyramid, Enumerable.Range(0, mesh.VerticesBuffer.Length).Select(i => mesh.VerticesBuffer[i]));
        Assert.Equal(PyramidTris, Enumerable.Range(0, mesh.TrianglesBuffer.Length).Select(i => mesh.TrianglesBuffer[i]));
        Assert.Empty(reader.GetFeaturePoints());
    }

    [Fact]
    public void AMissingFileGivesEmptyArraysAndAnEmptyHeader()
    {
        string missing = Temp("missing.osh");
        // version starts at 0 so that its value of -1 after the call shows the reader set it.
        int shapes = -1, version = 0;
        Assert.Equal("", IOGeometry.gtkOSHReadHeader(missing, ref shapes, ref version));
        Assert.Equal((0, -1), (shapes, version));
        // A missing file gives empty, non-null arrays rather than an exception.
        IOGeometry.gtkMeshOSHReader(missing, out double[] points, out int[] triangles);
        Assert.Equal((0, 0), (points.Length, triangles.Length));
        Assert.Equal("None", IOGeometry.gtkMeshOSHReader5(missing, out int[] counts, out points, out triangles, out double[] features));
        Assert.Equal((0, 0, 0, 0), (counts.Length, points.Length, triangles.Length, features.Length));
    }

    [Fact]
    public void NetworkFlagNamesAndTestInvokes()
    {
        // Passes straight through to the framework's network availability check.
        Assert.Equal(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(), IOGeometry.GetIsNetworkAvailable());
        // passString returns this fixed three-string array for the argument given.
        Assert.Equal(new[] { "Paul Durand", "Marc Leroy", "Anne Moreau" }, IOGeometry.passString("any"));

        // The console's reader and writer are swapped for in-memory ones. They are restored in
        // finally so that a failing invoke cannot leave later tests writing into this
        // StringWriter.
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        // Two lines, one for each invoke to read.
        StringReader lines = new StringReader("go\ngo\n");
        StringWriter output = new StringWriter();
        Console.SetIn(lines);
        Console.SetOut(output);
        try
        {
            IOGeometry.TestInvoke2();
            IOGeometry.TestInvoke3("hello");
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        Assert.Equal(-1, lines.Peek()); // each waited for its line
        // TestInvoke2 prints its marker twice, and TestInvoke3 prints its count and name between
        // its two markers. The split drops blank lines.
        Assert.Equal(new[] { "!!!! TestInvoke 2 !!!", "!!!! TestInvoke 2 !!!", "!!!! TestInvoke 3 !!!", "Test count = 5", "Test name  = hello", "!!!! TestInvoke 3 !!!" },
            output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}

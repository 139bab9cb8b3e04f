/*
 * Round-trips curves through the DXF writers and reader, and checks the reader's result codes. The
 * writers take a flat coordinate array, a normal, a closed flag and a type number. The reader
 * returns that type along with the points, the normal and the closed flag it finds. A DXF holding
 * none of the three kinds gives 0, and a file that does not load gives -1; in both cases the two
 * out arrays come back empty.
 */
using System.IO;
using ExportIO;
using Xunit;

public class DxfTests
{
    /// <summary>
    /// Gives a fresh temporary file path and writes text into it when some is given. With no text,
    /// the file exists but is empty, ready for a writer to fill.
    /// </summary>
    static string TempFile(string text = null)
    {
        string path = Path.GetTempFileName();
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    // dxfType 1: a chain of X,Y points, 2: a polyline's X,Y points, 3: spline control points X,Y,Z
    [Theory]
    [InlineData(1, new double[] { 0, 0, 2, 0, 2, 3, -1.5, 3 }, false)]
    [InlineData(2, new double[] { 0, 0, 4, 0, 4, 2.25, 0, 2.25 }, true)]
    [InlineData(3, new double[] { 0, 0, 0, 1, 2, 0.5, 3, 2, 1, 4, 0, 1.5, 5, 1, 0 }, true)]
    public void Writer2DThenReaderGivesBackPointsNormalAndClosed(int dxfType, double[] points, bool closed)
    {
        string path = TempFile();
        double[] normal = { 0, 0, -1 };
        IODxfExports.gtkDxf2DWriter(path, points, normal, closed, dxfType);

        // Starts from the opposite of the written flag, so the last assertion proves the reader
        // set the flag rather than leaving it alone.
        bool readClosed = !closed;
        Assert.Equal(dxfType, IODxfExports.gtkDxfReader(path, out double[] outPts, out double[] outNormals, ref readClosed));
        Assert.Equal(points, outPts);
        Assert.Equal(normal, outNormals);
        Assert.Equal(closed, readClosed);
    }

    [Fact]
    public void Writer3DWritesSplinePointsAndInputPointsForTheTwoDimensionalTypes()
    {
        string path = TempFile();
        double[] inputPoints = { 0, 0, 1, 0, 1, 1 };
        double[] splinePoints = { 0, 0, 0, 1, 1, 1, 2, 0, 2, 3, 1, 3 };
        IODxfExports.gtkDxf3DWriter(path, inputPoints, splinePoints, new double[] { 1, 0, 0 }, true, 3);

        bool closed = false;
        Assert.Equal(3, IODxfExports.gtkDxfReader(path, out double[] outPts, out double[] outNormals, ref closed));
        Assert.Equal(splinePoints, outPts);
        Assert.Equal(new double[] { 1, 0, 0 }, outNormals);
        Assert.True(closed);

        string path2D = TempFile();
        // With type 2 the 3D writer writes the input points, not the spline points, so its file
        // must match the 2D writer's file byte for byte; this call overwrites the first file.
        IODxfExports.gtkDxf3DWriter(path, inputPoints, splinePoints, new double[] { 0, 0, 1 }, true, 2);
        IODxfExports.gtkDxf2DWriter(path2D, inputPoints, new double[] { 0, 0, 1 }, true, 2);
        Assert.Equal(File.ReadAllText(path2D), File.ReadAllText(path));
    }

    [Fact]
    public void FileWithNoneOfTheThreeKindsGivesZero()
    {
        // A DXF entities section holding only a circle: a readable file, but of none of the three
        // kinds.
        string path = TempFile("  0\nSECTION\n  2\nENTITIES\n  0\nCIRCLE\n  8\n0\n 10\n1.0\n 20\n2.0\n 30\n0.0\n 40\n5.0\n  0\nENDSEC\n  0\nEOF\n");
        bool closed = true;
        Assert.Equal(0, IODxfExports.gtkDxfReader(path, out double[] outPts, out double[] outNormals, ref closed));
        Assert.Empty(outPts);
        Assert.Empty(outNormals);
    }

    [Fact]
    public void FileThatDoesNotLoadGivesMinusOneAndEmptyArrays()
    {
        // A text file that is not DXF and a path with no file behind it both count as a file that
        // does not load.
        foreach (string path in new[] { TempFile("solid cube\nendsolid cube\n"), Path.Combine(Path.GetTempPath(), "no-such-file.dxf") })
        {
            bool closed = true;
            Assert.Equal(-1, IODxfExports.gtkDxfReader(path, out double[] outPts, out double[] outNormals, ref closed));
            Assert.Empty(outPts);
            Assert.Empty(outNormals);
        }
    }
}

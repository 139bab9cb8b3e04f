// A host's part: read a mesh file (OSH, OBJ or 3MF) into flat arrays through IOGeometry, print
// the counts it gave back, and write the first shape again (OSH, or OBJ for a name ending in .obj).
using System;
using ExportIO;

public static class Example
{
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example <in.osh|in.obj|in.3mf> <out.osh|out.obj>");
            return 2;
        }
        // Labels of the feature points, then the file's key.
        string[] labels = IOGeometry.gtkMeshOSHReader6(args[0], out int[] counts, out double[] points, out int[] triangles,
                                                       out double[] features, out double[] colours).Split(',');
        string key = labels[labels.Length - 1];
        Console.WriteLine("shapes: " + counts.Length / 4 + ", key: " + key);
        for (int i = 0; i < counts.Length; i += 4)
            Console.WriteLine("shape " + i / 4 + ": points " + counts[i] + ", triangles " + counts[i + 1] / 3
                              + ", feature points " + counts[i + 2] + ", colours " + counts[i + 3]);
        if (counts.Length == 0)
            return 1;

        // The first shape: its slices of the flat arrays (triangle indices are local to it).
        bool unitySystem = false;
        IOGeometry.gtkMeshOSHWriter6(args[1], "Example", ref unitySystem, key, points[..(counts[0] * 3)], triangles[..counts[1]],
                                     colours[..(counts[3] * 3)], features[..(counts[2] * 3)], string.Join(",", labels[..counts[2]]), "indefini");
        Console.WriteLine("written: " + args[1]);
        return 0;
    }
}

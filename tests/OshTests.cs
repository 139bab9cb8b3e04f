/*
 * Round-trips meshes through GtkMeshOSHAlgorithm's OSH writers and readers. It covers single
 * meshes with colours, landmarks, UVs, texture and header; several meshes at once; the key check
 * that blanks meshes read with another key; the Encryption_GTR transform; conversion to and from
 * the old osh2 form; and a missing file. Each test gets a fresh temporary directory, deleted when
 * the test's instance is disposed, and builds its meshes with Grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyveTra;
using UnityEngine;
using Xunit;
using static cyveTra.GtkMeshOSHAlgorithm;

public class OshTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("osh").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    string P(string name) => Path.Combine(dir, name);

    // An n x n grid of points in the plane z = k, two triangles a square.
    static (Vector3[] v, int[] f) Grid(int n, float k = 0)
    {
        // x is column * 1.5 and y is row - 0.25, both exact in float. For n = 3, point 4 is (1.5,
        // 0.75, k).
        var v = new Vector3[n * n];
        for (int i = 0; i < v.Length; i++)
            v[i] = new Vector3(i % n * 1.5f, i / n - 0.25f, k);
        var f = new List<int>();
        // Each square with corner a = i*n + j gives the triangles (a, a+1, a+n+1) and (a, a+n+1,
        // a+n). For n = 4 that is 9 squares, 18 triangles and 54 indices.
        for (int i = 0; i + 1 < n; i++)
            for (int j = 0; j + 1 < n; j++)
            {
                int a = i * n + j;
                f.AddRange(new[] { a, a + 1, a + n + 1, a, a + n + 1, a + n });
            }
        return (v, f.ToArray());
    }

    static readonly Dictionary<string, Vector3> Landmarks = new() { ["nasion"] = new Vector3(1, 2, 3), ["tragus"] = new Vector3(-4, 0.5f, 6) };

    static void AssertNear(float tolerance, IEnumerable<float> expected, IEnumerable<float> actual)
    {
        Assert.Equal(expected.Count(), actual.Count());
        Assert.All(expected.Zip(actual), p => Assert.InRange(p.Second, p.First - tolerance, p.First + tolerance));
    }

    [Fact]
    public void WriteThenReadGivesTheMeshBackWithItsHeader()
    {
        var (v, f) = Grid(4);
        // One colour per vertex, with alpha rising from 0.25 to 0.71875 across the 16 points.
        Color[] colours = v.Select((p, i) => new Color(i / 16f, 0.5f, 1 - i / 16f, 0.25f + i / 32f)).ToArray();
        Vector2[] uvs = v.Select((p, i) => new Vector2(i % 4 / 3f, i / 4 / 3f)).ToArray();
        // 8 * 4 * 4 = 128 bytes make an 8 by 4 RGBA image, the size the read-back texture must
        // match.
        byte[] raw = Enumerable.Range(0, 8 * 4 * 4).Select(i => (byte)(i * 7)).ToArray();
        byte[] jpg = GetJpgtexture(raw, 8, 4);
        // A static setting, read back below as the header's application name.
        Set_App_Name("OshTests");
        Write(P("a.osh5"), v, f, colours, Landmarks, uvs, jpg, "note", "scan", "left", true, cle_enum.Power, "head");

        // Read returns the key stored in the file.
        Assert.Equal(cle_enum.Power, Read(P("a.osh5"), out Vector3[] v2, out int[] f2, out Color[] c2, out Dictionary<string, Vector3> l2,
            out Vector2[] uv2, out byte[] tex, out int w, out int h, false, out string type, out string name, cle_enum.Power));
        Assert.Equal(v, v2);
        Assert.Equal(f, f2);
        // Colours and UVs are compared within a tolerance (1e-4 and 1e-3); the other fields are
        // compared exactly.
        AssertNear(1e-4f, colours.SelectMany(c => new[] { c.r, c.g, c.b, c.a }), c2.SelectMany(c => new[] { c.r, c.g, c.b, c.a }));
        Assert.Equal(Landmarks, l2);
        AssertNear(1e-3f, uvs.SelectMany(u => new[] { u.x, u.y }), uv2.SelectMany(u => new[] { u.x, u.y }));
        Assert.Equal(("scan", "head"), (type, name));
        Assert.Equal((8, 4, 8 * 4 * 4), (w, h, tex.Length)); // the texture, last block of the file, decodes

        Read_header(P("a.osh5"), out int shapes, out string app, out string t, out string side, out int version, out DateTime date, out string comments);
        // The header keeps the writer's comments, type and side arguments, and format version 6.
        Assert.Equal((1, "OshTests", "scan", "left", 6, "note"), (shapes, app, t, side, version, comments));
        // The write date is in UTC and falls within the last minute.
        Assert.InRange(date, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public void AFileWrittenWithOneKeyIsRefusedToAnother()
    {
        var (v, f) = Grid(3);
        Write(P("k.osh5"), v, f, CLE: cle_enum.Power, nom_forme: "locked");
        // With the wrong key, Read still returns the file's key, Power, but gives empty arrays and
        // an empty name.
        Assert.Equal(cle_enum.Power, Read(P("k.osh5"), out Vector3[] v2, out int[] f2, out string name, cle_enum.Demo));
        Assert.Equal((0, 0, ""), (v2.Length, f2.Length, name));
        Assert.Equal(cle_enum.Power, Read(P("k.osh5"), out v2, out f2, out name, cle_enum.Power));
        Assert.Equal(v, v2);
        Assert.Equal(f, f2);
        Assert.Equal("locked", name);
    }

    [Fact]
    public void WriteMultipleThenReadMultipleGivesTheMeshesBackInOrder()
    {
        // Grids of 2, 3 and 5 points a side on the planes z = 0, 1 and 2, giving 4, 9 and 25
        // vertices.
        var meshes = new[] { Grid(2), Grid(3, 1), Grid(5, 2) };
        Vector3[][] v = meshes.Select(m => m.v).ToArray();
        int[][] f = meshes.Select(m => m.f).ToArray();
        string[] names = { "small", "mid", "large" };
        WriteMultiple(P("m.osh5"), v, f, CLE: new[] { cle_enum.Libre, cle_enum.Libre, cle_enum.Libre }, nom_forme: names);
        WriteMultiple(P("p.osh5"), v, f, CLE: new[] { cle_enum.Power, cle_enum.Power, cle_enum.Power }, nom_forme: names);

        void AssertAsWritten(Vector3[][] v2, int[][] f2, string[] n2)
        {
            Assert.Equal(v, v2);
            Assert.Equal(f, f2);
            Assert.Equal(names, n2);
        }
        const short libre = 0; // the value of the Libre key
        Assert.Equal(cle_enum.Libre, ReadMultiple(P("m.osh5"), out Vector3[][] v2, out int[][] f2, out string[] n2, cle_enum.Libre));
        AssertAsWritten(v2, f2, n2);
        // The value-key overloads take the key as a short instead of the enum.
        ReadMultipleWithValueKey(P("m.osh5"), out v2, out f2, out _, out _, out n2, libre);
        AssertAsWritten(v2, f2, n2);
        ReadMultipleWithValueKeyWithHeader(P("m.osh5"), out v2, out f2, out _, out _, out n2, out string header, libre);
        AssertAsWritten(v2, f2, n2);
        Assert.Contains("\nVersion=6\n", header);
        // The overload whose texture array is the caller's fills it.
        byte[][] jpgs = v.Select(m => GetJpgtexture(new byte[8 * 4 * 4], 8, 4)).ToArray(), textures = new byte[3][];
        WriteMultiple(P("t.osh5"), v, f, TEXTURES_IN_jpg: jpgs, CLE: new[] { cle_enum.Libre, cle_enum.Libre, cle_enum.Libre });
        // This overload reads from the file's bytes and fills the caller's textures array, putting
        // a 128-byte decoded image in each slot.
        ReadMultiple(File.ReadAllBytes(P("t.osh5")), out v2, out f2, out _, out _, out _, textures, out _, out _, false, out n2);
        Assert.All(textures, t => Assert.Equal(8 * 4 * 4, t.Length));

        // the Libre key is refused: each mesh is skipped whole, so the ones after the first are not parsed from inside it
        Assert.Equal(cle_enum.Power, ReadMultiple(P("p.osh5"), out v2, out f2, out n2, cle_enum.Libre));
        // All three meshes come back empty and unnamed.
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, v2.Select(m => m.Length).Concat(f2.Select(m => m.Length)));
        Assert.Equal(new[] { "", "", "" }, n2);
    }

    [Fact]
    public void EncryptThenDecryptGivesTheInputBack()
    {
        byte[] plain = Enumerable.Range(0, 100).Select(i => (byte)(i * 3)).ToArray();
        // With true and 10, the first 10 bytes stay as they are. The cipher may be longer than the
        // input, so only its first 100 bytes are compared.
        byte[] cipher = Encryption_GTR.Encrypt(plain, true, 10);
        Assert.Equal(plain[..10], cipher[..10]);
        Assert.NotEqual(plain[10..], cipher[10..plain.Length]);
        Assert.Equal(plain, Encryption_GTR.Decrypt(cipher, true, 10));
        // The default arguments round-trip as well.
        Assert.Equal(plain, Encryption_GTR.Decrypt(Encryption_GTR.Encrypt(plain)));
    }

    [Fact]
    public void TheOldOsh2FormKeepsTheGeometry()
    {
        var (v, f) = Grid(3);
        Write(P("a.osh5"), v, f, DICO_IN: Landmarks);
        // Converts osh5 to osh2 and back; both the osh2 file and the rebuilt osh5 must give the
        // grid and its landmarks.
        osh5_to_osh2(P("a.osh5"), P("b.osh2"));
        Osh2_to_osh5(P("b.osh2"), P("c.osh5"));
        foreach (string file in new[] { "b.osh2", "c.osh5" })
        {
            Read(P(file), out Vector3[] v2, out int[] f2, out Dictionary<string, Vector3> l2);
            Assert.Equal(v, v2);
            Assert.Equal(f, f2);
            Assert.Equal(Landmarks, l2);
        }

        // The old form has no text header: its header reads as version 2.
        Read_header(P("b.osh2"), out int shapes, out _, out _, out _, out int version, out _, out _);
        Assert.Equal((1, 2), (shapes, version));

        // read as several meshes: one mesh, which has no colours
        ReadMultiple(P("b.osh2"), out Vector3[][] vs, out int[][] fs, out Color[][] cs);
        Assert.Equal(new[] { v }, vs);
        Assert.Equal(new[] { f }, fs);
        Assert.Equal(new Color[][] { null }, cs);
    }

    [Fact]
    public void AMissingFileReadsAsEmpty()
    {
        // A missing file returns cle_enum.None and five empty arrays.
        Assert.Equal(cle_enum.None, ReadMultipleWithValueKey(P("none.osh5"), out Vector3[][] v, out int[][] f, out Color[][] c, out Dictionary<string, Vector3>[] l, out string[] n));
        Assert.Equal(0, v.Length + f.Length + c.Length + l.Length + n.Length);
    }
}

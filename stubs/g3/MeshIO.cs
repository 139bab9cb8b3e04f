// Stand-in for geometry3Sharp (namespace g3): reading OBJ and STL (ASCII and binary) files into
// DMesh3 meshes, written from the members the library's callers use and from the file formats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace g3
{
    /// <summary>Collects the meshes a reader builds.</summary>
    public class DMesh3Builder
    {
        public List<DMesh3> Meshes = new List<DMesh3>();
    }

    public class ReadOptions
    {
    }

    /// <summary>code is 0 on success.</summary>
    public struct IOReadResult
    {
        public int code;
        public string message;
        public IOReadResult(int code, string message) { this.code = code; this.message = message; }
    }

    public class StandardMeshReader
    {
        public const int Ok = 0, FileAccessError = 1, UnknownFormatError = 2, FileParsingError = 3;

        public DMesh3Builder MeshBuilder;

        /// <summary>With bAutoBuildMesh a DMesh3Builder is made, so Read works before MeshBuilder is set.</summary>
        public StandardMeshReader(bool bAutoBuildMesh = false)
        {
            if (bAutoBuildMesh)
                MeshBuilder = new DMesh3Builder();
        }

        /// <summary>Reads an .obj or .stl file as one mesh added to MeshBuilder.Meshes.</summary>
        public IOReadResult Read(string filename, ReadOptions options)
        {
            if (!File.Exists(filename))
                return new IOReadResult(FileAccessError, "cannot open " + filename);
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            if (ext != ".obj" && ext != ".stl")
                return new IOReadResult(UnknownFormatError, "unknown format " + ext);
            var mesh = new DMesh3();
            try
            {
                if (ext == ".obj")
                    ReadOBJ(File.ReadAllLines(filename), mesh);
                else
                    ReadSTL(File.ReadAllBytes(filename), mesh);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return new IOReadResult(FileParsingError, e.Message);
            }
            MeshBuilder.Meshes.Add(mesh);
            return new IOReadResult(Ok, "");
        }

        static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>"v x y z" and "f i j k ..." lines (indices from 1, negative ones from the end, "i/t/n" forms); polygons are split into fans.</summary>
        static void ReadOBJ(string[] lines, DMesh3 mesh)
        {
            foreach (string line in lines)
            {
                string[] tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0)
                    continue;
                if (tok[0] == "v")
                    mesh.AppendVertex(new NewVertexInfo { v = new Vector3d(Num(tok[1]), Num(tok[2]), Num(tok[3])) });
                else if (tok[0] == "f")
                {
                    int[] f = tok.Skip(1).Select(t => int.Parse(t.Split('/')[0], CultureInfo.InvariantCulture))
                        .Select(i => i < 0 ? mesh.VertexCount + i : i - 1).ToArray();
                    for (int j = 1; j + 1 < f.Length; j++)
                        mesh.AppendTriangle(f[0], f[j], f[j + 1]);
                }
            }
        }

        /// <summary>
        /// Binary STL when the size is 84 bytes plus 50 per triangle counted in the header, ASCII
        /// otherwise. Corners at the same position become one vertex.
        /// </summary>
        static void ReadSTL(byte[] data, DMesh3 mesh)
        {
            var corners = new List<Vector3d>();
            if (data.Length >= 84 && data.Length == 84 + 50L * BitConverter.ToUInt32(data, 80))
            {
                for (int off = 84; off < data.Length; off += 50)
                    for (int k = 1; k <= 3; k++)
                        corners.Add(new Vector3d(BitConverter.ToSingle(data, off + 12 * k),
                            BitConverter.ToSingle(data, off + 12 * k + 4), BitConverter.ToSingle(data, off + 12 * k + 8)));
            }
            else
            {
                string[] tok = Encoding.ASCII.GetString(data).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0 || tok[0] != "solid")
                    throw new FormatException("not an STL file");
                for (int i = 0; i < tok.Length; i++)
                    if (tok[i] == "vertex")
                        corners.Add(new Vector3d(Num(tok[i + 1]), Num(tok[i + 2]), Num(tok[i + 3])));
            }
            var ids = new Dictionary<(double, double, double), int>();
            var v = new int[3];
            for (int i = 0; i + 2 < corners.Count; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3d p = corners[i + k];
                    if (!ids.TryGetValue((p.x, p.y, p.z), out v[k]))
                        ids[(p.x, p.y, p.z)] = v[k] = mesh.AppendVertex(new NewVertexInfo { v = p });
                }
                mesh.AppendTriangle(v[0], v[1], v[2]);
            }
        }
    }
}

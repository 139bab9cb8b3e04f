using System;
using System.Collections.Generic;
using System.Linq;
using g3;

namespace gtkFiltersCore
{
    /// <summary>
    /// Repairs a mesh after its holes were filled: triangles hanging by one edge (fins) are
    /// removed and the result is renumbered densely, keeping every vertex. Nothing is added, so
    /// the borders left open stay open (the selection path relies on it for the mesh's own
    /// borders).
    /// </summary>
    public class OwnMeshRepair
    {
        DMesh3 mesh;

        public OwnMeshRepair(DMesh3 mesh)
        {
            this.mesh = mesh;
        }

        /// <summary>
        /// The repaired mesh once an Apply method has run, the given mesh before.
        /// </summary>
        public DMesh3 Mesh
        {
            get { return this.mesh; }
        }

        public void ApplyToAll()
        {
            Repair();
        }

        /// <summary>
        /// The same repair: a fin is removed wherever it is, and no border is closed.
        /// </summary>
        public void ApplyToSelection()
        {
            Repair();
        }

        private void Repair()
        {
            MeshEditor.RemoveFinTriangles(this.mesh);
            this.mesh = new DMesh3(this.mesh, true, false, false, false);
        }
    }

    /// <summary>
    /// The loops around a region of triangles: the edges with exactly one triangle in the region,
    /// the mesh-border edges of region triangles included, each loop with its Vertices and its
    /// Edges (edge ids of the mesh).
    /// </summary>
    public class OwnMeshRegionBoundaryLoops
    {
        DMesh3 Mesh;
        int[] Triangles;
        public List<EdgeLoop> Loops = new List<EdgeLoop>();

        public OwnMeshRegionBoundaryLoops(DMesh3 mesh, int[] triangles)
        {
            this.Mesh = mesh;
            this.Triangles = triangles;
        }

        public int Count
        {
            get { return this.Loops.Count; }
        }

        /// <summary>
        /// Returns false when the region is empty or some of its edges do not close into a loop.
        /// </summary>
        public bool Compute()
        {
            // A copy keeps the mesh's edge ids; with the other triangles removed, its border is
            // the region's edge.
            var region = new DMesh3(this.Mesh);
            var inRegion = new HashSet<int>(this.Triangles);
            var others = Enumerable.Range(0, region.MaxTriangleID).Where(tid => region.IsTriangle(tid) && !inRegion.Contains(tid));
            MeshEditor.RemoveTriangles(region, others.ToList(), false);

            var loops = new MeshBoundaryLoops(region, false);
            bool closed = loops.Compute();
            this.Loops = loops.Select(l => new EdgeLoop(this.Mesh) { Vertices = l.Vertices, Edges = l.Edges }).ToList();
            return closed && this.Loops.Count > 0;
        }
    }
}

/*
 * Rebuilds a region of a triangle mesh with g3, or fills its holes. Callers set an input mesh, and
 * optionally a triangle selection and a target edge length, then call Update and read the result
 * with GetOutput. With no selection, each boundary loop with fewer than 256 vertices is filled
 * with a smoothed hole fill, and the mesh is then repaired. With a selection, the region is grown
 * by one ring and its inner triangles are removed. The holes this leaves that touch the region's
 * loops are then refilled. Update works on copies, so Input itself is not edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g3;
using gs;

namespace gtkFiltersCore
{
    public class ResurfaceAlgorithm
    {

        /// <summary>
        /// Only read; Update copies it before making any edits.
        /// </summary>
        DMesh3 Input;
        DMesh3 Output;
        /// <summary>
        /// Triangle ids. Update overwrites this with the grown and trimmed set, so a second Update
        /// without SetSelection starts from that result.
        /// </summary>
        int[] Selection;
        double TargetEdgeLength = 10;

        public ResurfaceAlgorithm()
        {
            // Overrides the field initializer, so the fills use 10.5 by default.
            this.TargetEdgeLength = 10.5;
        }

        /// <summary>
        /// Returns -1 and sets Output to null when there is no input, and 0 otherwise. It also
        /// returns 0 when triangle removal fails, and in that case Output keeps its previous value.
        /// </summary>
        public int Update()
        {
            if (this.Input == null)
            {
                this.Output = null;
                return -1;
            }

            if(this.Selection == null)
            {
                var _mesh = new DMesh3(this.Input);
                // fillAll edits _mesh in place, so its return value is not needed here.
                fillAll(_mesh);

                var _repair = new OwnMeshRepair(_mesh);
                _repair.ApplyToAll();
                _mesh = _repair.Mesh;

                this.Output = new DMesh3(_mesh);

                return 0;
            }

            var temp_mesh = new DMesh3(this.Input);
            MeshFaceSelection selecterFace = new MeshFaceSelection(temp_mesh);
            selecterFace.Select(this.Selection);
            // Growing by one ring and then locally optimizing makes the region's border run
            // through the triangles around the original selection.
            selecterFace.ExpandToOneRingNeighbours(null);
            selecterFace.LocalOptimize(true);

            this.Selection = selecterFace.ToArray();

            OwnMeshRegionBoundaryLoops loops = new OwnMeshRegionBoundaryLoops(temp_mesh, this.Selection);

            // A failed computation is only logged, and the steps below still run with whatever
            // loops were found.
            if (!loops.Compute())
            {
                Console.WriteLine("Impossible de trouver la région !");
            }

            var to_remove = new List<int>();


            foreach (EdgeLoop elb in loops.Loops)
            {
                // For loops on the open mesh boundary, the first vertex of each edge is collected.
                // If every collected id also appears in Selection, those ids go into to_remove,
                // which the next pass checks before sparing a triangle.
                if (elb.IsBoundaryLoop())
                {
                    var list_of_verticesb = new HashSet<int>();

                    for(int j = 0; j < elb.EdgeCount; j++)
                    {
                        var edge = temp_mesh.GetEdgeT(elb.Edges[j]);
                        list_of_verticesb.Add(edge.a);
                    }

                    var listb = list_of_verticesb.Intersect(this.Selection);
                    if (list_of_verticesb.Count() == listb.Count())
                    {
                        foreach(var item in listb)
                        {
                            to_remove.Add(item);
                        }
                    }

                }
                else
                {
                    // For inner loops, vertices on the mesh boundary are dropped, so the refill
                    // test below cannot match them.
                    for (int j = 0; j < elb.VertexCount; j++)
                    {
                        if (temp_mesh.IsBoundaryVertex(elb.Vertices[j]))
                        {
                            elb.Vertices = elb.Vertices.Where(val => val != elb.Vertices[j]).ToArray();
                        }
                    }
                }
            }


            var rvbe = new List<int>();

            // The selection's boundary triangles are kept. Their vertices go into rvbe and they
            // leave Selection, so only the rest of the selection is deleted.
            foreach (int tid in this.Selection)
            {
                if (temp_mesh.IsBoundaryTriangle(tid) && !to_remove.Contains(tid))
                {
                    var tb = temp_mesh.GetTriangle(tid);
                    rvbe.AddRange(tb.array);
                    Selection = Selection.Where(val => val != tid).ToArray();
                }
            }

            // Removes the remaining selected triangles, together with any vertices they leave
            // isolated.
            if (!MeshEditor.RemoveTriangles(temp_mesh, Selection, true))
            {
                Console.WriteLine("Erase Has Error !");
                return 0;
            }

            MeshBoundaryLoops boundaryLoops = new MeshBoundaryLoops(temp_mesh, true);
            int bloopsc = boundaryLoops.Count();
            for (int i = 0; i < bloopsc; i++)
            {
                var to_fill = boundaryLoops[i].Vertices;
                var minus = new List<int>(to_fill);
                // Vertices of the kept triangles are excluded, so a hole is refilled only if one
                // of its other vertices lies on a region loop. For example, hole {4,7,9} with rvbe
                // {4} leaves {7,9}, and the hole is filled if a loop holds 7 or 9.
                minus = minus.Except(rvbe).ToList();

                bool fil = false;
                // The break exits only the inner loop, so later region loops are still scanned
                // once fil is true, without changing the result.
                for (int j = 0; j < loops.Count; j++)
                {
                    for (int k = 0; k < loops.Loops[j].Vertices.Count(); k++)
                    {
                        if (minus.Contains(loops.Loops[j].Vertices[k]))
                        {
                            fil = true;
                            break;
                        }
                    }
                }


                if (fil)
                    fillLoop(to_fill, temp_mesh);
            }

            MeshEditor.RemoveFinTriangles(temp_mesh);

            var _repairb = new OwnMeshRepair(temp_mesh);
            _repairb.ApplyToSelection();
            temp_mesh = _repairb.Mesh;

            // CompactCopy renumbers vertices and triangles densely, so Output ids may not match
            // the ids of Input or Selection.
            this.Output = new DMesh3(true, false, false, false);
            this.Output.CompactCopy(temp_mesh, true, true, true);
            return 0;
        }

        /// <summary>
        /// Fills the hole in place, meshed at TargetEdgeLength and constrained to the hole's
        /// interior, and returns the same mesh.
        /// </summary>
        private DMesh3 fillLoop(int[] loopIndex, DMesh3 g3_mesh)
        {
            EdgeLoop el = new EdgeLoop(g3_mesh);
            el.Vertices = loopIndex;

            SmoothedHoleFill filler = new SmoothedHoleFill(g3_mesh, el);
            filler.TargetEdgeLength = this.TargetEdgeLength;
            filler.SmoothAlpha = 1;
            filler.ConstrainToHoleInterior = true;
            filler.Apply();

            return g3_mesh;
        }

        /// <summary>
        /// Copies each boundary loop's vertices into a new EdgeLoop and fills the loops that have
        /// fewer than 256 vertices. Returns null when the mesh has no boundary.
        /// </summary>
        private DMesh3 fillAll(DMesh3 g3_mesh)
        {
            MeshBoundaryLoops boundaryLoops = new MeshBoundaryLoops(g3_mesh, true);


            EdgeLoop[] els = new EdgeLoop[boundaryLoops.Count()];

            for (int i = 0; i < boundaryLoops.Count; i ++)
            {
                int[] tp = boundaryLoops[i].Vertices;

                els[i] = new EdgeLoop(g3_mesh);
                els[i].Vertices = new int[tp.Length];


                for (int j = 0; j < tp.Length; j++)
                {
                    els[i].Vertices[j] = tp[j];
                }

               
            }

            if (els.Length == 0)
                return null;

          
            for (int i = 0; i < els.Length; i++)
            {

                // A fill that throws is skipped silently, so the remaining loops are still filled.
                try
                {
                    if (els[i].Vertices.Length < 256)
                    {
                        SmoothedHoleFill filler = new SmoothedHoleFill(g3_mesh, els[i]);
                        filler.TargetEdgeLength = this.TargetEdgeLength;
                        filler.SmoothAlpha = 1;
                        filler.ConstrainToHoleInterior = true;
                        filler.Apply();
                    }
                    
                }
                catch (Exception)
                { }
            }

            return g3_mesh;
        }



        public void SetTargetEdgeLength(double value)
        {
            this.TargetEdgeLength = value;
        }

        public double GetTargetEdgeLength()
        {
            return this.TargetEdgeLength;
        }
        public void SetInput(DMesh3 mesh)
        {
            this.Input = mesh;
        }

        public DMesh3 GetInput()
        {
            return this.Input;
        }

        public DMesh3 GetOutput()
        {
            return this.Output;
        }

        /// <summary>
        /// Triangle ids of the region to rebuild. Null selects the fill-all path in Update.
        /// </summary>
        public void SetSelection(int[] array)
        {
            this.Selection = array;
        }
    }
}

/*
 * Reads the first curve-like entity from a DXF file into flat coordinate arrays, and writes such
 * arrays back out as DXF lines, one lightweight polyline or one spline. The reader's return code
 * is also the writer's dxfType, so a result of 1, 2 or 3 can go straight back to gtkDxf2DWriter
 * with the same points, normals and closed flag. Lines and polylines use X,Y pairs and splines use
 * X,Y,Z triples, while the normal is a single three-value vector taken from one entity.
 */
using netDxf;
using netDxf.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Vector2 = netDxf.Vector2;
using Vector3 = netDxf.Vector3;

namespace ExportIO
{
    public class IODxfExports
    {
        //--DXF SPLINE WRITING
        private enum DXFTYPE
        {
            DXF_LINES2D = 1,
            DXF_POLYLINE2D = 2,
            DXF_SPLINE3D = 3
        };


        /// <summary>
        /// Returns 3 for a spline, 2 for a polyline, 1 for lines, 0 when the file holds none of the
        /// three kinds, and -1 when loading yields null. Splines win over lines and lines over
        /// polylines, and only the first spline or polyline is read. closed is assigned in the spline,
        /// line and polyline branches; otherwise it keeps the caller's value.
        /// </summary>
        public static int gtkDxfReader(string fname, out double[] outPts, out double[] outNormals, ref bool closed ) {
            int dxfType = 0;

            // Load dxf file from disk using the static load from the DxfDocument class.
            DxfDocument doc = DxfDocument.Load(fname);

            if (doc == null) {
                outPts = new double[0];
                outNormals = new double[0];
                return -1;
            }

            // These counts pick the branch below, and a file holding only other entity kinds takes
            // the first branch and returns 0 with empty arrays.
            int countOfLines = doc.Lines.Count();
            int countOfPolylines = doc.LwPolylines.Count();
            int countOfSplines   = doc.Splines.Count();

            if (countOfLines == 0 && countOfPolylines == 0 && countOfSplines == 0) {
                dxfType = 0;
                outPts = new double[0];
                outNormals = new double[0];
                return dxfType;
            }
            //SPLINE OK
            else if (countOfSplines != 0)
            {
                // Only the first spline's control points are exported, X,Y,Z per point, so two
                // control points give six doubles.
                Spline spline = doc.Splines.ToArray()[0];

                IReadOnlyList<SplineVertex> pointList = spline.ControlPoints;
                Vector3 normalPlane = spline.Normal;

                outPts = new double[pointList.Count() * 3];
                outNormals = new double[3];

                int ptCounter = 0;
                for (int j = 0; j < pointList.Count(); j++)
                {
                    SplineVertex pnt = pointList[j];

                    outPts[ptCounter + 0] = pnt.Position.X;
                    outPts[ptCounter + 1] = pnt.Position.Y;
                    outPts[ptCounter + 2] = pnt.Position.Z;
                    ptCounter += 3;
                }

                outNormals[0] = normalPlane[0];
                outNormals[1] = normalPlane[1];
                outNormals[2] = normalPlane[2];
                closed = spline.IsClosed;

                dxfType = (int)DXFTYPE.DXF_SPLINE3D;
            }
            //LINE OK
            else if (countOfLines != 0) {
                // The lines are treated as one chain: the first line's start point, then every
                // line's end point, X and Y only. Three lines give 2 + 3*2 = 8 doubles, Z is
                // dropped, and a gap between one line's end and the next line's start is not
                // recorded.
                outPts = new double[countOfLines * 2 + 2];
                outNormals = new double[3];

                Line firstLine = doc.Lines.ToArray()[0];

                outPts[0] = firstLine.StartPoint.X;
                outPts[1] = firstLine.StartPoint.Y;

                int ctr = 2;

                foreach (Line l in doc.Lines) {
                    outPts[ctr] = l.EndPoint.X;
                    outPts[ctr + 1] = l.EndPoint.Y;
                    ctr += 2;
                }
                // The first line's normal stands for all lines, and a chain of lines is reported
                // as open.
                outNormals[0] = firstLine.Normal[0]; 
                outNormals[1] = firstLine.Normal[1]; 
                outNormals[2] = firstLine.Normal[2]; 
                closed = false;
                dxfType = (int)DXFTYPE.DXF_LINES2D;
            }
            else if (countOfPolylines != 0) 
            {

                // Only the first lightweight polyline is used, and its vertices flatten to X,Y
                // pairs, so three vertices give six doubles.
                LwPolyline[] plines = doc.LwPolylines.ToArray();

                //get the points
                Vector2[] ptArr = plines[0].PolygonalVertexes(0, 0d, 0d).ToArray();

                //get the normals
                Vector3 normalPlane = plines[0].Normal;

                //get information about closed.
                bool isClosed = plines[0].IsClosed;

                outPts = ptArr.SelectMany(p => new double[] { p.X, p.Y }).ToArray();
                outNormals = new double[] { normalPlane[0], normalPlane[1], normalPlane[2] };
                closed = isClosed;
                dxfType = (int)DXFTYPE.DXF_POLYLINE2D;
            }
            else 
            {

                dxfType = 0;
                outPts = new double[0];
                outNormals = new double[0];
            }
            return dxfType;
        }


        /// <summary>
        /// Builds one DXF document from the flat arrays and saves it to fname. inputNormals needs
        /// at least three values, and a dxfType other than 1, 2 or 3 saves a document with no
        /// entities.
        /// </summary>
        public static void gtkDxf2DWriter(string fname, double[] inputPoints, double[] inputNormals, bool closed, int dxfType)
        {
            DxfDocument dxf = new DxfDocument();

            if (dxfType == (int)DXFTYPE.DXF_LINES2D)
            {
                // Each consecutive pair of points becomes one segment, with k running while k <
                // Count - 3. So 8 values give segments at k = 0, 2 and 4, which is three lines and
                // matches the chain layout the reader produces.
                for (int k = 0; k < inputPoints.Count() - 3; k += 2)
                {
                    Line line1 = new Line(
                        new Vector2(inputPoints[k], inputPoints[k + 1]), 
                        new Vector2(inputPoints[k + 2], inputPoints[k + 3]));
                    line1.Normal = new Vector3(inputNormals[0], inputNormals[1], inputNormals[2]);
                    dxf.AddEntity(line1);
                }
            }
            else if (dxfType == (int)DXFTYPE.DXF_POLYLINE2D)
            {
                LwPolyline polyline1 = new LwPolyline();
                polyline1.Normal = new Vector3(inputNormals[0], inputNormals[1], inputNormals[2]);
                polyline1.IsClosed = closed;

                // Expects an even number of values, and each X,Y pair becomes one vertex.
                for (int k = 0; k < inputPoints.Count(); k += 2)
                {
                    polyline1.Vertexes.Add(new LwPolylineVertex(inputPoints[k], inputPoints[k + 1]));
                }
                dxf.AddEntity(polyline1);
            }

            //--DXF3D-----
            else if (dxfType == (int)DXFTYPE.DXF_SPLINE3D)
            {
                List<SplineVertex> pointsList = new List<SplineVertex>();
                // The bound Count - 2 stops before an incomplete triple, so 10 values give three
                // control points and the last value is ignored.
                for (int k = 0; k < inputPoints.Count() - 2; k += 3)
                {
                    pointsList.Add(new SplineVertex(inputPoints[k], inputPoints[k + 1], inputPoints[k + 2]));
                }

                Spline spline1 = new Spline(pointsList);
                spline1.Normal = new Vector3(inputNormals[0], inputNormals[1], inputNormals[2]);
                spline1.IsClosed = closed;
                dxf.AddEntity(spline1);
            }
            dxf.Save(fname);
        }
        /// <summary>
        /// Passes splinePoints for the spline type and inputPoints for the others to
        /// gtkDxf2DWriter, along with the same normals, closed flag and type.
        /// </summary>
        public static void gtkDxf3DWriter(string fname, double[] inputPoints, double[] splinePoints, double[] inputNormals, bool closed, int dxfType)
        {
            gtkDxf2DWriter(fname, dxfType == (int)DXFTYPE.DXF_SPLINE3D ? splinePoints : inputPoints, inputNormals, closed, dxfType);
        }


    }
}

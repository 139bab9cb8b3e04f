/*
 * Declares a texture-format enum and a key-type enum, and a nested solver that computes per-vertex
 * normals for an indexed triangle mesh. Each triangle's face normal is the cross product of its
 * two edges from the first vertex. The normal is scaled to unit length and added to the sums of
 * the triangle's three vertices, and a final pass rescales each sum. RecalculateNormals does the
 * cross product inline, while RecalculateNormalsSLOW calls Vn_triSLOW and uses Vector3.Normalize.
 * current_normale and longueur_inv are static and shared by all these methods, so a face normal
 * must be read before the next triangle is computed.
 */
using System;
using UnityEngine;

namespace cyveTra {
    public static partial class GtkMeshOSHAlgorithm {



        public enum enum_formatTexture {
            none,
            jpg,
            jpeg,
            png,
            bmp
        }



        public enum cle_enum { 
            None,
            Libre,
            Demo,
            Modele,
            Power,
            Flex,
            Power_fabOrder,
            Flex_fabOrder
        }//fin enum

        //  ------------------------------------->   mon osh algo
        public static partial class NormalSolver_osh5 {

            public static Vector3[] RecalculateNormals(Vector3[] vertices, int[] triangles) {
                int index_1, index_2, index_3;
                float normale1, normale2, normale3, normale4, normale5, normale6;
                Vector3[] normals = new Vector3[vertices.Length];
                // triangles is read three indices at a time, so its length must be a multiple of 3
                // and every index must be below vertices.Length.
                for (int item = 0; item < triangles.Length; item += 3) {
                    index_1 = triangles[item];                     //indice vertex1 triangle
                    index_2 = triangles[item + 1];                 //indice vertex2 triangle
                    index_3 = triangles[item + 2];                 //indice vertex3 triangle

                    // normale1 and normale2 are the y and z of edge v2-v1, normale3 and normale4
                    // are those of v3-v1, and normale6 and normale5 are the two x parts. The lines
                    // below form (v2-v1) × (v3-v1); for example, v1=(0,0,0), v2=(1,0,0) and
                    // v3=(0,1,0) give (0,0,1).
                    normale1 = vertices[index_2].y - vertices[index_1].y;
                    normale2 = vertices[index_2].z - vertices[index_1].z;
                    normale3 = vertices[index_3].y - vertices[index_1].y;
                    normale4 = vertices[index_3].z - vertices[index_1].z;

                    current_normale.x = normale1 * normale4 - normale2 * normale3;

                    normale5 = vertices[index_3].x - vertices[index_1].x;
                    normale6 = vertices[index_2].x - vertices[index_1].x;

                    current_normale.y = normale2 * normale5 - normale6 * normale4;
                    current_normale.z = normale6 * normale3 - normale1 * normale5;

                    // A zero-area triangle gets a factor of 0 and adds nothing. Scaling every face
                    // normal to unit length makes each triangle count equally, whatever its area.
                    longueur_inv = current_normale.magnitude > 0f ? 1 / current_normale.magnitude : 0f;

                    current_normale.x *= longueur_inv;
                    current_normale.y *= longueur_inv;
                    current_normale.z *= longueur_inv;

                    // A vertex shared by several triangles collects one unit normal from each of
                    // them.
                    normals[index_1].x += current_normale.x;
                    normals[index_1].y += current_normale.y;
                    normals[index_1].z += current_normale.z;

                    normals[index_2].x += current_normale.x;
                    normals[index_2].y += current_normale.y;
                    normals[index_2].z += current_normale.z;

                    normals[index_3].x += current_normale.x;
                    normals[index_3].y += current_normale.y;
                    normals[index_3].z += current_normale.z;
                }

                // Rescales each sum to unit length, giving the average direction of the
                // surrounding face normals.
                for (int item2 = 0; item2 < normals.Length; item2++) {
                    longueur_inv = 1 / normals[item2].magnitude;
                    normals[item2].x *= longueur_inv;
                    normals[item2].y *= longueur_inv;
                    normals[item2].z *= longueur_inv;
                }

                return normals;
            }//fin m






            /// <summary>
            /// Computes the same cross product and scaling as the inline loop, leaving the result
            /// in current_normale for the caller to read.
            /// </summary>
            public static void Vn_tri(Vector3 p1, Vector3 p2, Vector3 p3) {
                float absc1 = p2.y - p1.y;
                float orde1 = p2.z - p1.z;
                float absc2 = p3.y - p1.y;
                float orde2 = p3.z - p1.z;

                current_normale.x = absc1 * orde2 - orde1 * absc2;

                float absc3 = p3.x - p1.x;
                float absc4 = p2.x - p1.x;

                current_normale.y = orde1 * absc3 - absc4 * orde2;
                current_normale.z = absc4 * absc2 - absc1 * absc3;

                longueur_inv = 1 / current_normale.magnitude;

                current_normale.x *= longueur_inv;
                current_normale.y *= longueur_inv;
                current_normale.z *= longueur_inv;
            }

            public static Vector3[] RecalculateNormalsSLOW(Vector3[] vertices, int[] triangles) {
                System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
                chrono.Start();

                int index_1, index_2, index_3;

                Vector3[] normals = new Vector3[vertices.Length];
                for (int item = 0; item < triangles.Length; item += 3) {
                    index_1 = triangles[item];                     //indice vertex1 triangle
                    index_2 = triangles[item + 1];                 //indice vertex2 triangle
                    index_3 = triangles[item + 2];                 //indice vertex3 triangle

                    // Vn_triSLOW returns nothing; it writes the face normal into current_normale,
                    // which the lines below read.
                    Vn_triSLOW(vertices[index_1], vertices[index_2], vertices[index_3]);

                    normals[index_1].x += current_normale.x;
                    normals[index_1].y += current_normale.y;
                    normals[index_1].z += current_normale.z;

                    normals[index_2].x += current_normale.x;
                    normals[index_2].y += current_normale.y;
                    normals[index_2].z += current_normale.z;

                    normals[index_3].x += current_normale.x;
                    normals[index_3].y += current_normale.y;
                    normals[index_3].z += current_normale.z;
                }

                for (int item2 = 0; item2 < normals.Length; item2++) {
                    // Unity's Normalize sets a vector that is too short to normalize to zero.
                    normals[item2].Normalize();
                }

                return normals;
            }//fin m


            /// <summary>
            /// Uses Vector3.Normalize, so a zero-area triangle leaves current_normale as a zero
            /// vector rather than dividing by its length.
            /// </summary>
            public static void Vn_triSLOW(Vector3 p1, Vector3 p2, Vector3 p3) {
                float absc1 = p2.y - p1.y;
                float orde1 = p2.z - p1.z;
                float absc2 = p3.y - p1.y;
                float orde2 = p3.z - p1.z;

                current_normale.x = absc1 * orde2 - orde1 * absc2;

                float absc3 = p3.x - p1.x;
                float absc4 = p2.x - p1.x;

                current_normale.y = orde1 * absc3 - absc4 * orde2;
                current_normale.z = absc4 * absc2 - absc1 * absc3;

                current_normale.Normalize();
            }



        }//fin classe
        // <-------------------------------------


    }
}

/*
 * Collects vertex positions, UVs and triangle indices in parallel lists, then builds them into a
 * Unity mesh on a new child object. Add and AddSweep loft a stack of equal-length rings into a
 * tube and fan-cap both ends, while AddDisc fills a unit disc mapped through a caller's function.
 * AddFrontPatch reads depth from another PlushMesh through FrontDepth, so that mesh must already
 * hold its triangles. Mount does not clear the lists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaFen
{
    /// <summary>
    /// Accumulates ring-based and projected disc geometry and mounts it as a
    /// rendered mesh.
    /// </summary>
    internal sealed class PlushMesh
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<int> triangles = new List<int>();

        internal void Add(params Vector3[][] rings) => Add(rings, false);

        internal void AddSweep(Vector3[][] rings) => Add(rings, true);

        private void Add(Vector3[][] rings, bool swept)
        {
            int start = vertices.Count;
            int sides = rings[0].Length;
            // The first point of each ring is repeated at its end so the seam gets both u = 0 and
            // u = 1; a ring of 32 sides takes 33 slots per row.
            int stride = sides + 1;
            // The centroid of all ring points is what Triangle orients faces away from.
            var center = rings.SelectMany(ring => ring)
                              .Aggregate(Vector3.zero, (sum, p) => sum + p) / (rings.Length * sides);

            for (int row = 0; row < rings.Length; row++)
                for (int side = 0; side <= sides; side++)
                {
                    vertices.Add(rings[row][side % sides]);
                    uv.Add(new Vector2(side / (float)sides, row / (float)(rings.Length - 1)));
                    // From the second row and second column on, each vertex closes a quad whose
                    // opposite corner, s - stride - 1, sits one row and one column back.
                    if (row == 0 || side == 0) continue;
                    int s = start + row * stride + side;
                    if (swept)
                        triangles.AddRange(new[] { s - stride - 1, s, s - stride, s - stride - 1, s - 1, s });
                    else
                    {
                        Triangle(s - stride - 1, s - stride, s, center);
                        Triangle(s - stride - 1, s, s - 1, center);
                    }
                }

            // Both ends are fan-capped from the ring's first vertex with sides - 2 triangles each;
            // in a sweep the far cap is wound opposite the near one.
            int last = start + (rings.Length - 1) * stride;
            for (int w = 1; w < sides - 1; w++)
            {
                if (swept)
                    triangles.AddRange(new[] { start, start + w, start + w + 1, last, last + w + 1, last + w });
                else
                {
                    Triangle(start, start + w, start + w + 1, center);
                    Triangle(last, last + w, last + w + 1, center);
                }
            }
        }

        internal void AddFrontPatch(PlushMesh surface, Vector2 center, Vector2 radii,
                                    int sides = 40, int rows = 10) =>
            AddFrontPatch(surface, (x, y) => center + new Vector2(x * radii.x, y * radii.y),
                          0.0027f, 0.0023f, sides, rows);

        internal void AddFrontPatch(PlushMesh surface, Func<float, float, Vector2> shape,
                                    float clearance, float padding, int sides, int rows)
        {
            AddDisc((x, y) =>
            {
                var point = shape(x, y);
                // Clearance lifts the rim off the surface and padding adds a dome that falls to
                // zero at the rim; with the defaults the centre stands 0.005 in front of the
                // surface and the rim 0.0027.
                float depth = surface.FrontDepth(point) + clearance + padding * (1f - x * x - y * y);
                return new Vector3(point.x, point.y, depth);
            }, sides, rows);
        }

        internal void AddDisc(Func<float, float, Vector3> project, int sides, int rows)
        {
            int start = vertices.Count;
            // Vertex 0 is the centre and ring k holds sides points at radius k / rows; the seam is
            // not duplicated because next wraps by modulo.
            AddPoint(0f, 0f);
            for (int ring = 1; ring <= rows; ring++)
                for (int side = 0; side < sides; side++)
                {
                    float angle = 2f * Mathf.PI * side / sides;
                    float radius = ring / (float)rows;
                    AddPoint(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle));
                    int current = start + 1 + (ring - 1) * sides + side;
                    int next = start + 1 + (ring - 1) * sides + (side + 1) % sides;
                    // The first ring fans to the centre; outer rings pair each side with the same
                    // side on the ring inside, sides indices back.
                    if (ring == 1)
                        triangles.AddRange(new[] { start, current, next });
                    else
                        triangles.AddRange(new[] { current - sides, current, next, current - sides, next, next - sides });
                }

            void AddPoint(float x, float y)
            {
                vertices.Add(project(x, y));
                uv.Add(new Vector2(.5f + x * .5f, .5f + y * .5f));
            }
        }

        /// <summary>
        /// Runs a barycentric test of the point against the xy projection of every stored triangle,
        /// keeping the largest interpolated z. Faces with xy area at or below 1e-7, clockwise ones
        /// included, are skipped, and small tolerances let points on shared edges count. Throws if
        /// no triangle covers the point.
        /// </summary>
        internal float FrontDepth(Vector2 point)
        {
            float front = float.NegativeInfinity;
            for (int t = 0; t < triangles.Count; t += 3)
            {
                var origin = vertices[triangles[t]];
                var edgeA = vertices[triangles[t + 1]] - origin;
                var edgeB = vertices[triangles[t + 2]] - origin;
                float area = edgeA.x * edgeB.y - edgeA.y * edgeB.x;
                if (area <= 1e-07f) continue;
                float dx = point.x - origin.x;
                float dy = point.y - origin.y;
                float u = (dx * edgeB.y - dy * edgeB.x) / area;
                float v = (edgeA.x * dy - edgeA.y * dx) / area;
                if (u >= -1e-05f && v >= -1e-05f && u + v <= 1.00001f)
                    front = Mathf.Max(front, origin.z + edgeA.z * u + edgeB.z * v);
            }
            if (float.IsNegativeInfinity(front))
                throw new InvalidOperationException("Projected detail lies outside the mesh silhouette.");
            return front;
        }

        private void Triangle(int a, int b, int c, Vector3 center)
        {
            var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            // If the normal of a, b, c points towards the centroid, b and c are swapped so the
            // face turns outward.
            bool outward = Vector3.Dot(normal, vertices[a] - center) >= 0f;
            triangles.Add(a);
            triangles.Add(outward ? b : c);
            triangles.Add(outward ? c : b);
        }

        internal Mesh Mount(Transform model, string name, Material material)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            // The part takes the model's layer and keeps its local coordinates, so the stored
            // positions are relative to model.
            var part = new GameObject(name) { layer = model.gameObject.layer };
            part.transform.SetParent(model, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return mesh;
        }
    }
}

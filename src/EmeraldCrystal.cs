/*
 * Builds a faceted green crystal on a carved wooden stand entirely from code, so no mesh asset is
 * loaded. The stand and the stone are each described as stacks of eight-vertex rings. Each stack
 * is turned into flat-shaded triangles by Facets and placed as a separate child with its own
 * material. The same rings are handed to the hitboxes. The stone's faces are divided among three
 * lower and three upper materials by shade predicates, so neighbouring faces differ in colour. The
 * stand's wood grain is a texture generated in code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaFen
{
    internal static class EmeraldCrystal
    {
        internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
        {
            // Children inherit the parent's layer so they render and collide like the rest of the
            // object.
            var root = new GameObject("Emerald crystal with walnut stand") { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            var visual = root.transform;
            hitboxes.AttachTo(visual);
            var walnut = PlayerShell.Surface("Oiled walnut", Color.white, 0.22f);
            walnut.mainTexture = Walnut();
            // Three materials per tier; the predicates below take their modulus from these array
            // lengths, so adding a colour changes the pattern.
            var lower = new[] { Mineral("Emerald faces", 44, 133, 79), Mineral("Deep green faces", 29, 98, 62), Mineral("Soft jade faces", 82, 153, 86) };
            var upper = new[] { Mineral("Chartreuse faces", 165, 194, 73), Mineral("Leaf green faces", 120, 167, 60), Mineral("Pale green faces", 182, 209, 94) };
            var stand = new[]
            {
                BaseRing(0f, 0.262f, 0.219f),
                BaseRing(0.013f, 0.286f, 0.243f),
                BaseRing(0.033f, 0.283f, 0.240f),
                BaseRing(0.076f, 0.104f, 0.087f),
                BaseRing(0.077f, 0.080f, 0.071f),
                BaseRing(0.110f, 0.070f, 0.063f),
            };
            // No predicate is passed, so the stand gets every side face plus both a top and a
            // bottom cap.
            AddPart(visual, "Low beveled walnut base", walnut, prism => prism.Rings(stand));
            // The stand gives two hitbox stacks that share stand[3] at height 0.076: the wide
            // plinth below it and the narrow neck above it.
            hitboxes.Rings(new[] {stand[0], stand[1], stand[2], stand[3]});
            hitboxes.Rings(new[] {stand[3], stand[4], stand[5]});
            // The stone starts at 0.108, just under the top of the neck, widens to its maximum
            // around 0.47–0.52, then narrows to a small tip at 0.935.
            var stone = new[]
            {
                StoneRing(0.108f, 0.070f, 0.064f),
                StoneRing(0.467f, 0.228f, 0.185f),
                StoneRing(0.515f, 0.221f, 0.179f),
                StoneRing(0.901f, 0.048f, 0.041f),
                StoneRing(0.935f, 0.022f, 0.020f),
            };
            hitboxes.Rings(stone);
            for (int level = 0; level < lower.Length; level++)
            {
                // Copied because a C# for-loop variable is shared by every closure made in the
                // loop; each predicate must keep its own index.
                int palette = level;
                // Bands 0 and 1 (up to the widest ring) use the lower colours, shifted one step
                // per band so colours run diagonally: face 0 is palette 0 in band 0 and palette 1
                // in band 1. The top cap asks for band 4, which fails band < 2, so no lower part
                // gets a cap.
                AddPart(visual, "Lower mineral facets " + level, lower[level], prism => prism.Rings(stone, (band, face) => band < 2 && (face + band) % lower.Length == palette));
                // Side bands 2 and 3 colour by face % 3, so colours form vertical columns. The
                // band-4 shift only affects the top-cap query shade(4, 0), which gives (0+1)%3 =
                // 1, so only palette 1 draws the tip cap.
                AddPart(visual, "Upper mineral facets " + level, upper[level], prism => prism.Rings(stone, (band, face) => band >= 2 && (face + (band == stone.Length - 1 ? 1 : 0)) % upper.Length == palette));
            }
            return visual;
        }

        private static Material Mineral(string name, byte red, byte green, byte blue)
        {
            return PlayerShell.Surface(name, new Color32(red, green, blue, 255), 0.35f);
        }

        /// <summary>
        /// Each sine takes whole multiples of the row and column angles, and each angle covers a
        /// full 2π across the texture. The grain therefore repeats seamlessly with Repeat wrapping.
        /// The three terms add to at most ±1, so red stays within 80–136 and never leaves the byte
        /// range.
        /// </summary>
        private static Texture2D Walnut()
        {
            const int size = 128;
            var pixels = new Color32[size * size];
            for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
            {
                float columnAngle = column / (float)size * 2f * Mathf.PI, rowAngle = row / (float)size * 2f * Mathf.PI;
                float veins = Mathf.Sin(rowAngle * 22f + Mathf.Sin(columnAngle * 2f) * 0.72f + Mathf.Sin(rowAngle * 5f + columnAngle) * 0.9f) * 0.55f
                              + Mathf.Sin(rowAngle * 47f + columnAngle * 2f) * 0.19f + Mathf.Sin(rowAngle * 6f + Mathf.Cos(columnAngle) * 1.6f) * 0.26f;
                pixels[row * size + column] = new Color32((byte)(108 + veins * 28), (byte)(62 + veins * 22), (byte)(35 + veins * 16), 255);
            }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Walnut grain", wrapMode = TextureWrapMode.Repeat };
            texture.SetPixels32(pixels);
            // Builds mipmaps, then makes the texture non-readable, which frees its CPU-side copy.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Every triangle gets its own three vertices, none shared, so RecalculateNormals gives
        /// each facet a flat normal and hard edges.
        /// </summary>
        private sealed class Facets
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();

            internal void Rings(Vector3[][] rings, Func<int, int, bool> shade = null)
            {
                // Every ring must have as many vertices as rings[0]; faces connect vertex i to
                // i+1, wrapping from the last back to 0.
                int radial = rings[0].Length;
                for (int level = 0; level < rings.Length - 1; level++)
                    for (int face = 0; face < radial; face++)
                    {
                        if (shade != null && !shade(level, face)) continue;
                        int nextFace = (face + 1) % radial;
                        // Each quad between a ring and the one above it is split into two
                        // triangles with the same winding.
                        Face(rings[level][face], rings[level + 1][face], rings[level + 1][nextFace]);
                        Face(rings[level][face], rings[level + 1][nextFace], rings[level][nextFace]);
                    }
                int top = rings.Length - 1;
                // The top cap is a fan from vertex 0, wound opposite to the bottom fan so both
                // face outward. A predicate decides it through shade(top, 0).
                if (shade == null || shade(top, 0))
                    for (int face = 1; face < radial - 1; face++)
                        Face(rings[top][0], rings[top][face + 1], rings[top][face]);
                // Only unfiltered stacks get a bottom cap; the stone sits on the stand and gets
                // none.
                if (shade == null)
                    for (int face = 1; face < radial - 1; face++)
                        Face(rings[0][0], rings[0][face], rings[0][face + 1]);
            }

            private void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                var normal = Vector3.Cross(b - a, c - a);
                // UVs are projected per face. Mostly horizontal faces map x,z; side faces map z or
                // x (whichever axis the normal points less along) against y stretched by 2.2, and
                // everything is scaled by 1.7.
                bool horizontal = Mathf.Abs(normal.y) >= Mathf.Max(Mathf.Abs(normal.x), Mathf.Abs(normal.z));
                bool xDominant = Mathf.Abs(normal.x) > Mathf.Abs(normal.z);
                foreach (var point in new[] {a, b, c})
                    uv.Add((horizontal ? new Vector2(point.x, point.z) : new Vector2(xDominant ? point.z : point.x, point.y * 2.2f)) * 1.7f);
            }

            internal Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                // Because vertices are never shared, the index list is just 0, 1, 2, … in order.
                var indices = new int[vertices.Count];
                for (int index = 0; index < indices.Length; index++) indices[index] = index;
                mesh.SetTriangles(indices, 0);
                mesh.SetUVs(0, uv);
                mesh.RecalculateNormals();
                return mesh;
            }
        }

        private static void AddPart(Transform parent, string name, Material material, Action<Facets> build)
        {
            var facets = new Facets();
            build(facets);
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = facets.Mesh(name);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// An octagon made by cutting the corners off an x-by-z rectangle at 0.770 of each
        /// half-size. Example: for x=0.262, z=0.219, the first vertex is (0.262, y, 0.169).
        /// </summary>
        private static Vector3[] BaseRing(float y, float x, float z)
        {
            var corners = new[]
            {
                new Vector2(x, z * 0.770f), new Vector2(x * 0.770f, z), new Vector2(-x * 0.770f, z), new Vector2(-x, z * 0.770f),
                new Vector2(-x, -z * 0.770f), new Vector2(-x * 0.770f, -z), new Vector2(x * 0.770f, -z), new Vector2(x, -z * 0.770f),
            };
            return Array.ConvertAll(corners, point => new Vector3(point.x, y, point.y));
        }

        private static Vector3[] StoneRing(float y, float width, float depth)
        {
            var ring = new Vector3[8];
            for (int face = 0; face < ring.Length; face++)
            {
                // Vertices sit on an ellipse 45° apart, starting at 22.5°, so flat faces rather
                // than points lie across the x and z axes.
                float angle = (face + 0.5f) * 45f * Mathf.Deg2Rad;
                ring[face] = new Vector3(Mathf.Cos(angle) * width, y, Mathf.Sin(angle) * depth);
            }
            return ring;
        }
    }
}

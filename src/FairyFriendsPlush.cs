/*
 * Builds textured plush-toy visuals from an embedded mesh and three 512×512 atlases, parents them
 * under a given transform, and fills a ValuableHitboxes with prisms cut from horizontal slabs of
 * the mesh. BuildSalem selects a long-body variant that is reshaped first. Every vertex goes
 * through Bend, which reads surface depth from the unbent mesh, and its normal is carried along
 * through the bend's numerical Jacobian. A flank region is then smoothed. That variant also gets
 * emission, loses specular highlights and reflections, and gains a swept tube tail fitted against
 * the reshaped surface.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValsaFen
{
    internal static class FairyFriendsPlush
    {
        internal const string SalemPrefabName = "Valuable Tears of Obesity by Salem (STW)";

        /// <summary>
        /// Fixes the asset pair to cozy/cozy-cat and turns on the long-body path: reshaping, extra
        /// material settings, hitboxes sliced along z, and the tail.
        /// </summary>
        internal static Transform BuildSalem(Transform parent, ValuableHitboxes hitboxes) => BuildVisual(parent, hitboxes, "cozy", "cozy-cat", true);

        internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes, string collection, string id) => BuildVisual(parent, hitboxes, collection, id, false);

        private static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes, string collection, string id, bool longBody)
        {
            // For example, "cozy" and "cozy-cat" give "cozy.cozy-cat.mesh" and
            // "cozy.cozy-cat-albedo.png".
            var code = collection + '.' + id;
            var (mesh, vertices, triangles) = ImportedMesh.Read("Fairy Friends " + id, code + ".mesh");
            // ShapeSalem overwrites this vertices array in place, so the hitboxes and the tail
            // below are built from the reshaped positions.
            if (longBody) ShapeSalem(mesh, vertices, triangles);
            // Tangents are recomputed only after reshaping because they depend on the final
            // positions and normals that the normal map relies on.
            mesh.RecalculateTangents();
            var material = PlayerShell.Surface("Fairy Friends plush " + id, Color.white, 0.28f);
            var albedo = Atlas(code + "-albedo.png", false, longBody);
            material.mainTexture = albedo;
            // The normal and surface maps are loaded as linear because they hold data rather than
            // colours.
            material.SetTexture("_BumpMap", Atlas(code + "-normal.png", true, longBody));
            material.SetFloat("_BumpScale", 0.48f);
            material.EnableKeyword("_NORMALMAP");
            material.SetTexture("_MetallicGlossMap", Atlas(code + "-surface.png", true, longBody));
            material.SetFloat("_GlossMapScale", 1f);
            material.EnableKeyword("_METALLICGLOSSMAP");
            if (longBody)
            {
                // The albedo doubles as the emission map at 0.32 white, so the texture shows
                // partly independent of scene lighting.
                material.SetTexture("_EmissionMap", albedo);
                material.SetColor("_EmissionColor", Color.white * 0.32f);
                material.EnableKeyword("_EMISSION");
                material.SetFloat("_SpecularHighlights", 0f);
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                material.SetFloat("_GlossyReflections", 0f);
                material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            }
            // The child takes the parent's layer, and SetParent with false keeps its local
            // transform at identity under the parent.
            var attach = new GameObject(mesh.name) { layer = parent.gameObject.layer };
            attach.transform.SetParent(parent, false);
            attach.AddComponent<MeshFilter>().sharedMesh = mesh;
            attach.AddComponent<MeshRenderer>().sharedMaterial = material;
            hitboxes.AttachTo(attach.transform);
            // The new child is attached before any prisms are added; only the blue-rabbit id
            // splits its top slab into two halves.
            AddHitboxes(hitboxes, vertices, triangles, id == "blue-rabbit", longBody);
            if (longBody) AddSalemTail(attach.transform, hitboxes, vertices, triangles, material);
            return attach.transform;
        }

        private static void ShapeSalem(Mesh mesh, Vector3[] positions, int[] indices)
        {
            // Every Bend call reads this untouched copy, including the finite-difference samples,
            // so vertices already overwritten never feed back into later ones.
            var original = (Vector3[])positions.Clone();
            var normals = mesh.normals;
            for (var i = 0; i < positions.Length; i++)
            {
                var p = positions[i];
                var dx = new Vector3(0.001f, 0, 0);
                var dy = new Vector3(0, 0.001f, 0);
                var dz = new Vector3(0, 0, 0.001f);
                // Central differences with a 0.001 step give the Jacobian's columns scaled by
                // 0.002; that scale disappears when the normal is normalized.
                var tx = Bend(p + dx, original, indices) - Bend(p - dx, original, indices);
                var ty = Bend(p + dy, original, indices) - Bend(p - dy, original, indices);
                var tz = Bend(p + dz, original, indices) - Bend(p - dz, original, indices);
                positions[i] = Bend(p, original, indices);
                var n = normals[i];
                // A normal maps by the cofactor matrix of the Jacobian, which is proportional to
                // its inverse transpose, so normals stay perpendicular to the bent surface.
                normals[i] = (Vector3.Cross(ty, tz) * n.x + Vector3.Cross(tz, tx) * n.y + Vector3.Cross(tx, ty) * n.z).normalized;
            }
            SmoothSalemFlank(original, positions, normals, indices);
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.RecalculateBounds();
        }

        private static void SmoothSalemFlank(Vector3[] original, Vector3[] vertices, Vector3[] normals, int[] indices)
        {
            // Vertices are welded by exact original position, so seam duplicates get one weight
            // and one smoothed position and the seams stay closed.
            var merged = new System.Collections.Generic.Dictionary<Vector3, int>();
            var positions = new System.Collections.Generic.List<Vector3>();
            var weights = new System.Collections.Generic.List<float>();
            var map = new int[original.Length];
            for (var i = 0; i < original.Length; i++)
            {
                var key = original[i];
                if (!merged.TryGetValue(key, out var link))
                {
                    link = positions.Count;
                    merged.Add(key, link);
                    positions.Add(vertices[i]);
                    // Weight is 1 for x ≥ 0.55, y between 0.38 and 0.64, and z ≤ 0.02, and fades
                    // to 0 across each ramp; x = 0.435 alone gives 0.5.
                    var u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.32f, 0.55f, key.x));
                    var head = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.21f, 0.38f, key.y));
                    var tail = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.81f, 0.64f, key.y));
                    var side = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.14f, 0.02f, key.z));
                    weights.Add(u * head * tail * side);
                }
                map[i] = link;
            }
            // Adjacency comes from triangle edges between welded indices, and the hash sets drop
            // edges that are listed twice.
            var neighbours = Enumerable.Range(0, positions.Count).Select(_ => new System.Collections.Generic.HashSet<int>()).ToArray();
            for (var i = 0; i < indices.Length; i += 3)
                for (var a = 0; a < 3; a++)
                {
                    var from = map[indices[i + a]];
                    var to = map[indices[i + (a + 1) % 3]];
                    neighbours[from].Add(to);
                    neighbours[to].Add(from);
                }
            var smoothed = positions.ToArray();
            var next = new Vector3[smoothed.Length];
            // Four Jacobi-style passes read only the previous pass's buffer and then swap, so
            // after the loop smoothed holds the latest result.
            for (var pass = 0; pass < 4; pass++)
            {
                for (var i = 0; i < smoothed.Length; i++)
                {
                    next[i] = smoothed[i];
                    if (weights[i] <= 0 || neighbours[i].Count == 0) continue;
                    var average = Vector3.zero;
                    foreach (var link in neighbours[i]) average += smoothed[link];
                    // Each pass moves a vertex at most 49% of the way to its neighbours' average;
                    // zero-weight or isolated vertices stay put and anchor the region.
                    next[i] = Vector3.Lerp(smoothed[i], average / neighbours[i].Count, weights[i] * 0.49f);
                }
                (smoothed, next) = (next, smoothed);
            }
            var sum = new Vector3[smoothed.Length];
            for (var i = 0; i < indices.Length; i += 3)
            {
                var a = map[indices[i]];
                var b = map[indices[i + 1]];
                var c = map[indices[i + 2]];
                // The unnormalized cross product weights each face by its area when the welded
                // vertex normals are summed.
                var face = Vector3.Cross(smoothed[b] - smoothed[a], smoothed[c] - smoothed[a]);
                sum[a] += face;
                sum[b] += face;
                sum[c] += face;
            }
            for (var i = 0; i < vertices.Length; i++)
            {
                var link = map[i];
                vertices[i] = smoothed[link];
                var up = sum[link].normalized;
                // A normal is blended toward the recomputed one by its weight only when both face
                // the same hemisphere, which avoids flipping where winding disagrees.
                if (Vector3.Dot(up, normals[i]) > 0) normals[i] = Vector3.Lerp(normals[i], up, weights[link]).normalized;
            }
        }

        private static Vector3 Bend(Vector3 p, Vector3[] vertices, int[] indices)
        {
            // Points with z ≤ 0.14 are progressively pushed down, reaching the full 0.38 drop at z
            // ≤ −0.47; z = −0.47 ends at −0.85.
            var underside = Mathf.InverseLerp(0.14f, -0.47f, p.z);
            // Narrowing applies on the near-z region (z ≤ 0.18) for y between 0.12 and 0.91, at
            // full strength for z ≤ 0.035 and y between 0.3 and 0.72.
            var body = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 0.035f, p.z)) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.3f, p.y)) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.91f, 0.72f, p.y));
            var half = p.x;
            if (body > 0 && half > 0.2f)
            {
                // The span holds the lowest and highest x of the unbent surface along the line at
                // this y and z.
                var span = SurfaceSpan(vertices, indices, p.y, p.z, true);
                if (span.x < -0.2f && span.y > 0.22f)
                {
                    // This ratio makes the far positive-x point land at 96% of the negative-x
                    // extent. For example, span (−0.5, 0.7) gives 0.56, so x = 0.6 becomes 0.424
                    // and x = 0.7 becomes 0.48.
                    var lateral = Mathf.Clamp((-span.x * 0.96f - 0.2f) / (span.y - 0.2f), 0.52f, 1f);
                    half = Mathf.Lerp(half, 0.2f + (half - 0.2f) * lateral, body);
                }
            }
            // Every point, on both sides, is narrowed by 12% after the one-sided correction.
            half *= 0.88f;

            // A rounder, gently tapered rear rib.
            if (half > 0.22f && p.y >= 0.27f && p.y <= 0.8f)
            {
                var distance = p.y - 0.28f;
                // The rib limit is a parabola in y: 0.602 at y = 0.28, falling to about 0.433 at y
                // = 0.6.
                var rib = 0.602f - 1.65f * distance * distance;
                // Cushion reaches 1 when half sits on the rib and fades to 0 at 0.038 away, so the
                // clamp corner is softened by at most 0.0095.
                var cushion = Mathf.Max(0f, 0.038f - Mathf.Abs(half - rib)) / 0.038f;
                var rounded = Mathf.Min(half, rib) - cushion * cushion * 0.038f * 0.25f;
                var rounding = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.27f, 0.37f, p.y)) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 0.75f, p.y));
                half = Mathf.Lerp(half, rounded, 0.96f * rounding);
            }
            return new Vector3(half, p.y, p.z - 0.38f * Mathf.SmoothStep(0f, 1f, underside));
        }

        /// <summary>
        /// Casts a ray through (u, v) in the projected plane and returns the minimum and maximum
        /// depth over every triangle it passes through. If no triangle is hit it returns (+∞, −∞),
        /// which fails both span tests in Bend.
        /// </summary>
        private static Vector2 SurfaceSpan(Vector3[] vertices, int[] indices, float u, float v, bool alongX)
        {
            var low = float.PositiveInfinity;
            var high = float.NegativeInfinity;
            for (var i = 0; i < indices.Length; i += 3)
            {
                var a = Project(vertices[indices[i]], alongX);
                var ab = Project(vertices[indices[i + 1]], alongX) - a;
                var ac = Project(vertices[indices[i + 2]], alongX) - a;
                var determinant = ab.x * ac.y - ab.y * ac.x;
                // Triangles seen edge-on in the projection have a near-zero determinant and are
                // skipped before dividing.
                if (Mathf.Abs(determinant) < 0.000001f) continue;
                var b = ((u - a.x) * ac.y - (v - a.y) * ac.x) / determinant;
                var c = (ab.x * (v - a.y) - ab.y * (u - a.x)) / determinant;
                // The barycentric test allows a 0.00001 tolerance so points on shared edges still
                // count.
                if (b < -0.00001f || c < -0.00001f || b + c > 1.00001f) continue;
                var depth = a.z + b * ab.z + c * ac.z;
                low = Mathf.Min(low, depth);
                high = Mathf.Max(high, depth);
            }
            return new Vector2(low, high);
        }

        /// <summary>
        /// With alongX the plane coordinates are (y, z) and depth is x; otherwise the plane is (x,
        /// y) and depth is z.
        /// </summary>
        private static Vector3 Project(Vector3 p, bool alongX) => alongX ? new Vector3(p.y, p.z, p.x) : p;

        private static void AddSalemTail(Transform model, ValuableHitboxes hitboxes, Vector3[] vertices, int[] indices, Material fabric)
        {
            // Each entry gives x, y, radius and a factor. The ring centre sits at the lowest
            // surface z at (x, y), minus radius times the factor. The first ring, for example,
            // sits 0.8 × 0.068 = 0.0544 above the lowest surface z.
            var profile = Array.ConvertAll(new[] { (-0.22f, 0.29f, 0.068f, -0.8f), (-0.13f, 0.23f, 0.074f, 0.12f), (-0.02f, 0.21f, 0.068f, 0.27f), (0.1f, 0.24f, 0.063f, 0.29f), (0.2f, 0.3f, 0.053f, 0.23f), (0.24f, 0.38f, 0.039f, 0.17f), (0.21f, 0.44f, 0.022f, 0.14f), (0.17f, 0.45f, 0.009f, -0.1f) },
                p => (new Vector3(p.Item1, p.Item2, SurfaceSpan(vertices, indices, p.Item1, p.Item2, false).x - p.Item3 * p.Item4), p.Item3));
            var sweep = new PlushMesh();
            var rings = Enumerable.Range(0, profile.Length).Select(i =>
            {
                var (point, radius) = profile[i];
                // The sweep direction is a central difference of neighbouring centres, one-sided
                // at the two ends.
                var direction = (profile[Mathf.Min(profile.Length - 1, i + 1)].Item1 - profile[Mathf.Max(0, i - 1)].Item1).normalized;
                // The ring frame is built around world up, so the path must never run parallel to
                // the y axis.
                var across = Vector3.Cross(Vector3.up, direction).normalized;
                var up = Vector3.Cross(direction, across);
                return Enumerable.Range(0, 14).Select(j =>
                {
                    var angle = 2 * Mathf.PI * j / 14f;
                    return point + radius * (across * Mathf.Cos(angle) - up * Mathf.Sin(angle));
                }).ToArray();
            }).ToArray();
            sweep.AddSweep(rings);
            var mesh = sweep.Mount(model, "Salem stuffed rear tail", fabric);
            var atlasOrigin = new Vector2(270, 38) / 512f;
            // The tail UVs are squeezed into a 10-pixel square at pixel (270, 38) of the 512
            // atlas; uv (1, 1) maps to (280, 48)/512.
            mesh.uv = Array.ConvertAll(mesh.uv, uv => atlasOrigin + uv * (10f / 512f));
            mesh.RecalculateTangents();
            hitboxes.Tube(rings.SelectMany(ring => ring).ToArray(), 14, 2);
        }

        private static Texture2D Atlas(string name, bool linear, bool ignoreMipmapLimit)
        {
            var texture = PlayerShell.EmbeddedTexture(name, linear, ignoreMipmapLimit);
            // The tail's UV remapping divides by 512, so any other atlas size is rejected here.
            if (texture.width != 512 || texture.height != 512) throw new InvalidOperationException("Expected a 512×512 Fairy Friends atlas: " + name);
            texture.anisoLevel = 8;
            texture.filterMode = FilterMode.Trilinear;
            return texture;
        }

        internal static void AddHitboxes(ValuableHitboxes hitboxes, Vector3[] vertices, int[] triangles, bool splitEars, bool alongLength)
        {
            // These eight cut levels give seven slabs. Upright toys use them directly as y values,
            // while the long body rescales them across its z range.
            var heights = new[] { 0f, 0.067f, 0.23f, 0.39f, 0.55f, 0.71f, 0.86f, 1 };
            if (alongLength)
            {
                var first = vertices.Min(p => p.z);
                var last = vertices.Max(p => p.z);
                heights = Array.ConvertAll(heights, t => Mathf.Lerp(first, last, t));
                // The last level is set exactly to the maximum so rounding in Lerp cannot leave
                // the extreme vertices out of the top slab.
                heights[heights.Length - 1] = last;
            }
            for (var s = 1; s < heights.Length; s++)
            {
                var slabStart = heights[s - 1];
                var slabEnd = heights[s];
                var cut = new System.Collections.Generic.List<Vector3>();
                float Height(Vector3 p) => alongLength ? p.z : p.y;
                // Each slab's point set takes the vertices inside its inclusive range, plus every
                // edge crossing of its two bounding planes.
                foreach (var p in vertices) if (Height(p) >= slabStart && Height(p) <= slabEnd) cut.Add(p);
                for (var i = 0; i < triangles.Length; i += 3)
                    for (var a = 0; a < 3; a++)
                    {
                        var p = vertices[triangles[i + a]];
                        var q = vertices[triangles[i + (a + 1) % 3]];
                        void Cut(float height)
                        {
                            var hp = Height(p);
                            var hq = Height(q);
                            // Only edges with endpoints on opposite sides of the plane pass, which
                            // also keeps the division below from being zero.
                            if (hp < height == hq < height) return;
                            var cutPoint = Vector3.Lerp(p, q, (height - hp) / (hq - hp));
                            // The crossing is pinned exactly onto the plane so that neighbouring
                            // slabs share identical boundary points.
                            if (alongLength) cutPoint.z = height;
                            else cutPoint.y = height;
                            cut.Add(cutPoint);
                        }
                        Cut(slabStart);
                        Cut(slabEnd);
                    }
                // When splitEars is set, the top slab becomes two prisms split at x = 0.
                if (splitEars && s == heights.Length - 1)
                {
                    hitboxes.Prism(cut.Where(p => p.x < 0), true);
                    hitboxes.Prism(cut.Where(p => p.x >= 0), true);
                }
                else hitboxes.Prism(cut, !alongLength);
            }
        }

        /// <summary>
        /// Each entry pairs a collection and id, as taken by BuildVisual, with a prefab name and a
        /// bottom value, which is 0.52 for every entry here.
        /// </summary>
        internal static readonly (string collection, string id, string prefab, float bottom)[] Toys =
        {
            ("fairy-friends", "glasses", "Valuable Charo 2", 0.52f), ("fairy-friends", "pigtails", "Valuable Charo 3", 0.52f),
            ("fairy-friends", "blonde", "Valuable Charo 4", 0.52f), ("fairy-friends", "crimson", "Valuable Charo 5", 0.52f),
            ("fairy-friends", "green-sprite", "Valuable Charo 13", 0.52f), ("fairy-friends", "orange", "Valuable Charo 12", 0.52f),
            ("whimsical", "blue-rabbit", "Valuable Kikinox", 0.52f), ("whimsical", "auburn-fairy", "Valuable Charo 6", 0.52f),
            ("whimsical", "flower-fairy", "Valuable Charo 7", 0.52f), ("whimsical", "blonde-fairy", "Valuable Charo 8", 0.52f),
            ("cozy", "pigtails-fairy", "Valuable Charo 9", 0.52f), ("cozy", "pink-fairy", "Valuable Charo 10", 0.52f),
            ("cozy", "flame-fairy", "Valuable Charo 11", 0.52f),
        };
    }
}

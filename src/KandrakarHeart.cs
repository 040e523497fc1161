/*
 * Builds a procedural mesh of an octagonal jewelry box with a hinged, upright lid, a velvet
 * cushion, a gem, a pendant and a chain, and returns its root transform. Geometry is pushed as
 * loose triangles into one Surface accumulator per material, and each accumulator then becomes a
 * child mesh object with its own material. Octagon outlines are lifted into 3D with Flat for the
 * box and Ring for the lid, and joined with Band and Cap. Tubes, loops and ellipsoids add the
 * trim. The optional hitbox helper receives matching outline rings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaFen
{
    internal static class KandrakarHeart
    {
        /// <summary>
        /// Box dimensions in local units; Cut is the chamfer taken off each octagon corner, and Rim
        /// is the height of the box's top edge.
        /// </summary>
        private const float Width = 0.29f, Depth = 0.246f, Cut = 0.024f, Rim = 0.052f, LidLength = 0.238f;
        /// <summary>
        /// Lid pivot line, above the back of the box; the lid frame in Ring and the lid scrolls are
        /// measured from here.
        /// </summary>
        private static readonly Vector3 Hinge = new Vector3(0f, 0.043f, 0.115f);
        /// <summary>
        /// Orthonormal lid frame tilted back 15 degrees (0.966 and 0.259 are cos and sin of 15°):
        /// LidUp runs up the lid, LidFace points out of its front.
        /// </summary>
        private static readonly Vector3 LidUp = new Vector3(0f, 0.966f, 0.259f), LidFace = new Vector3(0f, 0.259f, -0.966f);
        /// <summary>
        /// Gem centre; the cushion dip, pendant, chain and stone hitbox rings are all placed
        /// relative to it.
        /// </summary>
        private static readonly Vector3 Jewel = new Vector3(-0.018f, 0.067f, -0.011f);

        /// <summary>
        /// Builds every part into its Surface in turn, and creates the mesh objects only at the
        /// end, so the calls between may run in any order. hitboxes may be null, in which case only
        /// the visual is built.
        /// </summary>
        internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
        {
            GameObject root = new GameObject("Heart of Kandrakar jewelry box") { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            hitboxes?.AttachTo(root.transform);
            // Each Surface becomes one child mesh and material when Add is called below, so a
            // part's material is chosen by the accumulator it is drawn into.
            Surface lacquer = new Surface(), metal = new Surface(), silver = new Surface(), velvet = new Surface(), gem = new Surface();
            Vector2[] wall = Octagon(Width, Depth, Cut);
            // Base profile from bottom to top: foot at height 0, felt rim at 0.005, box wall to
            // 0.048, silver groove at Rim (0.052), then the liner steps inward and the velvet
            // lining drops to 0.027.
            Vector3[] foot = Map(Octagon(0.28f, 0.236f, 0.021f), p => Flat(p, 0f)), feltRim = Map(wall, p => Flat(p, 0.005f)),
                box = Map(wall, p => Flat(p, 0.048f)),
                groove = Map(Octagon(0.283f, 0.239f, Cut), p => Flat(p, Rim)), grooveInner = Map(Octagon(0.278f, 0.234f, Cut), p => Flat(p, Rim)),
                liner = Map(Octagon(0.265f, 0.221f, Cut), p => Flat(p, Rim)), liningEdge = Map(Octagon(0.26f, 0.216f, Cut), p => Flat(p, 0.027f));
            // Vector3.zero lets Band orient each wall quad from its own winding; with the
            // counterclockwise outlines, a front edge running along +x rising along +y gives -(x ×
            // y) = -z, which points outward.
            lacquer.Cap(foot, -Vector3.up); lacquer.Band(foot, feltRim, Vector3.zero); lacquer.Band(feltRim, box, Vector3.zero);
            silver.Band(box, groove, Vector3.up); silver.Band(groove, grooveInner, Vector3.up);
            lacquer.Band(grooveInner, liner, Vector3.up); velvet.Band(liner, liningEdge, Vector3.zero); velvet.Cap(liningEdge, Vector3.up);
            // The hitbox rings follow the same outer profile as the visual base.
            hitboxes?.Rings(foot, feltRim, box, groove);

            // The lid uses 2D outlines in the lid plane; LidLength matches the 0.119 offset in
            // Ring, so the outline's back edge sits on the hinge line.
            Vector2[] lidWall = Octagon(0.288f, LidLength, Cut), lidGroove = Octagon(0.278f, 0.228f, Cut), lidLiner = Octagon(0.262f, 0.212f, Cut);
            // Negative depths lie behind the lid's inner face (opposite LidFace): -0.02 is the
            // outer shell, -0.004 the inner edge of the wall, and -0.007 the lining.
            Vector3[] lidEdge = Ring(lidGroove, -0.02f), lidWallOuter = Ring(lidWall, -0.016f), lidWallInner = Ring(lidWall, -0.004f),
                innerGroove = Ring(lidGroove, 0f), flatLiner = Ring(lidLiner, 0f), liningRing = Ring(lidLiner, -0.007f);
            lacquer.Cap(lidEdge, -LidFace); lacquer.Band(lidEdge, lidWallOuter, -LidFace);
            lacquer.Band(lidWallOuter, lidWallInner, Vector3.zero); silver.Band(lidWallInner, innerGroove, LidFace);
            lacquer.Band(innerGroove, flatLiner, LidFace); velvet.Band(flatLiner, liningRing, Vector3.zero); velvet.Cap(liningRing, LidFace);
            // The lid's outer profile gets its own set of hitbox rings.
            hitboxes?.Rings(lidEdge, lidWallOuter, lidWallInner, innerGroove);
            for (int side = -1; side <= 1; side += 2)
            {
                // Two silver hinge barrels, each 0.028 long: side -1 spans x from -0.096 to -0.068
                // and side +1 spans 0.068 to 0.096, centred at ±0.082.
                Vector3 a = Hinge + Vector3.right * (side * 0.082f - 0.014f), b = a + Vector3.right * 0.028f;
                silver.Tube(new[] { a, b }, _ => 0.006f, Vector3.up, 10, 1f);
            }
            Cushion(velvet);
            // Front scrolls sit at z -0.12315, just 0.00015 outside the box's front wall at
            // -Depth/2.
            Scrolls(silver, p => new Vector3(p.x, 0.026f + p.y, -0.12315f), Vector3.forward);
            // Lid scrolls use the lid frame, stretch the design 1.9 times along LidUp, and sit
            // 0.00015 outside the lid shell at depth -0.02.
            Scrolls(silver, p => Hinge + Vector3.right * p.x + LidUp * (0.121f + p.y * 1.9f) - LidFace * 0.02015f, LidFace);
            gem.Ellipsoid(Jewel, Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.052f, 0.027f, 0.051f), 32, 16);
            // The stone outline is about 0.103 by 0.101, close to the gem ellipsoid's diameters of
            // 0.104 and 0.102.
            Vector3[] stoneOutline = Map(Octagon(0.103f, 0.101f, 0.026f), p => Flat(p, 0f) + Jewel);
            // Three stacked rings, narrowed to 0.47 at ±0.026, approximate the gem's ellipsoid
            // (vertical radius 0.027) for the hitboxes.
            hitboxes?.Rings(StoneRing(stoneOutline, -0.026f, 0.47f), StoneRing(stoneOutline, 0f, 1f), StoneRing(stoneOutline, 0.026f, 0.47f));
            Pendant(metal); Chain(metal);

            lacquer.Add(root.transform, "Midnight blue lacquer", new Color32(36, 43, 77, 255), 0.65f);
            silver.Add(root.transform, "Silver trim and filigree", new Color32(168, 159, 170, 255), 0.64f, 0.61f);
            // Velvet uses a white tint so that the generated texture alone supplies its wine
            // colour.
            velvet.Add(root.transform, "Wine-red velvet", Color.white, 0.23f, 0f, default, VelvetTexture());
            metal.Add(root.transform, "Polished silver pendant and chain", new Color32(200, 211, 228, 255), 0.84f, 0.72f);
            // The gem gets emission, and Add reuses the quartz texture as its emission map.
            gem.Add(root.transform, "Luminous raspberry quartz", new Color32(235, 23, 121, 255), 0.88f,
                0f, new Color(.69f, .012f, .16f), QuartzTexture());
            return root.transform;
        }

        /// <summary>
        /// Returns a width × depth rectangle centred on the origin with each corner chamfered by
        /// cut, as 8 points listed counterclockwise starting on the -y edge; Cushion and Band rely
        /// on this order.
        /// </summary>
        private static Vector2[] Octagon(float width, float depth, float cut)
        {
            float x = width / 2f, y = depth / 2f;
            return new[] { new Vector2(-x + cut, -y), new Vector2(x - cut, -y), new Vector2(x, -y + cut), new Vector2(x, y - cut),
                new Vector2(x - cut, y), new Vector2(-x + cut, y), new Vector2(-x, y - cut), new Vector2(-x, -y + cut) };
        }
        private static Vector3[] Map(Vector2[] outline, Func<Vector2, Vector3> map) => Array.ConvertAll(outline, p => map(p));
        /// <summary>
        /// Lays a 2D outline point on a horizontal plane: outline y becomes world z at the given
        /// height.
        /// </summary>
        private static Vector3 Flat(Vector2 p, float y) => new Vector3(p.x, y, p.y);
        /// <summary>
        /// Height field of the cushion top: a 0.04 base, a central swell of up to 0.013, a 0.0035
        /// ripple, and a dip of up to 0.012 under the gem. At (0,0) the dip factor is
        /// exp(-350·0.000445) ≈ 0.856, so the height is about 0.0427.
        /// </summary>
        private static float CushionHeight(float x, float z)
        {
            float cord = Mathf.Sin(125f * z + 520f * x * x + 1.8f * Mathf.Sin(25f * x));
            float basin = Mathf.Exp(-56f * (x * x + z * z));
            float jewel = Mathf.Exp(-350f * ((x - Jewel.x) * (x - Jewel.x) + (z - Jewel.z) * (z - Jewel.z)));
            return 0.04f + 0.013f * basin + 0.0035f * cord - 0.012f * jewel;
        }
        /// <summary>
        /// Builds the velvet cushion as 12 concentric rings over 36 radial spokes that reach the
        /// cushion octagon, followed by a side skirt.
        /// </summary>
        private static void Cushion(Surface velvet)
        {
            Vector2[] cushion = Octagon(0.263f, 0.219f, Cut), dish = new Vector2[36];
            for (int i = 0; i < 36; i++)
            {
                // Casts a ray from the origin every 10 degrees and keeps the nearest crossing with
                // the octagon's edges.
                float angle = Mathf.PI * 2f * i / 36f; Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); float distance = float.PositiveInfinity;
                // n is each edge's outward normal (the outline is counterclockwise). Only edges
                // that face the ray (positive denominator) are checked, and the smallest distance
                // along the ray is where it leaves the convex octagon.
                for (int j = 0; j < cushion.Length; j++) { Vector2 a = cushion[j], b = cushion[(j + 1) % cushion.Length], n = new Vector2(b.y - a.y, a.x - b.x);
                    float denominator = Vector2.Dot(direction, n); if (denominator > 0f) distance = Mathf.Min(distance, Vector2.Dot(a, n) / denominator); }
                dish[i] = direction * distance;
            }

            // first records where the cushion's vertices begin, for SmoothPatch. The innermost
            // ring at 1/12 of the spoke length is fanned to the centre point.
            int first = velvet.VertexCount; Vector3[] previous = Map(dish, edge => { Vector2 point = edge * (1f / 12f); return Flat(point, CushionHeight(point.x, point.y)); }); Vector3 center = new Vector3(0f, CushionHeight(0f, 0f), 0f);
            for (int i = 0; i < previous.Length; i++) velvet.Triangle(center, previous[i], previous[(i + 1) % previous.Length], Vector3.up);
            for (int ring = 2; ring <= 12; ring++)
            {
                // The outer rings blend toward a flat 0.039 edge: ring 10 (0.833) is untouched,
                // ring 11 is about 48% flattened, and ring 12 lies exactly at 0.039.
                Vector3[] next = Map(dish, edge => { Vector2 point = edge * (ring / 12f); return Vector3.Lerp(
                    Flat(point, CushionHeight(point.x, point.y)), Flat(point, 0.039f), Mathf.Clamp01((ring / 12f - 0.84f) / 0.16f)); });
                velvet.Band(previous, next, Vector3.up); previous = next;
            }
            // Averages normals only over the top surface, so the skirt added next keeps its hard
            // edge.
            velvet.SmoothPatch(first);
            // A vertical skirt runs from 0.026 up to the outer ring at 0.039.
            velvet.Band(Map(dish, p => Flat(p, 0.026f)), previous, Vector3.zero);
        }

        /// <summary>
        /// Builds two ribbon arms around the gem, then a bail tube and loop toward +z and a tube
        /// with a small ellipsoid charm toward -z.
        /// </summary>
        private static void Pendant(Surface metal)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3[] ribbon = Bezier(new Vector3(-0.041f, 0.003f, -0.042f), new Vector3(-0.085f, 0.014f, 0.018f), new Vector3(0.034f, 0.031f, 0.095f), new Vector3(0.012f, 0.019f, 0.034f), 22);
                // Maps each offset to (-side·x, y, side·z), so the two arms are 180° rotations of
                // each other about the vertical axis through the gem.
                for (int i = 0; i < ribbon.Length; i++) ribbon[i] = Jewel + new Vector3(-side * ribbon[i].x, ribbon[i].y, side * ribbon[i].z);
                // The ribbon is 0.0008 thick at both ends and swells to 0.0086 at the middle (t =
                // 0.5), flattened to 62% along the up direction.
                metal.Tube(ribbon, t => 0.0008f + 0.0078f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)), 0.8f), Vector3.up, 8, 0.62f);
            }
            Vector3 bail = Jewel + new Vector3(-0.005f, -0.001f, 0.081f), charm = Jewel + new Vector3(0.005f, -0.021f, -0.081f);
            metal.Tube(new[] { Jewel + new Vector3(-0.006f, 0.006f, 0.052f), bail - Vector3.forward * 0.009f }, t => Mathf.Lerp(0.009f, 0.003f, t), Vector3.up, 12, 1f);
            // The bail ring stands upright in the x–forward plane and is swept as a closed loop.
            metal.Loop(bail, Vector3.right, Vector3.forward, 0.011f, 0.012f, 0.0024f, 14, 6);
            metal.Tube(new[] { Jewel + new Vector3(0.008f, 0.004f, -0.051f), charm }, t => Mathf.Lerp(0.008f, 0.0025f, t), Vector3.up, 10, 1f);
            metal.Ellipsoid(charm - Vector3.forward * 0.005f, Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.0067f, 0.0051f, 0.01f), 12, 8);
        }
        /// <summary>
        /// Lays a chain of alternating links along a loop of two joined Bezier curves that starts
        /// and ends at the pendant bail.
        /// </summary>
        private static void Chain(Surface metal)
        {
            Vector3 start = Jewel + new Vector3(-0.005f, -0.002f, 0.088f);
            Vector3[] first = Bezier(start, new Vector3(0.052f, 0.06f, 0.115f), new Vector3(0.073f, 0.055f, 0.029f), new Vector3(0.109f, 0.048f, -0.051f), 22);
            // The second curve starts at the first curve's last point and ends 0.006 in front of
            // the start, so the path closes on itself back at the bail.
            Vector3[] second = Bezier(first[first.Length - 1], new Vector3(0.125f, 0.05f, -0.092f), new Vector3(0.048f, 0.05f, -0.014f), start - Vector3.forward * 0.006f, 26);
            // The second curve's first point duplicates the first curve's last point, so it is
            // skipped.
            List<Vector3> path = new List<Vector3>(first); path.AddRange(new ArraySegment<Vector3>(second, 1, second.Length - 1));
            // Cumulative arc length at each path point, used to space the links evenly along the
            // path rather than by parameter.
            float[] cumulative = new float[path.Count]; for (int i = 1; i < path.Count; i++) cumulative[i] = cumulative[i - 1] + Vector3.Distance(path[i - 1], path[i]);
            // One link per 0.0093 of path length, rounded.
            float length = cumulative[cumulative.Length - 1]; int links = Mathf.RoundToInt(length / 0.0093f); int seg = 1;
            for (int i = 0; i < links; i++)
            {
                // Each link sits at the midpoint of its equal share of the length. s only grows,
                // so seg can keep moving forward from where it stopped.
                float s = length * (i + 0.5f) / links; while (cumulative[seg] < s) seg++;
                Vector3 a = path[seg - 1], b = path[seg], point = Vector3.Lerp(a, b, (s - cumulative[seg - 1]) / (cumulative[seg] - cumulative[seg - 1]));
                // nearJewel is 0 more than 0.018 from either end and rises to 1 at the ends,
                // lifting the links from the cushion surface (plus 0.0032) up to the bail's
                // height.
                float endDistance = Mathf.Min(s, length - s), nearJewel = Mathf.Clamp01((0.018f - endDistance) / 0.018f);
                point.y = Mathf.Lerp(CushionHeight(point.x, point.z) + 0.0032f, start.y, nearJewel);
                // The tangent is kept horizontal, and links alternate between 23° and 73° of tilt
                // so that neighbours look interlocked.
                Vector3 tangent = new Vector3(b.x - a.x, 0f, b.z - a.z).normalized; float pitch = (i % 2 == 0 ? 23f : 73f) * Mathf.Deg2Rad;
                Vector3 normal = Mathf.Cos(pitch) * Vector3.Cross(tangent, Vector3.up) + Mathf.Sin(pitch) * Vector3.up;
                metal.Loop(point, tangent, normal, 0.0061f, 0.0032f, 0.00104f, 8, 5);
            }
        }
        /// <summary>
        /// map turns design coordinates into a placement on a face, and normal fixes how the
        /// flattened tubes are turned, so the same flourish serves both the box front and the lid.
        /// </summary>
        private static void Scrolls(Surface silver, Func<Vector2, Vector3> map, Vector3 normal)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // An arc plus an inward curl, joined at a shared point (skipped once in the path);
                // side mirrors it across x = 0.
                Vector3[] scroll = Bezier(new Vector3(0.003f, -0.015f), new Vector3(0.025f, 0.010f), new Vector3(0.097f, 0.028f), new Vector3(0.111f, -0.001f), 16);
                Vector3[] inner = Bezier(scroll[scroll.Length - 1], new Vector3(0.121f, -0.019f), new Vector3(0.072f, -0.012f), new Vector3(0.086f, 0.000f), 11);
                List<Vector3> path = new List<Vector3>(scroll); path.AddRange(new ArraySegment<Vector3>(inner, 1, inner.Length - 1));
                // The scroll wire tapers from 0.00115 to 0.00035 along its length, faster toward
                // the tip.
                silver.Tube(path.ConvertAll(p => map(new Vector2(p.x * side, p.y))).ToArray(),
                            t => Mathf.Lerp(0.00115f, 0.00035f, Mathf.Pow(t, 2f)), normal, 5, 0.58f);
            }
            // A small diamond at the centre between the two scrolls.
            Vector3 top = map(new Vector2(0f, 0.011f)), left = map(new Vector2(-0.008f, -0.001f)), bottom = map(new Vector2(0f, -0.014f)), right = map(new Vector2(0.008f, -0.001f));
            // The fifth point lies 2.5% of the way from top to left, so the open tube overlaps its
            // own start and closes the diamond.
            silver.Tube(new[] { top, left, bottom, right, top + (left - top) * 0.025f }, _ => 0.00095f, normal, 5, 0.65f);
        }

        /// <summary>
        /// Samples a cubic Bezier curve at steps + 1 evenly spaced parameter values, including both
        /// end points.
        /// </summary>
        private static Vector3[] Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int steps)
        {
            Vector3[] output = new Vector3[steps + 1];
            for (int i = 0; i <= steps; i++) { float t = (float)i / steps, u = 1f - t; output[i] = a * (u * u * u) + b * (3f * u * u * t) + c * (3f * u * t * t) + d * (t * t * t); }
            return output;
        }
        private static Texture2D VelvetTexture()
        {
            // A fixed seed makes the grain identical on every build, because Texture visits the
            // pixels in the same order each time.
            System.Random random = new System.Random(1958);
            return Texture("Velvet pile", 128, (u, v) =>
            {
                // Pile brightness varies from 0.80 to 0.97 per pixel, with a faint diagonal ripple
                // on top.
                float pile = 0.80f + 0.17f * (float)random.NextDouble() + 0.022f * Mathf.Sin(12f * Mathf.PI * (u + v));
                return new Color(.34f * pile, .037f * pile, .116f * pile, 1f);
            });
        }
        private static Texture2D QuartzTexture()
        {
            System.Random random = new System.Random(381);
            return Texture("Quartz veins", 128, (u, v) =>
            {
                // Nested sines bend the stripes into veins; the sixth power in glow keeps only
                // their bright crests.
                float vein = .5f + .5f * Mathf.Sin(4f * Mathf.PI * u + 11f * v + Mathf.Sin(11f * v) * .85f);
                float glow = .24f * Mathf.Pow(vein, 6f);
                // Roughly 0.9% of pixels get a bright fleck on green and blue.
                float fleck = random.NextDouble() > .991 ? .35f : 0f;
                return new Color(.68f + glow, .32f + glow + fleck, .52f + glow + fleck, 1f);
            });
        }
        /// <summary>
        /// Fills a size × size repeating texture row by row, with u and v in [0, 1).
        /// </summary>
        private static Texture2D Texture(string name, int size, Func<float, float, Color> pixel)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            texture.wrapMode = TextureWrapMode.Repeat; texture.anisoLevel = 4;
            Color32[] colors = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) colors[y * size + x] = pixel((float)x / size, (float)y / size);
            // Apply(true, true) rebuilds the mipmaps and then releases the CPU-side copy, so the
            // pixels can't be read or changed afterwards.
            texture.SetPixels32(colors); texture.Apply(true, true); return texture;
        }
        /// <summary>
        /// Places a lid outline in the tilted lid frame: x stays x, outline y plus 0.119 runs along
        /// LidUp from the hinge, and depth is an offset along LidFace.
        /// </summary>
        internal static Vector3[] Ring(Vector2[] outline, float depth)
            => Map(outline, p => Hinge + Vector3.right * p.x + LidUp * (p.y + .119f) + LidFace * depth);
        /// <summary>
        /// Scales an outline about the gem centre by scale and shifts it vertically by y.
        /// </summary>
        private static Vector3[] StoneRing(Vector3[] outline, float y, float scale)
        {
            return Array.ConvertAll(outline, p => Jewel + (p - Jewel) * scale + Vector3.up * y);
        }

        /// <summary>
        /// Collects unindexed triangles, three fresh vertices each, with normals and UVs, until Add
        /// turns them into a mesh.
        /// </summary>
        internal sealed class Surface
        {
            private readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            internal int VertexCount => vertices.Count;
            /// <summary>
            /// Gives every vertex from first onward the normalized sum of the normals of all
            /// vertices at exactly the same position, turning flat facets into smooth shading.
            /// </summary>
            internal void SmoothPatch(int first)
            {
                Dictionary<Vector3, Vector3> sums = new Dictionary<Vector3, Vector3>();
                for (int i = first; i < vertices.Count; i++) { sums.TryGetValue(vertices[i], out Vector3 sum); sums[vertices[i]] = sum + normals[i]; }
                for (int i = first; i < vertices.Count; i++) normals[i] = sums[vertices[i]].normalized;
            }
            /// <summary>
            /// Flat-shaded triangle; outward only picks the winding, so the stored normal always
            /// points to the same side as outward.
            /// </summary>
            internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
            {
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                if (Vector3.Dot(normal, outward) < 0f) { Vector3 swap = c; c = b; b = swap; normal = -normal; }
                // Planar UVs scaled by 34: mostly horizontal faces project onto x/z, others onto
                // x/y.
                Vector3 reference = Mathf.Abs(normal.y) > .5f ? Vector3.forward : Vector3.up;
                Vertex(a, normal, new Vector2(a.x * 34f, Vector3.Dot(a, reference) * 34f));
                Vertex(b, normal, new Vector2(b.x * 34f, Vector3.Dot(b, reference) * 34f));
                Vertex(c, normal, new Vector2(c.x * 34f, Vector3.Dot(c, reference) * 34f));
            }
            private void Vertex(Vector3 point, Vector3 normal, Vector2 coordinates) { vertices.Add(point); normals.Add(normal); uv.Add(coordinates); }
            /// <summary>
            /// Fans a triangle from ring[0]; it assumes the ring is convex.
            /// </summary>
            internal void Cap(Vector3[] ring, Vector3 normal) { for (int i = 1; i < ring.Length - 1; i++) Triangle(ring[0], ring[i], ring[i + 1], normal); }
            /// <summary>
            /// Joins two rings of equal length, point by point, with two triangles per edge. A face
            /// of Vector3.zero orients each quad by the negated cross of the edge and the rung.
            /// </summary>
            internal void Band(Vector3[] a, Vector3[] b, Vector3 face)
            { for (int i = 0; i < a.Length; i++) { int next = (i + 1) % a.Length; Vector3 side = a[next] - a[i], normal = Vector3.Cross(side, b[i] - a[i]);
                Triangle(a[i], a[next], b[next], face == Vector3.zero ? -normal : face); Triangle(a[i], b[next], b[i], face == Vector3.zero ? -normal : face); } }
            /// <summary>
            /// Open sweep: the ends are capped.
            /// </summary>
            internal void Tube(Vector3[] path, Func<float, float> radius, Vector3 reference, int sides, float flatten = 1f) => Sweep(path, radius, reference, sides, flatten, false);
            /// <summary>
            /// Closed elliptical ring with radius ra along a and rb along b, swept with a round
            /// wire; the sweep's reference is the ring plane's normal.
            /// </summary>
            internal void Loop(Vector3 center, Vector3 a, Vector3 b, float ra, float rb, float wire, int segments, int sides)
            { Vector3[] path = new Vector3[segments]; for (int i = 0; i < segments; i++) { float angle = Mathf.PI * 2f * i / segments; path[i] = center + a * (ra * Mathf.Cos(angle)) + b * (rb * Mathf.Sin(angle)); }
                Sweep(path, _ => wire, Vector3.Cross(a, b), sides, 1f, true); }

            /// <summary>
            /// Builds a cross-section at each path point and stitches neighbouring sections with
            /// smooth-shaded quads.
            /// </summary>
            private void Sweep(Vector3[] path, Func<float, float> radius, Vector3 reference, int sides, float flatten, bool closed)
            {
                Vector3[][] ring = new Vector3[path.Length][], normal = new Vector3[path.Length][];
                for (int r = 0; r < path.Length; r++)
                {
                    // Closed paths wrap their neighbours. Open paths use one-sided differences at
                    // the ends.
                    int before = closed ? (r + path.Length - 1) % path.Length : Mathf.Max(0, r - 1), after = closed ? (r + 1) % path.Length : Mathf.Min(r + 1, path.Length - 1);
                    Vector3 axis = (path[after] - path[before]).normalized; Vector3 u = Vector3.Cross(axis, reference).normalized;
                    // The radius function receives t from 0 at the first point to 1 at the last.
                    Vector3 v = Vector3.Cross(u, axis).normalized; float size = radius(r / (path.Length - 1f));
                    ring[r] = new Vector3[sides]; normal[r] = new Vector3[sides];
                    for (int s = 0; s < sides; s++)
                    {
                        float angle = Mathf.PI * 2f * s / sides; float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                        // The section is an ellipse squashed by flatten along v. Dividing sin by
                        // flatten in the normal gives the ellipse's true surface normal.
                        ring[r][s] = path[r] + size * (u * cos + v * (sin * flatten)); normal[r][s] = (u * cos + v * (sin / flatten)).normalized;
                    }
                }
                // Open paths stitch path.Length - 1 segments. Closed paths add the segment from
                // the last section back to the first.
                for (int r = 0; r < path.Length - (closed ? 0 : 1); r++)
                {
                    int rn = (r + 1) % path.Length;
                    for (int s = 0; s < sides; s++)
                    {
                        int sn = (s + 1) % sides;
                        Smooth(ring[r][s], ring[r][sn], ring[rn][sn], normal[r][s], normal[r][sn], normal[rn][sn]);
                        Smooth(ring[r][s], ring[rn][sn], ring[rn][s], normal[r][s], normal[rn][sn], normal[rn][s]);
                    }
                }
                // Open tubes are capped flat at both ends, facing away from the path.
                if (closed) return; int last = path.Length - 1; Cap(ring[0], (path[0] - path[1]).normalized); Cap(ring[last], (path[last] - path[last - 1]).normalized);
            }

            /// <summary>
            /// Parametric ellipsoid with radius.x along a, radius.y along b (the pole axis) and
            /// radius.z along c, with UVs (theta, phi).
            /// </summary>
            internal void Ellipsoid(Vector3 center, Vector3 a, Vector3 b, Vector3 c, Vector3 radius, int segments, int bands)
            {
                (Vector3 point, Vector3 normal, Vector2 coordinates) Point(int s, int r)
                {
                    float theta = (float)s / segments, phi = (float)r / bands; float T = theta * 2f * Mathf.PI, P = phi * Mathf.PI;
                    // At the poles x and y are forced to exactly 0, so every point of that row
                    // collapses onto the pole.
                    float x = r == 0 || r == bands ? 0f : Mathf.Cos(T) * Mathf.Sin(P), z = Mathf.Cos(P), y = r == 0 || r == bands ? 0f : Mathf.Sin(T) * Mathf.Sin(P);
                    return (center + a * (x * radius.x) + b * (z * radius.y) + c * (y * radius.z),
                        (a * (x / radius.x) + b * (z / radius.y) + c * (y / radius.z)).normalized, new Vector2(theta, phi));
                }
                for (int r = 0; r < bands; r++) for (int s = 0; s < segments; s++) {
                    var p00 = Point(s, r); var p10 = Point(s + 1, r); var p11 = Point(s + 1, r + 1); var p01 = Point(s, r + 1);
                    // The pole rows skip the triangle whose two corners both sit on the pole,
                    // which would be degenerate.
                    if (r > 0) Smooth(p00, p10, p11); if (r < bands - 1) Smooth(p00, p11, p01);
                }
            }
            /// <summary>
            /// Tube vertices get zero UVs.
            /// </summary>
            private void Smooth(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc) => Smooth((a, na, Vector2.zero), (b, nb, Vector2.zero), (c, nc, Vector2.zero));
            private void Smooth((Vector3 point, Vector3 normal, Vector2 coordinates) a, (Vector3 point, Vector3 normal, Vector2 coordinates) b, (Vector3 point, Vector3 normal, Vector2 coordinates) c)
            {
                // Swaps winding when the face normal opposes the summed vertex normals, so front
                // faces always look outward.
                if (Vector3.Dot(Vector3.Cross(b.point - a.point, c.point - a.point), a.normal + b.normal + c.normal) < 0f) { var swap = c; c = b; b = swap; }
                Vertex(a.point, a.normal, a.coordinates); Vertex(b.point, b.normal, b.coordinates); Vertex(c.point, c.normal, c.coordinates);
            }

            /// <summary>
            /// Creates a child object holding this Surface's mesh and a material. Emission is
            /// turned on only if some emission component is above 0, and then the same texture
            /// serves as the emission map.
            /// </summary>
            internal void Add(Transform parent, string name, Color color, float gloss, float metal = 0f, Color emission = default, Texture2D texture = null)
            {
                GameObject piece = new GameObject(name) { layer = parent.gameObject.layer }; piece.transform.SetParent(parent, false);
                Mesh mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uv);
                // Vertices are never shared, so the index list is simply 0, 1, 2, … in order.
                int[] indices = new int[vertices.Count]; for (int i = 0; i < indices.Length; i++) indices[i] = i; mesh.SetTriangles(indices, 0);
                Material material = PlayerShell.Surface(name, color, gloss, null); material.SetFloat("_Metallic", metal);
                material.mainTexture = texture; if (emission.maxColorComponent > 0f) { material.SetColor("_EmissionColor", emission); material.SetTexture("_EmissionMap", texture); material.EnableKeyword("_EMISSION"); }
                piece.AddComponent<MeshFilter>().sharedMesh = mesh; piece.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
    }
}

/*
 * Assembles the seal from five PlushMesh layers (body, flippers, muzzle, eyes and embroidered
 * details) under a new child of parent, and feeds coarser copies of the main shapes to the
 * hitboxes. The body is lofted from the BodyProfile table through Ring, the rounded parts come
 * from Oval, and the eyes are projected onto the finished body, so the body must be added before
 * them. Each part gets its own material, with procedural textures for the fabric and the eyes.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValsaFen
{
    /// <summary>
    /// Builds the grey seal plush visual and registers its hitbox rings.
    /// </summary>
    internal static class SealPlush
    {
        // Body cross-sections from tail to nose: depth, centre height,
        // half width and half height.
        private static readonly (float z, float y, float x, float halfHeight)[] BodyProfile =
        {
            (-.490f,.220f,.078f,.111f),(-.460f,.275f,.245f,.221f),
            (-.390f,.321f,.374f,.292f),(-.280f,.349f,.451f,.331f),
            (-.140f,.361f,.484f,.346f),( .015f,.366f,.492f,.351f),
            ( .170f,.374f,.468f,.352f),( .310f,.378f,.411f,.319f),
            ( .420f,.376f,.329f,.267f),( .500f,.371f,.224f,.195f),
            ( .560f,.368f,.131f,.118f),( .588f,.363f,.043f,.041f),
        };

        internal static Transform BuildVisual(
            Transform parent, ValuableHitboxes hitboxes)
        {
            var visual = new GameObject("Grey seal plush") { layer = parent.gameObject.layer }.transform;
            visual.SetParent(parent, false);
            hitboxes.AttachTo(visual);

            var body = new PlushMesh();
            var flippers = new PlushMesh();
            var muzzle = new PlushMesh();
            var eyes = new PlushMesh();
            var details = new PlushMesh();

            // All twelve profile rows at 32 sides form the body; the hitboxes get two 16-sided
            // shells, rows 0 to 5 and rows 5 to 11, sharing row 5.
            body.Add(Enumerable.Range(0, BodyProfile.Length).Select(row => Ring(row, 32)).ToArray());
            hitboxes.Rings(Enumerable.Range(0, 6).Select(row => Ring(row, 16)).ToArray());
            hitboxes.Rings(Enumerable.Range(5, 7).Select(row => Ring(row, 16)).ToArray());

            foreach (int side in new[] { -1, 1 })
            {
                // The front pair points outward and back, and the rear pair at the tail points
                // mostly back; Oval normalizes the direction.
                AddFlipper(new Vector3(side * 0.428f, 0.118f, 0.100f),
                           new Vector3(side * 0.810f, 0f, -0.590f),
                           new Vector3(0.168f, 0.073f, 0.108f),
                           ref flippers, ref hitboxes);
                AddFlipper(new Vector3(side * 0.113f, 0.133f, -0.490f),
                           new Vector3(side * 0.500f, 0f, -0.866f),
                           new Vector3(0.166f, 0.065f, 0.106f),
                           ref flippers, ref hitboxes);

                var cheek = new Vector3(side * 0.066f, 0.329f, 0.553f);
                muzzle.Add(Oval(cheek, new Vector3(.092f, .072f, .062f), sides: 16, rows: 8));
                hitboxes.Rings(Oval(cheek, new Vector3(.092f, .072f, .062f), sides: 12, rows: 6));

                // Projected onto the body filled above, so the eyes follow its front surface.
                eyes.AddFrontPatch(body, new Vector2(side * 0.157f, 0.471f),
                                   new Vector2(0.0765f, 0.0828f), sides: 40, rows: 10);
                for (int ridge = 0; ridge < 3; ridge++)
                    details.Add(Oval(new Vector3(side * (.068f + .024f * ridge),
                                                 .341f - .012f * ridge,
                                                 .615f - .008f * ridge),
                                     new Vector3(.007f, .008f, .005f), sides: 8, rows: 4));
                // Stitches along the side seam, placed on the body surface.
                for (int stitch = 0; stitch < 8; stitch++)
                {
                    // Depths run from -0.288 to 0.118. FindIndex finds the first profile row at or
                    // past the depth, and the point is lerped from the row before it; for -0.288
                    // that gives rows 2 and 3 with blend (-0.288 + 0.390) / 0.110 ≈ 0.93. No depth
                    // falls below -0.490, so next is never 0.
                    float depth = -0.288f + stitch * 0.058f;
                    int next = Array.FindIndex(BodyProfile, ring => ring.z >= depth);
                    // Columns 7 and 25 of 32 lie at ±78.75°, mirrored across x, a little below the
                    // row's centre height.
                    int column = side > 0 ? 7 : 25;
                    float blend = (depth - BodyProfile[next - 1].z) /
                                  (BodyProfile[next].z - BodyProfile[next - 1].z);
                    var point = Vector3.Lerp(Ring(next - 1, 32)[column], Ring(next, 32)[column], blend);
                    details.Add(Oval(point, new Vector3(.007f, .004f, .014f), sides: 6, rows: 4));
                }
            }
            // Centre-line ovals at the nose tip: one wide, one tall and narrow, one wide and flat.
            details.Add(Oval(new Vector3(0f, 0.370f, 0.601f), new Vector3(.047f, .027f, .024f), sides: 16, rows: 8));
            details.Add(Oval(new Vector3(0f, 0.328f, 0.596f), new Vector3(.009f, .027f, .008f), sides: 10, rows: 6));
            details.Add(Oval(new Vector3(0f, 0.309f, 0.596f), new Vector3(.049f, .010f, .008f), sides: 10, rows: 6));

            var fabric = Surface("Grey plush pile", 0x9297a0, 0.16f);
            fabric.mainTexture = FabricTexture();
            body.Mount(visual, "Rounded plush body", fabric);
            flippers.Mount(visual, "Padded flippers", Surface("Grey flipper fabric", 0x797f8a, 0.14f));
            muzzle.Mount(visual, "Pale plush muzzle", Surface("Muzzle fabric", 0xbdc0c5, 0.12f));

            // The glitter texture doubles as the emission map, with a 0.13 grey emission colour.
            var eye = PlayerShell.Surface("Glossy black glass with blue glitter", Color.white, 0.97f);
            var glitter = EyeTexture();
            eye.mainTexture = glitter;
            eye.SetTexture("_EmissionMap", glitter);
            eye.SetColor("_EmissionColor", new Color(.13f, .13f, .13f));
            eye.EnableKeyword("_EMISSION");
            eyes.Mount(visual, "Glossy blue glitter eyes", eye);

            details.Mount(visual, "Embroidered muzzle and side seams", Surface("Charcoal embroidery", 0x454a53, 0.14f));
            return visual;

            // Splits 0xRRGGBB into bytes, so 0x9297a0 gives (146, 151, 160).
            Material Surface(string name, uint hex, float gloss) => PlayerShell.Surface(
                name,
                new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255),
                gloss);
        }

        private static Texture2D FabricTexture()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: true);
            var pixels = new Color32[128 * 128];
            var rng = new System.Random(2381);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // Produces one bright stripe per tile width, peaking at x = 0 and zero from x = 32
                // to 96; with seeded noise of ±12, values span 206 to 251.
                float nap = Mathf.Max(0f, Mathf.Cos(2f * Mathf.PI * x / 128f));
                byte value = (byte)(218 + 21 * nap + rng.Next(-12, 13));
                pixels[y * 128 + x] = new Color32(value, value, value, 255);
            }
            // Apply(true, true) builds mipmaps and releases the CPU copy.
            t.SetPixels32(pixels); t.Apply(true, true); t.wrapMode = TextureWrapMode.Repeat;
            return t;
        }

        private static Texture2D EyeTexture()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: true);
            t.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[128 * 128];
            var sampler = new System.Random(8123);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // Texel centres map to [-1, 1], the same disc that AddDisc's UVs cover, so radius
                // 1 is the eye's rim.
                var uv = new Vector2((x + .5f) * 2f / 128f - 1f,
                                     (y + .5f) * 2f / 128f - 1f);
                float radius = uv.magnitude;
                // Ramps up between radius 0.72 and 0.765 and down between 0.925 and 0.985, giving
                // a ring.
                float band = Mathf.Clamp01((radius - .720f) / .045f) *
                             Mathf.Clamp01((.985f - radius) / .060f);
                float grain = (float)sampler.NextDouble();
                // Squaring the seeded grain favours the low end of 0.48 to 1.30.
                float lift = Mathf.Lerp(.48f, 1.30f, grain * grain);
                float pinPoint = Mathf.Max(
                    Mathf.Clamp01((.170f - Vector2.Distance(uv, new Vector2(-.26f, .35f))) / .10f),
                    .86f * Mathf.Clamp01((.094f - Vector2.Distance(uv, new Vector2(.50f, .03f))) / .058f));
                // Blue reaches at most 16 + 177 × 1.3 ≈ 246 before the highlight blend, so no
                // channel overflows a byte.
                float r = Mathf.Lerp(9f + 43f * band * lift, 253f, pinPoint);
                float g = Mathf.Lerp(11f + 136f * band * lift, 254f, pinPoint);
                float b = Mathf.Lerp(16f + 177f * band * lift, 255f, pinPoint);
                pixels[y * 128 + x] = new Color32((byte)r, (byte)g, (byte)b, 255);
            }
            t.SetPixels32(pixels); t.Apply(true, true); return t;
        }

        private static Vector3[][] Oval(Vector3 center, Vector3 radii,
                                        Vector3 axis = default, int sides = 16, int rows = 8)
        {
            // radii.x lies along the axis, radii.y along world up and radii.z across both.
            var along = axis == Vector3.zero ? Vector3.right : axis.normalized;
            var across = Vector3.Cross(along, Vector3.up);
            return Enumerable.Range(0, rows).Select(row =>
            {
                // Tilt stops just short of ±π/2, so the end rings are tiny but not a single point
                // before Add caps them.
                float tilt = Mathf.Lerp(-1.565f, 1.565f, row / (float)(rows - 1));
                return Circle(sides, angle => center + along * (radii.x * Mathf.Sin(tilt)) +
                    Mathf.Cos(tilt) *
                    (Vector3.up * (radii.y * Mathf.Cos(angle)) + across * (radii.z * Mathf.Sin(angle))));
            }).ToArray();
        }

        private static Vector3[] Circle(int sides, Func<float, Vector3> point) =>
            Enumerable.Range(0, sides).Select(side => point(2f * Mathf.PI * side / sides)).ToArray();

        internal static Vector3[] Ring(int row, int sides)
        {
            var r = BodyProfile[row];
            // Angle 0 is the bottom of the section and π/2 the +x side. The bottom is held at
            // 0.018: for row 5, 0.366 - 0.351 = 0.015 rises to 0.018.
            return Circle(sides,
                angle => new Vector3(r.x * Mathf.Sin(angle), Mathf.Max(.018f, r.y - r.halfHeight * Mathf.Cos(angle)), r.z));
        }

        private static void AddFlipper(Vector3 center, Vector3 direction, Vector3 radii, ref PlushMesh flippers, ref ValuableHitboxes hitboxes)
        {
            flippers.Add(Oval(center, radii, direction));
            hitboxes.Rings(Oval(center, radii, direction, sides: 12, rows: 6));
        }
    }
}

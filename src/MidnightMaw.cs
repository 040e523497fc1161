/*
 * Assembles a plush whale model under a parent transform by filling ten PlushMesh buffers with
 * geometry and mounting each with its own material. The body is swept through elliptical rings
 * taken from BodyProfile, and BodyAt interpolates that same table so BodySide, BodyDorsal and
 * BodySurface can place the side patch and back stitches on the body. Fins are swept from short
 * centre-line profiles, and the face is built as 2D front patches handed the body mesh. When
 * hitboxes are given, they are attached to the root and receive coarser copies of the body and fin
 * rings.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValsaFen;

// Procedurally built plush blue whale: knit body, soft flippers and split tail,
// a worn side patch, a stitched mouth full of crooked teeth and mismatched button eyes.
internal static class MidnightMaw
{
    /// <summary>
    /// Returns the new root, parented without keeping world position and put on the parent's layer;
    /// a null hitboxes skips all collision work, so the model can be built visual-only.
    /// </summary>
    internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
    {
        var root = new GameObject("Midnight Maw blue whale plush") { layer = parent.gameObject.layer }.transform;
        root.SetParent(parent, false);

        hitboxes?.AttachTo(root);

        var body = new PlushMesh();
        var fins = new PlushMesh();
        var patch = new PlushMesh();
        var rim = new PlushMesh();
        var dark = new PlushMesh();
        var teeth = new PlushMesh();
        var drops = new PlushMesh();
        var amber = new PlushMesh();
        var ivory = new PlushMesh();
        var stitches = new PlushMesh();

        var bodyRings = BodyProfile.Select((_, i) => BodyRing(i, 32)).ToArray();
        body.AddSweep(bodyRings);
        // Hitboxes get two coarser 12-sided chains that share row 7, the widest ring, splitting
        // the body into a tail half and a head half.
        hitboxes?.Rings(new[] { 0, 2, 4, 6, 7 }.Select(i => BodyRing(i, 12)).ToArray());
        hitboxes?.Rings(new[] { 7, 9, 11, 12, 13 }.Select(i => BodyRing(i, 12)).ToArray());

        // Side flippers, then the two halves of the tail, mirrored on both sides.
        foreach (var side in new[] { -1f, 1f })
        {
            // Each fin is five centre points whose lift and thickness shrink to about 0.01 at the
            // tip; side flips x to mirror it.
            AddFin(fins, hitboxes, new[]
            {
                (new Vector3(side * 0.297f, 0.181f, 0.041f), 0.073f, 0.067f),
                (new Vector3(side * 0.394f, 0.138f, -0.047f), 0.104f, 0.061f),
                (new Vector3(side * 0.478f, 0.095f, -0.152f), 0.086f, 0.048f),
                (new Vector3(side * 0.552f, 0.062f, -0.251f), 0.048f, 0.035f),
                (new Vector3(side * 0.563f, 0.055f, -0.294f), 0.010f, 0.012f),
            });
            AddFin(fins, hitboxes, new[]
            {
                (new Vector3(side * 0.020f, 0.221f, -0.622f), 0.067f, 0.047f),
                (new Vector3(side * 0.115f, 0.218f, -0.681f), 0.117f, 0.058f),
                (new Vector3(side * 0.224f, 0.221f, -0.729f), 0.112f, 0.050f),
                (new Vector3(side * 0.340f, 0.236f, -0.783f), 0.071f, 0.033f),
                (new Vector3(side * 0.407f, 0.255f, -0.822f), 0.009f, 0.010f),
            });
        }

        BuildFace(body, rim, dark, teeth, drops, amber, ivory, stitches);

        BuildPatches(patch, dark, stitches);

        var bodyMat = PlayerShell.Surface("Midnight blue and storm-blue belly velour", Color.white, 0.16f);
        bodyMat.mainTexture = FabricTexture();
        body.Mount(root, "Blue plush body", bodyMat);

        // The solid texture is near white, so this material colour alone sets the fin tint, while
        // the body material is white and takes its blues from the texture.
        var finMat = PlayerShell.Surface("Blue velour fins", new Color32(41, 79, 128, 255), 0.14f);
        finMat.mainTexture = FabricTexture(true);
        fins.Mount(root, "Soft flippers and split tail", finMat);

        patch.Mount(root, "Worn side patch", PlayerShell.Surface("Faded blue canvas",
            new Color32(71, 112, 150, 255), 0.15f));

        rim.Mount(root, "Soft mouth binding and button sockets", PlayerShell.Surface("Indigo edge binding",
            new Color32(95, 70, 121, 255), 0.18f));
        dark.Mount(root, "Mouth lining and button holes", PlayerShell.Surface("Deep plum felt",
            new Color32(27, 15, 32, 255), 0.11f));
        teeth.Mount(root, "Padded crooked teeth", PlayerShell.Surface("Aged ivory tooth felt",
            new Color32(228, 210, 174, 255), 0.15f));
        drops.Mount(root, "Scarlet drops on teeth", PlayerShell.Surface("Glossy dark scarlet",
            new Color32(123, 9, 26, 255), 0.67f));
        amber.Mount(root, "Ochre button eye", PlayerShell.Surface("Ochre resin",
            new Color32(224, 180, 101, 255), 0.57f));
        ivory.Mount(root, "Pale button eye", PlayerShell.Surface("Ivory resin",
            new Color32(208, 229, 222, 255), 0.61f));
        stitches.Mount(root, "Hand-stitched seams", PlayerShell.Surface("Pale blue-grey thread",
            new Color32(150, 182, 197, 255), 0.22f));

        return root;
    }

    /// <summary>
    /// Per ring: z along the body, the vertical centre, and the sideways and vertical half-extents.
    /// Rows must keep rising z, because BodyAt depends on it.
    /// </summary>
    private static readonly (float z, float centerY, float halfWidth, float halfHeight)[] BodyProfile =
    {
        (-0.674f, 0.215f, 0.068f, 0.055f),
        (-0.591f, 0.205f, 0.115f, 0.091f),
        (-0.479f, 0.230f, 0.188f, 0.135f),
        (-0.347f, 0.268f, 0.272f, 0.202f),
        (-0.202f, 0.310f, 0.347f, 0.267f),
        (-0.044f, 0.337f, 0.401f, 0.308f),
        (0.112f, 0.355f, 0.438f, 0.336f),
        (0.241f, 0.364f, 0.447f, 0.335f),
        (0.351f, 0.365f, 0.424f, 0.310f),
        (0.458f, 0.365f, 0.373f, 0.270f),
        (0.542f, 0.363f, 0.298f, 0.227f),
        (0.599f, 0.362f, 0.211f, 0.175f),
        (0.634f, 0.360f, 0.110f, 0.105f),
        (0.645f, 0.358f, 0.019f, 0.022f),
    };

    /// <summary>
    /// Angle 0 gives the bottom of the ellipse at centerY minus halfHeight, and angle π/2 gives the
    /// point at x equal to minus halfWidth.
    /// </summary>
    private static Vector3[] BodyRing(int row, int sides)
    {
        var item = BodyProfile[row];
        // Row 7 spans y from 0.029 to 0.699 and x over ±0.447. The 0.021 floor only matters if
        // the centre minus the half-height drops below it.
        return Circle(sides, angle => new Vector3(-item.halfWidth * Mathf.Sin(angle),
            Mathf.Max(0.021f, item.centerY - item.halfHeight * Mathf.Cos(angle)), item.z));
    }

    /// <summary>
    /// Each profile entry becomes an elliptical cross-section perpendicular to the local fin
    /// direction, lift along the horizontal axis; the same local function builds 16-sided visual
    /// and 10-sided hitbox rings.
    /// </summary>
    private static void AddFin(PlushMesh mesh, ValuableHitboxes hitboxes,
        (Vector3 center, float lift, float thickness)[] profile)
    {
        Vector3[][] Rings(int sides) => Enumerable.Range(0, profile.Length).Select(i =>
        {
            var (centre, lift, thickness) = profile[i];
            // Direction uses both neighbours, falling back to a one-sided difference at the ends:
            // entry 0 uses entry 1 minus entry 0.
            var along = (profile[Mathf.Min(i + 1, profile.Length - 1)].center -
                profile[Mathf.Max(i - 1, 0)].center).normalized;
            var across = Vector3.Cross(Vector3.up, along).normalized;
            var up = Vector3.Cross(along, across);
            return Circle(sides, angle => centre + across * (lift * Mathf.Cos(angle)) -
                up * (thickness * Mathf.Sin(angle)));
        }).ToArray();

        mesh.AddSweep(Rings(16));
        hitboxes?.Rings(Rings(10));
    }

    /// <summary>
    /// The fixed seed makes the grain identical on every build; edge is the distance from the
    /// nearer side in texture widths, x 256 giving 0.5.
    /// </summary>
    private static Texture2D FabricTexture(bool solid = false)
    {
        const int size = 512;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Midnight Maw woven velvet" };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.anisoLevel = 4;
        var pixels = new Color32[size * size];
        var rng = new System.Random(10817);
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var edge = Mathf.Min(x, size - x) / (float)size;
                var head = 1f - Mathf.Clamp01((y / (float)(size - 1) - 0.82f) / 0.14f);
                // lip is 1 where edge is at most 0.148 (x up to about 75 or from about 437) and 0
                // from 0.164, a lighter band down both sides that head fades out above y/511 of
                // 0.82.
                var lip = solid ? 0f : head * (1f - Mathf.Clamp01((edge - 0.148f) / 0.016f));
                // lipEdge peaks at edge 0.155 and reaches 0 about 0.0037 away, a dark line roughly
                // two pixels either side of x 79.
                var lipEdge = solid ? 0f : head * Mathf.Clamp01(1f - Mathf.Abs(edge - 0.155f) * 270f);
                var grain = (float)rng.NextDouble() * 0.18f - 0.09f;
                // Per-pixel grain plus two crossing weave ripples.
                var weaveA = 0.047f * Mathf.Sin(Mathf.PI * 0.5f * x) * Mathf.Sin(Mathf.PI * 0.5f * y);
                var weaveB = 0.043f * Mathf.Sin(0.109f * x + 0.062f * y) * Mathf.Cos(0.073f * x - 0.121f * y);
                var shade = 1f + grain + weaveA + weaveB - 0.19f * lipEdge;
                // Solid mode keeps a near-white base; otherwise the base blends from deep blue
                // (41,78,130) outside the band to lighter blue (95,134,169) inside.
                var r = solid ? 0xe0 : Mathf.Lerp(41f, 95f, lip);
                var g = solid ? 0xe1 : Mathf.Lerp(78f, 134f, lip);
                var b = solid ? 0xe4 : Mathf.Lerp(130f, 169f, lip);
                pixels[y * size + x] = new Color32(
                    (byte)Mathf.Clamp(r * shade, 0f, 255f),
                    (byte)Mathf.Clamp(g * shade, 0f, 255f),
                    (byte)Mathf.Clamp(b * shade, 0f, 255f),
                    (byte)0xff);
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// Angles are evenly spaced from 0 and stop short of 2π: four sides give 0, π/2, π and 3π/2.
    /// </summary>
    private static Vector3[] Circle(int sides, Func<float, Vector3> sample) =>
        Enumerable.Range(0, sides).Select(i => sample(i * (2f * Mathf.PI / sides))).ToArray();

    private static void BuildFace(PlushMesh body, PlushMesh rim, PlushMesh dark,
        PlushMesh teeth, PlushMesh drops, PlushMesh amber, PlushMesh ivory, PlushMesh threads)
    {
        // Mouth centre-line height for u in -1..1: u 0 gives 0.235, u -1 gives 0.299 and u 1 gives
        // 0.381, so both corners curve up, the positive one higher.
        static float YAt(float u) => 0.235f + 0.105f * u * u + 0.041f * u;
        // LipPoint spans ±0.306·scale across and ±0.067·scale around that line.
        static Vector2 LipPoint(float u, float v, float scale) =>
            new(0.306f * scale * u, YAt(u) + 0.067f * scale * v);

        // The binding sits just outside the dark mouth opening.
        rim.AddFrontPatch(body, (u, v) => LipPoint(u, v, 1.08f), 0.005f, 0.003f, 44, 9);

        dark.AddFrontPatch(body, (u, v) => LipPoint(u, v, 1.0f), 0.010f, 0.003f, 44, 9);

        // Eight upper and four lower padded teeth; a few upper ones carry a scarlet drop.
        void Tooth(float along, float length, float width, bool upper, float lean, bool stained = false)
        {
            // The root sits on the lip ellipse at 88% of its half-height: 0.059 from the centre
            // line at along 0, about 0.034 at along 0.82.
            var root = YAt(along) + (upper ? 1f : -1f) * Mathf.Sqrt(Mathf.Max(0f, 1f - along * along)) * 0.067f * 0.88f;

            Vector2 ToothPoint(float u, float v)
            {
                // taper runs from 1 at v -1, the tip, to 0 at the base, so the tip is 48% narrower
                // and reaches toward the mouth centre.
                var taper = (1f - v) * 0.5f;
                var sideways = (upper ? u : -u) * width * (1f - 0.48f * taper);
                return new Vector2(along * 0.306f + sideways + lean * taper,
                    root + length * taper * (upper ? -1f : 1f));
            }

            teeth.AddFrontPatch(body, ToothPoint, 0.016f, 0.014f, 10, 4);

            // The drop reuses the tooth mapping, running from v -1.13, just past the tip, to 0.03
            // mid-tooth, widest at the tip end.
            if (stained) drops.AddFrontPatch(body,
                (u, v) => ToothPoint(u * (0.22f + 0.18f * (1f - v)) + 0.1f, -0.55f + 0.58f * v),
                0.0305f, 0.003f, 14, 4);
        }

        Tooth(-0.79f, 0.040f, 0.017f, true, -0.011f);
        Tooth(-0.59f, 0.055f, 0.023f, true, 0f, true);
        Tooth(-0.36f, 0.049f, 0.024f, true, 0.011f);
        Tooth(-0.11f, 0.056f, 0.023f, true, -0.011f, true);
        Tooth(0.14f, 0.044f, 0.023f, true, 0f);
        Tooth(0.39f, 0.056f, 0.024f, true, 0.011f);
        Tooth(0.62f, 0.035f, 0.021f, true, -0.011f, true);
        Tooth(0.82f, 0.047f, 0.017f, true, 0f);
        Tooth(-0.53f, 0.027f, 0.019f, false, 0.009f);
        Tooth(-0.21f, 0.027f, 0.017f, false, -0.004f);
        Tooth(0.26f, 0.023f, 0.021f, false, 0.006f);
        Tooth(0.55f, 0.028f, 0.017f, false, -0.008f);

        // Mismatched button eyes, each with a dark pupil crossed by two stitches.
        void Button(Vector2 center, Vector2 radii, PlushMesh button, float bias)
        {
            rim.AddFrontPatch(body, (u, v) => center + new Vector2(u * radii.x, v * radii.y) * 1.14f,
                0.004f, 0.004f, 28, 4);
            button.AddFrontPatch(body, (u, v) => center + new Vector2(u * radii.x, v * radii.y),
                0.010f, 0.010f, 28, 5);
            var pupil = center + new Vector2(bias, -0.008f);
            dark.AddFrontPatch(body, (u, v) => pupil + new Vector2(u * radii.x * 0.49f, v * radii.y * 0.49f),
                0.022f, 0.002f, 20, 4);
            FrontStitch(threads, body, pupil + new Vector2(-0.017f, -0.015f), pupil + new Vector2(0.019f, 0.018f), 0.027f, 0.0047f);
            FrontStitch(threads, body, pupil + new Vector2(-0.016f, 0.017f), pupil + new Vector2(0.018f, -0.016f), 0.029f, 0.0047f);
        }

        var ivoryEye = new Vector2(-0.166f, 0.460f);
        var amberEye = new Vector2(0.181f, 0.467f);
        Button(ivoryEye, new Vector2(0.101f, 0.098f), ivory, -0.018f);
        Button(amberEye, new Vector2(0.055f, 0.066f), amber, 0.014f);

        // Three short stitches at each corner of the mouth.
        foreach (var side in new[] { -1f, 1f })
        {
            for (var i = 0; i < 3; i++)
            {
                // Starts begin at the corner height YAt(±1) and step 0.02 outward and 0.012 up, so
                // the outer ones lie past the 0.306 lip edge.
                var start = new Vector2(side * (0.279f + i * 0.02f), YAt(side) - 0.015f + i * 0.012f);
                FrontStitch(threads, body, start, start + new Vector2(-side * 0.017f, 0.031f), 0.013f, 0.004f);
            }
        }
    }

    /// <summary>
    /// v -1..1 runs the strip from a to b; u offsets it by up to width along the unit perpendicular
    /// of a to b.
    /// </summary>
    private static void FrontStitch(PlushMesh thread, PlushMesh body, Vector2 a, Vector2 b, float lift, float width)
    {
        var normal = new Vector2(b.y - a.y, a.x - b.x).normalized;
        thread.AddFrontPatch(body, (u, v) => Vector2.Lerp(a, b, (v + 1f) * 0.5f) + normal * (u * width), lift, 0.003f, 10, 3);
    }

    private static void BuildPatches(PlushMesh cloth, PlushMesh dark, PlushMesh thread)
    {
        // Lift rises from 0.004 at the rim to 0.011 at the centre, so the patch bulges slightly.
        cloth.AddDisc((u, v) => BodySurface(u, v, 0.004f + 0.007f * (1f - u * u - v * v)), 36, 8);
        // Fifteen short stitches evenly spaced around radius 0.91 to 0.948 of the patch, each
        // slanted by up to 0.079 radians.
        for (var petal = 0; petal < 15; petal++)
        {
            var phase = 2f * Mathf.PI * petal / 15f;
            thread.AddDisc((u, v) =>
            {
                var petalPhase = phase - u * 0.079f;
                var radius = 0.91f + v * 0.038f;
                return BodySurface(radius * Mathf.Cos(petalPhase), radius * Mathf.Sin(petalPhase), 0.013f);
            }, 10, 3);
        }
        foreach (var slope in new[] { -1f, 1f })
            thread.AddDisc((u, v) => BodySurface(u * 0.51f, slope * u * 0.45f + v * 0.046f, 0.015f), 12, 4);

        // A small dark oval on top of the back near z 0.265, then nine stitches along the back
        // centre line every 0.069 from z -0.432 to 0.12.
        dark.AddDisc((u, v) => BodyDorsal(0.057f * u, 0.265f - 0.020f * v, 0.005f), 24, 5);
        for (var row = 0; row < 9; row++)
        {
            var z = -0.432f + row * 0.069f;
            thread.AddDisc((u, v) => BodyDorsal(0.006f * u + v * 0.008f, z - 0.019f * v, 0.0045f), 10, 3);
        }
    }

    /// <summary>
    /// Lerps between the two rows bracketing z, so z must lie above -0.674 and at most 0.645 for
    /// both indices to exist. For z 0.265, rows 7 and 8 give t 0.218 and halfWidth about 0.442.
    /// </summary>
    private static (float centerY, float halfWidth, float halfHeight) BodyAt(float z)
    {
        var i = Array.FindIndex(BodyProfile, p => z <= p.z);
        var a = BodyProfile[i - 1];
        var b = BodyProfile[i];
        var t = (z - a.z) / (b.z - a.z);
        return (Mathf.Lerp(a.centerY, b.centerY, t), Mathf.Lerp(a.halfWidth, b.halfWidth, t), Mathf.Lerp(a.halfHeight, b.halfHeight, t));
    }

    /// <summary>
    /// x of the positive-x side of the ellipse at height y, pushed outward by lift; heights outside
    /// the ellipse give side 0.
    /// </summary>
    private static Vector3 BodySide(float z, float y, float lift)
    {
        var (centerY, halfWidth, halfHeight) = BodyAt(z);
        var normalized = (y - centerY) / halfHeight;
        var side = halfWidth * Mathf.Sqrt(Mathf.Max(0f, 1f - normalized * normalized));
        return new Vector3(side + lift, y, z);
    }

    private static Vector3 BodyDorsal(float x, float z, float lift)
    {
        var (centerY, halfWidth, halfHeight) = BodyAt(z);
        return new Vector3(x, centerY + halfHeight * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x /
            (halfWidth * halfWidth))) + lift, z);
    }

    /// <summary>
    /// Maps patch coordinates onto the positive-x flank, u moving 0.114 toward the tail and v 0.087
    /// up; the centre, z 0.032 and y 0.443, lands near x 0.40.
    /// </summary>
    private static Vector3 BodySurface(float u, float v, float lift)
    {
        var z = 0.032f - 0.114f * u + 0.016f * v;
        var y = 0.443f + 0.087f * v + 0.017f * u;
        return BodySide(z, y, lift);
    }
}

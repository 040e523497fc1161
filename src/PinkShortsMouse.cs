/*
 * Builds a plush mouse figure as a child of the given parent from ellipsoids that are grouped into
 * twelve surfaces, one per material. The parts are finished by calling Add on each surface once
 * all geometry has been placed. Each part built through AddStuffed also sends a set of surface
 * rings to the hitboxes object, which is attached to the figure first. Two 256×256 textures are
 * generated by PileTexture: a flat near-white fleece and a face pattern from FacePigment. Both get
 * the same per-pixel grain noise.
 */
using System;
using UnityEngine;

namespace ValsaFen;

/// <summary>
/// Builds a plush mouse figure in pink shorts from stuffed ellipsoids with fleece
/// textures, and records hitbox rings around each stuffed part.
/// </summary>
internal static class PinkShortsMouse
{
    /// <summary>
    /// Head and HeadRadii build the head ellipsoid and are also used to place each eye on the
    /// head's front surface, so changing them moves the eyes too.
    /// </summary>
    private static readonly Vector3 Head = new(0, 0.397f, 0.013f);
    private static readonly Vector3 HeadRadii = new(.127f, .128f, .091f);

    /// <summary>
    /// Coal is both the black fleece color and the background that FacePigment blends the yellow
    /// face into.
    /// </summary>
    private static readonly Color Coal = new Color32(40, 39, 41, 255);
    private static readonly Color Yellow = new Color32(255, 192, 19, 255);
    private static readonly Color Pink = new Color32(246, 94, 161, 255);

    internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
    {
        // The figure takes the parent's layer so it is rendered and hit-tested like its parent.
        var figure = new GameObject("Mouse in pink shorts")
        {
            layer = parent.gameObject.layer,
        }.transform;

        figure.SetParent(parent, false);

        // Attached before any AddStuffed call records rings.
        hitboxes.AttachTo(figure);

        var head = new KandrakarHeart.Surface();
        var black = new KandrakarHeart.Surface();
        var yellow = new KandrakarHeart.Surface();
        var pink = new KandrakarHeart.Surface();
        var waist = new KandrakarHeart.Surface();
        var paw = new KandrakarHeart.Surface();
        var nose = new KandrakarHeart.Surface();
        var eyes = new KandrakarHeart.Surface();
        var whites = new KandrakarHeart.Surface();
        var iris = new KandrakarHeart.Surface();
        var pupil = new KandrakarHeart.Surface();
        var shine = new KandrakarHeart.Surface();

        // Each PileTexture call seeds a new generator with the same value, so both textures share
        // an identical grain pattern.
        var whiteFleece = PileTexture("Matted plush nap", (_, _) => new Color32(235, 235, 235, 255));
        var facePigment = PileTexture("Golden two-lobed face on black plush", FacePigment);

        AddStuffed(head, hitboxes, Head, HeadRadii, 0f, 36, 22);

        AddStuffed(black, hitboxes, new Vector3(0, .252f, -.016f), new Vector3(.105f, .10f, .076f), 0f, 20, 12);
        AddStuffed(yellow, hitboxes, new Vector3(0, .342f, .063f), new Vector3(.112f, .068f, .068f), 0f, 28, 16);
        AddStuffed(pink, hitboxes, new Vector3(0, .147f, -.014f), new Vector3(.117f, .074f, .075f), 0f, 20, 12);
        // The waist seam is the only surface built with Loop, and it records no hitbox rings.
        waist.Loop(new Vector3(0, .192f, -.014f), Vector3.right, Vector3.forward, .098f, .064f, .0022f, 32, 5);

        // side mirrors x for the left (-1) and right (1) halves, while positiveSide picks slightly
        // different heights and sizes so the halves are not exact mirrors.
        foreach (var side in new[] { -1, 1 })
        {
            var positiveSide = side > 0;
            AddStuffed(black, hitboxes, new Vector3(side * (positiveSide ? .160f : .151f), positiveSide ? .477f : .511f, -.013f), new Vector3(positiveSide ? .08f : .078f, positiveSide ? .077f : .081f, .03f), side * 11, 26, 14);
            AddStuffed(black, hitboxes, new Vector3(side * .144f, positiveSide ? .248f : .260f, -.006f), new Vector3(.076f, .04f, .041f), side * -18f, 20, 12);
            AddStuffed(paw, hitboxes, new Vector3(side * .212f, positiveSide ? .219f : .231f, .013f), new Vector3(.043f, .034f, .040f), side * -19f, 20, 12);
            // This inner paw bump uses Ellipsoid directly, so it adds geometry but no hitbox
            // rings.
            Ellipsoid(paw, new Vector3(side * .190f, positiveSide ? .236f : .248f, .036f), new Vector3(.020f, .019f, .021f), 14, 8);
            AddStuffed(pink, hitboxes, new Vector3(side * .058f, positiveSide ? .108f : .101f, .044f), new Vector3(.058f, .057f, .064f), side * -10f, 20, 12);
            AddStuffed(yellow, hitboxes, new Vector3(side * .071f, positiveSide ? .061f : .055f, .078f), new Vector3(.059f, positiveSide ? .054f : .055f, .062f), 0f, 22, 12);

            var x = .037f * side;
            var y = positiveSide ? .423f : .428f;
            // Solves the head ellipsoid equation for the front z at the eye's x and y. For side
            // -1: (.037/.127)² ≈ .085, ((.428-.397)/.128)² ≈ .059, √(1-.085-.059) ≈ .925, so z ≈
            // .013 + .091·.925 ≈ .097. The two terms must sum below 1, or the root is NaN.
            var z = Head.z + HeadRadii.z * Mathf.Sqrt(1f - Mathf.Pow(x / HeadRadii.x, 2f) - Mathf.Pow((y - Head.y) / HeadRadii.y, 2f));
            var eye = new Vector3(x, y, z);
            Ellipsoid(eyes, eye, new Vector3(.0194f, .0278f, .0100f), 20, 12);
            // The whites sit .0032 further forward with smaller x and y radii, leaving a rim of
            // the dark binding around them.
            Ellipsoid(whites, eye + Vector3.forward * .0032f, new Vector3(.0177f, .0256f, .0105f), 20, 12);

            // The x offset is scaled by side, so each iris shifts the same way relative to its own
            // side, and both sit lower and in front of the whites.
            var irisCenter = eye + new Vector3(-.0012f * side, -.0078f, .0114f);
            Ellipsoid(iris, irisCenter, new Vector3(.0119f, .0158f, .0063f), 18, 10);
            Ellipsoid(pupil, irisCenter + new Vector3(0, -.002f, .004f), new Vector3(.0086f, .0118f, .0056f), 16, 10);
            Ellipsoid(shine, irisCenter + new Vector3(-.0032f, .0052f, .009f), new Vector3(.0031f, .004f, .0017f), 10, 6);
        }
        Ellipsoid(nose, new Vector3(-.0015f, .367f, .126f), new Vector3(.026f, .024f, .017f), 22, 12);

        // Only the head gets the face texture, and its color argument is white while the other
        // parts pass their own color.
        head.Add(figure, "Black plush head with yellow face", Color.white, 0.17f, 0, Color.white * 0.085f, facePigment);
        black.Add(figure, "Black fleece ears, torso and sleeves", Coal, 0.17f, 0, Coal * 0.1f, whiteFleece);
        yellow.Add(figure, "Golden fleece muzzle and boots", Yellow, 0.22f, 0, Yellow * 0.045f, whiteFleece);
        pink.Add(figure, "Bubblegum pink plush shorts", Pink, 0.27f, 0, default, whiteFleece);
        waist.Add(figure, "Pink elastic waist seam", new Color32(219, 74, 139, 255), 0.24f, 0, default, whiteFleece);
        Color32 mitten = new Color32(242, 238, 225, 255);
        paw.Add(figure, "Ivory plush mittens", mitten, 0.22f, 0, default, whiteFleece);
        nose.Add(figure, "Charcoal fabric nose", new Color32(78, 77, 78, 255), 0.28f, 0, default, whiteFleece);
        // The eye surfaces are added without a texture.
        eyes.Add(figure, "Dark eye binding", new Color32(71, 56, 43, 255), 0.31f, 0);
        whites.Add(figure, "Cream eye whites", new Color32(248, 244, 219, 255), 0.62f, 0);
        iris.Add(figure, "Amber-brown irises", new Color32(118, 70, 43, 255), 0.66f, 0);
        pupil.Add(figure, "Dark glossy pupils", new Color32(25, 24, 28, 255), 0.80f, 0);
        shine.Add(figure, "Eye catchlights", new Color32(255, 252, 240, 255), 0.65f, 0);
        return figure;
    }

    /// <summary>
    /// Treats u and v as longitude and latitude on a sphere. Yellow covers the front half inside
    /// either of two ellipses in the across/height plane, which are the ear and muzzle lobes.
    /// Example: u=.25, v=.5 gives across 0, height 0, front 1, ear ≈ .81 and muzzle ≈ 1.08. Edge is
    /// .81, outside is 0, the face is fully visible, and highlight .572 gives green ≈ 192.
    /// </summary>
    private static Color32 FacePigment(float u, float v)
    {
        var vertical = Mathf.PI * v;
        var horizontal = Mathf.PI * 2f * u;
        var across = Mathf.Abs(Mathf.Cos(horizontal) * Mathf.Sin(vertical));
        var height = Mathf.Cos(vertical);
        var front = Mathf.Sin(horizontal) * Mathf.Sin(vertical);
        var ear = Square((across - .29f) / .45f) + Square((height - .32f) / .51f);
        var muzzle = Square(across / .85f) + Square((height + .51f) / .49f);
        var edge = Mathf.Min(ear, muzzle);
        // Edge values of .96 or below are fully inside the face and 1.04 or above fully outside,
        // which softens the border.
        var outside = Mathf.InverseLerp(.96f, 1.04f, edge);

        // Points with front ≤ 0 are on the back half and are always Coal.
        var visibleFace = front <= 0f ? 0f : Mathf.SmoothStep(1f, 0f, outside);
        var highlight = Mathf.Clamp01((height + .65f) * .88f);
        var yellowFace = new Color32(255, (byte)Mathf.Lerp(182, 201, highlight), 12, 255);
        return Color.Lerp(Coal, yellowFace, visibleFace);
    }

    private static float Square(float value) => value * value;

    private static Texture2D PileTexture(string name, Func<float, float, Color32> pigment)
    {
        var colors = new Color32[256 * 256];
        var random = new System.Random(35170);

        for (var row = 0; row < 256; row++)
        {
            for (var column = 0; column < 256; column++)
            {
                // Samples pixel centers, so column 0 gives u = .5/256, not 0.
                var u = (column + .5f) / 256f;
                var v = (row + .5f) / 256f;
                var flat = pigment(u, v);
                var longWave = 8f * Mathf.Sin(2f * Mathf.PI * (22f * u + 17f * v + .3f * Mathf.Sin(v * 31f)));
                // random.Next(-14, 15) gives -14..14, and the wave truncates to -8..8, so grain
                // lies in -22..22.
                var state = new Pile { grain = random.Next(-14, 15) + (int)longWave };
                colors[row * 256 + column] = new Color32(
                    Fiber(flat.r, ref state),
                    Fiber(flat.g, ref state),
                    Fiber(flat.b, ref state),
                    255);
            }
        }

        // The texture is created with mipmaps. Apply(true, true) rebuilds them and makes the pixel
        // data no longer readable from script.
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = name };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.anisoLevel = 4;
        texture.ignoreMipmapLimit = true;
        texture.SetPixels32(colors);
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// The same grain shifts all three channels with clamping. For example, 235 + 22 = 257 is
    /// stored as 255.
    /// </summary>
    private static byte Fiber(byte channel, ref Pile pile) => (byte)Mathf.Clamp(channel + pile.grain, 0, 255);

    private struct Pile
    {
        public int grain;
    }

    private static void Ellipsoid(KandrakarHeart.Surface mesh, Vector3 center, Vector3 radius, int segments, int bands)
    {
        mesh.Ellipsoid(center, Vector3.right, Vector3.up, Vector3.forward, radius, segments, bands);
    }

    private static void AddStuffed(
        KandrakarHeart.Surface mesh,
        ValuableHitboxes hitboxes,
        Vector3 center,
        Vector3 radius,
        float tilt = 0,
        int segments = 20,
        int bands = 12)
    {
        // Tilt is in degrees about z, so only the x and y axes rotate and forward stays fixed.
        var rotation = Quaternion.Euler(0, 0, tilt);
        var sideways = rotation * Vector3.right;
        var upward = rotation * Vector3.up;

        mesh.Ellipsoid(center, sideways, upward, Vector3.forward, radius, segments, bands);

        const int rings = 7;
        const int ringPoints = 12;
        const float inner = .14f;
        const float outer = 3.0015926f;
        var ringPositions = new Vector3[rings][];
        for (var ring = 0; ring < rings; ring++)
        {
            // The seven latitudes run from .14 to outer in six equal steps of about .477 radians,
            // measured from the tilted upward axis.
            var latitude = Mathf.Lerp(inner, outer, ring / (float)(rings - 1));
            var points = ringPositions[ring] = new Vector3[ringPoints];
            for (var point = 0; point < points.Length; point++)
            {
                var longitude = 2f * Mathf.PI * point / points.Length;
                // Each ring has 12 points spaced 30° apart, placed on the same tilted ellipsoid
                // that was just added to the mesh.
                points[point] = center + upward * (radius.y * Mathf.Cos(latitude))
                    + Mathf.Sin(latitude) * (sideways * (radius.x * Mathf.Cos(longitude)) + Vector3.forward * (radius.z * Mathf.Sin(longitude)));
            }
        }
        // The hitboxes receive one jagged array per stuffed part, with seven rings of twelve
        // points each.
        hitboxes.Rings(ringPositions);
    }
}

/*
 * Builds a jewelled wand model under a given parent and can also register matching collision
 * shapes. The handle, badge, crescent neck, crystal and gems are built from arrays of point rings.
 * Profile, Ellipsoid, Crescent and InsetStar produce those rings through Ring. The rings go into
 * seven PlushMesh groups by colour, and each group is mounted at the end as one child with its own
 * material. Every hitbox call uses a null-conditional, so passing null hitboxes builds the visual
 * alone.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValsaFen;

internal static class MoonPrismWand
{
    internal const string CrystalName = "Pearlescent silver crystal";

    internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
    {
        // The root copies the parent's layer. SetParent with false keeps the root at the parent's
        // local origin.
        var root = new GameObject("Moon Prism Wand") { layer = parent.gameObject.layer }.transform;
        root.SetParent(parent, false);
        hitboxes?.AttachTo(root);
        var pink = new PlushMesh();
        var jewels = new PlushMesh();
        var star = new PlushMesh();
        var crystal = new PlushMesh();
        var ruby = new PlushMesh();
        var emerald = new PlushMesh();
        var amber = new PlushMesh();
        // Each tuple is (distance along the axis, radius). A flat value of 0.8 shrinks one
        // cross-section axis to 80%, so the handle is elliptical rather than round.
        var handle = Profile(Vector3.zero, Vector3.forward, [(-0.289f, 0.031f), (-0.281f, 0.032f), (-0.258f, 0.027f), (-0.197f, 0.021f), (-0.099f, 0.019f), (0.009f, 0.022f), (0.056f, 0.026f), (0.090f, 0.035f), (0.114f, 0.027f)], 20, 0.8f);
        pink.AddSweep(handle);
        // Hitbox rings reuse a subset of the visual rings. Ring 4 ends the first segment and
        // starts the second so the two join.
        hitboxes?.Rings(handle[0], handle[2], handle[4]);
        hitboxes?.Rings(handle[4], handle[6], handle[7], handle[8]);
        var grip = Profile(Vector3.zero, Vector3.forward, [(-0.323f, 0.020f), (-0.319f, 0.029f), (-0.311f, 0.036f), (-0.300f, 0.035f), (-0.294f, 0.028f), (-0.287f, 0.036f), (-0.274f, 0.033f), (-0.269f, 0.025f)], 20, 0.83f);
        jewels.AddSweep(grip);
        hitboxes?.Rings(grip[0], grip[2], grip[5], grip[7]);
        Ellipsoid(pink, BadgeCenter, new Vector3(0.062f, 0.027f, 0.060f), 24, 10);
        hitboxes?.Rings(Profile(BadgeCenter, Vector3.up, [(-0.046f, 0.024f), (-0.016f, 0.056f), (0.016f, 0.056f), (0.046f, 0.028f)], 12));
        var neck = Crescent();
        jewels.AddSweep(neck);
        // Takes every second point (6 of 12) from each of the crescent's 29 rows.
        hitboxes?.Tube([.. neck.Select(r => new[] { r[0], r[2], r[4], r[6], r[8], r[10] }).SelectMany(r => r)], 6, 4);
        var neckAttach = new Vector3(-0.072f, 0.000f, 0.206f);
        var toCrystal = CrystalCenter - neckAttach;
        // The stem starts 0.008 behind neckAttach and stops 0.02 short of the crystal centre. That
        // end lies inside the crystal, whose smallest semi-axis is 0.034.
        jewels.AddSweep(Profile(neckAttach, toCrystal.normalized, [(-0.008f, 0.018f), (0.018f, 0.012f), (toCrystal.magnitude - 0.02f, 0.010f)], 12));
        Ellipsoid(crystal, CrystalCenter, new Vector3(0.039f, 0.034f, 0.039f), 22, 12);
        hitboxes?.Rings(Profile(CrystalCenter, Vector3.up, [(-0.032f, 0.012f), (-0.019f, 0.032f), (0f, 0.039f), (0.019f, 0.032f), (0.032f, 0.012f)], 12));
        // side takes only -1 and 1, mirroring badge trim, gems, beads and star onto both faces
        // along ±Y.
        for (var side = -1; side <= 1; side += 2)
        {
            var normal = Vector3.up * side;
            jewels.AddSweep(Profile(BadgeCenter, normal, [(0.013f, 0.049f), (0.024f, 0.050f), (0.032f, 0.043f), (0.037f, 0.033f), (0.041f, 0.029f)], 24));
            star.AddSweep(Profile(BadgeCenter, normal, [(0.037f, 0.026f), (0.042f, 0.024f)], 18));
            var jewelCenter = BadgeCenter + normal * 0.043f;
            Ellipsoid(ruby, jewelCenter + new Vector3(-0.011f, 0, 0.009f), Vector3.one * 0.012f, 12, 8);
            Ellipsoid(emerald, jewelCenter + new Vector3(0.011f, 0, 0.009f), Vector3.one * 0.010f, 12, 8);
            Ellipsoid(amber, jewelCenter + new Vector3(0.001f, 0, -0.011f), Vector3.one * 0.010f, 12, 8);
            // Seven beads sit at 2π/7 steps on a 0.042 circle, lifted 0.032 off the badge face.
            for (var i = 0; i < 7; i++)
            {
                var angle = 2 * MathF.PI * i / 7;
                var point = new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * 0.042f;
                Ellipsoid(jewels, BadgeCenter + point + normal * 0.032f, Vector3.one * 0.0065f, 10, 6);
            }
            InsetStar(star, new Vector3(0, side * 0.0225f, 0.021f), normal);
        }
        jewels.Mount(root, "Sculpted gold crescent and jewelry", Metal("Warm polished gold", new Color32(248, 190, 67, 255), 0.74f, 0.55f));
        pink.Mount(root, "Pink lacquer handle", PlayerShell.Surface("Rose lacquer", new Color32(223, 48, 139, 255), 0.75f));
        star.Mount(root, "Star and medallion enamel", PlayerShell.Surface("Blush enamel", new Color32(255, 151, 204, 255), 0.65f));
        crystal.Mount(root, CrystalName, Metal("Moon crystal", new Color32(195, 239, 250, 255), 0.90f, 0.15f));
        ruby.Mount(root, "Ruby", PlayerShell.Surface("Ruby", new Color32(240, 51, 96, 255), 0.82f));
        emerald.Mount(root, "Jade", PlayerShell.Surface("Jade", new Color32(58, 200, 146, 255), 0.83f));
        amber.Mount(root, "Amber", PlayerShell.Surface("Amber", new Color32(249, 214, 100, 255), 0.83f));
        return root;
    }

    private static Vector3[][] Crescent()
    {
        // With cos = outerOffset/0.137, the outer arc's x, -cos·0.137, reaches -outerOffset ≈
        // 0.0846 at the half angle. The inner arc, 0.054 - cos·0.112, reaches the same x, so both
        // arcs meet at the horn tips.
        const float outerOffset = -0.084638864f;
        var outerHalfAngle = MathF.Acos(outerOffset / 0.137f);
        var innerHalfAngle = MathF.Acos((outerOffset + 0.054f) / 0.112f);
        var rows = new Vector3[29][];
        for (var i = 0; i < rows.Length; i++)
        {
            // t stops at ±0.996 rather than ±1. At the tips the outer and inner points coincide,
            // and the cross-section would collapse to zero width.
            var t = Mathf.Lerp(-0.996f, 0.996f, i / 28f);
            var outerAngle = outerHalfAngle * t;
            var innerAngle = innerHalfAngle * t;
            var outer = new Vector3(-MathF.Cos(outerAngle) * 0.137f, 0, 0.239f + MathF.Sin(outerAngle) * 0.137f);
            var inner = new Vector3(0.054f - MathF.Cos(innerAngle) * 0.112f, 0, 0.239f + MathF.Sin(innerAngle) * 0.112f);
            var half = (outer - inner) * 0.5f;
            var center = (outer + inner) * 0.5f;
            // Each row is an ellipse between the paired outer and inner points. Its vertical
            // radius is capped at 0.024 and thins to 87% of the half-width toward the tips.
            var radius = Mathf.Min(0.024f, half.magnitude * 0.87f);
            rows[i] = new Vector3[12];
            for (var j = 0; j < rows[i].Length; j++)
            {
                var phase = j * 2 * MathF.PI / 12;
                rows[i][j] = center + half * MathF.Cos(phase) + Vector3.up * (MathF.Sin(phase) * radius);
            }
        }
        return rows;
    }

    private static Vector3[][] Profile(Vector3 center, Vector3 axis, (float Along, float Radius)[] profile, int sides, float flat = 1f)
    {
        // Crossing with up when the axis is nearly vertical would give a near-zero vector, so
        // forward is used instead.
        var x = Vector3.Cross(MathF.Abs(axis.y) > .9f ? Vector3.forward : Vector3.up, axis).normalized;
        var y = Vector3.Cross(axis, x);
        return Array.ConvertAll(profile, p => Ring(sides, angle => center + axis * p.Along + p.Radius * (x * MathF.Cos(angle) - y * (flat * MathF.Sin(angle)))));
    }

    private static void Ellipsoid(PlushMesh mesh, Vector3 center, Vector3 scale, int sides, int rows)
    {
        var profile = new Vector3[rows + 1][];
        for (var row = 0; row <= rows; row++)
        {
            // Polar angles run from 0.035 to π-0.035, so the end rings never collapse to a single
            // point. For example, rows = 8 gives 9 rings.
            var angle = Mathf.Lerp(0.035f, MathF.PI - 0.035f, (float)row / rows);
            var radius = MathF.Sin(angle);
            var y = scale.y * MathF.Cos(angle);
            profile[row] = Ring(sides, phase => center + new Vector3(scale.x * radius * MathF.Cos(phase), y, scale.z * radius * MathF.Sin(phase)));
        }
        mesh.Add(profile);
    }

    private static void InsetStar(PlushMesh mesh, Vector3 center, Vector3 face)
    {
        var star = new Vector3[11][];
        for (var i = 0; i < star.Length; i++)
        {
            // Eleven points at 36° steps alternate between tip radius 0.0135 and notch radius
            // 0.0062. Point 10 lands at 2π and repeats point 0, which closes the outline.
            var angle = MathF.PI * i / 5;
            var radius = i % 2 == 0 ? 0.0135f : 0.0062f;
            var point = center + new Vector3(radius * MathF.Sin(angle), 0, radius * MathF.Cos(angle));
            // Each point stores the centre and the outline point, each pushed 0.001 to either side
            // of the face.
            star[i] = [center - face * 0.001f, point - face * 0.001f, point + face * 0.001f, center + face * 0.001f];
        }
        for (var i = 0; i < star.Length - 1; i++)
        {
            var a = star[i];
            var b = star[i + 1];
            // Each wedge adds one triangle just behind the face and one just in front, giving a
            // thin two-sided star.
            mesh.Add([new[] { a[0], a[1], b[1] }, new[] { a[3], a[2], b[2] }]);
        }
    }

    private static Vector3[] Ring(int count, Func<float, Vector3> point)
    {
        var ring = new Vector3[count];
        // Angles start at 0 and step by 2π/count, so the last point is one step short of 2π and no
        // point is duplicated.
        for (var i = 0; i < count; i++) ring[i] = point(i * 2 * MathF.PI / count);
        return ring;
    }

    private static Material Metal(string name, Color color, float smoothness, float metallic)
    {
        var material = PlayerShell.Surface(name, color, smoothness);
        // Builds the colour and smoothness material first, then sets the shader's _Metallic float.
        material.SetFloat("_Metallic", metallic);
        return material;
    }

    /// <summary>
    /// The badge and crystal centres are shared by the visual meshes, gem placement and hitbox
    /// rings.
    /// </summary>
    private static readonly Vector3 CrystalCenter = new(-0.016f, 0.006f, 0.212f);
    private static readonly Vector3 BadgeCenter = new(-0.022f, 0, 0.101f);
}

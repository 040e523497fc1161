/*
 * Builds a music box model procedurally under a given transform: a beveled rectangular walnut
 * case, a hinged lid painted inside and out, a lake set into the felt well, and a waltzing pair of
 * figures. BuildVisual is the entry point. It creates named child transforms with Part, fills
 * KandrakarHeart.Surface accumulators with caps, bands, tubes and ellipsoids, and passes each one
 * to Add with a name and colour. All sizes are metres in the root's local space, derived from the
 * shared Width, Depth, Rim and Bevel constants through Ring and its lid and castle variants. Last,
 * it sets the hitbox rings and hands the lid, the dancing pair and the prince's two feet to
 * HeldMoonWaltz.Attach.
 */
using System;
using UnityEngine;

namespace ValsaFen
{
    internal static class MoonWaltzBox
    {
        /// <summary>
        /// Width runs along x and Depth along z of the case outline. Rim is the height of the case
        /// top, where the lid hinge sits.
        /// </summary>
        private const float Width = 0.316f;
        private const float Depth = 0.242f;
        private const float Rim = 0.083f;
        /// <summary>
        /// Ring cuts every octagonal outline's corners by this amount. Any width or depth passed to
        /// Ring must stay above twice Bevel (0.032), or the corner points cross over.
        /// </summary>
        private const float Bevel = 0.016f;
        private static readonly Color Gold = new Color32(194, 153, 89, 255);
        private static readonly Color Ivory = new Color32(242, 236, 245, 255);
        /// <summary>
        /// The hinge sits at the top of the rim, 0.116 toward +z, just inside the back edge at
        /// Depth/2 = 0.121. LidRing shifts lid geometry back by 0.117 so that a lid whose origin is
        /// here covers the case.
        /// </summary>
        private static readonly Vector3 Hinge = new Vector3(0f, Rim, 0.116f);

        internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
        {
            var root = Part(parent, "Moon Palace Music Box");
            var wood = new KandrakarHeart.Surface();
            var brass = new KandrakarHeart.Surface();
            var velvet = new KandrakarHeart.Surface();
            // These rings stack from y 0 up to Rim. The bottom is inset, the foot flares to full
            // Width at 0.009, the body stays full to 0.077, and the rim insets slightly at Rim.
            // Mouth lies at the same height but narrower, giving the brass border. Seat drops to
            // 0.035 to form the felt well.
            var bottom = Ring(Width - 0.014f, Depth - 0.013f, 0f);
            var foot = Ring(Width, Depth, 0.009f);
            var body = Ring(Width, Depth, 0.077f);
            var rim = Ring(Width - 0.009f, Depth - 0.008f, Rim);
            var mouth = Ring(Width - 0.033f, Depth - 0.031f, Rim);
            var seat = Ring(Width - 0.041f, Depth - 0.038f, 0.035f);
            wood.Cap(bottom, Vector3.down);
            wood.Band(bottom, foot, Vector3.zero);
            wood.Band(foot, body, Vector3.zero);
            wood.Band(body, rim, Vector3.up);
            brass.Band(rim, mouth, Vector3.up);
            velvet.Band(mouth, seat, Vector3.zero);
            velvet.Cap(seat, Vector3.up);
            // A thin brass strip wraps the case between heights 0.004 and 0.006.
            brass.Band(Ring(Width - 0.015f, Depth - 0.014f, 0.004f), Ring(Width - 0.010f, Depth - 0.009f, 0.006f), Vector3.zero);
            // A flattened brass ellipsoid sits at z -0.121, which is -Depth/2, so it lies on the
            // front face.
            brass.Ellipsoid(new Vector3(0f, 0.052f, -0.121f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.013f, 0.009f, 0.0035f), 12, 6);
            // The hinge pin is a constant-radius tube along x from -0.11 to 0.11 through the Hinge
            // point.
            brass.Tube(new[] { Hinge + Vector3.left * 0.11f, Hinge + Vector3.right * 0.11f }, _ => 0.0032f, Vector3.up, 10);
            // One grain texture is generated once here and shared by the case and the lid.
            var grain = WoodGrain();
            wood.Add(root, "Dark walnut case", Color.white, 0.34f, 0f, default, grain);
            brass.Add(root, "Brass fittings and inlay", Gold, 0.61f, 0.45f);
            velvet.Add(root, "Deep blue felt", new Color32(21, 37, 58, 255), 0.22f, 0f);
            // The lid part is placed at Hinge, so any rotation of this transform swings the lid
            // about the hinge line.
            var lid = Part(root, "Hinged walnut lid", Hinge);
            BuildLid(lid, grain);
            BuildLake(root);
            // The pair stands at y 0.045, just above the lake surface at 0.043.
            var waltz = Part(root, "Waltzing pair", new Vector3(0f, 0.045f, -0.012f));
            // The queen sits at x -0.028 with yaw -90, which turns her local -z (where the face
            // and hands are) toward +x. The prince sits at +0.028 with yaw +90, so the two face
            // each other.
            BuildQueen(Part(waltz, "Neo-Queen Serenity", Vector3.left * 0.028f, -90f));
            var prince = Part(waltz, "Prince Endymion", Vector3.right * 0.028f, 90f);
            // Item1 is the left step transform and Item2 the right, as built by StepFoot.
            var steps = BuildPrince(prince);
            hitboxes.AttachTo(root);
            // The third ring is slightly deeper than the case (0.249 against 0.242) and sits at
            // 0.107, so the hitbox also covers the closed lid.
            hitboxes.Rings(new[] { bottom, foot, Ring(Width, 0.249f, Rim + 0.024f) });
            HeldMoonWaltz.Attach(parent.gameObject, lid, waltz, steps.Item1, steps.Item2);
            return root;
        }

        /// <summary>
        /// Lid geometry is in hinge space. Heights run from the edge at 0 through the bevel at
        /// 0.004 and the recess at Bevel up to the panel top at 0.022. The sky cap faces down from
        /// the edge ring and forms the lid's underside.
        /// </summary>
        private static void BuildLid(Transform lid, Texture2D grain)
        {
            var edge = LidRing(Width - 0.007f, Depth - 0.007f, 0f);
            var bevel = LidRing(Width, Depth, 0.004f);
            var recess = LidRing(Width, Depth, Bevel);
            var panel = LidRing(Width - 0.012f, Depth - 0.011f, 0.022f);
            var wood = new KandrakarHeart.Surface();
            wood.Band(edge, bevel, Vector3.zero);
            wood.Band(bevel, recess, Vector3.zero);
            wood.Band(recess, panel, Vector3.up);
            wood.Cap(panel, Vector3.up);
            wood.Add(lid, "Beveled walnut lid", Color.white, 0.39f, 0f, default, grain);
            var sky = new KandrakarHeart.Surface();
            sky.Cap(edge, Vector3.down);
            sky.Add(lid, "Midnight sky behind the castle", new Color32(27, 37, 73, 255), 0.32f, 0f, new Color(0.025f, 0.036f, 0.084f));
            var paint = new KandrakarHeart.Surface();
            // The sigil sits at 0.02265, just above the panel top at 0.022, and at z -0.117, the
            // lid's centre after the LidRing shift.
            var sigil = new Vector3(0f, 0.02265f, -0.117f);
            Crescent(paint, sigil, Vector3.right, Vector3.forward, Vector3.up, 0.044f);
            paint.Loop(sigil, Vector3.right, Vector3.forward, 0.064f, 0.064f, 0.0011f, 40, 5);
            for (var i = 0; i < 8; i++)
            {
                // Eight stars sit every 45° on radius 0.081, which is 0.017 outside the 0.064 ring
                // around the sigil.
                var angle = i * Mathf.PI / 4f;
                var radius = 0.064f + 0.017f;
                var offset = new Vector3(radius * Mathf.Cos(angle), 0f, radius * Mathf.Sin(angle));
                Star(paint, sigil + offset, Vector3.right, Vector3.forward, Vector3.up, 0.0048f);
            }
            paint.Add(lid, "Golden crescent and engraved stars", Gold, 0.58f, 0.42f);
            var castle = new KandrakarHeart.Surface();
            var windows = new KandrakarHeart.Surface();
            // CastleDecal maps a drawing coordinate (x, height) onto the underside: y takes the
            // depth and z = -0.038 - height. For example, (0, 0.025) becomes (0, -0.0012, -0.063).
            // The base sits at -0.0012, towers at -0.0014 and windows at -0.0017 or -0.0018, so
            // each later layer lies a little further below the sky cap and no two layers share a
            // plane.
            castle.Cap(new[]
            {
                CastleDecal(-0.126f, 0.005f), CastleDecal(0.126f, 0.005f), CastleDecal(0.117f, 0.026f),
                CastleDecal(0.075f, 0.029f), CastleDecal(0f, 0.025f), CastleDecal(-0.078f, 0.032f), CastleDecal(-0.117f, 0.026f)
            }, Vector3.down);
            Tower(0f, 0.021f, 0.159f, 0.022f, castle, windows);
            Tower(-0.04f, 0.022f, 0.121f, 0.014f, castle, windows);
            Tower(0.04f, 0.022f, 0.121f, 0.014f, castle, windows);
            Tower(-0.074f, 0.022f, 0.097f, 0.013f, castle, windows);
            Tower(0.074f, 0.022f, 0.097f, 0.013f, castle, windows);
            Tower(-0.101f, 0.017f, 0.073f, 0.010f, castle, windows);
            Tower(0.101f, 0.017f, 0.073f, 0.010f, castle, windows);
            castle.Add(lid, "Flat Moon Palace silhouette", new Color32(176, 197, 238, 255), 0.40f, 0f, new Color(0.15f, 0.21f, 0.38f));
            // The moon crescent belongs to the windows surface, so it shares the warm light
            // colour. Its back and down vectors match the underside orientation.
            Crescent(windows, CastleDecal(0.102f, 0.151f, -0.0017f), Vector3.right, Vector3.back, Vector3.down, 0.014f);
            for (var i = 0; i < 11; i++)
            {
                // These are fixed pseudo-random positions. i*37%21 steps through offsets 0..20,
                // for example i=1 gives 16, so x = 0.063, and i*13%7 gives height 0.100 + 6*0.011
                // = 0.166. A star is skipped when |x| < 0.030 and height < 0.164, the area of the
                // central tower, whose tip is at 0.159.
                var x = ((i * 37 % 21) - 10) * 0.0105f;
                var height = 0.100f + (i * 13 % 7) * 0.011f;
                var onTower = Mathf.Abs(x) < 0.030f && height < 0.164f;
                if (!onTower) Star(windows, CastleDecal(x, height, -0.0017f), Vector3.right, Vector3.back, Vector3.down, 0.0024f);
            }
            windows.Add(lid, "Moonlight, palace windows and stars", new Color32(248, 220, 156, 255), 0.45f, 0f, new Color(0.48f, 0.31f, 0.12f));
        }

        /// <summary>
        /// The lake is an oval of radii 0.132 by 0.098 centred at y 0.043. The shore loop sits
        /// 0.0005 lower, and the water is a 48-point capped disk of the same radii.
        /// </summary>
        private static void BuildLake(Transform root)
        {
            var stone = new KandrakarHeart.Surface();
            var water = new KandrakarHeart.Surface();
            var inlay = new KandrakarHeart.Surface();
            var basin = new Vector3(0f, 0.043f, -0.008f);
            stone.Loop(basin - Vector3.up * 0.0005f, Vector3.right, Vector3.forward, 0.132f, 0.098f, 0.0033f, 40, 6);
            var disk = new Vector3[48];
            for (var i = 0; i < disk.Length; i++)
            {
                var a = Mathf.PI * 2f * i / disk.Length;
                disk[i] = basin + new Vector3(0.132f * Mathf.Cos(a), 0f, 0.098f * Mathf.Sin(a));
            }
            water.Cap(disk, Vector3.up);
            for (var ripple = 1; ripple <= 3; ripple++)
            {
                var curve = new Vector3[21];
                for (var i = 0; i < curve.Length; i++)
                {
                    // Each ripple is an arc of 2.65 radians starting at ripple*1.9. Its radii grow
                    // by 0.019 in x and 0.014 in z per ripple, so ripple 1 is 0.063 by 0.044. It
                    // floats 0.0009 above the water.
                    var a = ripple * 1.9f + 2.65f * i / (curve.Length - 1);
                    curve[i] = basin + new Vector3((0.044f + ripple * 0.019f) * Mathf.Cos(a), 0.0009f, (0.030f + ripple * 0.014f) * Mathf.Sin(a));
                }
                // The thickness follows a sine over t, thin at both ends (0.00018) and widest
                // mid-arc (0.0006).
                inlay.Tube(curve, t => 0.00018f + 0.00042f * Mathf.Sin(Mathf.PI * t), Vector3.up, 4);
            }
            stone.Add(root, "Antique gold lakeshore", Gold, 0.58f, 0.45f);
            water.Add(root, "Still sapphire lake", new Color32(33, 112, 159, 255), 0.92f, 0f, new Color(0.018f, 0.095f, 0.142f));
            inlay.Add(root, "Silver reflections in the lake", new Color32(110, 208, 241, 255), 0.64f, 0f, new Color(0.065f, 0.18f, 0.25f));
        }

        private static void BuildQueen(Transform queen)
        {
            var gown = new KandrakarHeart.Surface();
            var ribbons = new KandrakarHeart.Surface();
            var face = new KandrakarHeart.Surface();
            var hair = new KandrakarHeart.Surface();
            var eyes = new KandrakarHeart.Surface();
            // SkirtRing takes (y, x radius, z radius). The gown narrows from the hem at 0.001
            // through 0.019 to the waist at 0.052.
            var hem = SkirtRing(0.001f, 0.024f, 0.021f);
            var middle = SkirtRing(0.019f, 0.020f, 0.017f);
            var waist = SkirtRing(0.052f, 0.009f, 0.008f);
            gown.Cap(hem, Vector3.down);
            gown.Band(hem, middle, Vector3.zero);
            gown.Band(middle, waist, Vector3.zero);
            Oval(gown, 0f, 0.064f, 0.002f, 0.0125f, 0.017f, 0.008f);
            ribbons.Loop(new Vector3(0f, 0.004f, 0.007f), Vector3.right, Vector3.forward, 0.024f, 0.021f, 0.0011f, 24, 5);
            ribbons.Loop(new Vector3(0f, 0.053f, 0.005f), Vector3.right, Vector3.forward, 0.010f, 0.009f, 0.0012f, 16, 5);
            Arms(gown, face, false);
            Oval(face, 0f, 0.095f, -0.002f, 0.0105f, 0.0135f, 0.0095f);
            Oval(hair, 0f, 0.105f, 0.003f, 0.0116f, 0.0100f, 0.010f);
            for (var side = -1; side <= 1; side += 2)
            {
                var x = 0.0095f * side;
                Oval(hair, x, 0.111f, 0.0035f, 0.0051f, 0.0055f, 0.0051f);
                // Each tail runs from the bun down to y 0.044 and tapers from radius 0.0026 to
                // 0.0010 along its length.
                hair.Tube(new[]
                {
                    new Vector3(x, 0.108f, 0.006f), new Vector3(0.015f * side, 0.094f, 0.009f),
                    new Vector3(0.017f * side, 0.066f, 0.014f), new Vector3(0.018f * side, 0.044f, 0.018f)
                }, t => Mathf.Lerp(0.0026f, 0.0010f, t), Vector3.forward, 6);
                Oval(eyes, 0.004f * side, 0.097f, -0.0104f, 0.0013f, 0.0016f, 0.0008f);
            }
            // The small crescent sits on the forehead, above the eye ovals at 0.097.
            Crescent(eyes, new Vector3(0f, 0.1035f, -0.0095f), Vector3.right, Vector3.up, Vector3.back, 0.003f);
            gown.Add(queen, "Serenity's pearl gown and long gloves", Ivory, 0.46f, 0f);
            ribbons.Add(queen, "Silvery blue dress trim", new Color32(184, 214, 239, 255), 0.55f, 0f);
            face.Add(queen, "Porcelain face and hands", new Color32(244, 194, 167, 255), 0.36f, 0f);
            hair.Add(queen, "Golden odango buns and twin tails", new Color32(229, 188, 101, 255), 0.46f, 0f);
            eyes.Add(queen, "Tiara and eyes", new Color32(115, 78, 81, 255), 0.58f, 0f);
        }

        private static (Transform, Transform) BuildPrince(Transform prince)
        {
            var coat = new KandrakarHeart.Surface();
            var fittings = new KandrakarHeart.Surface();
            var epaulettes = new KandrakarHeart.Surface();
            var face = new KandrakarHeart.Surface();
            var hair = new KandrakarHeart.Surface();

            Oval(coat, 0f, 0.063f, 0.003f, 0.0140f, 0.0215f, 0.0100f);
            Oval(coat, 0f, 0.043f, 0.005f, 0.0110f, 0.0100f, 0.0080f);
            // The cape is drawn as two quads 0.0002 apart with opposite normals, so it shows from
            // both sides.
            fittings.Cap(new[]
            {
                new Vector3(-0.014f, 0.078f, 0.008f), new Vector3(0.014f, 0.078f, 0.008f),
                new Vector3(0.023f, 0.009f, 0.020f), new Vector3(-0.023f, 0.009f, 0.020f)
            }, Vector3.forward);
            fittings.Cap(new[]
            {
                new Vector3(-0.014f, 0.078f, 0.0078f), new Vector3(0.014f, 0.078f, 0.0078f),
                new Vector3(0.023f, 0.009f, 0.0198f), new Vector3(-0.023f, 0.009f, 0.0198f)
            }, Vector3.back);

            for (var side = -1; side <= 1; side += 2)
            {
                Oval(epaulettes, 0.012f * side, 0.075f, 0.002f, 0.0052f, 0.0043f, 0.0074f);
                // The eye ovals go into the hair surface and so take its dark colour.
                Oval(hair, 0.004f * side, 0.097f, -0.0112f, 0.0013f, 0.0013f, 0.0008f);
            }
            epaulettes.Tube(new[]
            {
                new Vector3(0.010f, 0.074f, -0.005f), new Vector3(0.002f, 0.061f, -0.009f),
                new Vector3(-0.009f, 0.051f, -0.004f)
            }, _ => 0.0015f, Vector3.forward, 5);

            Arms(coat, face, true);
            Oval(face, 0f, 0.096f, -0.002f, 0.0105f, 0.0143f, 0.0100f);
            Oval(hair, 0f, 0.107f, 0.0015f, 0.0115f, 0.0090f, 0.0110f);
            Oval(hair, -0.006f, 0.104f, -0.006f, 0.0061f, 0.0050f, 0.0060f);

            coat.Add(prince, "Endymion's midnight uniform", new Color32(34, 42, 72, 255), 0.48f, 0f);
            fittings.Add(prince, "Wine-red cape", new Color32(107, 25, 49, 255), 0.43f, 0f);
            epaulettes.Add(prince, "Gold epaulettes and sash", Gold, 0.58f, 0.42f);
            face.Add(prince, "Porcelain face and hands", new Color32(225, 169, 143, 255), 0.37f, 0f);
            hair.Add(prince, "Dark swept hair and eyes", new Color32(39, 31, 47, 255), 0.47f, 0f);
            // The boots are built after the body. Their transforms are returned so the caller can
            // animate the steps.
            return (StepFoot(prince, -1), StepFoot(prince, 1));
        }

        private static void Arms(KandrakarHeart.Surface sleeves, KandrakarHeart.Surface hands, bool prince)
        {
            for (var side = -1; side <= 1; side += 2)
            {
                var z = prince ? -0.0265f : -0.0285f;
                // The queen's +x hand is raised to 0.075 and the prince's -x hand is raised. After
                // the yaws and the ±0.028 offsets, both raised hands land near (0.001, 0.075,
                // 0.012) in pair space and both lowered hands near (0.001, 0.067, -0.012), so the
                // pairs of hands meet.
                var height = (prince ? -side : side) < 0 ? 0.067f : 0.075f;
                var hand = new Vector3(side * 0.012f, height, z);
                sleeves.Tube(new[]
                {
                    new Vector3(side * 0.011f, 0.073f, 0.001f),
                    new Vector3(side * 0.019f, height - 0.005f, -0.009f), hand
                }, t => Mathf.Lerp(0.0045f, 0.0027f, t), Vector3.up, 7);
                Oval(hands, hand.x, hand.y, hand.z, 0.0032f, 0.0030f, 0.0040f);
            }
        }

        /// <summary>
        /// This builds a lune between an outer half circle (c = -1) and a flatter inner curve (c =
        /// -0.31), sweeping from -90° to 90° and bulging toward -x.
        /// </summary>
        private static void Crescent(KandrakarHeart.Surface target, Vector3 center, Vector3 x, Vector3 y, Vector3 normal, float radius)
        {
            const int steps = 24;
            const float start = -0.50f * Mathf.PI, end = 0.50f * Mathf.PI;
            Vector3 P(int i, float c)
            {
                var angle = start + (end - start) * i / steps;
                return center + radius * (x * (c * Mathf.Cos(angle)) + y * Mathf.Sin(angle));
            }
            for (var i = 0; i < steps; i++)
            {
                // At both end angles cos is 0, so the two curves meet. Skipping the first triangle
                // at i = 0 and the second at the last step drops the two triangles that would be
                // degenerate.
                if (i > 0) target.Triangle(P(i, -1f), P(i, -0.31f), P(i + 1, -1f), normal);
                if (i < steps - 1)
                    target.Triangle(P(i, -0.31f), P(i + 1, -0.31f), P(i + 1, -1f), normal);
            }
        }

        private static void Star(KandrakarHeart.Surface target, Vector3 center, Vector3 x, Vector3 y, Vector3 normal, float radius)
        {
            var points = new Vector3[8];
            for (var i = 0; i < points.Length; i++)
            {
                var a = i * Mathf.PI / 4f;
                // Points alternate between full and 0.3 radius at 45° steps, so the fan makes a
                // four-pointed star.
                var size = radius * (i % 2 == 0 ? 1f : 0.3f);
                points[i] = center + size * (x * Mathf.Cos(a) + y * Mathf.Sin(a));
            }
            for (var i = 0; i < points.Length; i++)
                target.Triangle(center, points[i], points[(i + 1) % points.Length], normal);
        }

        private static Vector3[] Ring(float width, float depth, float height)
        {
            var w = width * 0.5f;
            var d = depth * 0.5f;
            // Every ring has the same eight points in the same order, so any two rings can be
            // banded point to point.
            return new[]
            {
                new Vector3(-w + Bevel, height, -d), new Vector3(w - Bevel, height, -d),
                new Vector3(w, height, -d + Bevel), new Vector3(w, height, d - Bevel),
                new Vector3(w - Bevel, height, d), new Vector3(-w + Bevel, height, d),
                new Vector3(-w, height, d - Bevel), new Vector3(-w, height, -d + Bevel)
            };
        }

        internal static Vector3[] LidRing(float width, float depth, float height) =>
            Array.ConvertAll(Ring(width, depth, height), v => v - Vector3.forward * 0.117f);

        internal static Vector3[] SkirtRing(float y, float x, float z)
        {
            var points = new Vector3[24];
            for (var i = 0; i < points.Length; i++)
            {
                var a = Mathf.PI * 2f * i / points.Length;
                // The eight scallops vary the radius by ±6.5%, for example 1.065 times at a = 0.
                // The whole skirt is shifted 0.007 toward +z.
                var scallop = 1f + 0.065f * Mathf.Cos(8f * a);
                points[i] = new Vector3(scallop * x * Mathf.Cos(a), y, scallop * z * Mathf.Sin(a) + 0.007f);
            }
            return points;
        }

        private static void Oval(KandrakarHeart.Surface part, float x, float y, float z, float rx, float ry, float rz) =>
            part.Ellipsoid(new Vector3(x, y, z), Vector3.right, Vector3.up, Vector3.forward, new Vector3(rx, ry, rz), 12, 8);

        private static Transform Part(Transform parent, string name, Vector3 offset = default, float yaw = 0f)
        {
            // The new object takes the parent's layer. SetParent with false keeps the offset and
            // yaw local to the parent.
            var part = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            part.SetParent(parent, false);
            part.localPosition = offset;
            part.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return part;
        }

        internal static Vector3 CastleDecal(float x, float height, float depth = -0.0012f) =>
            new Vector3(x, depth, -0.038f - height);

        private static void Tower(float x, float bottom, float tip, float half, KandrakarHeart.Surface castle, KandrakarHeart.Surface windows)
        {
            // The walls rise to 0.038 below the tip. The outline then flares 0.003 outward at that
            // height, pinches in to 0.55*half at 0.02 higher, and closes at the tip.
            var topY = tip - 0.038f;
            castle.Cap(new[]
            {
                CastleDecal(x - half, bottom, -0.0014f), CastleDecal(x + half, bottom, -0.0014f),
                CastleDecal(x + half, topY, -0.0014f), CastleDecal(x + half + 0.003f, topY, -0.0014f),
                CastleDecal(x + half * 0.55f, topY + 0.02f, -0.0014f),
                CastleDecal(x, tip, -0.0014f),
                CastleDecal(x - half * 0.55f, topY + 0.02f, -0.0014f),
                CastleDecal(x - half - 0.003f, topY, -0.0014f), CastleDecal(x - half, topY, -0.0014f)
            }, Vector3.down);
            for (var height = bottom + 0.010f; height < topY - 0.002f; height += 0.014f)
                windows.Cap(new[]
                {
                    CastleDecal(x - 0.002f, height, -0.0018f), CastleDecal(x + 0.002f, height, -0.0018f),
                    CastleDecal(x + 0.002f, height + 0.0055f, -0.0018f), CastleDecal(x, height + 0.007f, -0.0018f),
                    CastleDecal(x - 0.002f, height + 0.0055f, -0.0018f)
                }, Vector3.down);
        }

        private static Transform StepFoot(Transform prince, int side)
        {
            // The steps sit at x ±0.006 on the prince's local axes. Each boot is a tall leg oval
            // plus a toe oval pushed toward -z.
            var step = Part(prince, side < 0 ? "Left waltz step" : "Right waltz step", Vector3.right * (side * 0.006f));
            var boot = new KandrakarHeart.Surface();
            Oval(boot, 0f, 0.021f, 0.0025f, 0.0055f, 0.021f, 0.0055f);
            Oval(boot, 0f, 0.004f, -0.0025f, 0.0055f, 0.004f, 0.008f);
            boot.Add(step, "Black riding boot", new Color32(35, 36, 47, 255), 0.49f, 0f);
            return step;
        }

        private static Texture2D WoodGrain()
        {
            const int size = 128;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // Both angles span exactly one period across the 128 pixels, and every sine
                    // term uses whole multiples of them. The pattern therefore tiles seamlessly
                    // under Repeat wrapping.
                    float longitudinal = 2f * Mathf.PI * x / size, radial = 2f * Mathf.PI * y / size;
                    var grain = Mathf.Sin(6f * radial + 0.52f * Mathf.Sin(longitudinal) +
                                          0.22f * Mathf.Sin(3f * longitudinal + radial));
                    var swirl = Mathf.Sin(19f * radial + 0.36f * Mathf.Sin(2f * longitudinal));
                    // Red stays within about 50..80 around a base of 65, and green and blue vary
                    // less, so the result is always a dark brown.
                    pixels[y * size + x] = new Color32(
                        (byte)Mathf.Clamp(65f + 12f * grain + 3f * swirl, 0f, 255f),
                        (byte)Mathf.Clamp(38f + 7f * grain + 2f * swirl, 0f, 255f),
                        (byte)Mathf.Clamp(28f + 5f * grain + swirl, 0f, 255f), 255);
                }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "Dark walnut grain", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4
            };
            texture.SetPixels32(pixels);
            // Apply(true, false) builds the mip chain that the constructor requested and leaves
            // the pixels readable.
            texture.Apply(true, false);
            return texture;
        }
    }
}

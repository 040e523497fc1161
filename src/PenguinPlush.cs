/*
 * Builds a penguin plush in a pink or a blue variant from parametric surfaces, each sampled twice:
 * a dense ring grid for the rendered PlushMesh and a sparser one for ValuableHitboxes. Volumes
 * come from Shape, a superellipsoid evaluated on the (u, v) grids that Rings produces, while
 * straps, bands, scarf and tails use their own formulas. Colour is baked procedurally through
 * Fabric and Texture, and the face, belly and beak painters pass texel coordinates back through
 * the same Head, Body and Beak surfaces, so markings are placed by model-space position. The blue
 * variant gets open eyes and goggles, the pink one headphones and a scarf.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValsaFen
{
    /// <summary>
    /// The penguin, described directly. Its volumes are a head, body, two wings,
    /// two feet and a beak; the face and belly are painted onto the head and body.
    /// </summary>
    internal static class PenguinPlush
    {
        internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
            => BuildVisual(parent, hitboxes, false);

        internal static Transform BuildBlueVisual(Transform parent, ValuableHitboxes hitboxes)
            => BuildVisual(parent, hitboxes, true);

        /// <summary>
        /// Head and body centres and half-extents in the visual's local space; the colour painters
        /// also measure markings from HeadCenter and BodyCenter.
        /// </summary>
        static readonly Vector3 HeadCenter = new Vector3(0f, 0.678f, 0.035f);
        static readonly Vector3 HeadSize = new Vector3(0.394f, 0.348f, 0.271f);
        static readonly Vector3 BodyCenter = new Vector3(0f, 0.264f, -0.018f);
        static readonly Vector3 BodySize = new Vector3(0.247f, 0.233f, 0.198f);
        /// <summary>
        /// Pink pairs with Ivory and Blue with CoolIvory as base and belly colours of the two
        /// variants.
        /// </summary>
        static readonly Color32 Pink = new Color32(0xed, 0x73, 0x9f, 0xff);
        static readonly Color32 Ivory = new Color32(0xfa, 0xee, 0xf1, 0xff);
        static readonly Color32 Blue = new Color32(0x24, 0x66, 0xba, 0xff);
        static readonly Color32 CoolIvory = new Color32(0xea, 0xf6, 0xfd, 0xff);

        /// <summary>
        /// Shared by the beak mesh, Beak and BeakColor; BeakColor's mouth uses fixed y values, so
        /// moving this centre alone shifts the mouth off the beak.
        /// </summary>
        static readonly Vector3 BeakCenter = new Vector3(0f, 0.565f, 0.292f);

        static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes, bool blue)
        {
            // The root takes the parent's layer and has the hitboxes attached before any shape is
            // added. Head and body render at 32×21 and 28×17 but give 16×7 hitboxes; Volume
            // applies the same split (20×13 versus 12×7) to smaller parts, so each hitbox is a
            // coarser sampling of the same surface function.
            string color = blue ? "Blue" : "Pink"; Transform visual = new GameObject(color + " penguin plush") { layer = parent.gameObject.layer }.transform; visual.SetParent(parent, false); hitboxes.AttachTo(visual); PlushMesh headMesh = new PlushMesh(); PlushMesh bodyMesh = new PlushMesh(); PlushMesh wingMesh = new PlushMesh(); PlushMesh footMesh = new PlushMesh(); PlushMesh beakMesh = new PlushMesh(); headMesh.Add(Rings(32, 21, (u, v) => Head(u, v))); hitboxes.Rings(Rings(16, 7, (u, v) => Head(u, v))); bodyMesh.Add(Rings(28, 17, (u, v) => Body(u, v))); hitboxes.Rings(Rings(16, 7, (u, v) => Body(u, v))); void Volume(PlushMesh mesh, Func<float, float, Vector3> point) { mesh.Add(Rings(20, 13, point)); hitboxes.Rings(Rings(12, 7, point)); }
            // Mirrors each wing and foot across x with sign −1 and +1. A wing's axis points down
            // and away from the body, so its 0.174 length lies along that slant; feet use floor 0,
            // clamping any point below y = 0 onto it for flat soles.
            foreach (int sign in new[] { -1, 1 }) { Vector3 wingCenter = new Vector3(sign * 0.258f, 0.273f, -0.004f); Vector3 wingAxis = new Vector3(sign * 0.55f, -0.835f, 0f).normalized; Vector3 wingSize = new Vector3(0.073f, 0.174f, 0.084f); Volume(wingMesh, (u, v) => Shape(wingCenter, wingSize, u, v, floor: float.NegativeInfinity, axis: wingAxis)); Vector3 footCenter = new Vector3(sign * 0.133f, 0.062f, 0.098f); Vector3 footSize = new Vector3(0.107f, 0.081f, 0.140f); Volume(footMesh, (u, v) => Shape(footCenter, footSize, u, v, 1f, floor: 0f)); }
            // Beak width grows from 0.080 at v = 0 (bottom) to 0.127 at v = 1 (top); this must
            // stay identical to Beak, which BeakColor uses to place the mouth.
            Volume(beakMesh, (u, v) => Shape(BeakCenter, new Vector3(Mathf.Lerp(0.080f, 0.127f, v), 0.088f, 0.075f), u, v, 0.86f));
            // Accessories come after the head rings exist, because AddOpenEyes builds its patches
            // from headMesh.
            if (blue) { AddOpenEyes(visual, headMesh); AddGoggles(visual, hitboxes); } else { AddHeadphones(visual, hitboxes); AddScarf(visual, hitboxes); }
            // Face and belly textures map each texel's (u, v) through Head or Body, so FaceColor
            // and BellyColor receive model-space points; wings and feet are flat colours with only
            // fabric grain.
            headMesh.Mount(visual, color + " head and white face", Fabric("Face plush", (u, v) => FaceColor(Head(u, v), blue))); bodyMesh.Mount(visual, color + " torso and ivory belly", Fabric("Belly plush", (u, v) => BellyColor(Body(u, v), blue))); Color32 wingColor = blue ? new Color32(0x1b, 0x4c, 0x97, 0xff) : new Color32(0xd7, 0x52, 0x89, 0xff); wingMesh.Mount(visual, "Soft " + color.ToLowerInvariant() + " wings", Fabric("Wing plush", (u, v) => wingColor)); footMesh.Mount(visual, "Orange padded feet", Fabric("Orange felt", (u, v) => new Color32(0xf8, 0x96, 0x2c, 0xff))); beakMesh.Mount(visual, "Smiling orange beak", Fabric("Smiling beak felt", (u, v) => BeakColor(Beak(u, v)))); return visual;
        }

        private static void AddOpenEyes(Transform penguin, PlushMesh head)
        {
            // Two fixed round eyes, each slightly elongated downward, with
            // subtle white glints.
            PlushMesh eyeMesh = new PlushMesh();
            // Both eyes sit at y 0.611, 0.164 either side of centre, with a vertical half-size
            // larger than the horizontal one.
            foreach (int sign in new[] { -1, 1 })
                eyeMesh.AddFrontPatch(head, new Vector2(sign * 0.164f, 0.611f), new Vector2(0.046f, 0.062f), 40, 10);
            var material = PlayerShell.Surface("Deep navy button eyes", Color.white, 0.78f);
            material.mainTexture = Texture("Eye highlights", 64, (u, v) =>
            {
                Vector2 pixel = new Vector2(u, v);
                // Each glint is full within a core radius and fades linearly to zero: the large
                // one is full within 0.056 of (0.340, 0.700) and gone at 0.112; the small one
                // peaks at 0.72 within 0.022 and vanishes at 0.047.
                float large = Mathf.Clamp01((0.112f - Vector2.Distance(pixel, new Vector2(0.340f, 0.700f))) / 0.056f);
                float small = 0.72f * Mathf.Clamp01((0.047f - Vector2.Distance(pixel, new Vector2(0.650f, 0.480f))) / 0.025f);
                // Taking the maximum keeps overlapping glints from exceeding the highlight colour.
                return Blend(new Color32(0x17, 0x27, 0x43, 0xff), new Color32(0xfa, 0xfc, 0xff, 0xff), Mathf.Max(large, small));
            });
            eyeMesh.Mount(penguin, "Open navy eyes", material);
        }

        private static void AddGoggles(Transform penguin, ValuableHitboxes hitboxes)
        {
            PlushMesh strapMesh = new PlushMesh();
            PlushMesh frameMesh = new PlushMesh();
            PlushMesh trimMesh = new PlushMesh();
            PlushMesh glassMesh = new PlushMesh();

            // A strap around the head, following its surface slightly outside it
            // and dipping a little towards the sides.
            Vector3 Strap(float u, float v)
            {
                // around runs from −π at u = 0 to π at u = 1, matching Shape's longitude so the
                // strap can sample Head directly.
                float around = (u - 0.5f) * 2f * Mathf.PI;
                // Samples the head between v 0.586 and 0.657; the sine term lowers the band by up
                // to 0.019 in v on the +x side and raises it as much on the −x side.
                Vector3 point = Head(u, Mathf.Lerp(0.586f, 0.657f, v) - 0.019f * Mathf.Sin(around));
                // Pushes each point 0.011 outward horizontally along its longitude, so the strap
                // sits just outside the head surface.
                point.x += 0.011f * Mathf.Sin(around);
                point.z += 0.011f * Mathf.Cos(around);
                return point;
            }
            strapMesh.Add(Rings(32, 6, Strap));
            Vector3 bridge = new Vector3(0f, 0.841f, 0.285f);
            strapMesh.Add(Rings(16, 9, (u, v) => Shape(bridge, new Vector3(0.083f, 0.024f, 0.030f), u, v, 1f, floor: float.NegativeInfinity)));
            hitboxes.Rings(Rings(12, 6, (u, v) => Shape(bridge, new Vector3(0.083f, 0.024f, 0.030f), u, v, 1f, floor: float.NegativeInfinity)));

            foreach (int sign in new[] { -1, 1 })
            {
                // Lens y is offset by −sign·0.016, putting the −x lens at 0.862 and the +x lens at
                // 0.830.
                Vector3 center = new Vector3(sign * 0.133f, 0.846f - sign * 0.016f, 0.260f);
                Vector3 normal = new Vector3(sign * 0.300f, 0.420f, 0.855f).normalized;
                // across is horizontal and perpendicular to the lens normal, and up completes the
                // frame, so every ring lies in a plane facing the normal.
                Vector3 across = new Vector3(normal.z, 0f, -normal.x).normalized;
                Vector3 up = Vector3.Cross(normal, across);
                // Returns one ring moved depth along the normal, with semi-axes 0.124·radius
                // across and 0.096·radius up.
                Vector3[] Ellipse(int sides, float depth, float radius)
                {
                    Vector3[] ring = new Vector3[sides];
                    for (int i = 0; i < sides; i++)
                    {
                        float around = i * 2f * Mathf.PI / sides;
                        ring[i] = center + normal * depth + radius *
                            (across * (0.124f * Mathf.Cos(around)) + up * (0.096f * Mathf.Sin(around)));
                    }
                    return ring;
                }
                // Frame rings span depth −0.044 to 0.043, widest at −0.022, forming a thick rim;
                // the trim rings sit just in front of it.
                frameMesh.Add(new[] { Ellipse(24, -0.044f, 0.87f), Ellipse(24, -0.022f, 1.00f),
                                      Ellipse(24, 0.029f, 0.97f), Ellipse(24, 0.043f, 0.88f) });
                trimMesh.Add(new[] { Ellipse(24, 0.032f, 0.874f), Ellipse(24, 0.046f, 0.91f), Ellipse(24, 0.051f, 0.83f) });
                // The glass shrinks from radius 0.765 to 0.020 while moving forward, closing into
                // a shallow dome.
                glassMesh.Add(new[] { Ellipse(24, 0.051f, 0.765f), Ellipse(24, 0.057f, 0.72f), Ellipse(24, 0.071f, 0.46f), Ellipse(24, 0.077f, 0.020f) });
                // One coarse 16-sided profile per lens runs from the frame's back to the glass
                // tip.
                hitboxes.Rings(new[] { Ellipse(16, -0.044f, 0.87f), Ellipse(16, -0.020f, 1f), Ellipse(16, 0.042f, 0.92f), Ellipse(16, 0.065f, 0.63f), Ellipse(16, 0.077f, 0.080f) });
            }

            // The sin(vπ) weight is 0 at the strap's edges and 0.75 at its middle.
            strapMesh.Mount(penguin, "Brown aviator strap and bridge", Fabric("Brown leather", (u, v) =>
                Blend(new Color32(0x6e, 0x3d, 0x23, 0xff), new Color32(0xa3, 0x5e, 0x30, 0xff), 0.75f * Mathf.Sin(v * Mathf.PI))));
            frameMesh.Mount(penguin, "Warm bronze aviator frames", PlayerShell.Surface("Aged amber metal", new Color32(0xad, 0x5a, 0x20, 0xff), 0.46f));
            trimMesh.Mount(penguin, "Golden rims around the lenses", PlayerShell.Surface("Warm polished rim", new Color32(0xfa, 0xbe, 0x6b, 0xff), 0.56f));
            var glass = PlayerShell.Surface("Blue aviator lenses", Color.white, 0.91f);
            glass.mainTexture = Texture("Blue glass glints", 128, (u, v) =>
            {
                // The lens texture is read in polar form: u is the angle and 1 − v the distance
                // from the centre.
                float around = u * 2f * Mathf.PI;
                float radial = 1f - v;
                float east = radial * Mathf.Cos(around);
                float up = radial * Mathf.Sin(around);
                // Lighter upward: the weight runs from 0.11 at up = −1 to 0.77 at up = 1.
                Color32 blue = Blend(new Color32(0x20, 0x76, 0xa4, 0xff),
                                     new Color32(0x6e, 0xc0, 0xdc, 0xff),
                                     0.44f + 0.33f * up);
                // An elliptical glint above and beside the centre, sheared by east·0.24 so it
                // slants.
                float glint = Patch(east + 0.25f, up - 0.40f - east * 0.24f, 0.53f, 0.075f);
                return Blend(blue, new Color32(0xc2, 0xed, 0xf8, 0xff), 0.75f * glint);
            });
            glassMesh.Mount(penguin, "Blue aviator glass", glass);
        }

        private static void AddHeadphones(Transform penguin, ValuableHitboxes hitboxes)
        {
            PlushMesh frameMesh = new PlushMesh(); PlushMesh trimMesh = new PlushMesh(); PlushMesh padMesh = new PlushMesh();
            // An open half-circle band over the head with an oval cross-section.
            Vector3[][] band = Rings(10, 29, (u, v) => HeadphoneBand(u, v, 0.421f, 0.022f, 0.053f)); frameMesh.Add(band); Vector3[][] rail = Rings(10, 29, (u, v) => HeadphoneBand(u, v, 0.427f, 0.024f, 0.053f)); hitboxes.Tube(rail.SelectMany(ring => ring).ToArray(), 10, 4);
            // Larger radius and thinner profile put the trim along the band's outer edge.
            trimMesh.Add(Rings(10, 29, (u, v) => HeadphoneBand(u, v, 0.439f, 0.012f, 0.041f)));
            foreach (int sign in new[] { -1, 1 })
            {
                // With axis ±x, Shape's sideways direction becomes vertical, so each cup is 0.123
                // tall, 0.113 deep and 0.057 thick along x.
                Vector3 axis = new Vector3(sign, 0f, 0f); Vector3 center = new Vector3(sign * 0.402f, 0.678f, 0.025f);
                frameMesh.Add(Rings(24, 13, (u, v) => Shape(center, new Vector3(0.123f, 0.057f, 0.113f), u, v, 1f, axis)));
                // The hitbox cup is shifted 0.011 outward and thicker (0.068) than the visible
                // one.
                hitboxes.Rings(Rings(16, 7, (u, v) => Shape(center + axis * 0.011f, new Vector3(0.123f, 0.068f, 0.113f), u, v, 1f, axis)));
                // Trim and pad are smaller discs pushed 0.048 and 0.066 along the outward axis,
                // stacking on the cup's outer face.
                trimMesh.Add(Rings(24, 11, (u, v) => Shape(center + axis * 0.048f, new Vector3(0.102f, 0.022f, 0.096f), u, v, 1f, axis)));
                padMesh.Add(Rings(24, 11, (u, v) => Shape(center + axis * 0.066f, new Vector3(0.071f, 0.012f, 0.069f), u, v, 1f, axis)));
            }
            frameMesh.Mount(penguin, "Raspberry headphone frame", PlayerShell.Surface("Dark raspberry plastic", new Color32(0xad, 0x1d, 0x5c, 0xff), 0.37f));
            trimMesh.Mount(penguin, "Pink headphone trim", PlayerShell.Surface("Candy pink plastic", new Color32(0xfa, 0x61, 0x9e, 0xff), 0.48f));
            padMesh.Mount(penguin, "Pale pads on the headphones", Fabric("Blush ear pads", (u, v) => new Color32(0xff, 0xc7, 0xde, 0xff)));
        }

        private static void AddScarf(Transform penguin, ValuableHitboxes hitboxes)
        {
            // A scarf wrapped around the neck, with two ends hanging from a
            // knot at the front.
            PlushMesh scarfMesh = new PlushMesh();
            PlushMesh tailMesh = new PlushMesh();
            scarfMesh.Add(Rings(32, 8, Scarf));
            hitboxes.Rings(Rings(20, 5, Scarf));

            // Two hanging ends below the knot, one longer than the other.
            Vector3 knot = new Vector3(-0.159f, 0.354f, 0.181f);
            AddTail(knot, new Vector3(-0.334f, 0.200f, 0.197f), 0.045f, tailMesh, hitboxes);
            AddTail(new Vector3(-0.164f, 0.345f, 0.158f), new Vector3(-0.248f, 0.151f, 0.180f),
                    0.041f, tailMesh, hitboxes);

            scarfMesh.Mount(penguin, "Wrapped red scarf", Fabric("Red scarf folds", (u, v) =>
                Blend(new Color32(0xaf, 0x15, 0x37, 0xff), new Color32(0xfa, 0x36, 0x46, 0xff),
                      0.73f * Mathf.Sin(v * Mathf.PI))));
            // Colour stays bright until v = 0.83 and is fully dark red by about 0.913, darkening
            // the tips.
            tailMesh.Mount(penguin, "Two hanging red scarf ends", Fabric("Red scarf ends", (u, v) =>
                Blend(new Color32(0xed, 0x29, 0x3e, 0xff), new Color32(0xb1, 0x18, 0x3c, 0xff),
                      Mathf.Clamp01((v - 0.83f) * 12f))));
        }

        /// <summary>
        /// Mesh, hitbox and painter all call these, so editing one keeps all three consistent.
        /// </summary>
        static Vector3 Head(float u, float v) => Shape(HeadCenter, HeadSize, u, v, 0.76f);
        static Vector3 Body(float u, float v) => Shape(BodyCenter, BodySize, u, v, 0.87f);
        static Vector3 Beak(float u, float v) => Shape(BeakCenter, new Vector3(Mathf.Lerp(0.080f, 0.127f, v), 0.088f, 0.075f), u, v, 0.86f);

        /// <summary>
        /// Maps (u, v) to a superellipsoid point: v picks latitude bottom to top, u longitude with
        /// u = 0.5 facing +z. outward is the pole direction, sideways lies in the xy plane
        /// perpendicular to it, and depth is always world z. Roundness below 1 squares the shape
        /// off: cos 60° = 0.5 becomes 0.5^0.76 ≈ 0.59 on the head.
        /// </summary>
        static Vector3 Shape(Vector3 center, Vector3 size, float u, float v, float roundness = 1f, Vector3 axis = default, float floor = float.NegativeInfinity)
        {
            Vector3 outward = axis == Vector3.zero ? Vector3.up : axis;
            Vector3 sideways = new Vector3(outward.y, -outward.x, 0f);
            // Latitude stops at ±1.565 rather than ±π/2, so end rows are tiny rings (cos ≈ 0.006)
            // instead of one point.
            float latitude = Mathf.Lerp(-1.565f, 1.565f, v);
            float longitude = (u - 0.5f) * 2f * Mathf.PI;
            // A superellipsoid: the roundness exponent flattens the sides while
            // keeping the corners rounded.
            float sidePower = Mathf.Pow(Mathf.Cos(latitude), roundness);
            Vector3 point = center
                + outward * (size.y * SignedPower(Mathf.Sin(latitude), roundness))
                + sideways * (size.x * sidePower * SignedPower(Mathf.Sin(longitude), roundness))
                + new Vector3(0f, 0f, size.z * sidePower * SignedPower(Mathf.Cos(longitude), roundness));
            // Only y is clamped; the default negative infinity leaves points unchanged.
            point.y = Mathf.Max(floor, point.y); return point;
        }

        // A signed power retains side and depth on both the plus and minus side
        // of a superellipsoid instead of flattening both to one edge.
        static float SignedPower(float value, float power) => Mathf.Sign(value) * Mathf.Pow(Mathf.Abs(value), power);

        /// <summary>
        /// u = side/sides never reaches 1, so the closing point is not duplicated; v = row/(rows −
        /// 1) hits both 0 and 1, e.g. 7 rows give 0, 1/6, …, 1. One row divides zero by zero,
        /// making v NaN.
        /// </summary>
        static Vector3[][] Rings(int sides, int rows, Func<float, float, Vector3> point)
        {
            Vector3[][] result = new Vector3[rows][];
            for (int row = 0; row < rows; row++)
            {
                result[row] = new Vector3[sides];
                for (int side = 0; side < sides; side++)
                    result[row][side] = point((float)side / sides, (float)row / (rows - 1));
            }
            return result;
        }

        internal static Vector3 HeadphoneBand(float u, float v, float radius, float thickness, float depth)
        {
            // around turns the cross-section: thickness acts along the band's radius and depth
            // along z.
            float side = v * Mathf.PI, around = u * 2f * Mathf.PI;
            float cross = thickness * Mathf.Cos(around);
            // The vertical radius is radius − 0.054: 0.367 above y 0.682 at the frame's 0.421.
            return new Vector3((radius + cross) * Mathf.Cos(side), 0.682f + (0.367f + radius - 0.421f + cross) * Mathf.Sin(side), 0.023f + depth * Mathf.Sin(around));
        }

        internal static Vector3 Scarf(float u, float v)
        {
            // front is 0 at the lower and upper edges and 1 at mid-height, bulging the wrap there.
            float around = (u - 0.5f) * 2f * Mathf.PI, front = Mathf.Sin(v * Mathf.PI);
            // An ellipse of x radius 0.226 and z radius 0.177 about z 0.016, rising 0.113 from
            // edge to edge, 0.033 lower at the front and as much higher at the back.
            return new Vector3((0.226f + 0.029f * front) * Mathf.Sin(around), 0.323f + 0.113f * v - 0.033f * Mathf.Cos(around), 0.016f + (0.177f + 0.031f * front) * Mathf.Cos(around));
        }

        // A flattened tube from the knot to the tip, widening towards the tip.
        private static void AddTail(Vector3 start, Vector3 end, float width, PlushMesh tailMesh, ValuableHitboxes hitboxes)
        {
            // across is the direction rotated 90° in the xy plane and sets the width; thickness
            // stays in z.
            Vector3 direction = (end - start).normalized;
            Vector3 across = new Vector3(-direction.y, direction.x, 0f);
            Vector3[][] rings = Rings(12, 9, (u, v) =>
            {
                float around = u * 2f * Mathf.PI;
                // Width is 67% at the knot and full at the tip.
                float scale = Mathf.Lerp(0.670f, 1f, v);
                // The z terms bow the tail 0.020 forward mid-length and give only 0.014 of
                // thickness, flattening it.
                return Vector3.Lerp(start, end, v) + across * (width * scale * Mathf.Cos(around))
                    + new Vector3(0f, 0f, 0.020f * Mathf.Sin(v * Mathf.PI) + 0.014f * Mathf.Sin(around));
            });
            tailMesh.Add(rings);
            // Rows 0, 4 and 8 of nine: knot, midpoint and tip.
            hitboxes.Rings(new[] { rings[0], rings[4], rings[8] });
        }

        static Color32 FaceColor(Vector3 p, bool blue)
        {
            // Using |x| paints both sides of the face with one set of offsets.
            float x = Mathf.Abs(p.x);
            // The stronger of an eye patch at x 0.177, y 0.649 and a muzzle patch centred at y
            // 0.463.
            float white = Mathf.Max(Patch(x - 0.177f, p.y - 0.649f, 0.170f, 0.224f),
                                    Patch(p.x, p.y - 0.463f, 0.304f, 0.151f));
            // 0 at or behind the head centre's z, 1 from 0.065 in front, keeping markings off the
            // back.
            float frontness = Mathf.Clamp01((p.z - HeadCenter.z) / 0.065f);
            Color32 result = Blend(blue ? Blue : Pink, blue ? CoolIvory : Ivory, white * frontness);
            if (blue) return result;
            // Pink cheeks and stitched closed eyes.
            result = Blend(result, new Color32(0xed, 0x62, 0x93, 0xff), 0.83f * frontness * Patch(x - 0.245f, p.y - 0.476f, 0.036f, 0.033f));
            // t is −1 at |x| 0.110 and 1 at 0.220; stitchY rises from 0.608 at the ends to 0.636
            // at t = 0.
            float t = (x - 0.165f) / 0.055f, stitchY = 0.608f + 0.028f * (1f - t * t);
            // Solid within 0.007 of the arc, gone at 0.011, and cut off as |t| nears 1.075.
            float stitch = Mathf.Clamp01((0.011f - Mathf.Abs(p.y - stitchY)) / 0.004f) * Mathf.Clamp01((1.075f - Mathf.Abs(t)) * 14f);
            return Blend(result, new Color32(0x42, 0x16, 0x2c, 0xff), stitch * frontness);
        }

        static Color32 BeakColor(Vector3 p)
        {
            Color32 orange = new Color32(0xf6, 0x96, 0x23, 0xff);
            // An open mouth on the front of the beak, widening upwards, dark at
            // its edges and red in the middle.
            float t = (p.y - 0.514f) / 0.069f, halfWidth = 0.023f + 0.071f * Mathf.Clamp01(t);
            float center = Patch(p.x, p.y - 0.526f, 0.027f, 0.018f);
            // Four soft edges multiply: ahead of the beak centre in z, above the bottom, below the
            // top, and inside the half-width.
            float visible = Mathf.Clamp01((p.z - BeakCenter.z) / 0.035f) * Mathf.Clamp01(t * 12f)
                          * Mathf.Clamp01((1f - t) * 12f) * Mathf.Clamp01((halfWidth - Mathf.Abs(p.x)) / 0.006f);
            Color32 mouth = Blend(new Color32(0x5f, 0x20, 0x23, 0xff), new Color32(0xd3, 0x4e, 0x4b, 0xff),
                                  center);
            return Blend(orange, mouth, visible);
        }

        static Color32 BellyColor(Vector3 p, bool blue)
        {
            // Only the body's front, from its centre z to 0.070 ahead, takes the patch centred at
            // y 0.28.
            float front = Mathf.Clamp01((p.z - BodyCenter.z) / 0.070f);
            return Blend(blue ? Blue : Pink, blue ? CoolIvory : Ivory, front * Patch(p.x, p.y - 0.28f, 0.136f, 0.176f));
        }

        /// <summary>
        /// Clamping before the byte cast stops values past 0 or 255 from wrapping.
        /// </summary>
        static byte Channel(byte pixel, ref int noise) => (byte)Mathf.Clamp(pixel + noise, 0, 255);

        // A per-texel grain on top of the pigment, from a fixed seed.
        static Material Fabric(string name, Func<float, float, Color32> pigment)
        {
            var material = PlayerShell.Surface(name, Color.white, 0.13f);
            // The fixed seed repeats each fabric's grain on every build; one draw per texel in
            // Texture's row order.
            var random = new System.Random(5641);
            material.mainTexture = Texture(name, 256, (u, v) =>
            {
                Color32 color = pigment(u, v);
                // Next(−10, 11) yields −10 to 10; the same offset on r, g and b shifts brightness
                // without tint.
                int noise = random.Next(-10, 11);
                return new Color32(Channel(color.r, ref noise), Channel(color.g, ref noise),
                                   Channel(color.b, ref noise), 0xff);
            });
            return material;
        }

        /// <summary>
        /// A soft ellipse: 1 where (x/width)² + (y/height)² ≤ 0.89, 0 from 1.04, linear between.
        /// </summary>
        static float Patch(float x, float y, float width, float height)
        {
            float a = x / width, b = y / height;
            return Mathf.Clamp01((1.04f - a * a - b * b) / 0.15f);
        }

        /// <summary>
        /// Mathf.Lerp clamps the weight to 0–1; the cast truncates, and alpha is opaque.
        /// </summary>
        static Color32 Blend(Color32 a, Color32 b, float weight) => new Color32(
            (byte)Mathf.Lerp(a.r, b.r, weight), (byte)Mathf.Lerp(a.g, b.g, weight),
            (byte)Mathf.Lerp(a.b, b.b, weight), 255);

        static Texture2D Texture(string name, int size, Func<float, float, Color32> color)
        {
            // Clamp wrapping keeps samples at u or v near 0 and 1 from bleeding across.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = name, wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                    pixels[row * size + col] = color((col + 0.5f) / size, (row + 0.5f) / size);
            }
            texture.SetPixels32(pixels);
            // Discards the CPU copy after upload, so script cannot read or change the pixels
            // later.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }
    }
}

/*
 * Builds the visual and collision shape of a ceramic tea cup from procedural meshes. BuildVisual
 * makes a root under the parent, creates five materials, and adds one child renderer per part.
 * Body, lip, tea surface and meniscus come from Lathe, which spins (height, radius) profiles
 * around the y axis. The inner floor and the foot are flat disks, and the handle is a swept tube.
 * Hitboxes are then attached to the root as stacked rings for the base, short wall-and-lip arcs
 * around the rim, and a tube that follows the handle's own vertices. The shared Segments count
 * keeps the render meshes and hitbox points on the same angles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValsaFen;

internal static class AutumnTeaCup
{
    /// <summary>
    /// 36 segments put one side every 10 degrees, for the lathe, the disks and the hitbox rings
    /// alike.
    /// </summary>
    private const int Segments = 36;

    /// <summary>
    /// Holds the starting side index, passed by ref to the arc builder.
    /// </summary>
    private struct Section
    {
        public int side;
    }

    internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
    {
        var root = new GameObject("Pink autumn tea cup")
        {
            layer = parent.gameObject.layer
        };
        root.transform.SetParent(parent, false);

        var pinkCeramic = PlayerShell.Surface(
            "Pink ceramic handle",
            new Color32(234, 158, 182, 255), 0.57f, null);
        var ivoryGlaze = PlayerShell.Surface(
            "Ivory glaze",
            new Color32(255, 242, 226, 255), 0.54f, null);
        var print = PlayerShell.Surface(
            "Pink ceramic with printed stars",
            Color.white, 0.51f, "tea-cup-glaze.png");
        var tea = PlayerShell.Surface(
            "Amber tea",
            new Color32(117, 51, 23, 255), 0.67f, null);
        var ridge = PlayerShell.Surface(
            "Amber tea near the rim",
            new Color32(151, 72, 30, 255), 0.63f, null);

        // Each profile point is (height, radius); this body rises from radius 0.295 at the base to
        // 0.411 near the top, then closes in to 0.404 at height 0.85.
        Add(root.transform, "Printed ceramic body",
            Lathe([new(0f, 0.295f), new(0.035f, 0.342f), new(0.104f, 0.377f),
                new(0.79f, 0.411f), new(0.85f, 0.404f)]), print);
        Add(root.transform, "Ivory lip and hollow inner wall",
            Lathe([new(0.85f, 0.404f), new(0.866f, 0.394f), new(0.864f, 0.368f),
                new(0.838f, 0.352f), new(0.735f, 0.346f), new(0.12f, 0.309f)]),
            ivoryGlaze);
        Add(root.transform, "Ivory ceramic inner floor",
            CeramicDisk(0.12f, 0.31f, faceUp: true),
            ivoryGlaze);
        // The height stays at 0.73 while the radius grows from 0 to 0.322, which gives a flat
        // disk.
        Add(root.transform, "Tea surface",
            Lathe([new(0.73f, 0f), new(0.73f, 0.322f)], invert: true), tea);
        Add(root.transform, "Tea meniscus",
            Lathe([new(0.73f, 0.322f), new(0.736f, 0.349f)], invert: true), ridge);
        Add(root.transform, "Ceramic foot",
            CeramicDisk(0f, 0.295f, faceUp: false), pinkCeramic);

        var handle = Handle();
        Add(root.transform, "Rounded open handle", handle, pinkCeramic);
        hitboxes.AttachTo(root.transform);
        AddHitboxes(hitboxes);
        // Builds the handle hitbox from the handle mesh's own vertices, which form rings of 10
        // points each.
        hitboxes.Tube(handle.vertices, 10, 3);
        return root.transform;
    }

    /// <summary>
    /// Fan disk with the centre at index 0 and the rim at indices 1..36; faceUp only swaps the
    /// winding.
    /// </summary>
    private static Mesh CeramicDisk(float y, float radius, bool faceUp)
    {
        var vertices = new List<Vector3> { new(0f, y, 0f) };
        var triangles = new List<int>();
        for (var index = 0; index < Segments; index++)
        {
            var angle = index * Mathf.PI * 2f / Segments;
            vertices.Add(new Vector3(Mathf.Cos(angle) * radius, y,
                Mathf.Sin(angle) * radius));
            var current = index + 1;
            // Wraps the last rim vertex back to the first: index 35 gives current 36 and next 1.
            var next = (index + 1) % Segments + 1;
            triangles.AddRange(faceUp ? [0, next, current] : [0, current, next]);
        }
        return Mesh(vertices, null, triangles);
    }

    private static void AddHitboxes(ValuableHitboxes hitboxes)
    {
        // Four full 36-point rings cover the foot and the lower body, up to radius 0.378 at height
        // 0.12.
        hitboxes.Rings(new[]
        {
            Ring(0f, 0.295f),
            Ring(0.035f, 0.342f),
            Ring(0.104f, 0.377f),
            Ring(0.12f, 0.378f)
        });
        // Every third side adds a short arc of the wall and lip at four heights.
        Section section;
        section.side = 0;
        // Starts 0, 3, …, 33 give 12 sections. Each arc spans sides s to s+3, and the last one
        // reaches side 36, which lands back on side 0.
        for (; section.side < Segments; section.side += 3)
        {
            hitboxes.Rings(new[]
            {
                Exterior(0.104f, 0.308f, 0.377f, ref section),
                Exterior(0.79f, 0.35f, 0.411f, ref section),
                Exterior(0.85f, 0.36f, 0.404f, ref section),
                Exterior(0.866f, 0.368f, 0.394f, ref section)
            });
        }
    }

    /// <summary>
    /// Each profile row gets 37 vertices because the seam is duplicated, which lets u run from 0 to
    /// 1 around the cup.
    /// </summary>
    private static Mesh Lathe(Vector2[] profile, bool invert = false)
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        for (var row = 0; row < profile.Length; row++)
        {
            for (var side = 0; side <= Segments; side++)
            {
                var u = side / (float)Segments;
                var angle = u * Mathf.PI * 2f;
                var radius = profile[row].y;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, profile[row].x,
                    Mathf.Sin(angle) * radius));
                // Dividing by 0.85, the lip height, maps the body's top to v = 1.
                uv.Add(new Vector2(u, profile[row].x / 0.85f));
                if (row == 0 || side == 0) continue;
                var currentSide = vertices.Count - 1;
                // This is the vertex at the same side one row down; each row holds Segments + 1
                // vertices.
                var previousSide = currentSide - Segments - 1;
                // invert reverses the triangle winding, so the tea parts face the opposite way
                // from the cup walls.
                if (invert)
                    triangles.AddRange([previousSide - 1, currentSide,
                        currentSide - 1, previousSide - 1, previousSide, currentSide]);
                else
                    triangles.AddRange([previousSide - 1, currentSide - 1,
                        currentSide, previousSide - 1, currentSide, previousSide]);
            }
        }
        return Mesh(vertices, uv, triangles);
    }

    private static Mesh Handle()
    {
        // An open arc of round tube whose two ends meet the cup wall.
        const int columns = 24, sides = 10;
        const float sweep = 1.93f;
        const float tubeRadius = 0.058f;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (var column = 0; column <= columns; column++)
        {
            // The arc sweeps from -1.93 to 1.93 radians; open ends leave a gap where it meets the
            // wall.
            var angle = Mathf.Lerp(-sweep, sweep, column / (float)columns);
            var chord = Mathf.Cos(angle);
            var span = Mathf.Sin(angle);
            // The centre follows an ellipse about (0.461, 0.45) with radii 0.226 and 0.277; at
            // angle 0 it is (0.687, 0.45).
            var center = new Vector3(0.461f + chord * 0.226f, 0.45f + span * 0.277f, 0f);
            for (var side = 0; side < sides; side++)
            {
                var sectionAngle = side * 2f * Mathf.PI / sides;
                vertices.Add(center + new Vector3(
                    chord * Mathf.Cos(sectionAngle),
                    span * Mathf.Cos(sectionAngle),
                    Mathf.Sin(sectionAngle)) * tubeRadius);
                // The first ring has no earlier ring to join, and the ends are left uncapped.
                if (column == 0) continue;
                var current = column * sides + side;
                // side 9 wraps to side 0, closing each ring of the tube.
                var next = column * sides + (side + 1) % sides;
                triangles.AddRange([current - sides, current, next,
                    current - sides, next, next - sides]);
            }
        }
        return Mesh(vertices, null, triangles);
    }

    /// <summary>
    /// UVs are optional; only the lathe meshes are given UVs.
    /// </summary>
    private static Mesh Mesh(List<Vector3> vertices, List<Vector2>? uv,
        List<int> triangles)
    {
        var mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        if (uv is not null) mesh.SetUVs(0, uv);
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Children share the parent's layer and use the shared mesh and material directly.
    /// </summary>
    private static void Add(Transform parent, string name, Mesh mesh,
        Material material)
    {
        var child = new GameObject(name)
        {
            layer = parent.gameObject.layer
        };
        child.transform.SetParent(parent, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Side numbers past 35 simply continue the angle, so side 36 equals side 0.
    /// </summary>
    internal static Vector3 Exterior(int side, float y, float radius)
    {
        var angle = side * Mathf.PI * 2f / Segments;
        return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
    }

    internal static Vector3[] Ring(float y, float radius)
    {
        var points = new Vector3[Segments];
        for (var side = 0; side < Segments; side++)
            points[side] = Exterior(side, y, radius);
        return points;
    }

    /// <summary>
    /// Returns a six-point slab: four outer points from side s to s+3, then the inner points back
    /// from s+3 to s, closing the outline.
    /// </summary>
    private static Vector3[] Exterior(float y, float inner, float outer,
        ref Section section)
    {
        var points = new Vector3[6];
        for (var offset = 0; offset <= 3; offset++)
            points[offset] = Exterior(section.side + offset, y, outer);
        points[4] = Exterior(section.side + 3, y, inner);
        points[5] = Exterior(section.side, y, inner);
        return points;
    }
}

/*
 * Builds a flat cardboard standee from embedded art and an embedded outline, then fits it onto an
 * existing prefab. Mount scales the prefab so that its template bounds take on the standee's size,
 * and gives the new visual the inverse scale so the visual keeps true metres. BuildVisual puts
 * together the printed front, the back, the cut edge and a rear brace, then registers hitboxes by
 * slicing the outline into bands of convex prisms. Outline points run from 0 to 1 in both axes,
 * and Position and ToMetres turn them into metres. StandeeUpright then keeps the physics body
 * upright, turning only about the vertical axis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValsaFen;

internal static class WelvodorStandee
{
    private const float OriginalHeight = 1.45f;
    internal const float Height = 1.9f; // 0.45 m taller
    /// <summary>
    /// About 1.31. The brace's x and y and the standee's depth figures are multiplied by it.
    /// </summary>
    private const float ScaleFactor = Height / OriginalHeight;
    internal const float Width = 0.6810769f;
    /// <summary>
    /// About 0.0079 m, half the thickness of the card on each side of the centre plane.
    /// </summary>
    internal const float HalfThickness = 0.006f * ScaleFactor;
    /// <summary>
    /// About -0.354 m, how far the brace foot reaches behind the card.
    /// </summary>
    internal const float RearFoot = -0.27f * ScaleFactor;

    internal static void Mount(GameObject prefab, Bounds template, ValuableHitboxes hitboxes)
    {
        // Depth runs from the front face back to the foot tip, about 0.362 m.
        Vector3 target = new(Width, Height, HalfThickness - RearFoot);
        Vector3 factors = new(
            target.x / template.size.x,
            target.y / template.size.y,
            target.z / template.size.z);
        const float visualLift = 0.50f * Height;
        Transform visual = BuildVisual(prefab.transform, hitboxes);
        // The middle of the standee's own box: half its height up, and halfway between the front
        // face and the rear foot in depth.
        Vector3 visualCenter = new(0f, visualLift, (RearFoot + HalfThickness) * 0.5f);
        visual.localScale = new(1 / factors.x, 1 / factors.y, 1 / factors.z);
        // Subtracting the scaled centre makes the visual's midpoint land on template.center once
        // the prefab's scale applies.
        visual.localPosition = template.center - Vector3.Scale(visualCenter, visual.localScale);
        prefab.transform.localScale = factors;
        Rigidbody body = prefab.GetComponent<Rigidbody>();
        // Mass is capped at 1.8 and never raised.
        body.mass = Mathf.Min(body.mass, 1.8f);

        // Only turning about the vertical axis stays free, so the standee keeps upright.
        body.constraints |= RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        prefab.AddComponent<StandeeUpright>();
    }

    private static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
    {
        GameObject root = new("Welvodor cardboard standee") { layer = parent.gameObject.layer };
        root.transform.SetParent(parent, false);

        Panel(root.transform, "Printed front",
            Cutout("Welvodor print", "welvodor-front.png"), front: true);
        Panel(root.transform, "Kraft cardboard back",
            Cutout("Kraft cardboard", "welvodor-back.png"), front: false);

        Material edge = PlayerShell.Surface(
            "Cut cardboard edge", new Color32(176, 139, 91, 255), 0.04f);
        Material brace = PlayerShell.Surface(
            "Folded rear brace", new Color32(132, 98, 62, 255), 0.04f);
        // The first loop is the outer silhouette and the second is a hole. Both the edge mesh and
        // the hitboxes rely on that order.
        Vector2[][] loops = ReadOutline();
        Mesh outline = Outline(loops);
        Mesh support = Brace();
        AddPart(root.transform, "Cut silhouette edge", outline, edge);
        AddPart(root.transform, "Fold-out support", support, brace);

        // Hitboxes are attached to the root before the prisms and the brace mesh are added to it.
        hitboxes.AttachTo(root.transform);
        AddSilhouetteHitboxes(hitboxes, loops);
        hitboxes.Mesh(support);
        return root.transform;
    }

    private static Material Cutout(string name, string file)
    {
        Material material = PlayerShell.Surface(name, Color.white, 0.10f, file);
        material.SetFloat("_Mode", 1f); // Material's alpha-test drawing mode.
        material.SetFloat("_Cutoff", 0.5f);
        material.SetOverrideTag("RenderType", "TransparentCutout");
        material.EnableKeyword("_ALPHATEST_ON");
        // 2450 is Unity's alpha-test render queue.
        material.renderQueue = 2450;
        return material;
    }

    /// <summary>
    /// Outline coordinates map to metres centred on x, so ToMetres(0, 1) = (-0.341, 1.9).
    /// </summary>
    internal static Vector2 ToMetres(float x, float y)
    {
        return new(
            (x - 0.5f) * Width,
            y * Height);
    }

    private static Vector3 Position(Vector2 u, float depth)
    {
        return new(
            (u.x - 0.5f) * Width,
            u.y * Height,
            depth);
    }

    private static void Panel(
        Transform parent, string name, Material material, bool front)
    {
        // UVs equal the unit corners, so each image stretches over the full width-by-height
        // rectangle.
        Vector2[] u = {
            new(0, 0), new(1, 0), new(1, 1), new(0, 1),
        };
        float depth = front ? HalfThickness : -HalfThickness;
        Vector3[] vertices = Array.ConvertAll(u, corner => Position(corner, depth));
        // Front and back wind opposite ways so each faces outward.
        int[] triangles = front
            ? new[] { 0, 1, 2, 0, 2, 3 }
            : new[] { 0, 2, 1, 0, 3, 2 };
        Mesh mesh = new()
        {
            name = name,
            vertices = vertices,
            uv = u,
            triangles = triangles,
        };
        mesh.RecalculateNormals();
        AddPart(parent, name, mesh, material);
    }

    private static Vector2[][] ReadOutline()
    {
        using Stream stream = typeof(WelvodorStandee).Assembly
            .GetManifestResourceStream("ValsaFen.welvodor-outline.bin")
            ?? throw new InvalidDataException("Missing standee outline.");
        using BinaryReader reader = new(stream);
        // Exactly two loops are read. Each one is a count between 3 and 512 followed by that many
        // float pairs.
        Vector2[][] loops = new Vector2[2][];
        for (int l = 0; l < loops.Length; l++)
        {
            int count = reader.ReadInt32();
            if (count < 3 || count > 512) throw new InvalidDataException(
                    "Invalid standee outline vertex count.");
            Vector2[] loop = new Vector2[count];
            for (int i = 0; i < count; i++)
                loop[i] = new(reader.ReadSingle(), reader.ReadSingle());
            loops[l] = loop;
        }
        return loops;
    }

    private static Mesh Outline(Vector2[][] loops)
    {
        List<Vector3> vertices = new();
        List<int> triangles = new();
        for (int l = 0; l < loops.Length; l++)
        {
            Vector2[] loop = loops[l];
            for (int i = 0; i < loop.Length; i++)
            {
                // The modulo joins the last point back to the first, which closes the loop.
                int j = (i + 1) % loop.Length;
                // Each segment gets four vertices of its own, so normals stay flat per segment
                // instead of blending around corners.
                int start = vertices.Count;
                vertices.Add(Position(loop[i], HalfThickness));
                vertices.Add(Position(loop[j], HalfThickness));
                vertices.Add(Position(loop[j], -HalfThickness));
                vertices.Add(Position(loop[i], -HalfThickness));
                if (l == 0) triangles.AddRange(new[]
                    {
                        start, start + 1, start + 2, start, start + 2, start + 3,
                    });
                else triangles.AddRange(new[]
                    {
                        // The inner loop winds the other way so its edge faces into the hole.
                        start, start + 2, start + 1, start, start + 3, start + 2,
                    });
            }
        }

        Mesh mesh = new() { name = "Cut cardboard edge" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        return mesh;
    }

    // Slice the silhouette into horizontal bands and fill each band with prisms
    // between the outline's crossings near its lower and upper edges.
    private static void AddSilhouetteHitboxes(
        ValuableHitboxes hitboxes, Vector2[][] loops)
    {
        // The coordinates are in outline units. With bottom 0 and top 1, each of the 48 rows is
        // about 0.021 high.
        const int ScanRows = 48;
        const float OverlapFraction = 0.005f;

        float bottom = loops[0].Min(p => p.y);
        float top = loops[0].Max(p => p.y);
        // Adding the hole's lowest and highest y makes band edges fall exactly on the hole's top
        // and bottom. Distinct drops any height that is already a grid line.
        float[] bounds = Enumerable.Range(0, ScanRows + 1)
            .Select(i => Mathf.Lerp(bottom, top, i / (float)ScanRows))
            .Concat(new[] {
                loops[1].Min(p => p.y), loops[1].Max(p => p.y),
            })
            .Distinct()
            .OrderBy(y => y)
            .ToArray();
        for (int row = 0; row < bounds.Length - 1; row++)
        {
            float lowerEdge = bounds[row];
            float upperEdge = bounds[row + 1];
            List<float> centre = Intersections(
                loops, (lowerEdge + upperEdge) * 0.5f);
            List<float> lower = Intersections(
                loops, Mathf.Lerp(lowerEdge, upperEdge, OverlapFraction));
            List<float> upper = Intersections(
                loops, Mathf.Lerp(lowerEdge, upperEdge, 1f - OverlapFraction));
            // If the number of crossings changes inside a band, the sampling lines near its edges
            // do not match the centre. The centre crossings are used instead, which gives plain
            // rectangles.
            if (lower.Count != centre.Count) lower = centre;
            if (upper.Count != centre.Count) upper = centre;

            // Inside-out-inside-out intersections form convex cardboard pieces.
            for (int i = 0; i < centre.Count; i += 2)
            {
                // A lower crossing pair and an upper crossing pair give a trapezoid that follows
                // sloping outline edges, extruded through the card's full thickness.
                hitboxes.Prism(new[] {
                    ToMetres(lower[i], lowerEdge), ToMetres(lower[i + 1], lowerEdge),
                    ToMetres(upper[i + 1], upperEdge), ToMetres(upper[i], upperEdge),
                }, -HalfThickness, HalfThickness, false);
            }
        }
    }

    private static List<float> Intersections(Vector2[][] loops, float height)
    {
        List<float> values = new();
        foreach (Vector2[] loop in loops) for (int i = 0; i < loop.Length; i++)
        {
            Vector2 a = loop[i];
            Vector2 b = loop[(i + 1) % loop.Length];
            // The strict comparison on both ends counts a vertex that sits exactly at the height
            // only once. It also skips flat edges, so b.y - a.y is never zero here.
            if (a.y > height != b.y > height)
                values.Add(Mathf.Lerp(a.x, b.x, (height - a.y) / (b.y - a.y)));
        }
        // Sorted crossings alternate between entering and leaving the shape, so pairs 0-1, 2-3 and
        // so on lie inside it.
        values.Sort();
        return values;
    }

    private static Mesh Brace()
    {
        // The vertices form two triangles, one at each side of the brace. Each triangle has two
        // points on the card plane at z 0 and one at the foot.
        Vector3[] v = {
            // A pointed glue-on front and a rear foot.
            Brace(-.182f, .160f, 0f), Brace(-.103f, .820f, 0f),
            Brace(-.183f, .004f, RearFoot), Brace(-.078f, .160f, 0f),
            Brace( .001f, .820f, 0f), Brace(-.079f, .004f, RearFoot),
        };
        // The first two triangles cap the ends. The other eight close the three sides between
        // them.
        int[] t = {
            0, 1, 2, 3, 5, 4, 1, 5, 2, 1, 4, 5,
            0, 5, 3, 0, 2, 5, 0, 4, 1, 0, 3, 4,
        };
        Mesh mesh = new() { name = "Folded cardboard support", vertices = v, triangles = t };
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Only x and y are scaled here, because z values such as RearFoot are already scaled.
    /// </summary>
    private static Vector3 Brace(float x, float y, float z)
    {
        return new(
            x * ScaleFactor, y * ScaleFactor, z);
    }

    private static void AddPart(
        Transform parent, string name, Mesh mesh, Material material)
    {
        GameObject part = new(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}

internal sealed class StandeeUpright : MonoBehaviour
{
    private Rigidbody body;

    private void Awake() => body = GetComponent<Rigidbody>();

    private void FixedUpdate()
    {
        // Correction runs only where SemiFunc.IsMasterClientOrSingleplayer returns true, and only
        // for a non-kinematic body.
        if (body.isKinematic || !(SemiFunc.IsMasterClientOrSingleplayer())) return;

        Quaternion rot = body.rotation;
        // The threshold allows about 0.26 degrees of tilt. Beyond that, rotation is rebuilt from
        // yaw alone, so the standee keeps facing the same way.
        if (Vector3.Dot(rot * Vector3.up, Vector3.up) < 0.99999f)
            body.rotation = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
    }
}

/*
 * Builds a procedural handheld player with a pair of wired earbuds as a child "shell" of a prefab,
 * hides the prefab's own mesh renderers, and rescales the prefab to a small size. Build first
 * measures the template meshes, then places the shell so that its local unit cube spans their
 * bounds. It then adds lathed, disc, panel, cable and primitive parts, whose coordinates all lie
 * in that unit space. Once the parts exist, their vertices and transforms feed the hitbox shapes,
 * every vertex is checked against the template box, and the prefab is resized. Meshes and
 * materials are created fresh on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValsaFen;

internal static class PlayerShell
{
    /// <summary>
    /// Angular resolution shared by the case lathes, the discs and the front panel. The hitbox
    /// rings in Build index lathe vertices by this value, so those lathes must keep this default.
    /// </summary>
    const int Segments = 40;
    /// <summary>
    /// Centre of the elliptical case in shell X and Z, where the vector's y feeds the Z axis.
    /// DiscRadius gives the ellipse half-widths along the same axes.
    /// </summary>
    static readonly Vector2 DiscCenter = new(-0.064f, 0.029f);
    static readonly Vector2 DiscRadius = new(0.412f, 0.463f);

    /// <summary>
    /// World position on the case's vertical axis at shell height -0.12, inside the red body, whose
    /// bands span -0.49 up to 0.098.
    /// </summary>
    internal static Vector3 GripCenter(Transform shell) => shell.TransformPoint(
        new Vector3(DiscCenter.x, -0.12f, DiscCenter.y));

    /// <summary>
    /// Order matters: ReplaceTemplateRenderers must run before any shell part exists, or it would
    /// hide and measure the new renderers too. Returns the shell's bounds after the prefab is
    /// rescaled.
    /// </summary>
    internal static Bounds Build(GameObject prefab, ValuableHitboxes hitboxes)
    {
        var original = ReplaceTemplateRenderers(prefab);
        var shell = new GameObject("Player shell").transform;
        shell.SetParent(prefab.transform, false);
        // With this position and scale, shell-local coordinates from -0.5 to 0.5 cover the
        // template's box exactly, which MeasureEnvelope later enforces.
        shell.localPosition = original.center;
        shell.localScale = original.size;
        shell.gameObject.layer = prefab.layer;

        var red = Surface("Cherry shell", new Color32(214, 25, 47, 255), 0.36f);
        var seam = Surface("Shell seam", new Color32(106, 13, 34, 255), 0.29f);
        var rimBlue = Surface("Blue lid rim", new Color32(86, 166, 224, 255), 0.52f);
        var blue = Surface("Blue-black trim", new Color32(24, 38, 58, 255), 0.29f);
        var white = Surface("Ivory plastic", new Color32(237, 242, 246, 255), 0.43f);
        var cable = Surface("Ivory braided cable", new Color32(200, 216, 227, 255), 0.24f);
        var printed = Surface("Penguins and Пинги Винги print", Color.white, 0.24f, "lid.png");
        var panel = Surface("Controls and inset LCD", Color.white, 0.36f, "fascia.png");
        var penguin = Surface("Penguin earbud badge", Color.white, 0.33f, "earbud.png");
        var bevel = Surface("Shaded lower bevel", new Color32(171, 20, 43, 255), 0.32f);

        // Each lathe profile lists (height, radius scale) rings from bottom to top. Consecutive
        // case pieces overlap slightly (body top at -0.18, fascia starting at -0.181) so no gap
        // shows between them.
        AddMesh(
            shell,
            "Beveled red body",
            Lathe("Player body", DiscCenter, DiscRadius, new[]
            {
                (-0.49f, 0.78f), (-0.35f, 0.89f), (-0.18f, 0.993f)
            }),
            bevel);
        AddMesh(
            shell,
            "Slim red fascia and shoulder",
            Lathe("Upper red case", DiscCenter, DiscRadius, new[]
            {
                (-0.181f, 0.993f), (0.035f, 1.0f), (0.098f, 0.961f)
            }),
            red);
        AddMesh(
            shell,
            "Case seam",
            Lathe("Case seam", DiscCenter, DiscRadius, new[]
            {
                (0.069f, 0.980f), (0.106f, 0.983f), (0.127f, 0.967f)
            }),
            seam);
        AddMesh(
            shell,
            "Blue lid bezel",
            Lathe("Lid bezel", DiscCenter, DiscRadius, new[]
            {
                (0.105f, 0.973f), (0.187f, 0.969f), (0.272f, 0.926f)
            }),
            rimBlue);
        // The lid sits 0.003 above the bezel's top ring at 0.272, and its scale of 0.924 is just
        // inside the ring's 0.926, so it covers the opening without poking past the rim.
        AddMesh(shell, "Illustrated lid", Disc("Illustrated lid", 0.275f, DiscRadius * 0.924f), printed);
        AddMesh(shell, "Curved control panel", Panel(), panel);
        AddPart(shell, "Dark hinge seat", PrimitiveType.Cube,
            new Vector3(-0.065f, 0.279f, 0.410f), new Vector3(0.145f, 0.026f, 0.056f), blue);
        AddMesh(
            shell,
            "Low beveled hinge",
            Lathe("Hinge", new Vector2(-0.065f, 0.410f), new Vector2(0.068f, 0.024f), new[]
            {
                (0.282f, 1f), (0.313f, 0.770f)
            }, 6),
            white);
        // The face radii are the hinge's top ring: 0.068 × 0.770 = 0.05236 and 0.024 × 0.770 =
        // 0.01848, capping a lathe whose own cap is only at its bottom.
        AddMesh(shell, "Hinge face", Disc("Hinge face", 0.313f, new Vector2(0.05236f, 0.01848f), new Vector2(-0.065f, 0.410f), 6), white);
        AddHeadphones(shell, white, red, blue, cable, penguin);

        // Parts created by AddMesh keep an identity local transform, so their mesh vertices are
        // already in shell space, as are the AddPart positions and scales passed below.
        hitboxes.AttachTo(shell);

        // Each of these case lathes has three profile rings and 40 segments, so its three rings
        // can be rebuilt from the unshared quad vertices.
        foreach (var name in new[] { "Beveled red body", "Slim red fascia and shoulder", "Case seam", "Blue lid bezel" })
        {
            var vertices = MeshVertices(name);
            hitboxes.Rings(new[] { Band(0, 0), Band(1, 0), Band(1, 2) });
            // Lathe emits four vertices per quad in the order lower-A, lower-B, upper-A, upper-B.
            // So corner 0 of band 0 gives ring 0, corner 0 of band 1 gives ring 1, and corner 2 of
            // band 1 gives ring 2, one point per segment.
            Vector3[] Band(int band, int corner) => Enumerable.Range(0, Segments)
                .Select(side => vertices[(band * Segments + side) * 4 + corner]).ToArray();
        }
        hitboxes.Prism(MeshVertices("Curved control panel"), alongY: true);
        foreach (var name in new[] { "Dark hinge seat", "Jack socket", "Plug housing", "Plug boot", "Cable splitter", "Left earbud stem", "Right earbud stem" })
        {
            var part = shell.Find(name);
            // A primitive cube spans one unit, so position and scale give its box directly; for
            // the splitter sphere this is its enclosing box. This holds because no AddPart call
            // passes a tilt.
            hitboxes.Box(new Bounds(part.localPosition, part.localScale));
        }
        hitboxes.Prism(MeshVertices("Low beveled hinge"), alongY: true);
        // The cable mesh has eight vertices per cross-section ring, which the 8 passed here
        // matches.
        hitboxes.Tube(MeshVertices("Coiled headphone lead"), 8, 3);
        foreach (var side in new[] { "Left earbud", "Right earbud" })
        {
            // Collar and housing share centre and scale and stack from -0.469 to -0.210, so one
            // prism covers both.
            hitboxes.Prism(MeshVertices(side + " red collar").Concat(MeshVertices(side + " faceted housing")), alongY: true);
            hitboxes.Tube(MeshVertices(side + " lead"), 8, 3);
        }

        Vector3[] MeshVertices(string name) => shell.Find(name).GetComponent<MeshFilter>().sharedMesh.vertices;

        // MeasureEnvelope throws before any rescale if a part leaves the template box.
        return FitToSmallEnvelope(prefab, original, MeasureEnvelope(shell));
    }

    /// <summary>
    /// Returns the template meshes' combined box in the prefab root's local space and disables
    /// those renderers, including ones on inactive children.
    /// </summary>
    internal static Bounds ReplaceTemplateRenderers(GameObject prefab)
    {
        var bounds = default(Bounds);
        var first = true;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Other renderer types, such as particle or line renderers, are skipped and stay
            // enabled.
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer))
            {
                continue;
            }
            var mesh = renderer is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null)
            {
                var local = mesh.bounds;
                // Maps mesh-local points into root space, so child offsets, rotations and scales
                // are included while the root's own transform is not.
                var toRoot = prefab.transform.worldToLocalMatrix * renderer.localToWorldMatrix;
                // The three bits of i choose min or max per axis, visiting all eight corners of
                // the local box; for example, i = 5 gives (max.x, min.y, max.z).
                for (var i = 0; i < 8; i++)
                {
                    var corner = toRoot.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z));
                    // Seeding from the first corner keeps the origin out of the box; starting from
                    // default(Bounds) would always include it.
                    if (first)
                    {
                        bounds = new Bounds(corner, Vector3.zero);
                        first = false;
                    }
                    bounds.Encapsulate(corner);
                }
            }
            // A renderer is disabled even when no mesh was found, so it adds nothing to the bounds
            // but still disappears.
            renderer.enabled = false;
        }
        // No mesh at all, or a box that is flat on any axis, would give a zero divisor in
        // FitToSmallEnvelope and a degenerate shell scale.
        if (first || Mathf.Min(bounds.size.x, bounds.size.y, bounds.size.z) <= 0f)
        {
            throw new InvalidOperationException("Vanilla prefab has invalid mesh bounds.");
        }
        return bounds;
    }

    /// <summary>
    /// Gloss is written to the Standard shader's smoothness property. The optional texture names an
    /// embedded resource loaded through EmbeddedTexture.
    /// </summary>
    internal static Material Surface(string name, Color color, float gloss, string? texture = null)
    {
        var shader = Shader.Find("Standard");
        // Shader.Find returns null when the shader isn't included in the running build.
        if (shader == null)
        {
            throw new InvalidOperationException("Standard shader is unavailable.");
        }
        var material = new Material(shader)
        {
            name = name,
            color = color
        };
        material.SetFloat("_Glossiness", gloss);
        if (texture != null)
        {
            material.mainTexture = EmbeddedTexture(texture);
        }
        return material;
    }

    /// <summary>
    /// linear selects linear rather than sRGB sampling; ignoreMipmapLimit is passed straight to the
    /// texture.
    /// </summary>
    internal static Texture2D EmbeddedTexture(string name, bool linear = false, bool ignoreMipmapLimit = false)
    {
        // Resource names carry the "ValsaFen." prefix.
        using var stream = typeof(PlayerShell).Assembly.GetManifestResourceStream("ValsaFen." + name)
            ?? throw new InvalidOperationException("Missing embedded texture: " + name);
        // LoadImage needs the whole file as one byte array, hence the copy out of the resource
        // stream.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2×2 size is a placeholder, and LoadImage replaces both size and contents. Clamp
        // keeps disc and panel UVs at 0 and 1 from sampling the opposite edge.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = name,
            anisoLevel = 4,
            wrapMode = TextureWrapMode.Clamp,
            ignoreMipmapLimit = ignoreMipmapLimit
        };
        // markNonReadable drops the CPU-side copy after upload, so pixels can't be read back from
        // this texture.
        if (!ImageConversion.LoadImage(texture, memory.ToArray(), markNonReadable: true))
            throw new InvalidOperationException("Could not decode embedded texture: " + name);
        return texture;
    }

    /// <summary>
    /// Revolves an elliptical profile: ring k lies at height profile[k].Y with half-widths radius ×
    /// profile[k].Scale. Each band gets its own four vertices per quad, so RecalculateNormals gives
    /// flat facets. Any side surface needs at least two profile entries. For example, three rings
    /// and 40 segments give 2 × 40 × 4 + 41 = 361 vertices.
    /// </summary>
    static Mesh Lathe(string name, Vector2 center, Vector2 radius, (float Y, float Scale)[] profile, int segments = Segments)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (var band = 0; band < profile.Length - 1; band++)
        {
            for (var segment = 0; segment < segments; segment++)
            {
                var angleA = segment * Mathf.PI * 2f / segments;
                var angleB = (segment + 1) * Mathf.PI * 2f / segments;
                var start = vertices.Count;
                vertices.Add(RingPoint(center, radius, angleA, profile[band]));
                vertices.Add(RingPoint(center, radius, angleB, profile[band]));
                vertices.Add(RingPoint(center, radius, angleA, profile[band + 1]));
                vertices.Add(RingPoint(center, radius, angleB, profile[band + 1]));
                triangles.AddRange(new[] { start, start + 2, start + 3, start, start + 3, start + 1 });
            }
        }
        // A fan closes only the bottom ring, and the top stays open; callers close it with a Disc
        // where needed.
        var cap = vertices.Count;
        vertices.Add(new Vector3(center.x, profile[0].Y, center.y));
        for (var segment = 0; segment < segments; segment++)
        {
            var angle = segment * Mathf.PI * 2f / segments;
            vertices.Add(RingPoint(center, radius, angle, profile[0]));
            // The modulo wraps the last fan triangle back to the first ring vertex.
            triangles.AddRange(new[] { cap, cap + 1 + segment, cap + 1 + (segment + 1) % segments });
        }
        return MakeMesh(name, vertices, triangles);
    }

    /// <summary>
    /// Angle 0 points along +X and angle π/2 along +Z; center.y supplies the Z coordinate.
    /// </summary>
    static Vector3 RingPoint(Vector2 center, Vector2 radius, float angle, (float Y, float Scale) ring)
    {
        return new Vector3(
            center.x + radius.x * ring.Scale * Mathf.Cos(angle),
            ring.Y,
            center.y + radius.y * ring.Scale * Mathf.Sin(angle));
    }

    /// <summary>
    /// Builds a flat elliptical fan at the given height, centred on DiscCenter unless a position is
    /// passed. UVs map the ellipse onto the texture's inscribed circle, so the image corners never
    /// show.
    /// </summary>
    static Mesh Disc(string name, float height, Vector2 radius, Vector2? position = null, int segments = Segments)
    {
        var center = position ?? DiscCenter;
        var vertices = new List<Vector3> { new Vector3(center.x, height, center.y) };
        var uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
        var triangles = new List<int>();
        for (var i = 0; i < segments; i++)
        {
            var angle = i * Mathf.PI * 2f / segments;
            vertices.Add(RingPoint(center, radius, angle, (height, 1f)));
            uv.Add(new Vector2(0.5f + Mathf.Cos(angle) * 0.5f, 0.5f + Mathf.Sin(angle) * 0.5f));
            triangles.AddRange(new[] { 0, (i + 1) % segments + 1, i + 1 });
        }
        return MakeMesh(name, vertices, triangles, uv);
    }

    static Mesh Panel()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var uv = new List<Vector2>();
        // Angles -19 to -1, in 9° steps, span -171° to -9°. That is the half of the ellipse on the
        // -Z side of the centre, laid out as 19 columns of two vertices.
        for (var i = -19; i <= -1; i++)
        {
            var angle = i * Mathf.PI * 2f / Segments;
            // Scales 0.997 and 1.004 sit just outside the body's 0.993 and the fascia's 1.0 rings
            // at these heights, so the panel lies on top of the case surface.
            vertices.Add(RingPoint(DiscCenter, DiscRadius, angle, (-0.180f, 0.997f)));
            vertices.Add(RingPoint(DiscCenter, DiscRadius, angle, (0.034f, 1.004f)));
            // U runs from 0 to 1 across the columns: (i + 19) / 18 gives 0 at i = -19 and 1 at i =
            // -1.
            uv.Add(new Vector2((i + 19) / 18f, 0f));
            uv.Add(new Vector2((i + 19) / 18f, 1f));
            // The last column has no neighbour to its right, so 19 columns make 18 quads. Vertices
            // are shared here, so the panel shades smoothly, unlike the lathes.
            if (i != -1)
            {
                var start = (i + 19) * 2;
                triangles.AddRange(new[] { start, start + 1, start + 3, start, start + 3, start + 2 });
            }
        }
        return MakeMesh("Curved LCD and buttons", vertices, triangles, uv);
    }

    static void AddHeadphones(Transform shell, Material white, Material red, Material dark, Material cable, Material badge)
    {
        AddPart(shell, "Jack socket", PrimitiveType.Cube, new Vector3(0.344f, 0.012f, 0.052f), new Vector3(0.032f, 0.117f, 0.062f), red);
        AddPart(shell, "Plug housing", PrimitiveType.Cube, new Vector3(0.377f, 0.008f, 0.052f), new Vector3(0.050f, 0.089f, 0.051f), white);
        AddPart(shell, "Plug boot", PrimitiveType.Cube, new Vector3(0.411f, 0.003f, 0.052f), new Vector3(0.024f, 0.062f, 0.039f), cable);
        // The splitter point ends the coiled lead and starts both earbud leads, so all three meet
        // at the splitter sphere.
        var split = new Vector3(0.351f, -0.353f, -0.326f);
        AddMesh(shell, "Coiled headphone lead", CableMesh(new[]
        {
            new Vector3(0.419f, 0.003f, 0.052f),
            new Vector3(0.455f, -0.105f, 0.014f),
            new Vector3(0.470f, -0.310f, -0.092f),
            new Vector3(0.459f, -0.370f, -0.238f),
            new Vector3(0.382f, -0.370f, -0.324f),
            new Vector3(0.296f, -0.370f, -0.295f),
            new Vector3(0.308f, -0.370f, -0.222f),
            new Vector3(0.372f, -0.370f, -0.158f),
            new Vector3(0.425f, -0.370f, -0.171f),
            new Vector3(0.427f, -0.330f, -0.239f),
            new Vector3(0.387f, -0.320f, -0.291f),
            split
        }), cable);
        AddPart(shell, "Cable splitter", PrimitiveType.Sphere, split, new Vector3(0.033f, 0.044f, 0.042f), dark);
        AddEarbud(shell, "Left earbud", split, new Vector2(0.247f, -0.368f), white, red, cable, badge);
        AddEarbud(shell, "Right earbud", split, new Vector2(0.428f, -0.385f), white, red, cable, badge);
    }

    static void AddEarbud(Transform shell, string name, Vector3 split, Vector2 center, Material white, Material red, Material cable, Material badge)
    {
        // The lead ends 0.065 behind the earbud centre in Z, 0.024 past the stem at +0.041.
        var ear = new Vector3(center.x, -0.337f, center.y + 0.065f);
        AddMesh(shell, name + " lead",
            CableMesh(new[] { split, Vector3.Lerp(split, ear, 0.46f) + Vector3.up * 0.04f, ear }), cable);
        AddPart(shell, name + " stem", PrimitiveType.Cube,
            new Vector3(center.x, -0.342f, center.y + 0.041f), new Vector3(0.045f, 0.097f, 0.063f), white);
        var scale = new Vector2(0.047f, 0.062f);
        AddMesh(shell, name + " red collar",
            Lathe(name + " collar", center, scale, new[] { (-0.469f, 0.61f), (-0.426f, 0.91f), (-0.386f, 0.99f) }, 10), red);
        AddMesh(shell, name + " faceted housing",
            Lathe(name + " housing", center, scale, new[] { (-0.393f, 0.985f), (-0.317f, 1f), (-0.210f, 0.73f) }, 10), white);
        // Badge scale 0.73 matches the housing's top ring, so the badge caps the housing exactly.
        AddMesh(shell, name + " penguin badge", Disc(name + " badge", -0.210f, scale * 0.73f, center, 10), badge);
    }

    /// <summary>
    /// Turns anchor points into a tube: a Catmull-Rom spline through the anchors, then an
    /// elliptical ring of eight vertices at each sample. No end caps are added, and at least two
    /// anchors are needed.
    /// </summary>
    static Mesh CableMesh(Vector3[] anchors)
    {
        var points = new List<Vector3> { anchors[0] };
        for (var anchor = 0; anchor < anchors.Length - 1; anchor++)
        {
            // At the ends, the missing neighbour is replaced by the end anchor itself, so the
            // curve still starts and ends on the first and last anchor.
            var before = anchors[Mathf.Max(anchor - 1, 0)];
            var first = anchors[anchor];
            var second = anchors[anchor + 1];
            var after = anchors[Mathf.Min(anchor + 2, anchors.Length - 1)];
            // Six samples per span; at t = 1 the weights reduce to exactly second, so every anchor
            // lies on the curve. Twelve anchors give 1 + 11 × 6 = 67 points.
            for (var sample = 1; sample <= 6; sample++)
            {
                var t = sample / 6f;
                points.Add(0.5f * (
                    2f * first +
                    (-before + second) * t +
                    (2f * before - 5f * first + 4f * second - after) * t * t +
                    (-before + 3f * first - 3f * second + after) * t * t * t));
            }
        }

        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (var sample = 0; sample < points.Count; sample++)
        {
            // Central difference of the neighbouring samples, one-sided at either end.
            var direction = (points[Mathf.Min(sample + 1, points.Count - 1)]
                - points[Mathf.Max(0, sample - 1)]).normalized;
            // Crossing with world up keeps normal horizontal, so the 0.012 half-width lies flat
            // and the 0.032 half-width points roughly up on mostly level runs.
            var normal = Vector3.Cross(Vector3.up, direction).normalized;
            var binormal = Vector3.Cross(direction, normal);
            for (var side = 0; side < 8; side++)
            {
                var angle = side * Mathf.PI * 2f / 8f;
                vertices.Add(points[sample]
                    + normal * (0.012f * Mathf.Cos(angle))
                    + binormal * (0.032f * Mathf.Sin(angle)));
                // The first ring has no earlier ring to join to.
                if (sample == 0)
                {
                    continue;
                }
                var current = sample * 8 + side;
                var next = sample * 8 + (side + 1) % 8;
                // Joins ring sample − 1 (indices − 8) to ring sample with two triangles per side,
                // wrapping side 7 back to 0.
                triangles.AddRange(new[] { current - 8, next, current, current - 8, next - 8, next });
            }
        }
        return MakeMesh("Headphone cable", vertices, triangles);
    }

    /// <summary>
    /// Normals come from the triangles as indexed, so shared vertices shade smoothly and duplicated
    /// ones stay faceted.
    /// </summary>
    static Mesh MakeMesh(string name, List<Vector3> vertices, List<int> triangles, List<Vector2>? uv = null)
    {
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        if (uv != null)
        {
            mesh.SetUVs(0, uv);
        }
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static void AddMesh(Transform parent, string name, Mesh mesh, Material material)
    {
        // Copying the parent's layer keeps the part on the same layer as the prefab.
        var part = new GameObject(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// All current calls leave tilt, a rotation about X, at 0.
    /// </summary>
    static void AddPart(
        Transform parent,
        string name,
        PrimitiveType kind,
        Vector3 position,
        Vector3 scale,
        Material material,
        float tilt = 0f)
    {
        var part = GameObject.CreatePrimitive(kind);
        part.name = name;
        var collider = part.GetComponent<Collider>();
        // DestroyImmediate removes the collider now, whereas Destroy would leave it until the end
        // of the frame. Collision comes from the hitboxes built in Build instead.
        UnityEngine.Object.DestroyImmediate(collider);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.transform.localRotation = Quaternion.Euler(tilt, 0f, 0f);
        part.layer = parent.gameObject.layer;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Collects every MeshFilter vertex under the shell in shell-local space. The box starts as a
    /// point at the origin, so the shell centre is always included.
    /// </summary>
    static Bounds MeasureEnvelope(Transform shell)
    {
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var filter in shell.GetComponentsInChildren<MeshFilter>(true))
        {
            var toShell = shell.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            foreach (var point in filter.sharedMesh.vertices)
            {
                var local = toShell.MultiplyPoint3x4(point);
                // The template box is ±0.5 in shell units; the 0.001 tolerance allows vertices
                // lying on its faces.
                if (Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z)) > 0.501f)
                {
                    throw new InvalidOperationException("Player model exceeds the vanilla Small envelope: " + filter.name);
                }
                bounds.Encapsulate(local);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Sets the prefab scale so the template box takes the target size, and returns the shell's
    /// bounds in prefab-local units multiplied by that new scale.
    /// </summary>
    static Bounds FitToSmallEnvelope(GameObject prefab, Bounds template, Bounds shell)
    {
        // Template box size under the prefab's present scale.
        var current = Vector3.Scale(prefab.transform.localScale, template.size);
        // Width is capped at 0.209 and by depth. Target depth uses the ratio 0.412/0.463, which
        // cancels the ellipse's aspect: shell half-widths 0.412 × width and 0.463 × width ×
        // 0.412/0.463 both equal 0.412 × width, so the case becomes round. For example, current
        // (0.3, 0.1, 0.3) gives width 0.209, height 0.078 and depth ≈ 0.186.
        var width = Mathf.Min(current.x, current.z * DiscRadius.y / DiscRadius.x, 0.209f);
        var target = new Vector3(width, Mathf.Min(current.y, 0.078f), width * DiscRadius.x / DiscRadius.y);
        prefab.transform.localScale = new Vector3(
            target.x / template.size.x,
            target.y / template.size.y,
            target.z / template.size.z);
        // The shell sits at template.center with scale template.size, so a shell point p lands at
        // template.center × scale + target × p. Applying this to shell.center and shell.size gives
        // the box.
        var center = Vector3.Scale(template.center, prefab.transform.localScale) + Vector3.Scale(shell.center, target);
        return new Bounds(center, Vector3.Scale(shell.size, target));
    }
}

/*
 * Builds replacement physics hitboxes and display placement for a valuable prefab, then adds tea
 * steam and a spilling behaviour. ValuableHitboxes takes layer, tag and material from an existing
 * grab collider and adds convex mesh or box parts under the model set by AttachTo. Finish must run
 * last: it needs at least one part, removes the prefab's original solid colliders, and moves the
 * room volume and centre points onto the new hitboxes. ValuableDisplay scales and positions the
 * visual model against a template box. TeaSteam keeps an emitter at the cup's outlet, while
 * SpillableTea drains whole fill units on the master client, cuts the price once per pour and
 * replicates state by buffered RPC.
 */
using System;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValsaFen;

/// <summary>
/// Generates convex hitbox parts for one prefab and keeps a running union of their bounds in the
/// model's local space.
/// </summary>
internal sealed class ValuableHitboxes(GameObject prefab)
{
    /// <summary>
    /// Takes the first solid collider that carries a PhysGrabObjectCollider; First throws if the
    /// prefab has none, so construction fails early.
    /// </summary>
    private readonly Collider template = prefab.GetComponentsInChildren<Collider>(true).Where(collider => !collider.isTrigger)
        .First(collider => collider.TryGetComponent<PhysGrabObjectCollider>(out _));

    /// <summary>
    /// Captured once at construction, so hitboxes added later are not in this list and survive
    /// Finish.
    /// </summary>
    private readonly Collider[] inherited = prefab.GetComponentsInChildren<Collider>(true).Where(collider => !collider.isTrigger).ToArray();

    /// <summary>
    /// Must be set through AttachTo before any part is created, because NewPart parents to it and
    /// Rings reads its name.
    /// </summary>
    private Transform model;
    private Bounds bounds;
    /// <summary>
    /// Counts created parts; it numbers part names and tells Configure whether bounds still holds
    /// its default value.
    /// </summary>
    private int count;

    internal void AttachTo(Transform target) => model = target;

    internal void Finish()
    {
        // Prism skips degenerate outlines, so a whole run can produce no parts; this stops a
        // prefab from being left with no solid collider.
        if (count == 0) throw new InvalidOperationException("No solid hitboxes were generated for " + prefab.name);
        foreach (Collider collider in inherited)
        {
            // The contact component is removed before its collider, so nothing is left referring
            // to a destroyed collider.
            if (collider.TryGetComponent(out PhysGrabObjectCollider contact)) Object.DestroyImmediate(contact);
            Object.DestroyImmediate(collider);
        }

        RoomVolumeCheck room = prefab.GetComponent<RoomVolumeCheck>();
        Vector3 scale = prefab.transform.localScale;
        // Moves the bounds centre into prefab-root space using only the model's scale and offset;
        // e.g. a model at (0,0.1,0) with scale 2 and centre (0,0.05,0) gives (0,0.2,0).
        Vector3 local = model.localPosition + Vector3.Scale(bounds.center, model.localScale);
        room.CheckPosition = Vector3.Scale(local, scale);
        // Both the model and root scales are applied to the size, and 0.008 is added on each axis
        // as padding.
        room.currentSize = Vector3.Scale(bounds.size, Vector3.Scale(model.localScale, scale)) + Vector3.one * 0.008f;

        // Centre of mass and force grab point, when present, are placed on the hitbox centre so
        // grabbing balances on the new shape.
        Transform mass = prefab.transform.Find("Center of Mass");
        if (mass != null) mass.localPosition = local;
        Transform grab = prefab.transform.Find("Force Grab Point");
        if (grab != null) grab.localPosition = local;
    }

    internal void Mesh(Mesh shape) => Mesh(shape.name, shape.vertices, shape.triangles);

    /// <summary>
    /// Vertices are shifted in place so the mesh is centred on its part's origin; vertices[0] seeds
    /// the bounds, so an empty array throws.
    /// </summary>
    private void Mesh(string name, Vector3[] vertices, int[] triangles)
    {
        Bounds meshBounds = new(vertices[0], Vector3.zero);
        foreach (Vector3 vertex in vertices) meshBounds.Encapsulate(vertex);
        GameObject part = NewPart(meshBounds.center);
        MeshCollider collider = part.AddComponent<MeshCollider>();
        for (int index = 0; index < vertices.Length; index++) vertices[index] -= meshBounds.center;
        Mesh shape = new() { name = name, vertices = vertices, triangles = triangles };
        // The collider is convex, so it covers the hull of the vertices whatever the triangle list
        // describes.
        collider.convex = true;
        collider.sharedMesh = shape;
        Configure(collider, meshBounds);
    }

    /// <summary>
    /// The box is given in model space; the part sits at its centre, so the collider's own center
    /// stays zero.
    /// </summary>
    internal void Box(Bounds box)
    {
        GameObject part = NewPart(box.center);
        BoxCollider collider = part.AddComponent<BoxCollider>();
        collider.size = box.size;
        Configure(collider, box);
    }

    private GameObject NewPart(Vector3 center)
    {
        // Named with count before Configure increments it, so parts read Hitbox 0, Hitbox 1, and
        // so on.
        GameObject part = new("Hitbox " + count)
        {
            layer = template.gameObject.layer,
            tag = template.tag
        };
        // worldPositionStays is false, so the position below is read in model space.
        part.transform.SetParent(model, false);
        part.transform.localPosition = center;
        return part;
    }

    private void Configure(Collider collider, Bounds localBounds)
    {
        collider.sharedMaterial = template.sharedMaterial;
        // Contact offset is capped at 0.001 so the thin parts do not reach far beyond their
        // visible surface.
        collider.contactOffset = Mathf.Min(template.contactOffset, 0.001f);
        collider.gameObject.AddComponent<PhysGrabObjectCollider>();
        // The first part replaces the default bounds; encapsulating into the default would pull
        // the origin in.
        if (count++ == 0) bounds = localBounds;
        else bounds.Encapsulate(localBounds);
    }

    /// <summary>
    /// Builds a closed hull from rings stored one after another, each with the first ring's point
    /// count. Caps are fanned from each end ring's first point and sides are split into two
    /// triangles per quad. Two rings of 4 points give 8 vertices and 2+2+8 = 12 triangles.
    /// </summary>
    internal void Rings(params Vector3[][] rings)
    {
        int sides = rings[0].Length;
        Vector3[] vertices = rings.SelectMany(ring => ring).ToArray();
        Vector3 center = vertices.Aggregate(Vector3.zero, (sum, vertex) => sum + vertex) / vertices.Length;
        var triangles = new System.Collections.Generic.List<int>();
        // Index of the first vertex of the final ring, used for the far cap.
        int last = vertices.Length - sides;

        void face(int a, int b, int c)
        {
            Vector3 normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            // Winding is flipped when the normal points toward the centroid, so every face points
            // outward on convex shapes.
            if (Vector3.Dot(normal, vertices[a] - center) < 0)
            {
                (c, b) = (b, c);
            }

            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        // Fan triangulation is only correct when each end ring is a convex polygon.
        for (int i = 1; i < sides - 1; i++)
        {
            face(0, i, i + 1);
            face(last, last + i, last + i + 1);
        }

        for (int ring = 0; ring < rings.Length - 1; ring++)
        {
            for (int side = 0; side < sides; side++)
            {
                int a = ring * sides + side;
                // The modulo closes the ring by joining the last side back to vertex 0.
                int b = ring * sides + (side + 1) % sides;
                face(a, b, a + sides);
                face(b, b + sides, a + sides);
            }
        }

        Mesh(model.name + " collision", vertices, triangles.ToArray());
    }

    /// <summary>
    /// Flattens points onto the plane across the extrusion axis (XZ when alongY, else XY), takes
    /// their 2D convex hull and extrudes it between the lowest and highest coordinate on that axis.
    /// </summary>
    internal void Prism(System.Collections.Generic.IEnumerable<Vector3> points, bool alongY)
    {
        Vector3[] values = points.ToArray();
        Vector2[] flat = Hull(values.Select(p => new Vector2(p.x, alongY ? p.z : p.y)));
        float low = values.Min(p => alongY ? p.y : p.z);
        float high = values.Max(p => alongY ? p.y : p.z);
        Prism(flat, low, high, alongY);
    }

    internal void Prism(Vector2[] outline, float low, float high, bool alongY)
    {
        // Outlines with fewer than three points, or thinner than 0.00001, add no part at all.
        if (outline.Length < 3 || high - low < 0.00001f) return;
        Vector3[] ring(float depth) => Array.ConvertAll(outline,
            p => alongY ? new Vector3(p.x, depth, p.y) : new Vector3(p.x, p.y, depth));
        Rings(ring(low), ring(high));
    }

    /// <summary>
    /// Reads vertices as consecutive rings of sides points and cuts them into pieces of
    /// ringsPerPiece segments that share their boundary rings. With 10 rings and 4 per piece, the
    /// pieces cover rings 0–4, 4–8 and 8–9. Each piece becomes its own convex part, so a bent tube
    /// is followed piece by piece.
    /// </summary>
    internal void Tube(Vector3[] vertices, int sides, int ringsPerPiece)
    {
        int lastRing = vertices.Length / sides - 1;
        for (int ring = 0; ring < lastRing; ring += ringsPerPiece)
        {
            int last = Math.Min(ring + ringsPerPiece, lastRing);
            Vector3[][] piece = new Vector3[last - ring + 1][];
            for (int i = ring; i <= last; i++)
            {
                piece[i - ring] = new Vector3[sides];
                Array.Copy(vertices, i * sides, piece[i - ring], 0, sides);
            }
            Rings(piece);
        }
    }

    /// <summary>
    /// Monotone chain convex hull: points are sorted by x then y, the lower chain is built left to
    /// right and the upper chain right to left. A point stays only after a left turn larger than
    /// 1e-8, so collinear points are dropped. Fewer than three distinct points are returned
    /// unchanged.
    /// </summary>
    private static Vector2[] Hull(System.Collections.Generic.IEnumerable<Vector2> points)
    {
        Vector2[] sorted = points.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToArray();
        if (sorted.Length < 3) return sorted;
        var hull = new System.Collections.Generic.List<Vector2>();

        void build(Vector2 p, int floor)
        {
            while (hull.Count >= floor + 2)
            {
                Vector2 a = hull[hull.Count - 2], b = hull[hull.Count - 1];
                if ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) > 0.00000001f)
                {
                    break;
                }
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(p);
        }

        foreach (Vector2 p in sorted) build(p, 0);
        // The upper pass uses this floor so it never pops points that belong to the finished lower
        // chain.
        int lower = hull.Count - 1;
        for (int i = sorted.Length - 2; i >= 0; i--) build(sorted[i], lower);
        // The upper chain ends on the starting point again, so the duplicate is removed.
        hull.RemoveAt(hull.Count - 1);
        return hull.ToArray();
    }
}

internal static class ValuableDisplay
{
    /// <summary>
    /// Finds the largest uniform scale s that fits the model into the template envelope (template
    /// size times root scale), capped by scaleLimit. It then divides by the root scale so the
    /// model's net scale is s. With envelope (2,2,2), source (0.5,1,0.25) and limit 3, the ratios
    /// are 4, 2, 8 and 3, so s = 2. The model is centred in x and z with its bottom on
    /// template.min.y.
    /// </summary>
    internal static Bounds FitToTemplate(
        Transform model, Bounds template, Vector3 rootScale, float scaleLimit)
    {
        Bounds source = Measure(model);
        Vector3 envelope = Vector3.Scale(template.size, rootScale);
        float scale = Mathf.Min(
            envelope.x / source.size.x, envelope.y / source.size.y,
            envelope.z / source.size.z, scaleLimit);
        // Zero or negative results come from the template size, root scale or limit; Measure
        // already rejects a flat source.
        if (scale <= 0f) throw new InvalidOperationException(
            "The valuable template has an invalid placement envelope.");
        model.localScale = new Vector3(
            scale / rootScale.x, scale / rootScale.y, scale / rootScale.z);

        // The bounds centre is placed half a scaled height above the template floor, so the
        // model's bottom rests on that floor.
        Vector3 spot = new(template.center.x, template.min.y + source.extents.y * model.localScale.y, template.center.z);
        model.localPosition = spot - Vector3.Scale(source.center, model.localScale);
        return new Bounds(Vector3.Scale(spot, rootScale), source.size * scale);
    }

    /// <summary>
    /// Fixes the model at uniform scale modelScale and instead stretches the prefab root so the
    /// template box matches the footprint. Source (0.4,0.2,0.4) at scale 2 gives footprint
    /// (0.8,0.4,0.8); with a unit template, the root scale becomes (0.8,0.4,0.8) and the model's
    /// local scale (2.5,5,2.5).
    /// </summary>
    internal static Vector3 ResizeTemplate(
        GameObject prefab, Transform model, Bounds template, float modelScale)
    {
        Bounds source = Measure(model);
        Vector3 footprint = source.size * modelScale;
        Vector3 rootScale = new(footprint.x / template.size.x,
            footprint.y / template.size.y, footprint.z / template.size.z);
        prefab.transform.localScale = rootScale;
        model.localScale = new Vector3(modelScale / rootScale.x,
            modelScale / rootScale.y, modelScale / rootScale.z);
        model.localPosition = template.center - Vector3.Scale(source.center, model.localScale);
        return footprint;
    }

    /// <summary>
    /// Resets the root scale, then collects model-space bounds of every mesh by transforming the
    /// eight corners of each mesh's bounds. The model is then offset so it is centred in x and its
    /// lowest and rearmost points sit 0.014 past the origin. meshes[0] requires at least one mesh
    /// filter.
    /// </summary>
    internal static Vector3 PlaceOnMarker(GameObject prefab, Transform model)
    {
        prefab.transform.localScale = Vector3.one;
        MeshFilter[] meshes = model.GetComponentsInChildren<MeshFilter>(true);
        Matrix4x4 toRoot = model.worldToLocalMatrix;
        MeshFilter first = meshes[0];
        // Bounds are seeded from the first mesh's centre rather than zero, so the model origin is
        // not included unless a mesh reaches it.
        Bounds rootBounds = new(toRoot.MultiplyPoint3x4(
            first.transform.localToWorldMatrix.MultiplyPoint3x4(first.sharedMesh.bounds.center)), Vector3.zero);
        foreach (MeshFilter mesh in meshes)
        {
            Matrix4x4 toRootSpace = toRoot * mesh.transform.localToWorldMatrix;
            Bounds meshBounds = mesh.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index choose min or max for x, y and z, covering
                // all eight corners.
                Vector3 point = new((corner & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                    (corner & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                    (corner & 4) == 0 ? meshBounds.min.z : meshBounds.max.z);
                rootBounds.Encapsulate(toRootSpace.MultiplyPoint3x4(point));
            }
        }
        model.localPosition = new Vector3(-rootBounds.center.x,
            0.014f - rootBounds.min.y, 0.014f - rootBounds.min.z);
        return rootBounds.size;
    }

    /// <summary>
    /// Unions the raw mesh bounds of every filter without applying child transforms, and rejects
    /// models with no meshes or a flat axis.
    /// </summary>
    private static Bounds Measure(Transform model)
    {
        MeshFilter[] meshes = model.GetComponentsInChildren<MeshFilter>(true);
        if (meshes.Length == 0) throw new InvalidOperationException("The valuable does not have any meshes.");
        Bounds bounds = meshes[0].sharedMesh.bounds;
        for (int i = 1; i < meshes.Length; i++) bounds.Encapsulate(meshes[i].sharedMesh.bounds);
        if (Mathf.Min(bounds.size.x, bounds.size.y, bounds.size.z) <= 0f)
            throw new InvalidOperationException("The valuable does not have valid visual bounds.");
        return bounds;
    }
}

/// <summary>
/// Steam is simulated in world space so puffs trail behind a moving cup. Its emitter is re-placed
/// every frame at the cup's outlet with the fixed Rise rotation, so the cone keeps pointing up
/// while the cup tilts.
/// </summary>
internal sealed class TeaSteam : MonoBehaviour
{
    private static readonly Quaternion Rise = Quaternion.LookRotation(Vector3.up, Vector3.forward);
    private static readonly Vector3 Outlet = new(0, 0.88f, 0);
    [SerializeField] private Transform cup;

    /// <summary>
    /// The emitter is parented to the prefab root rather than the cup so cup rotation does not turn
    /// it. It is positioned once here so it starts at the outlet before the first LateUpdate.
    /// </summary>
    internal static ParticleSystem Attach(GameObject prefab, Transform cup, Shader shader)
    {
        GameObject go = new("Tea steam") { layer = prefab.layer };
        go.transform.SetParent(prefab.transform, false);
        go.AddComponent<TeaSteam>().cup = cup;
        ParticleSystem particles = go.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.playOnAwake = true;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.11f, 0.20f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.10f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.maxParticles = 28;
        var emission = particles.emission;
        emission.enabled = true;
        // At 13 per second with lifetimes up to 1.5 s, roughly 20 puffs are alive, under the cap
        // of 28.
        emission.rateOverTime = 13;
        var shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 0.014f;
        shape.angle = 7;
        var growth = particles.sizeOverLifetime;
        growth.enabled = true;
        // Puffs grow from a quarter size to full by 74% of their life, then shrink to nothing.
        growth.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
            new Keyframe(0, 0.25f), new Keyframe(0.42f, 0.88f), new Keyframe(0.74f, 1f), new Keyframe(1, 0)));
        var noise = particles.noise;
        noise.enabled = true;
        noise.strength = 0.052f;
        noise.frequency = 0.82f;
        noise.scrollSpeed = 0.34f;

        Texture2D texture = Puff();
        Material material = new(shader)
        {
            name = "Tea steam",
            mainTexture = texture,
            color = new Color(1f, 0.98f, 0.95f, 0.46f)
        };
        // These settings switch the material to alpha-blended transparency without depth writes,
        // drawn in the transparent queue (3000).
        material.SetFloat("_Mode", 2);
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_EmissionMap", texture);
        material.SetColor("_EmissionColor", new Color(0.64f, 0.61f, 0.56f));
        material.renderQueue = 3000;
        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        go.transform.SetPositionAndRotation(cup.TransformPoint(Outlet), Rise);
        return particles;
    }

    private void LateUpdate() =>
        transform.SetPositionAndRotation(cup.TransformPoint(Outlet), Rise);

    /// <summary>
    /// Draws a 32×32 soft disc: alpha falls from about 1 at the centre to 0 where r² reaches 0.8,
    /// and a sine ripple scales it between 0.6 and 1.0. At r² = 0.5 the base alpha is 0.5 × 0.375 ≈
    /// 0.19.
    /// </summary>
    private static Texture2D Puff()
    {
        const int size = 32;
        Color32[] colors = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2f - 1f;
                float ny = (y + 0.5f) / size * 2f - 1f;
                float r2 = nx * nx + ny * ny;
                float alpha = Mathf.Clamp01(1f - r2) * Mathf.Clamp01(1f - r2 * 1.25f);
                alpha *= 0.8f + 0.2f * Mathf.Sin(nx * 10f + Mathf.Sin(ny * 7f) * 1.7f);
                colors[y * size + x] = new Color32(252, 246, 239, (byte)(alpha * 255f));
            }
        }
        Texture2D texture = new(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels32(colors);
        // Generates mipmaps and releases the CPU-side pixel copy, making the texture non-readable.
        texture.Apply(true, true);
        return texture;
    }
}

internal sealed class SpillableTea : MonoBehaviour
{
    /// <summary>
    /// Fill level counts whole units; one pour cuts the price once by the multiplier.
    /// </summary>
    private const int Full = 8;
    private const float DrainPerSecond = 5.5f;
    private const float SpillPriceMultiplier = 0.93f;
    /// <summary>
    /// Harmony field references read and write the ValuableObject fields named dollarValueSet and
    /// dollarValueCurrent.
    /// </summary>
    private static readonly AccessTools.FieldRef<ValuableObject, bool> ValueReady =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
    private static readonly AccessTools.FieldRef<ValuableObject, float> CurrentValue =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    [SerializeField] private Transform cup;
    [SerializeField] private Transform surface;
    [SerializeField] private Transform meniscus;
    [SerializeField] private ParticleSystem steam;
    [SerializeField] private ParticleSystem droplets;
    private PhotonView view;
    private ValuableObject valuable;
    /// <summary>
    /// remaining is the authoritative level; visualFill only animates toward it.
    /// </summary>
    private int remaining = Full;
    private float visualFill = 1f;
    /// <summary>
    /// Fractional drain carried between frames until it adds up to a whole unit.
    /// </summary>
    private float pendingDrain;
    /// <summary>
    /// pourNumber counts price cuts, and appliedPour is the last one written into the value, so
    /// each cut is applied once.
    /// </summary>
    private bool chargedForPour;
    private int pourNumber;
    private int appliedPour;
    private float priceAfterPour;

    internal static void Attach(GameObject prefab, Transform model, ParticleSystem vapor, Shader shader)
    {
        SpillableTea tea = prefab.AddComponent<SpillableTea>();
        tea.cup = model;
        tea.surface = model.Find("Tea surface");
        tea.meniscus = model.Find("Tea meniscus");
        tea.steam = vapor;
        tea.droplets = CreateDroplets(prefab.transform, shader);
    }

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        valuable = GetComponent<ValuableObject>();
        // Refreshes PUN's cached RPC component list so this component, added after the view, can
        // receive ValsaFenTeaFillRPC.
        if (view != null) view.RefreshRpcMonoBehaviourCache();
    }

    private void Update()
    {
        // Runs every frame because an RPC can arrive before the valuable's value is set; the cut
        // waits until it is.
        ApplySpillPrice();
        float upright = Vector3.Dot(cup.up, Vector3.up);
        // The pour threshold falls as the cup empties. Full (8 units) gives 0.73, about 43° of
        // tilt; 1 unit gives about −0.19, about 101°.
        float threshold = Mathf.Lerp(-0.32f, 0.73f, remaining / (float)Full);
        bool pouring = remaining > 0 && upright < threshold;
        if (pouring)
        {
            // Horizontal direction of the tilt; when the cup is exactly inverted the projection
            // vanishes and cup.forward is used instead.
            Vector3 tilt = Vector3.ProjectOnPlane(Vector3.down, cup.up);
            Vector3 down = tilt.normalized;
            if (down.sqrMagnitude < 0.001f) down = cup.forward;
            // Rim distance is taken through TransformVector so it follows the cup's scale.
            float rimDistance = cup.TransformVector(Vector3.right * 0.365f).magnitude;
            Vector3 outlet = cup.TransformPoint(new Vector3(0, 0.85f, 0)) + down * rimDistance;
            Vector3 sheetDown = Vector3.down + down * 0.53f;
            droplets.transform.SetPositionAndRotation(outlet,
                Quaternion.LookRotation(sheetDown, cup.right));
            if (!droplets.isEmitting) droplets.Play();
            // Every client shows droplets from its own view of the cup, but only the master or
            // single player changes the fill.
            if (SemiFunc.IsMasterClientOrSingleplayer()) Drain(upright, threshold);
        }
        else
        {
            if (droplets.isEmitting) droplets.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // Pour state resets only 0.06 above the threshold, so wobbling around it does not
            // start a new pour and another price cut.
            if (upright >= threshold + 0.06f)
            {
                chargedForPour = false;
                pendingDrain = 0;
            }
        }

        float target = remaining / (float)Full;
        // The display moves at 4 fill per second, so full to empty takes a quarter second; no
        // change means no transform writes.
        float next = Mathf.MoveTowards(visualFill, target, Time.deltaTime * 4f);
        if (next == visualFill) return;
        visualFill = next;

        surface.gameObject.SetActive(next > 0);
        meniscus.gameObject.SetActive(next > 0);
        // At zero fill the surface sinks 0.589 and narrows to 0.89 width before it is hidden.
        Vector3 position = new(0, -0.589f * (1f - next), 0);
        Vector3 scale = new(Mathf.Lerp(0.89f, 1f, next), 1f, Mathf.Lerp(0.89f, 1f, next));
        surface.localPosition = meniscus.localPosition = position;
        surface.localScale = meniscus.localScale = scale;
    }

    /// <summary>
    /// Tilt beyond the threshold, clamped to 0–1, sets the rate between 2.2 and about 8 units per
    /// second. At a tilt of 0.5 the rate is about 5.1 per second, so the first unit drains after
    /// roughly 12 frames at 60 fps.
    /// </summary>
    private void Drain(float upright, float threshold)
    {
        if (!ValueReady(valuable)) return;
        float tilt = Mathf.Clamp01(threshold - upright);
        pendingDrain += Time.deltaTime * DrainPerSecond * Mathf.Lerp(0.4f, 1.45f, tilt);
        int used = Mathf.FloorToInt(pendingDrain);
        if (used == 0) return;
        pendingDrain -= used;
        SetFill(Mathf.Max(0, remaining - used));
        // The first unit drained in a pour takes the cut, rounded: a value of 1000 becomes 930.
        if (!chargedForPour)
        {
            chargedForPour = true;
            priceAfterPour = Mathf.Round(CurrentValue(valuable) * SpillPriceMultiplier);
            pourNumber++;
            ApplySpillPrice();
        }

        if (PhotonNetwork.InRoom && view != null && view.ViewID != 0)
        {
            // Removes the older buffered call first so late joiners replay only the latest state.
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, nameof(ValsaFenTeaFillRPC));
            view.RPC(nameof(ValsaFenTeaFillRPC), RpcTarget.OthersBuffered,
                remaining, pourNumber, priceAfterPour);
        }
    }

    [PunRPC]
    private void ValsaFenTeaFillRPC(int amount, int pours, float price, PhotonMessageInfo info)
    {
        // Accepts only calls from the master, with a lower non-negative amount and a pour count no
        // older than the local one.
        if (amount < 0 || amount >= remaining || pours < pourNumber || !SemiFunc.MasterOnlyRPC(info)) return;
        SetFill(amount);
        priceAfterPour = price;
        pourNumber = pours;
        ApplySpillPrice();
    }

    private void ApplySpillPrice()
    {
        if (appliedPour == pourNumber || !ValueReady(valuable)) return;
        float current = CurrentValue(valuable);
        // Min keeps the price from ever being raised by a cut.
        CurrentValue(valuable) = Mathf.Min(current, priceAfterPour);
        appliedPour = pourNumber;
    }

    private void SetFill(int amount)
    {
        remaining = amount;
        // At zero fill the steam stops emitting, but existing puffs finish their lifetimes.
        if (remaining == 0) steam.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    private void OnDestroy()
    {
        // Only the master clears the buffered state, matching who sends it.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && view != null && view.ViewID != 0)
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, nameof(ValsaFenTeaFillRPC));
    }

    /// <summary>
    /// Droplets fall in world space under 0.7 gravity and are stretched along their velocity. At 76
    /// per second with lifetimes up to 0.51 s, about 39 are alive, under the cap of 48.
    /// </summary>
    private static ParticleSystem CreateDroplets(Transform parent, Shader shader)
    {
        GameObject go = new("Pouring tea droplets") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        ParticleSystem particles = go.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.playOnAwake = false;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.24f, 0.51f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.23f, 0.68f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.016f);
        main.gravityModifier = 0.7f;
        main.maxParticles = 48;
        var emission = particles.emission;
        emission.enabled = true;
        emission.rateOverTime = 76f;
        var shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 0.003f;
        shape.angle = 8f;
        Material material = new(shader)
        {
            name = "Amber tea droplets",
            color = new Color(0.65f, 0.26f, 0.07f)
        };
        material.SetFloat("_Glossiness", 0.56f);
        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 1.5f;
        renderer.velocityScale = 0.065f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return particles;
    }
}

/*
 * Builds a printed vinyl banner valuable and plays a melody when it is hit or destroyed. Mount
 * runs on the prefab. It generates a two-sided grid mesh with a plain border strip, offsets the
 * visual so its bounds sit just above and in front of the origin, sizes a box hitbox, caps the
 * rigidbody mass, and attaches this component with its own spatial speaker. At runtime, Awake
 * hooks the impact detector's events. FixedUpdate and the impact handler share the grab-grace
 * state, so impacts just after a new grab stay silent. The break handler plays the melody once
 * more on a detached speaker.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace ValsaFen;

[DefaultExecutionOrder(100)]
internal sealed class AdvertisingBanner : MonoBehaviour
{
    /// <summary>
    /// Point maps u and v in 0..1 onto x from -0.75 to 0.75 and y from -0.39 to 0.39, before the
    /// bow is added.
    /// </summary>
    private const float Width = 1.5f;
    private const float Height = 0.78f;
    /// <summary>
    /// The front and back sheets sit 0.006 either side of the rippled profile, so the vinyl is
    /// 0.012 thick.
    /// </summary>
    private const float HalfThickness = 0.006f;
    /// <summary>
    /// 24 by 12 cells give 25 by 13 = 325 vertices per side, which is also the index offset of the
    /// back sheet.
    /// </summary>
    private const int Columns = 24;
    private const int Rows = 12;
    private const float BreakMelodySeconds = 3f;
    /// <summary>
    /// Impacts within this many seconds after the number of grabbers rises do not play the melody.
    /// </summary>
    private const float GrabGraceSeconds = 0.18f;
    /// <summary>
    /// The sheet itself is only a few centimetres deep in z, so the box hitbox is widened to at
    /// least this depth.
    /// </summary>
    private const float MinimumColliderDepth = 0.14f;
    private const float SpawnClearance = 0.014f;

    /// <summary>
    /// Carries the plain index list and the back-sheet offset into JoinBorder by ref.
    /// </summary>
    private struct GridFaces
    {
        public List<int> plain;
        public int backStart;
    }

    [SerializeField] private AudioSource speaker = null!;

    private PhysGrabObject grabObject = null!;
    private Rigidbody body = null!;
    private bool broken;
    /// <summary>
    /// The grabber count seen on the last check; a rise against it opens a new grace window.
    /// </summary>
    private int grabberCount;
    private float grabGraceUntil;

    /// <summary>
    /// Runs on the prefab before any instance exists. The melody speaker is created here and stored
    /// in the serialized field, so instances copy it.
    /// </summary>
    internal static void Mount(GameObject prefab, Bounds collider, ValuableHitboxes hitboxes)
    {
        var visual = new GameObject("White vinyl advertising banner") { layer = prefab.layer };
        visual.transform.SetParent(prefab.transform, false);
        var mesh = BannerMesh();
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterials =
        [
            PlayerShell.Surface("Printed matte vinyl", Color.white, 0.18f, "ad-banner.png"),
            PlayerShell.Surface("Plain white vinyl", Color.white, 0.18f, null)
        ];
        var bounds = mesh.bounds;
        // The padded bounds become both the hitbox and the reference for placing the visual.
        bounds.Expand(new Vector3(0.01f, 0.01f, 0.016f));
        bounds.size = new Vector3(
            bounds.size.x,
            bounds.size.y,
            Mathf.Max(bounds.size.z, MinimumColliderDepth));
        prefab.transform.localScale = Vector3.one;
        // Centres the banner on x and lifts its lowest and rearmost points to SpawnClearance above
        // the origin.
        visual.transform.localPosition = new Vector3(
            -bounds.center.x,
            SpawnClearance - bounds.min.y,
            SpawnClearance - bounds.min.z);
        hitboxes.AttachTo(visual.transform);
        hitboxes.Box(bounds);

        var rigidbody = prefab.GetComponent<Rigidbody>();
        // Only lowers the mass; a lighter prefab mass is left as it is.
        rigidbody.mass = Mathf.Min(rigidbody.mass, 1.1f);
        var banner = prefab.AddComponent<AdvertisingBanner>();
        banner.speaker = HeldPlayerSound.CreateSpatialSpeaker(
            prefab, "Banner impact melody", 0.75f, 12f);
        banner.speaker.loop = false;
    }

    private void Awake()
    {
        grabObject = GetComponent<PhysGrabObject>();
        body = GetComponent<Rigidbody>();
        var detector = GetComponent<PhysGrabObjectImpactDetector>();
        // Either event may still be null on the detector, so one is created before the listener is
        // added.
        detector.onAllImpacts ??= new UnityEvent();
        detector.onAllImpacts.AddListener(PlayImpactMelody);
        detector.onDestroy ??= new UnityEvent();
        detector.onDestroy.AddListener(PlayBreakMelody);
    }

    private void FixedUpdate()
    {
        UpdateGrabGrace();
        // Only the master client or single player changes collision detection, and only for a
        // non-kinematic body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && !body.isKinematic &&
            body.collisionDetectionMode != CollisionDetectionMode.ContinuousSpeculative)
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }

    private void UpdateGrabGrace()
    {
        var count = grabObject.playerGrabbing.Count;
        if (count > grabberCount)
            grabGraceUntil = Time.fixedTime + GrabGraceSeconds;
        grabberCount = count;
    }

    private void PlayImpactMelody()
    {
        // Refreshing here catches a grab made in the same step as the impact, before FixedUpdate
        // has seen it.
        UpdateGrabGrace();
        var clip = Plugin.BannerMelody;
        // Once broken, impacts stay silent so the break melody is not cut off.
        if (broken || clip == null || Time.fixedTime < grabGraceUntil) return;
        RestartMelody(clip);
    }

    private void PlayBreakMelody()
    {
        if (broken) return;
        broken = true;
        var clip = Plugin.BannerMelody;
        if (clip == null) return;
        // Unparenting keeps the speaker playing after the banner object is destroyed.
        speaker.transform.SetParent(null, true);
        RestartMelody(clip);
        speaker.SetScheduledEndTime(
            AudioSettings.dspTime + BreakMelodySeconds);
        // The speaker object is destroyed at the same time the scheduled end stops the clip.
        Destroy(speaker.gameObject, BreakMelodySeconds);
    }

    private void RestartMelody(AudioClip clip)
    {
        // Stopping first makes each hit restart the clip from the beginning rather than overlap
        // it.
        speaker.Stop();
        speaker.clip = clip;
        speaker.Play();
    }

    private static Vector3 Point(float u, float v, float face)
    {
        // A gentle bow along the width plus small side ripples give the flat
        // vinyl some depth without changing its width or height.
        var centerline = Mathf.Sin(Mathf.PI * u) * (0.006f - 0.022f * v);
        var sideProfile = 0.019f * Mathf.Sin(2f * Mathf.PI * u) +
                          0.007f * Mathf.Sin(4f * Mathf.PI * u);
        return new Vector3((u - 0.5f) * Width, (v - 0.5f) * Height + centerline,
            sideProfile + face);
    }

    private static Mesh BannerMesh()
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var front = new List<int>();
        var plain = new List<int>();
        var rowStride = Columns + 1;
        var backStart = rowStride * (Rows + 1);

        for (var side = 0; side < 2; side++)
        {
            for (var row = 0; row <= Rows; row++)
            {
                for (var column = 0; column <= Columns; column++)
                {
                    var u = column / (float)Columns;
                    var v = row / (float)Rows;
                    vertices.Add(Point(u, v, side == 0 ? HalfThickness : -HalfThickness));
                    // The front u is mirrored so the print reads correctly from the +z side.
                    uvs.Add(new Vector2(side == 0 ? 1f - u : u, v));
                    if (row == 0 || column == 0) continue;

                    // Index of the cell's lower-left corner; for example side 1, row 1, column 1
                    // gives 325.
                    var a = side * backStart + (row - 1) * rowStride + (column - 1);
                    var b = a + 1;
                    var c = a + rowStride + 1;
                    var d = a + rowStride;
                    // The back quads use the same corners in the opposite order, so they face the
                    // other way.
                    if (side == 0) Quad(front, a, b, c, d);
                    else Quad(plain, b, a, d, c);
                }
            }
        }

        // A plain strip closes the otherwise hollow sandwich.
        var faces = new GridFaces { plain = plain, backStart = backStart };
        // Each pass joins one bottom edge (row 0) and one top edge (row 12); the top pair is
        // swapped so its winding faces outward.
        for (var column = 0; column < Columns; column++)
        {
            JoinBorder(column, column + 1, ref faces);
            var top = Rows * rowStride + column;
            JoinBorder(top + 1, top, ref faces);
        }
        for (var row = 0; row < Rows; row++)
        {
            var left = row * rowStride;
            var right = left + Columns;
            // These join the left column 0 and the right column 24, one row step at a time.
            JoinBorder(left + rowStride, left, ref faces);
            JoinBorder(right, right + rowStride, ref faces);
        }

        var mesh = new Mesh
        {
            name = "Single-sided printed vinyl banner",
            // The front carries the print; the back and border stay plain.
            subMeshCount = 2
        };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        // Submesh 0 matches the printed material and submesh 1 the plain one in Mount's material
        // array.
        mesh.SetTriangles(front, 0);
        mesh.SetTriangles(plain, 1);
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// a and b are front indices; adding faces.backStart reaches their back twins.
    /// </summary>
    private static void JoinBorder(int a, int b, ref GridFaces faces) => Quad(
        faces.plain,
        b,
        a,
        a + faces.backStart,
        b + faces.backStart);

    /// <summary>
    /// Splits the quad a-b-c-d into triangles a-b-c and a-c-d, keeping the winding of the corner
    /// order.
    /// </summary>
    internal static void Quad(List<int> faces, int a, int b, int c, int d) => faces.AddRange(
        new[] { a, b, c, a, c, d });
}

/*
 * Rigs a wolf model at prefab setup and animates a dance while any player holds the object. Attach
 * moves the meshes under a new visuals node and turns each limb into a two-bone skinned mesh. Each
 * Update then plays the melody stretched to the dance length, samples the dance at the audio
 * position, poses body and limbs with a fade-in weight, and bends limbs toward tracked points.
 * Releasing or disabling resets the pose, and ImportedMesh reads a validated binary mesh from an
 * embedded resource.
 */
using System.IO;
using UnityEngine;

namespace ValsaFen;

[DefaultExecutionOrder(-40)]
// Runs before PhysGrabber has adopted this frame's movement/aim input.
internal sealed class HeldWolfDance : MonoBehaviour
{
    /// <summary>
    /// Camera turn rate fed to AdditiveAimX per second of hold, ramped in over the first 0.4
    /// seconds.
    /// </summary>
    private const float MaxTurnSpeed = 55f;
    private static readonly Vector3 DancePivot = new(0f, 0.43f, -0.02f);
    [SerializeField] private Transform visuals, leftShoulder, rightShoulder, leftElbow, rightElbow;
    [SerializeField] private Transform leftLeg, rightLeg, leftKnee, rightKnee, tail;
    [SerializeField] private AudioSource speaker;
    private PhysGrabObject grabObject;
    /// <summary>
    /// Seconds held in the current grab; drives the 0.08 second pose fade-in, the turn ramp and,
    /// without audio, the dance time.
    /// </summary>
    private float heldTime;
    private bool dancing;

    internal static void Attach(GameObject prefab, Transform model)
    {
        HeldWolfDance component = prefab.AddComponent<HeldWolfDance>();
        component.tail = model.Find("Wolf tail");
        // Gathered, inactive ones included, before the visuals node exists; each is reparented
        // under it keeping its local transform, so the body turns and shifts as one.
        MeshFilter[] sourceMeshes = model.GetComponentsInChildren<MeshFilter>(true);
        component.visuals = new GameObject("Wolf dance visuals")
            { layer = model.gameObject.layer }.transform;
        component.visuals.SetParent(model, false);
        foreach (MeshFilter mesh in sourceMeshes) mesh.transform.SetParent(component.visuals, false);
        (component.leftShoulder, component.leftElbow) = RigLimb(component.visuals.Find("Wolf left arm"),
            DancingWolf.Shoulder(-1), Elbow(-1), 0.604f, 0.521f);
        (component.rightShoulder, component.rightElbow) = RigLimb(component.visuals.Find("Wolf right arm"),
            DancingWolf.Shoulder(1), Elbow(1), 0.604f, 0.521f);
        (component.leftLeg, component.leftKnee) = RigLimb(component.visuals.Find("Wolf left leg"),
            DancingWolf.Hip(-1), Knee(-1), 0.301f, 0.211f);
        (component.rightLeg, component.rightKnee) = RigLimb(component.visuals.Find("Wolf right leg"),
            DancingWolf.Hip(1), Knee(1), 0.301f, 0.211f);
        component.speaker = HeldPlayerSound.CreateSpatialSpeaker(prefab, "Dancing wolf speaker", 0.76f, 12f);
    }

    private void Awake() => grabObject = GetComponent<PhysGrabObject>();

    private void Update()
    {
        bool anyGrabber = false;
        bool localGrab = false;
        PlayerController local = PlayerController.instance;
        foreach (PhysGrabber grabber in grabObject.playerGrabbing)
        {
            if (grabber == null || grabber.playerAvatar == null) continue;
            anyGrabber = true;
            // Only a grabber that is this client's own avatar turns the local camera; any other
            // valid grabber still starts the dance.
            if (grabber.isLocal && local != null && grabber.playerAvatar == local.playerAvatarScript) localGrab = true;
        }

        if (!anyGrabber)
        {
            Stop();
            return;
        }

        dancing = true;
        heldTime += Time.deltaTime;
        float poseTime = heldTime;
        AudioClip song = Plugin.WolfMelody;
        if (song != null && song.samples > 0)
        {
            // Restarts when the clip changed or stopped. Pitch is clip length over dance length,
            // so a 12 second clip with an 8 second dance plays at 1.5; heldTime 10 starts it 0.25
            // of the way in, clamped to the last sample.
            if (speaker.clip != song || !speaker.isPlaying)
            {
                speaker.clip = song;
                speaker.pitch = song.length / WolfEmoteDance.Duration;
                float startNormalized = Mathf.Repeat(heldTime, WolfEmoteDance.Duration) / WolfEmoteDance.Duration;
                speaker.timeSamples = Mathf.Min((int)(startNormalized * song.samples), song.samples - 1);
                speaker.Play();
            }
            // While audio plays, the dance time is read from the sample position so the moves stay
            // in step with the music; otherwise heldTime is used.
            if (speaker.isPlaying) poseTime = speaker.timeSamples * (WolfEmoteDance.Duration / song.samples);
        }

        Pose(WolfEmoteDance.Sample(poseTime), Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(heldTime / 0.08f)));
        if (localGrab && local.cameraAim != null)
            local.cameraAim.AdditiveAimX(MaxTurnSpeed * Mathf.Clamp01(heldTime / 0.4f) * Time.deltaTime);
    }

    /// <summary>
    /// Weight 0 with a default frame returns every part to rest. Turn comes first because it
    /// overwrites the visuals position before the offsets are added, and Arm and Leg must set
    /// rotations before FitLimb reads and corrects them.
    /// </summary>
    private void Pose(WolfEmoteDance.Frame frame, float weight)
    {
        float lean = frame.Lean * weight;
        float stride = frame.Stride * weight;
        float spread = frame.Spread * weight;
        WolfMotionTrack.Frame track = new(frame.At);
        Quaternion rotation = Quaternion.Euler(0f, frame.Yaw * weight, lean);
        Turn(visuals, DancePivot, rotation);
        visuals.localPosition += new Vector3(Mathf.Lerp(frame.Shift, track.Shift, 0.8f) * weight,
            Mathf.Lerp(frame.Bob, track.Bob, 0.8f) * weight, 0f);
        Arm(leftShoulder, leftElbow, -1, frame.Left, weight);
        Arm(rightShoulder, rightElbow, 1, frame.Right, weight);
        Leg(leftLeg, leftKnee, -1f, spread, stride);
        Leg(rightLeg, rightKnee, 1f, spread, -stride);

        FitLimb(leftShoulder, leftElbow, DancingWolf.Shoulder(-1), Elbow(-1), Hand(-1), track.LeftHand, rotation, weight);
        FitLimb(rightShoulder, rightElbow, DancingWolf.Shoulder(1), Elbow(1), Hand(1), track.RightHand, rotation, weight);
        FitLimb(leftLeg, leftKnee, DancingWolf.Hip(-1), Knee(-1), Foot(-1), track.LeftFoot, rotation, weight);
        FitLimb(rightLeg, rightKnee, DancingWolf.Hip(1), Knee(1), Foot(1), track.RightFoot, rotation, weight);
        Turn(tail, DancingWolf.TailPivot, Quaternion.Euler(frame.Bob * weight * 50f, -lean - stride * 12f, 0f));
    }

    /// <summary>
    /// Rest positions in model space; side −1 is left and 1 is right, mirrored in x.
    /// </summary>
    private static Vector3 Elbow(int side) => new(side * 0.224f, 0.567f, 0.075f);
    private static Vector3 Knee(int side) => new(side * 0.11f, 0.257f, 0.049f);
    private static Vector3 Hand(int side) => new(side * 0.15f, 0.486f, 0.175f);
    private static Vector3 Foot(int side) => new(side * 0.095f, 0.033f, 0.066f);

    /// <summary>
    /// Aims the upper arm's rest direction along pose.Elbow, then the forearm along pose.Paw
    /// expressed in the already-rotated shoulder frame, hence Inverse(upper); weight blends from
    /// rest.
    /// </summary>
    private static void Arm(Transform shoulder, Transform elbow, int side, WolfEmoteDance.ArmDirections pose, float weight)
    {
        if (weight <= 0f)
        {
            shoulder.localRotation = elbow.localRotation = Quaternion.identity;
            return;
        }
        Vector3 elbowRest = Elbow(side);
        Quaternion upper = Quaternion.FromToRotation(elbowRest - DancingWolf.Shoulder(side), pose.Elbow);
        Quaternion lower = Quaternion.FromToRotation(Hand(side) - elbowRest, Quaternion.Inverse(upper) * pose.Paw);
        shoulder.localRotation = Quaternion.Slerp(Quaternion.identity, upper, weight);
        elbow.localRotation = Quaternion.Slerp(Quaternion.identity, lower, weight);
    }

    private static void Leg(Transform hip, Transform knee, float side, float spread, float step)
    {
        // Stride shrinks as spread grows, down to 0.42 of itself at spread 1, and only a negative
        // step bends the knee; step 0.5 with spread 0.5 becomes 0.355, a hip pitch of about 10.3
        // degrees and no knee bend.
        step *= Mathf.Lerp(1f, 0.42f, Mathf.Clamp01(spread));
        float bend = Mathf.Max(0f, -step);
        hip.localRotation = Quaternion.Euler(step * 29f, side * spread * 8f, side * spread * 36f);
        knee.localRotation = Quaternion.Euler(bend * 38f, 0f, side * bend * 3f);
    }

    /// <summary>
    /// The current limb end, seen from DancePivot in the turned body frame, has x and y pulled
    /// toward the tracked point by the confidence while z is kept, then a two-bone solve places the
    /// joint; confidence at or below 0.04 keeps the procedural pose.
    /// </summary>
    private static void FitLimb(Transform upper, Transform lower, Vector3 root, Vector3 joint,
        Vector3 end, WolfMotionTrack.Point point, Quaternion facing, float weight)
    {
        float confidence = point.Confidence * weight;
        if (confidence <= 0.04f) return;
        Vector3 upperLocal = joint - root;
        Vector3 lowerLocal = end - joint;
        Quaternion parent = upper.localRotation;
        Quaternion middle = parent * lower.localRotation;
        Vector3 joint0 = parent * upperLocal;
        Vector3 end0 = middle * lowerLocal;
        Vector3 front = facing * (root + joint0 + end0 - DancePivot);
        front.x = Mathf.Lerp(front.x, point.X, confidence);
        front.y = Mathf.Lerp(front.y, point.Y, confidence);
        Vector3 targetDelta = DancePivot + Quaternion.Inverse(facing) * front - root;
        if (targetDelta.sqrMagnitude < 0.000001f) return;
        float upperLength = upperLocal.magnitude;
        float lowerLength = lowerLocal.magnitude;
        // The target distance stays strictly inside the reachable range so the triangle below
        // exists; with lengths 0.3 and 0.2 it is clamped to 0.101 to 0.499.
        float distance = Mathf.Clamp(targetDelta.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f,
            upperLength + lowerLength - 0.001f);
        Vector3 direction = targetDelta.normalized;
        // The part of the current joint offset perpendicular to the target direction keeps the
        // limb bending in its current plane; a straight limb gives no plane and is left unchanged.
        Vector3 elbowHint = joint0 - direction * Vector3.Dot(joint0, direction);
        if (elbowHint.sqrMagnitude < 0.000001f) return;
        // Law of cosines for how far along the target direction the joint sits: lengths 0.3 and
        // 0.2 with distance 0.4 give (0.09−0.04+0.16)/0.8 = 0.2625, and a sideways offset of about
        // 0.145.
        float rootDistance = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) /
            (2f * distance);
        Vector3 solvedJoint = direction * rootDistance + elbowHint.normalized *
            Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - rootDistance * rootDistance));
        Vector3 solvedEnd = direction * distance - solvedJoint;
        upper.localRotation = Quaternion.FromToRotation(joint0, solvedJoint) * parent;
        lower.localRotation = Quaternion.Inverse(upper.localRotation) *
            Quaternion.FromToRotation(end0, solvedEnd) * middle;
    }

    /// <summary>
    /// Adds an upper joint at the limb top and a lower joint at the bend, then turns the limb's
    /// shared mesh itself into a two-bone skinned mesh with bind poses from the current transforms.
    /// </summary>
    private static (Transform root, Transform elbow) RigLimb(Transform limb, Vector3 top, Vector3 bend,
        float blendStart, float blendEnd)
    {
        Transform root = Joint(limb, "Upper joint", top);
        Transform elbow = Joint(root, "Lower joint", bend - top);
        MeshFilter filter = limb.GetComponent<MeshFilter>();
        Mesh skinned = filter.sharedMesh;
        skinned.bindposes = new[]
        {
            root.worldToLocalMatrix * limb.localToWorldMatrix,
            elbow.worldToLocalMatrix * limb.localToWorldMatrix,
        };
        Vector3[] vertices = skinned.vertices;
        BoneWeight[] weights = new BoneWeight[vertices.Length];
        for (int index = 0; index < weights.Length; index++)
        {
            // Since blendStart is above blendEnd, vertices below blendEnd follow the lower bone;
            // for an arm, y 0.56 gives InverseLerp 0.53 and a smoothstepped lower weight near
            // 0.545.
            float lower = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(blendStart, blendEnd, vertices[index].y));
            weights[index] = new BoneWeight
            {
                boneIndex0 = 0,
                boneIndex1 = 1,
                weight0 = 1f - lower,
                weight1 = lower,
            };
        }
        skinned.boneWeights = weights;
        MeshRenderer rigidRenderer = limb.GetComponent<MeshRenderer>();
        // The skinned renderer sits on a new child at the limb origin with fixed bounds 0.96 per
        // side, and the rigid renderer is hidden in its place.
        SkinnedMeshRenderer renderer = Joint(limb, "Skinned limb", Vector3.zero)
            .gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = skinned;
        renderer.sharedMaterial = rigidRenderer.sharedMaterial;
        renderer.bones = new[] { root, elbow };
        renderer.rootBone = root;
        renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 0.96f);
        rigidRenderer.enabled = false;
        return (root, elbow);
    }

    private static Transform Joint(Transform parent, string name, Vector3 position)
    {
        Transform joint = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        joint.SetParent(parent, false);
        joint.localPosition = position;
        return joint;
    }

    /// <summary>
    /// Rotates a part about pivot rather than its origin: placing it at pivot minus the rotated
    /// pivot keeps the pivot point fixed, and overwrites any earlier localPosition.
    /// </summary>
    private static void Turn(Transform part, Vector3 pivot, Quaternion rotation)
    {
        part.localRotation = rotation;
        part.localPosition = pivot - rotation * pivot;
    }

    private void OnDisable() => Stop();

    private void Stop()
    {
        if (!dancing) return;
        speaker.Stop();
        Pose(default, 0f);
        heldTime = 0f;
        dancing = false;
    }
}

internal static class ImportedMesh
{
    /// <summary>
    /// Layout is a 4-byte header tag, vertex and index counts, 32 bytes per vertex for position,
    /// normal and UV floats, and 4 bytes per index; the exact-length check means 3 vertices and 3
    /// indices require 12 + 96 + 12 = 120 bytes.
    /// </summary>
    internal static (Mesh mesh, Vector3[] vertices, int[] triangles) Read(string name, string resourceName)
    {
        using (Stream stream = typeof(ImportedMesh).Assembly.GetManifestResourceStream(
            "ValsaFen." + resourceName))
        {
            if (stream == null) throw new InvalidDataException("Missing embedded mesh: " + resourceName);
            using (BinaryReader reader = new(stream))
            {
                if (reader.ReadInt32() != 827802693)
                    throw new InvalidDataException("Unsupported mesh format: " + resourceName);
                int vertexCount = reader.ReadInt32();
                int indexCount = reader.ReadInt32();
                // Counts are limited to 65535 vertices and whole triangles; the long arithmetic
                // keeps the size check from overflowing.
                if (vertexCount <= 0 || vertexCount > 65535 || indexCount <= 0 || indexCount % 3 != 0 ||
                    stream.Length != 12L + vertexCount * 32L + indexCount * 4L)
                    throw new InvalidDataException("Invalid mesh dimensions: " + resourceName);
                Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                int[] triangles = new int[indexCount];
                for (int index = 0; index < vertexCount; index++)
                {
                    vertices[index] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[index] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
                for (int index = 0; index < indexCount; index++)
                {
                    int value = reader.ReadInt32();
                    if (value < 0 || value >= vertexCount)
                        throw new InvalidDataException("Mesh index is outside the vertex array: " + resourceName);
                    triangles[index] = value;
                }
                Mesh mesh = new() { name = name, vertices = vertices, normals = normals, uv = uvs };
                mesh.SetTriangles(triangles, 0);
                return (mesh, vertices, triangles);
            }
        }
    }
}

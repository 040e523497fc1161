/*
 * Animates a music box from a single opening value between 0 and 1. LateUpdate moves that value
 * toward 1 while anyone holds the box and toward 0 otherwise, at rates set by the opening and
 * closing durations. ApplyPose turns the opening and the accumulated held time into the lid angle,
 * the dancers' scale and visibility, the inner light and the waltz motion. The melody plays only
 * while the box is held, with volume that rises as it opens. Attach builds the speaker and a small
 * point light under the dancers' parent and poses the closed box once.
 */
using UnityEngine;

namespace ValsaFen;

/// <summary>Opens the music box while held, plays its melody, and makes its dancers waltz.</summary>
internal sealed class HeldMoonWaltz : MonoBehaviour
{
    private const float OpenAngle = 102f;
    private const float OpeningSeconds = 0.48f;
    private const float ClosingSeconds = 0.32f;
    private const float Volume = 0.22f;
    [SerializeField] private Transform lid;
    [SerializeField] private Transform dancers;
    [SerializeField] private Transform leftFoot;
    [SerializeField] private Transform rightFoot;
    [SerializeField] private Light lakeLight;
    [SerializeField] private AudioSource speaker;
    private PhysGrabObject grabObject;
    private float opening;
    private float heldTime;

    internal static void Attach(GameObject prefab, Transform lid, Transform dancers, Transform left, Transform right)
    {
        HeldMoonWaltz component = prefab.AddComponent<HeldMoonWaltz>();
        component.lid = lid;
        component.dancers = dancers;
        component.leftFoot = left;
        component.rightFoot = right;
        component.speaker = HeldPlayerSound.CreateSpatialSpeaker(prefab, "Moon waltz music", Volume, 5.5f);
        // The speaker moves under the dancers' parent, just above it, so the sound comes from
        // inside the box.
        component.speaker.transform.SetParent(dancers.parent, false);
        component.speaker.transform.localPosition = Vector3.up * 0.038f;
        component.speaker.minDistance = 0.35f;
        GameObject moonlight = new("Moonlight inside the music box");
        moonlight.transform.SetParent(dancers.parent, false);
        moonlight.transform.localPosition = new Vector3(0f, 0.111f, -0.015f);
        component.lakeLight = moonlight.AddComponent<Light>();
        component.lakeLight.type = LightType.Point;
        component.lakeLight.color = new Color(0.55f, 0.73f, 1f);
        component.lakeLight.range = 0.26f;
        // Poses the prefab closed: opening and held time are both zero here.
        component.ApplyPose();
    }

    private void Awake() => grabObject = GetComponent<PhysGrabObject>();

    private void LateUpdate()
    {
        // Counts as held when grabbed locally or when any non-null grabber remains.
        bool held = grabObject.grabbedLocal || grabObject.playerGrabbing.Exists(grabber => grabber != null);
        // Closed and not held means there is nothing to animate.
        if (!held && opening == 0f) return;
        // Opening takes 0.48 s and closing 0.32 s; at 60 fps the value rises by about 0.035 a
        // frame.
        opening = Mathf.MoveTowards(opening, held ? 1f : 0f, Time.deltaTime / (held ? OpeningSeconds : ClosingSeconds));
        if (held)
        {
            heldTime += Time.deltaTime;
            if (!speaker.isPlaying && Plugin.MoonWaltzSong != null)
            {
                speaker.clip = Plugin.MoonWaltzSong;
                speaker.Play();
            }
            // Volume reaches full once the box is 40% open.
            speaker.volume = Volume * Mathf.Clamp01(opening * 2.5f);
        }
        else if (speaker.isPlaying)
        {
            // The music stops at release, while the lid is still closing.
            speaker.Stop();
        }
        // Held time resets only once the box is fully shut, so the next waltz starts from the same
        // pose.
        if (opening == 0f) heldTime = 0f;
        ApplyPose();
    }

    private void ApplyPose()
    {
        lid.localRotation = Quaternion.Euler(Mathf.SmoothStep(0f, OpenAngle, opening), 0f, 0f);
        // Visibility stays 0 up to an opening of 0.24 and reaches 1 at 0.9.
        float visibility = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.24f, 0.9f, opening));
        dancers.localScale = new Vector3(1f, Mathf.Lerp(0.17f, 1f, visibility), 1f);
        // Dancers and light are hidden until the box is more than 8% open.
        dancers.gameObject.SetActive(opening > 0.08f);
        lakeLight.enabled = opening > 0.08f;
        lakeLight.intensity = 0.45f * visibility;
        const float tau = Mathf.PI * 2f;
        // One waltz cycle per 1.62 s of held time; the bounce and foot steps run three times per
        // cycle.
        float phase = heldTime * (tau / 1.62f);
        float bounce = Mathf.Sin(phase * 3f - 0.75f);
        dancers.localPosition = new Vector3(
            0.006f * Mathf.Sin(phase),
            0.045f + 0.0015f * bounce * visibility,
            -0.012f + 0.005f * Mathf.Cos(phase) * visibility);
        // The dancers spin 47 degrees per second held.
        dancers.localRotation = Quaternion.Euler(0f, 47f * heldTime, 3.8f * Mathf.Sin(phase));
        float step = Mathf.Sin(phase * 3f);
        leftFoot.localRotation = Quaternion.Euler(10f * step, 0f, 0f);
        rightFoot.localRotation = Quaternion.Euler(-10f * step, 0f, 0f);
    }

    private void OnDisable()
    {
        speaker.Stop();
        // Returns the box to closed at once, with no closing animation.
        heldTime = opening = 0f;
        ApplyPose();
    }
}

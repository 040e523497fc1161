/*
 * Drives a held plush's light show. Attach runs once on a prefab: it readies the material's
 * emission and builds a speaker, a sparkle system, a warm point light and three spotlights, with
 * every light created disabled. Each LateUpdate checks whether anyone is grabbing the object. If
 * nobody is, everything switches off; otherwise the effects are recentred on the plush, the
 * spotlights turn on a clock that Photon shares while in a room, the effects switch on, the melody
 * starts and a screen glare is computed for OnGUI to paint. SetLit is where lights, particles,
 * audio and emission change together, and it acts only when the lit state flips; MatchesState
 * reports whether those parts agree with a given state.
 */
using Photon.Pun;
using UnityEngine;

namespace ValsaFen;

/// <summary>Makes the Edward plush glow, spin its spotlights, sparkle and play its melody while held.</summary>
internal sealed class HeldEdwardLights : MonoBehaviour
{
    /// <summary>
    /// Resolved once, so the property block writes made on each state change skip the string
    /// lookup.
    /// </summary>
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Components above 1 give an HDR emission that drives the emission map (the main texture)
    /// brighter than the texture itself.
    /// </summary>
    private static readonly Color Glow = new(2.65f, 1.85f, 0.82f);
    private const float SpotRange = 16f;
    /// <summary>
    /// Seconds for one full turn of the spotlight ring.
    /// </summary>
    private const double RotationPeriod = 4d;
    [SerializeField] private Renderer plush;
    [SerializeField] private Light fill;
    [SerializeField] private Light[] spots;
    [SerializeField] private ParticleSystem sparkles;
    [SerializeField] private AudioSource speaker;
    private PhysGrabObject grabObject;
    private MaterialPropertyBlock properties;
    /// <summary>
    /// The state SetLit last applied, so it only does work on a transition.
    /// </summary>
    private bool lit;
    /// <summary>
    /// Unscaled time when lighting last switched on; the glare flash decays from this moment.
    /// </summary>
    private float grabStartedAt;
    /// <summary>
    /// Overlay alpha written in LateUpdate and read by OnGUI; zero draws nothing.
    /// </summary>
    private float glare;
    internal bool MusicPlaying => speaker.isPlaying;
    internal int MusicSample => speaker.timeSamples;
    internal Vector3 SpotlightDirection => spots[0].transform.forward;

    internal static void Attach(GameObject prefab, Renderer renderer)
    {
        // These writes go to the shared material, so every renderer using it gets the emission map
        // and keyword; emission stays black until SetLit's property block overrides it on this
        // renderer.
        Material material = renderer.sharedMaterial;
        material.SetTexture("_EmissionMap", material.mainTexture);
        material.SetColor(Emission, Color.black);
        material.EnableKeyword("_EMISSION");

        HeldEdwardLights component = prefab.AddComponent<HeldEdwardLights>();
        component.plush = renderer;
        component.speaker = HeldPlayerSound.CreateSpatialSpeaker(prefab, "Edward speaker", 0.86f, 12f);
        component.sparkles = EdwardSparkles.Create(prefab.transform, material.shader, "Edward sparkles");
        component.fill = NewLight(prefab.transform, "Edward warm glow", LightType.Point, new Color(1f, 0.85f, 0.59f), 7f, 5f);
        // Three beams; LateUpdate spaces them evenly, 120 degrees apart.
        component.spots = new[]
        {
            NewLight(prefab.transform, "Edward gold spotlight", LightType.Spot, new Color(1f, 0.78f, 0.52f), SpotRange, 9f),
            NewLight(prefab.transform, "Edward ivory spotlight", LightType.Spot, new Color(1f, 0.95f, 0.85f), SpotRange, 8f),
            NewLight(prefab.transform, "Edward cool spotlight", LightType.Spot, new Color(0.7f, 0.81f, 1f), SpotRange, 7f)
        };
    }

    private static Light NewLight(Transform parent, string name, LightType type, Color color, float range, float intensity)
    {
        GameObject gameObject = new(name) { layer = parent.gameObject.layer };
        gameObject.transform.SetParent(parent, false);
        Light light = gameObject.AddComponent<Light>();
        // Created off; only SetLit enables it.
        light.enabled = false;
        light.type = type;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        // Forced to per-pixel so Unity can't demote it to cheaper vertex lighting when many lights
        // are near.
        light.renderMode = LightRenderMode.ForcePixel;
        if (type == LightType.Spot)
        {
            light.spotAngle = 96f;
            light.innerSpotAngle = 60f;
        }
        return light;
    }

    private void Awake()
    {
        grabObject = GetComponent<PhysGrabObject>();
        properties = new MaterialPropertyBlock();
    }

    private void LateUpdate()
    {
        // Nobody holding means dark; SetLit returns at once if it already is.
        if (grabObject.playerGrabbing.Count == 0)
        {
            SetLit(false);
            return;
        }

        // Effects follow the renderer's bounds centre, not the object's pivot.
        Vector3 center = plush.bounds.center;
        fill.transform.position = center;
        sparkles.transform.position = center;
        speaker.transform.position = center;
        // Photon's room time is shared by clients, so everyone in a room sees the beams at the
        // same angle; offline the local clock is used.
        double time = PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;
        // Example: time 9 s gives 9 % 4 = 1, 1 / 4 = 0.25 of a turn, so angle = π/2.
        float angle = (float)(time % RotationPeriod / RotationPeriod) * (Mathf.PI * 2f);
        for (int index = 0; index < spots.Length; index++)
        {
            float beamAngle = angle + index * (Mathf.PI * 2f / spots.Length);
            // Beams stay nearly horizontal with a slight downward tilt from the -0.18 y component,
            // and each sits 0.13 units out along its own direction.
            Vector3 direction = new(Mathf.Cos(beamAngle), -0.18f, Mathf.Sin(beamAngle));
            spots[index].transform.SetPositionAndRotation(center + direction * 0.13f, Quaternion.LookRotation(direction));
        }
        SetLit(true);
        // Restarts the looping clip if it has stopped; with no melody loaded the speaker stays
        // silent.
        if (!speaker.isPlaying && Plugin.EdwardMelody != null)
        {
            speaker.clip = Plugin.EdwardMelody;
            speaker.Play();
        }
        UpdateGlare(center);
    }

    private void OnDisable() => SetLit(false);

    private void UpdateGlare(Vector3 center)
    {
        // Cleared first so every early return leaves no overlay.
        glare = 0f;
        Camera view = Camera.main;
        if (view == null) return;
        Vector3 toPlush = center - view.transform.position;
        float distance = toPlush.magnitude;
        float facing = Vector3.Dot(view.transform.forward, toPlush.normalized);
        // The distance factor is 1 up to 1.5 units and 0 from 7; the facing factor is 0 at a dot
        // of 0.55 or below and 1 from 0.95. Example: distance 4 and facing 0.75 give 0.545 × 0.5 ≈
        // 0.27.
        float strength = Mathf.Clamp01((7f - distance) / 5.5f) * Mathf.Clamp01((facing - 0.55f) / 0.4f);
        if (strength <= 0f) return;
        // Blocked only when the first hit belongs to something other than this grab object, so the
        // plush's own colliders don't hide it.
        if (Physics.Linecast(view.transform.position, center, out RaycastHit hit, view.cullingMask, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<PhysGrabObject>() != grabObject)
            return;
        float age = Time.unscaledTime - grabStartedAt;
        // Starts at 0.52 × strength on a fresh grab and settles toward 0.1 × strength; after 0.5 s
        // it is about 0.133 × strength.
        glare = strength * (0.1f + 0.42f * Mathf.Exp(-age * 5.1f));
    }

    private void OnGUI()
    {
        // OnGUI also runs for layout and input events, so the overlay is drawn only on Repaint,
        // and faint values are skipped.
        if (glare < 0.008f || Event.current.type != EventType.Repaint) return;
        // The previous tint is restored afterwards so other GUI drawing isn't coloured.
        Color previous = GUI.color;
        GUI.color = new Color(1f, 0.92f, 0.73f, glare);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = previous;
    }

    private void SetLit(bool enabled)
    {
        if (lit == enabled) return;
        lit = enabled;
        if (enabled)
        {
            // Each new grab restarts the glare flash.
            grabStartedAt = Time.unscaledTime;
            sparkles.Play();
        }
        else
        {
            glare = 0f;
            speaker.Stop();
            sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        fill.enabled = enabled;
        foreach (Light light in spots) light.enabled = enabled;
        // Reads the renderer's current block first so any other overrides on it are kept.
        plush.GetPropertyBlock(properties);
        properties.SetColor(Emission, enabled ? Glow : Color.black);
        plush.SetPropertyBlock(properties);
    }

    internal bool MatchesState(bool enabled)
    {
        // Checks that the flag, the fill light, exactly three spotlights, particle emission and
        // live particles all agree; when checking for off, any leftover particle counts as a
        // mismatch.
        if (lit != enabled || fill.enabled != enabled || spots.Length != 3 || sparkles.isEmitting != enabled || (sparkles.particleCount > 0) != enabled)
            return false;
        foreach (Light light in spots)
            if (light.enabled != enabled || light.type != LightType.Spot) return false;
        plush.GetPropertyBlock(properties);
        // On means the emission override has a positive channel; off means black.
        return properties.GetColor(Emission).maxColorComponent > 0f == enabled;
    }
}

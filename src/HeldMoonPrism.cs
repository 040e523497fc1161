/*
 * Makes a crystal shine with cycling colours while held. Attach runs once on a prefab: it blackens
 * the emission and builds a speaker, a shadowed point light, two spot sweeps, three star particle
 * systems sharing one procedurally drawn five-point star texture, and the orb effects. Each
 * LateUpdate either switches everything off when nobody grabs it, or recentres the effects and
 * samples a five-colour palette from a phase on Photon's shared clock to aim and tint the lights
 * and the crystal. Held frames also call MoonPrismImmobilization.Refresh on a throttle, keep the
 * song looping and compute a fading screen glare for OnGUI. SetShining changes lights, particles
 * and audio only on state transitions.
 */
using Photon.Pun;
using UnityEngine;

namespace ValsaFen;

/// <summary>Makes Moon Prism shine only while it is being held.</summary>
internal sealed class HeldMoonPrism : MonoBehaviour
{
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// A closed loop of colours; Spectrum blends the last entry back into the first.
    /// </summary>
    private static readonly Color[] Palette =
    {
        new(0.06f, 1f, 0.65f),
        new(0.12f, 0.42f, 1f),
        new(0.53f, 0.11f, 1f),
        new(1f, 0.1f, 0.46f),
        new(1f, 0.6f, 0.08f)
    };
    [SerializeField] private Renderer crystal;
    [SerializeField] private Light fill;
    [SerializeField] private Light firstSweep;
    [SerializeField] private Light secondSweep;
    [SerializeField] private ParticleSystem crownStars;
    [SerializeField] private ParticleSystem roomStars;
    [SerializeField] private ParticleSystem rays;
    [SerializeField] private AudioSource speaker;
    private PhysGrabObject grabbed;
    private MaterialPropertyBlock properties;
    private bool shining;
    private float startedAt;
    private float glare;
    private Color glareTint;
    private float nextImmobilizationScan;
    private const float FillRange = 20f;

    /// <summary>
    /// Wraps any phase into [0,1) and blends smoothly between neighbouring palette entries.
    /// Example: phase 0.3 gives position 1.5, so first is 1 and the result lies halfway between
    /// entries 1 and 2; phase 0.9 gives 4.5, blending entry 4 into entry 0.
    /// </summary>
    internal static Color Spectrum(float phase)
    {
        float position = Mathf.Repeat(phase, 1f) * Palette.Length;
        int first = Mathf.FloorToInt(position);
        return Color.Lerp(Palette[first], Palette[(first + 1) % Palette.Length], Mathf.SmoothStep(0f, 1f, position - first));
    }

    internal static void Attach(GameObject prefab, Transform model)
    {
        HeldMoonPrism component = prefab.AddComponent<HeldMoonPrism>();
        // The model must have a child with exactly this name that carries a Renderer.
        component.crystal = model.Find("Pearlescent silver crystal").GetComponent<Renderer>();
        Material material = component.crystal.sharedMaterial;
        // The shared material keeps black emission; SetCrystalGlow writes the actual glow through
        // a per-renderer property block.
        material.SetColor(Emission, Color.black);
        material.EnableKeyword("_EMISSION");
        component.speaker = HeldPlayerSound.CreateSpatialSpeaker(prefab, "Moon Prism speaker", 0.72f, FillRange);
        // Full volume within 2.75 units, fading linearly to silence at FillRange.
        component.speaker.minDistance = 2.75f;
        component.fill = CreateLight(prefab.transform, "Prismatic room fill", LightType.Point, Palette[0], FillRange, 4.8f);
        // Unlike the two sweeps, the room fill is given hard shadows.
        component.fill.shadows = LightShadows.Hard;
        component.fill.shadowStrength = 0.92f;
        component.firstSweep = CreateLight(prefab.transform, "Prism sweep A", LightType.Spot, Palette[1], 18f, 5.8f);
        component.secondSweep = CreateLight(prefab.transform, "Prism sweep B", LightType.Spot, Palette[3], 18f, 5f);
        // Draws a five-point star. The angle is taken as Atan2(x, y), so one point lies on the +y
        // axis, and it is folded into a single 72-degree wedge. The ratio term is the star's edge
        // radius at that angle: 0.4 at the middle of a wedge and 1 at its points. The result is 1
        // inside the star and 0 outside, with a ramp 1/30 wide at the edge.
        Texture2D star = MagicSprites.Create("Five-point moon stars", (x, y) =>
        {
            const float tau = Mathf.PI * 2f;
            float pointAngle = tau / 5f;
            float a = Mathf.Repeat(Mathf.Atan2(x, y), pointAngle);
            float span = Mathf.Abs(a - pointAngle * 0.5f);
            float ratio = 0.4f * Mathf.Sin(pointAngle * 0.5f) / (0.4f * Mathf.Sin(span) + Mathf.Sin(pointAngle * 0.5f - span));
            return Mathf.Clamp01((ratio - Mathf.Sqrt(x * x + y * y)) * 30f);
        });
        // Both star systems use the same texture, with HDR tints above 1.
        component.crownStars = EdwardSparkles.Create(prefab.transform, material.shader, "Moon Prism pink stars", new Color(1.65f, 0.12f, 0.68f), star);
        component.roomStars = EdwardSparkles.Create(prefab.transform, material.shader, "Moon Prism turquoise stars", new Color(0.1f, 1.55f, 0.91f), star);
        // The room stars are retuned into a wider, denser cloud: radius 4.8 with thickness 1 emits
        // from the whole sphere volume rather than its surface.
        ParticleSystem.MainModule mainModule = component.roomStars.main;
        mainModule.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.45f);
        mainModule.startSpeed = new ParticleSystem.MinMaxCurve(0.26f, 1.7f);
        mainModule.startSize = new ParticleSystem.MinMaxCurve(0.11f, 0.38f);
        mainModule.maxParticles = 120;
        ParticleSystem.ShapeModule shapeModule = component.roomStars.shape;
        shapeModule.radius = 4.8f;
        shapeModule.radiusThickness = 1f;
        ParticleSystem.EmissionModule emissionModule = component.roomStars.emission;
        emissionModule.rateOverTime = 64f;
        // The streaks are fast, short-lived particles: 14 per second, plus a burst of 9 at time 0
        // of the system's cycle, capped at 24 alive.
        component.rays = EdwardSparkles.Create(prefab.transform, material.shader, "Moon Prism light streaks", new Color(0.72f, 0.22f, 1.55f), star);
        mainModule = component.rays.main;
        mainModule.startLifetime = new ParticleSystem.MinMaxCurve(0.34f, 0.72f);
        mainModule.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4.2f);
        mainModule.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.23f);
        mainModule.maxParticles = 24;
        shapeModule = component.rays.shape;
        shapeModule.radius = 2.8f;
        emissionModule = component.rays.emission;
        emissionModule.rateOverTime = 14f;
        emissionModule.SetBursts(new[] { new ParticleSystem.Burst(0f, 9) });
        ParticleSystemRenderer rayRenderer = component.rays.GetComponent<ParticleSystemRenderer>();
        // Stretch mode draws each particle elongated along its motion, with length growing with
        // size and speed through these scales.
        rayRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        rayRenderer.lengthScale = 3.1f;
        rayRenderer.velocityScale = 0.26f;
        MoonPrismOrbs.Attach(prefab, component.crystal, material.shader);
    }

    /// <summary>
    /// Lights start disabled; SetShining is what turns them on.
    /// </summary>
    private static Light CreateLight(Transform parent, string name, LightType type, Color tint, float range, float intensity)
    {
        GameObject gameObject = new(name) { layer = parent.gameObject.layer };
        gameObject.transform.SetParent(parent, false);
        Light light = gameObject.AddComponent<Light>();
        light.enabled = false;
        light.type = type;
        light.color = tint;
        light.range = range;
        light.intensity = intensity;
        light.renderMode = LightRenderMode.ForcePixel;
        if (type == LightType.Spot)
        {
            light.spotAngle = 118f;
            light.innerSpotAngle = 64f;
        }
        return light;
    }

    private void Awake()
    {
        grabbed = GetComponent<PhysGrabObject>();
        properties = new MaterialPropertyBlock();
    }

    private void LateUpdate()
    {
        // Nobody holding means off; SetShining does nothing if it already is.
        if (grabbed.playerGrabbing.Count == 0)
        {
            SetShining(false);
            return;
        }
        Vector3 center = crystal.bounds.center;
        // The fill sits 0.11 units above the crystal's bounds centre.
        fill.transform.position = center + Vector3.up * 0.11f;
        crownStars.transform.position = center;
        roomStars.transform.position = center;
        rays.transform.position = center;
        speaker.transform.position = center;
        // Photon's room time keeps colours and sweeps in step for everyone in a room; offline the
        // local clock is used.
        double time = PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;
        // One colour and sweep cycle every 5.6 s on the shared clock; phase runs from 0 to 1.
        float phase = (float)(time % 5.6d) / 5.6f;
        float angle = phase * (Mathf.PI * 2f);
        // The two sweeps point opposite ways, π apart, one tilted up by 0.18 and the other down by
        // 0.13.
        Aim(firstSweep, center, angle, 0.18f);
        Aim(secondSweep, center, angle + Mathf.PI, -0.13f);
        // Phase offsets keep the lights apart in colour. Example: at phase 0.5 the fill, first
        // sweep and second sweep read palette positions 2.5, 4.25 and 0.9.
        fill.color = Spectrum(phase);
        firstSweep.color = Spectrum(phase + 0.35f);
        secondSweep.color = Spectrum(phase + 0.68f);
        // The glare tint is the fill colour pushed 16% toward white.
        glareTint = Color.Lerp(fill.color, Color.white, 0.16f);
        SetCrystalGlow(Spectrum(phase + 0.12f) * 1.45f);
        // On the first held frame this resets the scan time to now, so the check below scans
        // immediately.
        SetShining(true);
        // Throttled to one refresh per 0.12 s of game time.
        if (Time.time >= nextImmobilizationScan)
        {
            MoonPrismImmobilization.Refresh(center);
            nextImmobilizationScan = Time.time + 0.12f;
        }
        if (!speaker.isPlaying && Plugin.MoonPrismSong != null)
        {
            speaker.clip = Plugin.MoonPrismSong;
            speaker.Play();
        }
        float age = Time.unscaledTime - startedAt;
        // Flashes to 8 on a fresh grab and eases back toward 4.8; after 0.5 s it is about 4.96.
        fill.intensity = 4.8f + 3.2f * Mathf.Exp(-6f * age);
        UpdateGlare(center, age);
    }

    private static void Aim(Light light, Vector3 center, float angle, float elevation)
    {
        Vector3 direction = new(Mathf.Cos(angle), elevation, Mathf.Sin(angle));
        light.transform.SetPositionAndRotation(center + direction * 0.16f, Quaternion.LookRotation(direction));
    }

    private void UpdateGlare(Vector3 center, float age)
    {
        glare = 0f;
        Camera view = Camera.main;
        if (view == null) return;
        Vector3 origin = view.transform.position;
        Vector3 toPrism = center - origin;
        float distance = toPrism.magnitude;
        float facing = Vector3.Dot(view.transform.forward, toPrism.normalized);
        // The facing factor rises from 0 at a dot of 0.27 to 1 at 0.84; the distance factor is 1
        // within 3 units and 0 from 11. Both must be positive for any glare.
        float strength = Mathf.Clamp01((facing - 0.27f) / 0.57f) * Mathf.Clamp01((11f - distance) / 8f);
        if (strength <= 0f) return;
        // Hits on the prism's own colliders don't block the glare; anything else in the way does.
        if (Physics.Linecast(origin, center, out RaycastHit hit, view.cullingMask, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<PhysGrabObject>() != grabbed) return;
        // Starts at 0.615 × strength on a fresh grab and fades toward 0.075 × strength.
        glare = strength * (0.075f + 0.54f * Mathf.Exp(-5.6f * age));
    }

    private void OnGUI()
    {
        // Painted only on Repaint events, and skipped while nearly invisible.
        if (glare < 0.008f || Event.current.type != EventType.Repaint) return;
        Color previous = GUI.color;
        GUI.color = new Color(glareTint.r, glareTint.g, glareTint.b, glare);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = previous;
    }

    private void OnDisable() => SetShining(false);

    private void SetShining(bool active)
    {
        // Repeated calls with the same state return immediately, so LateUpdate can call this every
        // frame.
        if (shining == active) return;
        shining = active;
        // The chained assignment sets all three lights to the same state.
        fill.enabled = firstSweep.enabled = secondSweep.enabled = active;
        if (active)
        {
            // Restarts the fill flash and glare fade for this grab.
            startedAt = Time.unscaledTime;
            nextImmobilizationScan = Time.time;
            crownStars.Play();
            roomStars.Play();
            rays.Play();
        }
        else
        {
            // Only the off path writes emission here; while shining, LateUpdate writes the glow
            // every frame.
            SetCrystalGlow(Color.black);
            glare = 0f;
            speaker.Stop();
            crownStars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            roomStars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            rays.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Goes through a property block, so only this renderer changes, not the shared material.
    /// </summary>
    private void SetCrystalGlow(Color glow)
    {
        crystal.GetPropertyBlock(properties);
        properties.SetColor(Emission, glow);
        crystal.SetPropertyBlock(properties);
    }
}

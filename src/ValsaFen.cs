/*
 * Renders preview images of a spawned valuable and checks that native monsters react to sound, all
 * as probes gated on the command line or called by the plugin. ModelPreview clones the "Player
 * shell" child onto an isolated layer and writes PNGs next to the log file. MonsterProbe moves the
 * player onto open floor, teleports a monster near a test speaker and records whether its
 * investigate state receives the player's exact position. MoonPrismImmobilization keeps nearby
 * enemies frozen while it is refreshed. MoonPrismOrbs and MoonOrbCollision launch orb particles
 * when a held prism is shaken, splash droplets and chime where orbs hit, and mirror each burst to
 * other clients over RPC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using BepInEx.Logging;
using HarmonyLib;
using View = Photon.Pun.PhotonView;

namespace ValsaFen {
internal static class ModelPreview {
    /// <summary>
    /// True when the exact argument appears among the process arguments, so the preview runs only
    /// in launches that ask for it.
    /// </summary>
    internal static bool Requested => Array.IndexOf(Environment.GetCommandLineArgs(), "-pingi-model-preview") >= 0;

    internal static void CaptureIfRequested(ValuableObject item, ManualLogSource log) {
        var source = item.transform.Find("Player shell");
        // Only the CD player has a shell to preview; Edward's probe has none.
        if (!Requested || source == null) return;
        var stage = new GameObject("Pingi model preview");
        try {
            var shell = UnityEngine.Object.Instantiate(source, stage.transform);
            shell.localPosition = Vector3.zero;
            shell.localRotation = Quaternion.identity;
            // The stage has identity scale, so copying the source's world scale keeps the clone
            // the same size as the item in the level.
            shell.localScale = source.lossyScale;
            foreach (var transform in shell.GetComponentsInChildren<Transform>()) {
                // Layer 31 isolates the clone from the level; the camera's culling mask and both
                // lights target only this layer.
                transform.gameObject.layer = 31;
            }
            var camera = new GameObject("Preview camera").AddComponent<Camera>();
            camera.transform.SetParent(stage.transform, false);
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color32(0x1d, 0x26, 0x39, 0xff);
            // int.MinValue has only bit 31 set, so the camera draws layer 31 alone.
            camera.cullingMask = int.MinValue;
            camera.orthographic = true;
            camera.nearClipPlane = 0.015f;
            camera.farClipPlane = 4f;
            float shellScale = Mathf.Max(shell.localScale.x, shell.localScale.z);
            // Half-height of the orthographic view is 0.6 of the wider horizontal scale, so a
            // shell of scale 0.5 gets a 0.3 half-height and a 0.6 tall frame with margin.
            camera.orthographicSize = shellScale * 0.6f;
            Light(stage.transform, 31, new Vector3(48f, -30f, 0f), new Color32(0xff, 0xf3, 0xe4, 0xff), 0.83f);
            Light(stage.transform, 31, new Vector3(52f, 145f, 0f), new Color32(0xbe, 0xde, 0xff, 0xff), 0.4f);
            // Both shots look at the default center, the world origin, which is where the stage
            // and the shell sit.
            Render(camera, new Vector3(0.58f, 1.52f, -1.76f), Output("preview"));
            // The tiny z offset keeps the view direction from being exactly parallel to
            // Vector3.up, which LookRotation cannot resolve.
            Render(camera, new Vector3(0f, 1.8f, -0.001f), Output("top"));
            log.LogInfo("Probe PASS: rendered the spawned player model from front and top.");
        } finally {
            UnityEngine.Object.Destroy(stage);
        }
    }

    /// <summary>
    /// Saves the full game view first, then a separate close-up of the shell, so both show the same
    /// moment of the grab.
    /// </summary>
    internal static void CaptureGameFrame(ValuableObject item, ManualLogSource log) {
        CaptureScreen("in-game");
        log.LogInfo("Probe PASS: captured the game view during a native grab.");
        var camera = new GameObject("Pingi game close-up").AddComponent<Camera>();
        try {
            // Copying the main camera keeps its culling and rendering settings, so the close-up
            // matches the game's look before the overrides below.
            if (Camera.main != null) camera.CopyFrom(Camera.main);
            camera.enabled = false;
            camera.orthographic = false;
            camera.fieldOfView = 40f;
            camera.nearClipPlane = 0.025f;
            var shell = item.transform.Find("Player shell");
            var center = shell.position;
            // The offset is taken in the shell's own frame, so the close-up keeps the same angle
            // on the model however the item is turned; the eye ends 0.43 m from the shell center.
            var direction = shell.TransformDirection(new Vector3(0.38f, 0.78f, -0.88f)).normalized;
            Render(camera, center + direction * 0.43f, Output("in-game-close"), center);
        } finally {
            UnityEngine.Object.Destroy(camera.gameObject);
        }
    }

    internal static void CaptureScreen(string view) {
        var image = ScreenCapture.CaptureScreenshotAsTexture();
        try {
            File.WriteAllBytes(Output(view), image.EncodeToPNG());
        } finally {
            UnityEngine.Object.Destroy(image);
        }
    }

    /// <summary>
    /// Builds the PNG path in the directory of the file named after -logFile, as
    /// valsafen-&lt;version&gt;-&lt;view&gt;.png.
    /// </summary>
    private static string Output(string view) {
        var args = Environment.GetCommandLineArgs();
        int logFileIndex = Array.IndexOf(args, "-logFile");
        return Path.Combine(Path.GetDirectoryName(args[logFileIndex + 1])!, "valsafen-" + Plugin.Version + "-" + view + ".png");
    }

    private static void Light(Transform stage, int layer, Vector3 euler, Color color, float intensity) {
        var source = new GameObject("Preview light").AddComponent<Light>();
        source.transform.SetParent(stage, false);
        source.transform.rotation = Quaternion.Euler(euler);
        source.type = LightType.Directional;
        source.color = color;
        source.intensity = intensity;
        // Each light reaches only the given layer, so the preview lighting never touches the
        // level.
        source.cullingMask = 1 << layer;
    }

    /// <summary>
    /// Renders one frame from eye toward center into a temporary 1152x960 target with a 24-bit
    /// depth buffer and writes it as PNG.
    /// </summary>
    private static void Render(Camera camera, Vector3 eye, string path, Vector3 center = default) {
        var target = RenderTexture.GetTemporary(1152, 960, 24);
        var image = new Texture2D(1152, 960, TextureFormat.RGB24, false);
        var previous = RenderTexture.active;
        try {
            camera.transform.position = eye;
            camera.transform.rotation = Quaternion.LookRotation(center - eye, Vector3.up);
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels copies from the active render texture, so the target must be made active
            // here; the finally block restores the previous one.
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0f, 0f, 1152f, 960f), 0, 0);
            File.WriteAllBytes(path, image.EncodeToPNG());
        } finally {
            camera.targetTexture = null;
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(image);
        }
    }

}

/// <summary>
/// Tracks one teleported monster: whether its investigate state was triggered at the player's
/// position, and how far it then closed in horizontally.
/// </summary>
internal sealed class MonsterProbe {
    private Enemy? enemy;
    private Vector3 investigationPoint;
    private float startDistance;
    internal bool HeardPlayer { get; private set; }
    internal string? Name { get; private set; }
    internal float Approach { get; private set; }

    /// <summary>
    /// Scans level points outside the truck and at least 12 m from the player for floor with open
    /// space ahead, then respawns the player there; returns false when no point qualifies.
    /// </summary>
    internal static bool MovePlayerIntoLevel(PhysGrabber grabber) {
        foreach (var point in UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None)) {
            if (point.Truck || Vector3.Distance(point.transform.position, grabber.transform.position) < 12f) continue;
            if (!NavMesh.SamplePosition(point.transform.position, out var ground, 1.5f, NavMesh.AllAreas)) continue;
            foreach (var forward in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left }) {
                var center = ground.position + Vector3.up * 1.1f;
                // A direction is rejected if a physics hit lies within 2.25 m at about chest
                // height (ignoring layer 2 through the ~4 mask) or the navmesh ends within 1.7 m.
                if (Physics.Raycast(center, forward, 2.25f, ~4, QueryTriggerInteraction.Ignore) || NavMesh.Raycast(ground.position, ground.position + forward * 1.7f, out _, NavMesh.AllAreas)) continue;
                grabber.playerAvatar.Spawn(ground.position + Vector3.up * 0.1f, Quaternion.LookRotation(forward), true);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads private enemy fields by reflection and uses the first spawned enemy whose investigate
    /// state can hear and that has a reachable spot near the speaker; returns null when none fits.
    /// </summary>
    internal static MonsterProbe? PlaceListener(Transform aim, Transform player, ManualLogSource log) {
        var spawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        var investigate = AccessTools.Field(typeof(Enemy), "StateInvestigate");
        var positionField = AccessTools.Field(typeof(EnemyStateInvestigate), "onInvestigateTriggeredPosition");
        // The test speaker position is taken 1.5 m in front of the aim transform.
        var target = aim.position + aim.forward * 1.5f;
        foreach (var parent in EnemyDirector.instance.enemiesSpawned) {
            if (parent == null) continue;
            var monster = parent.GetComponentInChildren<Enemy>(true);
            var state = monster == null ? null : investigate.GetValue(monster) as EnemyStateInvestigate;
            if (state == null || state.rangeMultiplier <= 0f) continue;
            // Hearing range scales with the enemy's multiplier: 1.5 gives 12 m, 0.5 gives 4 m.
            float range = 8f * state.rangeMultiplier;
            if (!TryFindListenerSpot(target, aim.forward, range, out var place)) continue;
            if (!(bool)spawned.GetValue(parent)) {
                AccessTools.Method(typeof(EnemyParent), "Spawn").Invoke(parent, null);
            }
            monster.EnemyTeleported(place);
            // Vision is switched off for 12 s so the monster reacts to sound rather than to seeing
            // the player.
            monster.GetComponentInChildren<EnemyVision>(true)?.DisableVision(12f);
            var probe = new MonsterProbe { enemy = monster, Name = parent.enemyName };
            state.onInvestigateTriggered.AddListener(() => {
                // Only the first trigger whose position lies within 0.08 m of the player counts;
                // later triggers and other positions are ignored.
                if (probe.HeardPlayer || Vector3.Distance((Vector3)positionField.GetValue(state)!, player.position) > 0.08f) return;
                probe.HeardPlayer = true;
                probe.investigationPoint = (Vector3)positionField.GetValue(state)!;
                // The starting horizontal gap is the baseline for ObserveApproach.
                probe.startDistance = HorizontalDistance(monster.transform.position, probe.investigationPoint);
                log.LogInfo($"Probe PASS: native monster '{parent.enemyName}' received the player's investigation position.");
            });
            log.LogInfo($"Probe: placed native monster '{parent.enemyName}' {Vector3.Distance(monster.transform.position, target):F1}m from test speaker.");
            return probe;
        }
        return null;
    }

    /// <summary>
    /// Tries a spot to the right, the left, then ahead of the speaker's navmesh point, at 0.6 of
    /// the range capped at 4 m, so range 8 tests 4 m and range 4 tests 2.4 m.
    /// </summary>
    private static bool TryFindListenerSpot(Vector3 speaker, Vector3 forward, float range, out Vector3 place) {
        place = default;
        if (!NavMesh.SamplePosition(speaker, out var speakerGround, 2f, NavMesh.AllAreas)) return false;
        var side = Vector3.Cross(Vector3.up, forward).normalized;
        var path = new NavMeshPath();
        foreach (var direction in new[] { side, -side, forward }) {
            var candidate = speakerGround.position + direction * Mathf.Min(range * 0.6f, 4f);
            if (!NavMesh.SamplePosition(candidate, out var ground, 1.6f, NavMesh.AllAreas)) continue;
            // Spots closer than 1.6 m horizontally are skipped, so the monster starts clearly
            // apart from the speaker; a vertical forward gives a zero side vector and fails here.
            if (HorizontalDistance(ground.position, speakerGround.position) < 1.6f) continue;
            if (Vector3.Distance(ground.position, speaker) >= range) continue;
            // The monster must be able to walk the whole way to the speaker; partial or failed
            // paths are rejected.
            if (!NavMesh.CalculatePath(ground.position, speakerGround.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
            place = ground.position;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps the largest closure seen since the trigger: a start of 5 m and a current gap of 3.2 m
    /// records 1.8 m, and moving away never lowers it.
    /// </summary>
    internal void ObserveApproach() {
        if (HeardPlayer && enemy != null) Approach = Mathf.Max(Approach, startDistance - HorizontalDistance(enemy.transform.position, investigationPoint));
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b) => Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;
}

/// <summary>
/// Holds enemies within 8 m of a point in place by renewing their freeze and navmesh stop timers;
/// only the master client or a single player applies it.
/// </summary>
internal static class MoonPrismImmobilization {
    /// <summary>
    /// The private stop timer is read by reflection; if the field is missing the class fails on
    /// first use with MissingFieldException.
    /// </summary>
    private static readonly FieldInfo NavStopTimer = typeof(EnemyNavMeshAgent).GetField("StopTimer", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? throw new MissingFieldException("EnemyNavMeshAgent", "StopTimer");
    internal const float ScanInterval = 0.12f;
    private const float Radius = 8f;
    private const float Duration = 0.3f;
    private const float RefreshBelow = 0.16f;

    internal static void Refresh(Vector3 center) {
        var director = EnemyDirector.instance;
        if (director == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        foreach (var parent in director.enemiesSpawned) {
            if (parent == null || parent.DespawnedTimer > 0f) continue;
            var enemy = parent.GetComponentInChildren<Enemy>();
            // Enemies that are inactive or in the None, Spawn or Despawn states are left alone.
            if (enemy == null || !enemy.isActiveAndEnabled || enemy.CurrentState == EnemyState.None || enemy.CurrentState == EnemyState.Spawn || enemy.CurrentState == EnemyState.Despawn) continue;

            var position = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
            // Squared distances are compared, so the test is against 64.
            if ((position - center).sqrMagnitude > Radius * Radius) continue;

            // Timers are renewed to 0.3 s only once below 0.16 s; scanned every 0.12 s, a 0.3 s
            // freeze reads 0.18 at the next scan and 0.06 at the one after, where it is renewed
            // before it runs out.
            if (enemy.FreezeTimer < RefreshBelow) enemy.Freeze(Duration);
            if (enemy.TryGetComponent<EnemyNavMeshAgent>(out var agent) && (float)NavStopTimer.GetValue(agent) < RefreshBelow) agent.Stop(Duration);
        }
    }
}

/// <summary>
/// Throws a fan of glowing orbs from the crystal when its holder shakes it; the master detects the
/// shake and sends each burst to the other clients.
/// </summary>
internal sealed class MoonPrismOrbs : MonoBehaviour {
    private const int OrbCount = 6;
    private const float FanHalfAngle = 32f * Mathf.Deg2Rad;
    [SerializeField] private Renderer? crystal;
    [SerializeField] private ParticleSystem[]? orbs;
    [SerializeField] private ParticleSystem? droplets;
    [SerializeField] private AudioSource? impactSpeaker;
    private float nextChime;
    private PhysGrabObject? valuable;
    private View? view;
    /// <summary>
    /// The first grabber counts as the holder; a change of holder restarts shake tracking.
    /// </summary>
    private PhysGrabber? holder;
    private PrismShake shake;
    /// <summary>
    /// Shared by all instances and built once on the first Attach.
    /// </summary>
    private static AudioClip? chime;

    /// <summary>
    /// Adds the effect to a prefab with three collision-enabled orb emitters tinted at evenly
    /// spaced spectrum points, one droplet emitter and a spatial speaker for the chime.
    /// </summary>
    internal static void Attach(GameObject prefab, Renderer crystal, Shader shader) {
        var effect = prefab.AddComponent<MoonPrismOrbs>();
        effect.crystal = crystal;
        var texture = CreateOrbTexture();
        effect.orbs = new ParticleSystem[3];
        for (int i = 0; i < effect.orbs.Length; i++) {
            var emitter = CreateEmitter(prefab.transform, shader, texture, HeldMoonPrism.Spectrum(i / 3f));
            effect.orbs[i] = emitter;
            var collision = emitter.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.quality = ParticleSystemCollisionQuality.High;
            // Collides with every layer but layer 2.
            collision.collidesWith = ~4;
            collision.enableDynamicColliders = true;
            collision.radiusScale = 0.3f;
            // A full lifetime loss ends an orb on its first hit, so each orb splashes once.
            collision.lifetimeLoss = 1f;
            collision.sendCollisionMessages = true;
            // The helper receives this emitter's collision messages and forwards the hits to
            // Splash.
            emitter.gameObject.AddComponent<MoonOrbCollision>().Configure(effect, emitter);
        }
        effect.droplets = CreateEmitter(prefab.transform, shader, texture, new Color(0.45f, 0.84f, 1f));
        var main = effect.droplets.main;
        main.maxParticles = 72;
        main.gravityModifier = 0.3f;
        effect.impactSpeaker = HeldPlayerSound.CreateSpatialSpeaker(prefab, "Moon orb chime", 0.36f, 8f);
        effect.impactSpeaker.loop = false;
        if (chime == null) chime = CreateChime();
    }
    private void Awake() {
        valuable = GetComponent<PhysGrabObject>();
        view = GetComponent<View>();
        // Refreshes the view's RPC cache so the RPC method on this added component can be found.
        if (view != null) view.RefreshRpcMonoBehaviourCache();
    }
    private void LateUpdate() {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var grabs = valuable!.playerGrabbing;
        var currentHolder = grabs.Count > 0 ? grabs[0] : null;
        if (currentHolder != holder) {
            holder = currentHolder;
            shake.ResetMotion();
        }
        if (holder == null || holder.playerAvatar == null) return;
        var center = crystal!.bounds.center;
        var away = center - holder.playerAvatar.transform.position;
        // Nothing is emitted until the shake tracker reports a shake with its motion delta.
        if (!shake.Sample(away, Time.time, out var delta)) return;
        // A horizontal delta under 0.2 m (squared 0.04) gives no clear direction, so the player's
        // facing is used instead.
        if (delta.x * delta.x + delta.z * delta.z < 0.04f) delta = holder.playerAvatar.transform.forward;
        float angle = Mathf.Atan2(delta.z, delta.x);
        Emit(center, angle);
        // Other clients receive the same center and angle, so their bursts match the master's.
        if (PhotonNetwork.InRoom && view != null && view.ViewID != 0) view.RPC("ValsaFenPrismOrbsRPC", Photon.Pun.RpcTarget.Others, center, angle);
    }
    [PunRPC]
    private void ValsaFenPrismOrbsRPC(Vector3 center, float angle, PhotonMessageInfo info) {
        // Bursts are played only when SemiFunc.MasterOnlyRPC accepts the sender.
        if (isActiveAndEnabled && SemiFunc.MasterOnlyRPC(info)) Emit(center, angle);
    }
    /// <summary>
    /// Spreads six orbs evenly over plus or minus 32 degrees around the angle; the first leaves at
    /// angle minus 32 degrees and the last at plus 32.
    /// </summary>
    private void Emit(Vector3 center, float angle) {
        for (int i = 0; i < OrbCount; i++) {
            float a = i / (OrbCount - 1f);
            float orbAngle = angle + Mathf.Lerp(-FanHalfAngle, FanHalfAngle, a);
            Vector3 outward = new Vector3(Mathf.Cos(orbAngle), 0f, Mathf.Sin(orbAngle));
            // Upward speed peaks in the middle of the fan: a = 0.4 gives 1.94 + 0.42 * 0.951,
            // about 2.34, while the edges get 1.94.
            float upwardSpeed = 1.94f + 0.42f * Mathf.Sin(a * Mathf.PI);
            var emit = new ParticleSystem.EmitParams {
                position = center + outward * 0.23f + Vector3.up * 0.11f,
                velocity = outward * Mathf.Lerp(1.65f, 2.3f, a) + Vector3.up * upwardSpeed,
                startLifetime = 1.24f + 0.1f * (i % 3), startSize = 0.22f + 0.02f * (i % 3)
            };
            // The six orbs cycle over the three emitters, two per emitter per burst.
            var orb = orbs![i % orbs.Length];
            if (!orb.isPlaying) orb.Play(false);
            orb.Emit(emit, 1);
        }
    }
    /// <summary>
    /// Sprays nine droplets across the hit surface and plays the chime at the hit point.
    /// </summary>
    internal void Splash(Vector3 point, Vector3 normal) {
        if (!droplets!.isPlaying) droplets.Play(false);
        for (int i = 0; i < 9; i++) {
            Vector3 offset = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal);
            droplets.Emit(new ParticleSystem.EmitParams {
                position = point + normal * 0.025f,
                velocity = offset * UnityEngine.Random.Range(0.35f, 1.25f) + normal * UnityEngine.Random.Range(0.35f, 0.86f),
                startSize = UnityEngine.Random.Range(0.033f, 0.079f), startLifetime = UnityEngine.Random.Range(0.24f, 0.49f)
            }, 1);
        }
        // The chime is limited to once every 0.11 s, so several orbs landing together give one
        // sound.
        if (Time.time < nextChime) return;
        nextChime = Time.time + 0.11f;
        impactSpeaker!.transform.position = point;
        impactSpeaker.PlayOneShot(chime);
    }
    /// <summary>
    /// Builds a 0.42 s mono clip at 24 kHz (10080 samples) from three tones, each with a slightly
    /// detuned second partial and a small phase wobble.
    /// </summary>
    private static AudioClip CreateChime() {
        const int rate = 24000;
        var data = new float[rate * 42 / 100];
        float[] tone = { 587.33f, 880f, 1174.66f };
        for (int i = 0; i < data.Length; i++) {
            float t = i / (float)rate;
            // Rises linearly over 45 ms, decays exponentially and fades to zero over the last 80
            // ms, so the clip ends without a click.
            float envelope = Mathf.Min(1f, t / 0.045f) * Mathf.Exp(-8f * t)
                * Mathf.Clamp01((0.42f - t) / 0.08f);
            foreach (float frequency in tone) {
                float phase = 6.28318530718f * frequency * t + 0.13f * Mathf.Sin(32.67256f * t);
                // The summed peak is at most 3 * (0.055 + 0.02) = 0.225, well under clipping.
                data[i] += envelope * (0.055f * Mathf.Sin(phase) + 0.02f * Mathf.Sin(phase * 2.004f));
            }
        }
        var clip = AudioClip.Create("Moon orb airy chord", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
    /// <summary>
    /// Clears holder and shake state so a re-enabled prism starts fresh, and removes any live
    /// particles and sound.
    /// </summary>
    private void OnDisable() {
        holder = null;
        shake = default;
        foreach (var orb in orbs!) orb.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        droplets!.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        impactSpeaker!.Stop();
    }
    /// <summary>
    /// Makes an emitter that only fires through explicit Emit calls; world simulation keeps
    /// launched orbs on their paths when the prism moves.
    /// </summary>
    private static ParticleSystem CreateEmitter(Transform parent, Shader shader, Texture2D texture, Color tint) {
        var emitter = new GameObject("Moon orb particles") { layer = parent.gameObject.layer };
        emitter.transform.SetParent(parent, false);
        var particles = emitter.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.playOnAwake = false; main.loop = false; main.duration = 1.25f;
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.scalingMode = ParticleSystemScalingMode.Local;
        main.gravityModifier = 0.72f; main.maxParticles = 8;
        var emission = particles.emission; emission.enabled = false;
        var shape = particles.shape; shape.enabled = false;
        var size = particles.sizeOverLifetime; size.enabled = true;
        // Particles swell from 85% to full size in the first tenth of life, hold near full, then
        // shrink to nothing at the end.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .85f), new Keyframe(.1f, 1f), new Keyframe(.88f, .94f), new Keyframe(1f, 0f)));
        var material = new Material(shader) { name = "Moon orb glow", mainTexture = texture, color = tint };
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // Source-alpha over one blends additively, so overlapping orbs brighten; with no depth
        // writes and queue 3000 they draw as transparent.
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        material.SetInt("_ZWrite", 0);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_EmissionMap", texture);
        material.SetColor("_EmissionColor", tint * 1.75f);
        material.renderQueue = 3000;
        var renderer = emitter.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return particles;
    }
    /// <summary>
    /// Paints a 64x64 orb: an opaque disc that fades out between radius 0.55 and 0.71, a faint halo
    /// out to the edge, and brighter shading at an off-center highlight and a ring near radius
    /// 0.59.
    /// </summary>
    private static Texture2D CreateOrbTexture() {
        const int size = 64;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                // Pixel centers map into -1..1, so pixel 0 sits at -0.984 and the texture is
                // symmetric about its center.
                var uv = new Vector2((2f * x + 1f) / size - 1f, (2f * y + 1f) / size - 1f);
                float distance = uv.magnitude;
                float bubble = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.55f, .71f, distance));
                float halo = .23f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.57f, 1f, distance)));
                float core = Mathf.Clamp01(1f - (uv - new Vector2(-.2f, .21f)).magnitude / .46f);
                float rim = Mathf.Clamp01(1f - Mathf.Abs(distance - .59f) / .095f);
                byte shade = (byte)(255f * Mathf.Clamp01(.46f + .52f * core + .44f * rim));
                pixels[y * size + x] = new Color32(shade, shade, shade, (byte)(255f * Mathf.Max(bubble, halo)));
            }
        }
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Moon orb core and halo", wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels32(pixels);
        // The CPU copy is released after upload, so the pixels cannot be read back.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }
}

/// <summary>
/// Receives one orb emitter's collision messages and turns each contact into a splash on the owning
/// effect.
/// </summary>
internal sealed class MoonOrbCollision : MonoBehaviour {
    [SerializeField] private MoonPrismOrbs? effect;
    [SerializeField] private ParticleSystem? particles;
    private readonly List<ParticleCollisionEvent> impacts = new();

    internal void Configure(MoonPrismOrbs owner, ParticleSystem source) { effect = owner; particles = source; }
    private void OnParticleCollision(GameObject other) {
        // Hits on the prism's own children or on any player are ignored.
        if (other.transform.IsChildOf(effect!.transform) || other.GetComponentInParent<PlayerAvatar>() != null) return;
        // The list is reused between calls; the returned count bounds how many entries are valid.
        int count = particles!.GetCollisionEvents(other, impacts);
        for (int i = 0; i < count; i++) effect.Splash(impacts[i].intersection, impacts[i].normal);
    }
}
}

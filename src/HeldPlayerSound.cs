/*
 * Loops a melody while the object is held, and during that time the master client or single player
 * alerts nearby enemies to the speaker's position once a second. CreateSpatialSpeaker is the
 * shared helper the other toys call for a looping 3D source that reuses the prefab's existing
 * mixer group. Start waits one frame, then moves the grab midpoint to gripCenter.
 */
using System.Collections;
using UnityEngine;

namespace ValsaFen;

/// <summary>A looping sound that plays while its toy is held and draws enemies to it.</summary>
internal sealed class HeldPlayerSound : MonoBehaviour
{
    internal const float NoiseRadius = 8f;
    private const float NoiseInterval = 1f;
    [SerializeField] private AudioSource speaker;
    [SerializeField] private Vector3 gripCenter;
    private PhysGrabObject grabObject;
    private float nextNoise;
    private bool playing;
    internal bool IsPlaying => speaker != null && speaker.isPlaying;

    internal static void Attach(GameObject prefab, Vector3 gripCenter)
    {
        AudioSource speaker = CreateSpatialSpeaker(prefab, "Pingi speaker", 0.7f, 10f);
        HeldPlayerSound component = prefab.AddComponent<HeldPlayerSound>();
        component.speaker = speaker;
        component.gripCenter = gripCenter;
    }

    internal static AudioSource CreateSpatialSpeaker(GameObject prefab, string name, float volume, float range)
    {
        // Inactive children are included when looking for a source whose mixer group can be
        // reused.
        AudioSource model = prefab.GetComponentInChildren<AudioSource>(true);
        GameObject speakerObject = new(name);
        speakerObject.transform.SetParent(prefab.transform, false);
        AudioSource source = speakerObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        // With linear rolloff, volume is full up to 1 unit and silent at the given range.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = range;
        source.volume = volume;
        if (model != null)
        {
            source.outputAudioMixerGroup = model.outputAudioMixerGroup;
        }
        return source;
    }

    private void Awake() => grabObject = GetComponent<PhysGrabObject>();

    private IEnumerator Start()
    {
        // Yielding null delays the midpoint override until the next frame.
        yield return null;
        grabObject.midPointOffset = gripCenter;
        grabObject.midPoint = transform.TransformPoint(gripCenter);
    }

    private void Update()
    {
        // Without a loaded melody the toy counts as not held, so nothing plays and no enemies are
        // alerted.
        bool holding = grabObject.playerGrabbing.Count > 0 && Plugin.Melody != null;
        if (!holding)
        {
            Stop();
            return;
        }
        if (!playing)
        {
            speaker.clip = Plugin.Melody;
            speaker.Play();
            playing = true;
            // Zero lets the first alert fire on the first held frame.
            nextNoise = 0f;
        }
        // Only the master client or single player sends alerts, and only while an enemy director
        // exists.
        if (Time.time >= nextNoise && SemiFunc.IsMasterClientOrSingleplayer() && EnemyDirector.instance != null)
        {
            SemiFunc.EnemyInvestigate(speaker.transform.position, NoiseRadius, false);
            nextNoise = Time.time + NoiseInterval;
        }
    }

    private void OnDisable() => Stop();

    private void Stop()
    {
        // The flag keeps Stop from repeating on every idle frame.
        if (playing)
        {
            speaker.Stop();
            playing = false;
        }
    }
}

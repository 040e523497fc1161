/*
 * Turns 16-bit mono sample data embedded in the assembly into Unity audio clips, then plays one
 * clip at a time while drawing its caption near the bottom of the screen. LoadClips fills a static
 * array that every instance shares, so it has to run before any Play call. Awake adds the
 * AudioSource that Play and IsSpeaking use. OnGUI draws the caption only while that source is
 * still playing.
 */
using System.IO;
using UnityEngine;

namespace ValsaFen;

// Plays embedded tea phrases and shows their caption while they sound.
internal sealed class SoloTeaVoice : MonoBehaviour
{
    private static AudioClip[] clips;
    private AudioSource speaker;
    private GUIStyle captionStyle;
    private string caption;

    internal bool IsSpeaking => speaker.isPlaying;

    /// <summary>
    /// The stream holds a clip count that must equal count, then one block per clip: rate, sample
    /// count, and that many 16-bit samples. A bad header or too few remaining bytes throws, and the
    /// static clips array is left half-filled.
    /// </summary>
    internal static void LoadClips(int count)
    {
        using Stream file = typeof(SoloTeaVoice).Assembly
            .GetManifestResourceStream("ValsaFen.tea-phrases.pcm")
            ?? throw new InvalidDataException("Missing tea voice clips.");
        using BinaryReader reader = new(file);
        if (reader.ReadInt32() != count)
            throw new InvalidDataException(
                "Tea voice clips do not match the phrase list.");
        clips = new AudioClip[count];
        for (int i = 0; i < count; i++)
        {
            int rate = reader.ReadInt32();
            int samples = reader.ReadInt32();
            // Each sample takes two bytes, so the count may not exceed half of the bytes left in
            // the stream.
            if (rate <= 0 || samples <= 0 ||
                samples > (file.Length - file.Position) / 2)
                throw new InvalidDataException(
                    "Invalid sample data for tea phrase " + (i + 1));
            float[] data = new float[samples];
            for (int n = 0; n < data.Length; n++)
                data[n] = reader.ReadInt16() / 32768f;
            AudioClip clip = AudioClip.Create(
                "Tea avatar phrase " + (i + 1), data.Length, 1, rate, false);
            clip.SetData(data, 0);
            clips[i] = clip;
        }
    }

    private void Awake()
    {
        speaker = gameObject.AddComponent<AudioSource>();
        speaker.playOnAwake = false;
        speaker.spatialBlend = 0f;
        speaker.volume = 0.9f;
    }

    internal void Play(int phrase, string text)
    {
        // The caption is stored before playback starts, so OnGUI never draws a text that belongs
        // to another clip.
        caption = text;
        speaker.clip = clips[phrase];
        speaker.Play();
    }

    private void OnGUI()
    {
        // Skipping everything except the Repaint event draws the box once per frame, and only
        // while the clip is sounding.
        if (Event.current.type != EventType.Repaint || !IsSpeaking) return;
        if (captionStyle == null)
        {
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            captionStyle = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
        }
        // Integer division sets the font size: a 1080-pixel screen gives 25, and a 540-pixel
        // screen gives 12, which the clamp raises to 15.
        captionStyle.fontSize = Mathf.Clamp(Screen.height / 42, 15, 32);
        float width = Screen.width * 0.72f;
        GUIContent content = new(caption);
        float height = captionStyle.CalcHeight(content, width);
        // The box is centred horizontally, and its bottom edge sits at 86% of the screen height,
        // so longer wrapped text grows upward.
        GUI.Box(
            new Rect((Screen.width - width) * 0.5f, Screen.height * 0.86f - height,
                width, height),
            content, captionStyle);
    }
}

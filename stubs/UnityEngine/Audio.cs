// Stand-in for Unity's audio (clips, sources on the game clock, dspTime) and for loading an audio file through UnityWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NLayer;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { MPEG, WAV }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public static class AudioSettings
    {
        /// <summary>
        /// Here the audio clock is game time; Unity's dspTime follows the audio system and ignores
        /// Time.timeScale.
        /// </summary>
        public static double dspTime => Time.timeAsDouble;
    }

    public class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here; all samples are kept in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private sealed class OneShot { public AudioClip clip = null!; public double position; }

        private AudioClip? clip_;
        private bool playing, autoPlayChecked;
        private double position, scheduledEnd = double.PositiveInfinity;
        private List<OneShot> oneShots = new();

        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup? outputAudioMixerGroup;

        // A different clip stops playback and rewinds, as in Unity.
        public AudioClip? clip
        {
            get => clip_;
            set { if (value != clip_) { playing = false; position = 0; } clip_ = value; }
        }
        public bool isPlaying => playing || oneShots.Count > 0;
        public int timeSamples { get => (int)position; set => position = Math.Max(0, value); }

        public void Play()
        {
            autoPlayChecked = true;
            if (clip_ == null) return;
            if (playing) position = 0;
            playing = true;
            scheduledEnd = double.PositiveInfinity;
        }

        public void Stop()
        {
            autoPlayChecked = true;
            playing = false;
            position = 0;
            oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) oneShots.Add(new OneShot { clip = clip });
        }

        public void SetScheduledEndTime(double time) => scheduledEnd = time;

        // The playback clock: once per frame, advanced by the frame's game time at this source's pitch.
        internal override void EngineFrame()
        {
            // Play On Awake waits for the first frame here, and an earlier Play or Stop replaces
            // it; Unity plays on awake.
            if (!autoPlayChecked) { autoPlayChecked = true; if (playOnAwake) Play(); }
            double step = Time.deltaTime * pitch;
            oneShots.RemoveAll(s => (s.position += step * s.clip.frequency) >= s.clip.samples);
            if (!playing) return;
            position += step * clip_!.frequency;
            if (position >= clip_.samples)
            {
                if (loop && clip_.samples > 0) position %= clip_.samples;
                else { playing = false; position = 0; }
            }
            // A scheduled end is only noticed once per frame here, not at the exact sample Unity
            // stops on.
            if (AudioSettings.dspTime >= scheduledEnd) { playing = false; position = 0; }
        }

        protected internal override void OnCopied(Object source)
        {
            playing = autoPlayChecked = false;
            position = 0;
            scheduledEnd = double.PositiveInfinity;
            oneShots = new();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly AudioType audioType;
        internal AudioClip? clip;
        public Result result { get; private set; }
        public string? error { get; private set; }

        internal UnityWebRequest(string uri, AudioType audioType) { this.uri = uri; this.audioType = audioType; }

        // Reads and decodes at once; the coroutine that yields the operation resumes on its next poll.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                // Only the URI's local path is read from disk, so http addresses are not
                // downloaded as in Unity.
                clip = Decode(new Uri(uri).LocalPath, audioType);
                result = Result.Success;
            }
            catch (IOException e) { result = Result.ConnectionError; error = "Cannot read " + uri + ": " + e.Message; }
            catch (Exception e) { result = Result.DataProcessingError; error = "Unable to decode audio data: " + e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private static AudioClip Decode(string path, AudioType type)
        {
            var data = new List<float>();
            var buffer = new float[16384];
            int channels, rate, read;
            if (type == AudioType.MPEG)
            {
                using var mp3 = new MpegFile(path);
                channels = mp3.Channels;
                rate = mp3.SampleRate;
                while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0) data.AddRange(buffer.AsSpan(0, read));
            }
            else
            {
                using var wav = new WaveFileReader(path);
                var samples = wav.ToSampleProvider();
                channels = samples.WaveFormat.Channels;
                rate = samples.WaveFormat.SampleRate;
                while ((read = samples.Read(buffer)) > 0) data.AddRange(buffer.AsSpan(0, read));
            }
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Count / channels, channels, rate, false);
            clip.SetData(data.ToArray(), 0);
            return clip;
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip? GetContent(UnityWebRequest www) => www.clip;
    }
}

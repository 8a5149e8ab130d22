// Stand-in for UnityEngine.AudioSource, AudioClip and AudioListener: sounds keep their values; every play raises AudioSource.Played for the host to print.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        /// <summary>
        /// Always reports Loaded, and LoadAudioData and UnloadAudioData change nothing, unlike
        /// Unity, where the state follows the clip's data as it loads, unloads or fails.
        /// </summary>
        public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
        public bool LoadAudioData() { return true; }
        public bool UnloadAudioData() { return true; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };
        }
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++) data[start + i] = values[i];
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) values[i] = start + i < data.Length ? data[start + i] : 0f;
            return true;
        }
        internal override void DestroyNow() { base.DestroyNow(); data = new float[0]; }
    }

    public class AudioSource : Behaviour, IFrameTick
    {
        // Stand-in hook: raised for each sound that starts (clip name, world position, volume); the host prints it.
        public static event Action<string, Vector3, float> Played;

        internal static void Raise(AudioClip clip, Vector3 position, float volume)
        {
            Played?.Invoke(clip != null ? clip.name : "", position, volume);
        }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        private void OnEnable() { if (playOnAwake && clip != null) Play(); }
        private void OnDisable() { isPlaying = false; }

        public void Play()
        {
            if (clip == null) return;
            time = 0f;
            isPlaying = true;
            if (!mute) Raise(clip, transform.position, volume);
        }
        /// <summary>
        /// The delay is ignored and the sound starts at once, unlike Unity, which waits before
        /// starting; PlayDelayed and PlayScheduled below also start at once.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void PlayScheduled(double time) { Play(); }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || mute || !isActiveAndEnabled) return;
            Raise(clip, transform.position, volume * volumeScale);
        }
        public void Stop() { isPlaying = false; time = 0f; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { if (clip != null) isPlaying = true; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        /// <summary>
        /// This stub raises Played and nothing more, whereas Unity creates a temporary GameObject
        /// with an AudioSource at the position and destroys it once the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip != null) Raise(clip, position, volume);
        }

        void IFrameTick.Tick(float deltaTime)
        {
            if (!isPlaying || clip == null) return;
            time += deltaTime * Mathf.Abs(pitch);
            if (time >= clip.length)
            {
                if (loop && clip.length > 0f) time %= clip.length;
                else { isPlaying = false; time = 0f; }
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        /// <summary>
        /// Setting pause or volume here holds back and quiets nothing in this stub, because Play,
        /// PlayOneShot and PlayClipAtPoint still raise Played at full volume; in Unity, pause halts
        /// all audio sources and volume scales every sound heard.
        /// </summary>
        public static bool pause { get; set; }
    }
}

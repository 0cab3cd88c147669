// Stand-in for Unity's audio: clips with a length, and sources that play a clip (looping or for
// the clip's length in game time) or one-shots over it, which it keeps; no sound is made.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        public bool isPlaying => _playing && clip != null && (loop || Time.time - _startedAt < clip.length);

        public void Play()
        {
            _playing = clip != null && isActiveAndEnabled;
            _startedAt = Time.time;
        }

        public void Stop() { _playing = false; }

        // The one-shots played over it, oldest first, for whoever listens.
        public List<AudioClip> oneShots { get; private set; } = new List<AudioClip>();

        // Plays over whatever the source is playing without touching it.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
            else if (isActiveAndEnabled) oneShots.Add(clip);
        }

        internal override void ResetCopy() { base.ResetCopy(); oneShots = new List<AudioClip>(); }
    }

    public class AudioLowPassFilter : Behaviour { }
}

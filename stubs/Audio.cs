// Stand-in for the Unity engine: AudioListener, AudioClip and AudioSource (the speaker prints a line per sound).
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    /// Placeholder asset that carries a name and a length in seconds.
    public class AudioClip : Object
    {
        public AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    /// There is no sound device: Play and PlayOneShot print "sound: <clip> volume <v>", the volume
    /// heard: the source's volume times AudioListener.volume.
    public class AudioSource : Behaviour
    {
        [NonSerialized] private bool playing;
        [NonSerialized] private double playEnd;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float volume { get; set; } = 1f;

        /// True for clip.length seconds of simulated time after Play, or until Stop when looping.
        public bool isPlaying => playing && (loop || !EnginePlayer.HasReached(playEnd));

        public void Play()
        {
            playing = clip != null;

            if (clip == null)
            {
                return;
            }

            playEnd = EnginePlayer.Now + clip.length;
            Speak(clip, volume);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null)
            {
                Speak(clip, volume * volumeScale);
            }
        }

        public void Stop() => playing = false;

        private static void Speak(AudioClip clip, float volume)
        {
            Console.WriteLine("sound: " + clip.name + " volume " + (volume * AudioListener.volume).ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}

namespace UnityEngine.Audio
{
}

namespace UnityEngine.Networking
{
}

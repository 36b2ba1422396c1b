// Stand-in for Unity's AudioSource (UnityEngine.AudioSource): records what plays; no sound is made.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Name of every clip started by Play or PlayOneShot on any source, oldest first. Tests read
        /// it (and may Clear it).
        /// </summary>
        public static readonly List<string> played = new List<string>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        // The clips have no length here, so a started clip plays until Stop.
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            played.Add(clip.name);
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        // A one-shot overlaps whatever the source is playing and leaves clip and isPlaying alone.
        public void PlayOneShot(AudioClip oneShotClip)
        {
            if (oneShotClip == null)
            {
                return;
            }
            played.Add(oneShotClip.name);
        }
    }
}

// Stand-in for Unity video (UnityEngine.Video.VideoClip, VideoPlayer): records the clip and whether it plays; no frames are decoded.
using System.Threading;

namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        public VideoClip()
        {
        }

        public VideoClip(string name, double length = 0)
        {
            this.name = name;
            this.length = length;
        }

        // Seconds; 0 for a clip of unknown length, which never reaches its end.
        public double length { get; set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        // Counts Prepare/Stop calls, so a preparation overtaken by Stop does not complete.
        int preparation;
        // Counts playback starts and stops, so only the latest playback advances.
        int playback;

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;

        public VideoClip clip { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isLooping { get; set; }

        // Playback position in seconds, advanced by the frame time while playing.
        public double time { get; set; }

        /// <summary>
        /// Prepares the clip. As in Unity, prepareCompleted is raised later, not inside this call
        /// (through the engine's frame-pumped SynchronizationContext when there is one).
        /// </summary>
        public void Prepare()
        {
            if (clip == null || isPrepared)
            {
                return;
            }
            int token = ++preparation;
            var context = SynchronizationContext.Current;
            if (context != null)
            {
                context.Post(_ => CompletePreparation(token), null);
            }
            else
            {
                CompletePreparation(token);
            }
        }

        void CompletePreparation(int token)
        {
            if (token != preparation || clip == null)
            {
                return;
            }
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            if (!isPrepared)
            {
                ++preparation;
                isPrepared = true;
                prepareCompleted?.Invoke(this);
            }
            if (!isPlaying)
            {
                isPlaying = true;
                int token = ++playback;
                if (clip.length > 0)
                {
                    SynchronizationContext.Current?.Post(_ => Tick(token), null);
                }
            }
        }

        public void Stop()
        {
            ++preparation;
            ++playback;
            isPrepared = false;
            isPlaying = false;
            time = 0;
        }

        // A Behaviour gets no Update, so playback is advanced once a frame through the engine's
        // frame-pumped SynchronizationContext. At the clip's end loopPointReached is raised; a
        // looping player starts over, another stops.
        void Tick(int token)
        {
            if (this == null || token != playback || !isPlaying || clip == null)
            {
                return;
            }
            time += Time.deltaTime;
            if (time >= clip.length)
            {
                time = isLooping ? time % clip.length : 0;
                isPlaying = isLooping;
                if (!isLooping)
                {
                    ++playback;
                }
                loopPointReached?.Invoke(this);
            }
            if (token == playback)
            {
                SynchronizationContext.Current?.Post(_ => Tick(token), null);
            }
        }
    }
}

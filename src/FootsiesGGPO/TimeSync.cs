namespace FootsiesGGPO
{
    /// <summary>
    /// Frame-advantage bookkeeping for one peer link. Each sent input records how far behind we
    /// think we are (local) and how far behind the peer says it is (remote); when both sides
    /// agree we are ahead, it recommends waiting about half the difference.
    /// </summary>
    public class TimeSync
    {
        const int FRAME_WINDOW_SIZE = 40;
        const int MIN_FRAME_ADVANTAGE = 3;
        const int MAX_FRAME_ADVANTAGE = 9;

        int[] _local = new int[FRAME_WINDOW_SIZE];
        int[] _remote = new int[FRAME_WINDOW_SIZE];

        /// <summary>
        /// Positive figures mean that side is behind. The slot is the input's frame modulo the
        /// window, so the last 40 frames are averaged.
        /// </summary>
        public void AdvanceFrame(GameInput input, int local_frame_behind, int remote_frame_behind)
        {
            if (input.frame < 0)
            {
                return;
            }
            int slot = input.frame % FRAME_WINDOW_SIZE;
            _local[slot] = local_frame_behind;
            _remote[slot] = remote_frame_behind;
        }

        /// <summary>
        /// Frames to wait so the peer catches up. For example, averages of -4 here and +4 from the
        /// peer mean we are ahead by 8 by both counts: wait (8 / 2) = 4 frames. Differences
        /// below 3 frames give 0, and the wait is capped at 9.
        /// </summary>
        public int RecommendFrameWaitDuration()
        {
            float local_sum = 0;
            float remote_sum = 0;
            for (int i = 0; i < FRAME_WINDOW_SIZE; i++)
            {
                local_sum += _local[i];
                remote_sum += _remote[i];
            }
            float local_avg = local_sum / FRAME_WINDOW_SIZE;
            float remote_avg = remote_sum / FRAME_WINDOW_SIZE;

            // Only when both sides agree we are the one ahead.
            if (local_avg >= remote_avg)
            {
                return 0;
            }

            int wait = (int)((remote_avg - local_avg) / 2 + 0.5f);
            if (wait < MIN_FRAME_ADVANTAGE)
            {
                return 0;
            }
            return wait > MAX_FRAME_ADVANTAGE ? MAX_FRAME_ADVANTAGE : wait;
        }
    }
}

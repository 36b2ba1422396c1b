namespace FootsiesGGPO {
    /// <summary>
    /// Connection figures for one remote player. A struct, so a default value is all zeros.
    /// </summary>
    public struct GGPONetworkStats {
        public int ping;
        public int send_queue_len;
        public int kbps_sent;
        public int remote_frames_behind;
        public int local_frames_behind;
        public int rollback_frames;
    }
}

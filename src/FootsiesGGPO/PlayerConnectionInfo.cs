namespace FootsiesGGPO {
    /// <summary>
    /// Connecting is first, so a default entry is never taken for a dropped player.
    /// </summary>
    public enum PlayerConnectState {
        Connecting,
        Synchronizing,
        Running,
        Disconnected,
    }

    /// <summary>
    /// One player's connection as the battle shows it. A struct, so a new array of them is ready
    /// to fill. handle is the player's GGPO handle, controllerId the index of its local input
    /// buffer, and connect_progress runs 0..100. disconnect_start (a Helper.TimeGetTime reading)
    /// and disconnect_timeout (ms) are stored when the connection is interrupted, so the time left
    /// before the drop can be worked out.
    /// </summary>
    public struct PlayerConnectionInfo {
        public GGPOPlayerType type;
        public int handle;
        public PlayerConnectState state;
        public int connect_progress;
        public int controllerId;
        public long disconnect_start;
        public int disconnect_timeout;
    }
}

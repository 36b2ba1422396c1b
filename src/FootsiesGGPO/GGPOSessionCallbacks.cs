/*
 * Declares the delegates a rollback session uses to call back into the game, to start, step, save
 * and load state and to report connection events, and groups them in one struct that P2PSession
 * copies from its config.
 */
namespace FootsiesGGPO {
    public delegate bool BeginGameDelegate(string gameName);
    public delegate bool AdvanceFrameDelegate(int flags);
    public delegate bool LoadGameStateDelegate(byte[] data);
    public delegate bool LogGameStateDelegate(string filename, byte[] data);
    public delegate bool SaveGameStateDelegate(Sync.SavedFrame save);
    public delegate void FreeBufferDelegate(byte[] data);
    public delegate bool OnEventConnectedToPeerDelegate(int player);
    /// <summary>
    /// P2PSession passes the count reached second and the total third, which swaps the order the
    /// endpoint reports them in.
    /// </summary>
    public delegate bool OnEventSynchronizingWithPeerDelegate(int player, int count, int total);
    public delegate bool OnEventSynchronizedWithPeerDelegate(int player);
    public delegate bool OnEventRunningDelegate();
    public delegate bool OnEventConnectionInterruptedDelegate(int player, int disconnect_timeout);
    public delegate bool OnEventConnectionResumedDelegate(int player);
    public delegate bool OnEventDisconnectedFromPeerDelegate(int player);
    /// <summary>
    /// Receives the largest frame delay any remote endpoint recommends, only when it is positive
    /// and at most once per 240 frames.
    /// </summary>
    public delegate bool OnEventTimesyncDelegate(int framesAhead);

    /// <summary>
    /// The game's callbacks for a session. A struct, so a config's callbacks field can be filled
    /// member by member without creating it first.
    /// </summary>
    public struct GGPOSessionCallbacks {
        /// <summary>
        /// P2PSession's constructor invokes this without a null check, so it must be set; the
        /// session calls the event callbacks with ?. and lets them stay null.
        /// </summary>
        public BeginGameDelegate beginGameCallback;
        public AdvanceFrameDelegate advanceFrameCallback;
        public LoadGameStateDelegate loadGameStateCallback;
        public LogGameStateDelegate logGameStateCallback;
        public SaveGameStateDelegate saveGameStateCallback;
        public FreeBufferDelegate freeBufferCallback;
        public OnEventConnectedToPeerDelegate onEventConnectedToPeerCallback;
        public OnEventSynchronizingWithPeerDelegate onEventSynchronizingWithPeerCallback;
        public OnEventSynchronizedWithPeerDelegate onEventSynchronizedWithPeerCallback;
        public OnEventRunningDelegate onEventRunningCallback;
        public OnEventConnectionInterruptedDelegate onEventConnectionInterruptedCallback;
        public OnEventConnectionResumedDelegate onEventConnectionResumedCallback;
        public OnEventDisconnectedFromPeerDelegate onEventDisconnectedFromPeerCallback;
        public OnEventTimesyncDelegate onEventTimesyncCallback;
    }
}

namespace FootsiesGGPO {
    public enum GGPOPlayerType {
        GGPO_PLAYERTYPE_LOCAL,
        GGPO_PLAYERTYPE_REMOTE,
        GGPO_PLAYERTYPE_SPECTATOR,
    }

    /// <summary>
    /// A participant handed to AddPlayer. player_num is 0 for player 1 and 1 for player 2
    /// (spectators get 2 and up) and also serves as the player's handle in every later call.
    /// userId is the peer's EOS identity; local players in an offline session leave it null.
    /// </summary>
    public struct GGPOPlayer {
        public GGPOPlayerType type;
        public int player_num;
        public Epic.OnlineServices.ProductUserId userId;
    }
}

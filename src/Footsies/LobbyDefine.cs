/*
 * Fixed strings for lobby data: flag values, lobby-wide keys, request keys, per-member keys and
 * member status texts. Each DATA_ key's text is the same as its field name, so a key can be
 * compared with these fields directly.
 */
namespace Footsies
{
    public class LobbyDefine
    {
        /// <summary>
        /// Fixed texts for true, false and empty, for values that are kept as strings.
        /// </summary>
        public static readonly string DATA_TRUE = "TRUE";
        public static readonly string DATA_FALSE = "FALSE";
        public static readonly string DATA_EMPTY = "EMPTY";

        /// <summary>
        /// Lobby-wide keys, one value per lobby rather than per member.
        /// </summary>
        public static readonly string DATA_LOBBY_ID = "DATA_LOBBY_ID";
        public static readonly string DATA_LOBBY_TYPE = "DATA_LOBBY_TYPE";
        public static readonly string DATA_GAME_VERSION = "DATA_GAME_VERSION";
        public static readonly string DATA_STANDBY1 = "DATA_STANDBY1";
        public static readonly string DATA_STANDBY2 = "DATA_STANDBY2";
        public static readonly string DATA_WINCOUNT = "DATA_WINCOUNT";
        public static readonly string DATA_HOST_NAME = "DATA_HOST_NAME";
        public static readonly string DATA_FIRST_TO = "DATA_FIRST_TO";
        public static readonly string DATA_CHAT_ENABLE = "DATA_CHAT_ENABLE";
        public static readonly string DATA_CHAT_LAST_NUM = "DATA_CHAT_LAST_NUM";
        public static readonly string DATA_CHAT_ENTRY = "DATA_CHAT_ENTRY";
        public static readonly string DATA_CHAT_MEMBER_ENTRY = "DATA_CHAT_MEMBER_ENTRY";

        public static readonly string DATA_READY_REQUEST = "DATA_READY_REQUEST";
        public static readonly string DATA_TO_STANDBY_REQUEST = "DATA_TO_STANDBY_REQUEST";
        public static readonly string DATA_TO_SPECTATOR_REQUEST = "DATA_TO_SPECTATOR_REQUEST";
        public static readonly string DATA_TOTAL_WINCOUNT = "DATA_TOTAL_WINCOUNT";
        /// <summary>
        /// The keys that follow are member-level attributes, one value per member.
        /// </summary>
        public static readonly string DATA_NAME = "DATA_NAME";
        public static readonly string DATA_PLATFORM = "DATA_PLATFORM";
        public static readonly string DATA_MEMBER_STATUS = "DATA_MEMBER_STATUS";

        /// <summary>
        /// Two customize keys with the P1 and P2 suffixes, alongside the per-member keys above.
        /// </summary>
        public static readonly string DATA_CUSTOMIZE_P1 = "DATA_CUSTOMIZE_P1";
        public static readonly string DATA_CUSTOMIZE_P2 = "DATA_CUSTOMIZE_P2";


        /// <summary>
        /// Blank status text, shown for an empty standby slot.
        /// </summary>
        public static readonly string STATUS_EMPTY = "";
        /// <summary>
        /// Member status texts; unlike STATUS_EMPTY above, each is a non-empty word.
        /// </summary>
        public static readonly string STATUS_STANDBY = "STANDBY";
        public static readonly string STATUS_READY = "READY";
        public static readonly string STATUS_FIGHTING = "FIGHTING";
        public static readonly string STATUS_SPECTATING = "SPECTATING";
        public static readonly string STATUS_LOBBY = "LOBBY";
    }
}

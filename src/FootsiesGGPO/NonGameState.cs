namespace FootsiesGGPO
{
    /// <summary>
    /// Battle state that is never saved or rolled back: each player's connection as the screen
    /// shows it, the time-sync wait still to be taken, the step counter and the status text.
    /// </summary>
    public class NonGameState
    {
        /// <summary>
        /// A frame number with its checksum. A struct, so assigning one record to another copies
        /// it.
        /// </summary>
        public struct ChecksumInfo
        {
            public int framenumber;
            public int checksum;
        }

        public PlayerConnectionInfo[] players = new PlayerConnectionInfo[GameInput.GAMEINPUT_MAX_PLAYERS];
        public int recommend_frame_delay;
        public int runFrame;
        public string status = string.Empty;
        public ChecksumInfo now;
        public ChecksumInfo periodic;

        /// <summary>
        /// Sets the state of the entry with this handle; a handle with no entry (a spectator's)
        /// is ignored.
        /// </summary>
        public void SetConnectState(int handle, PlayerConnectState state)
        {
            int i = FindPlayer(handle);
            if (i >= 0)
            {
                players[i].state = state;
            }
        }

        /// <summary>
        /// Sets every entry, e.g. all Running once the session starts.
        /// </summary>
        public void SetConnectState(PlayerConnectState state)
        {
            for (int i = 0; i < players.Length; i++)
            {
                players[i].state = state;
            }
        }

        public void UpdateConnectProgress(int handle, int progress)
        {
            int i = FindPlayer(handle);
            if (i >= 0)
            {
                players[i].connect_progress = progress;
            }
        }

        /// <summary>
        /// Records when the interruption was seen (a Helper.TimeGetTime reading) and how many
        /// milliseconds remain before the drop. For example, seen at 50000 with 2000 left, the
        /// player drops at about 52000.
        /// </summary>
        public void SetDisconnectTimeout(int handle, long when, int timeout)
        {
            int i = FindPlayer(handle);
            if (i >= 0)
            {
                players[i].disconnect_start = when;
                players[i].disconnect_timeout = timeout;
            }
        }

        private int FindPlayer(int handle)
        {
            if (players == null)
            {
                return -1;
            }
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i].handle == handle)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}

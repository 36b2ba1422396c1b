/*
 * Runs a two-player Footsies match over a rollback session through the GGPO singleton. Init must
 * supply the shared GameState and NonGameState before anything else, because every callback and
 * frame method reads or writes them. One of the three Init*Session methods starts the session with
 * this object's callbacks, and RunFrame or RunFrameRollbackAI is then called once per tick. Both
 * of those feed inputs in, get the synchronized inputs back, and step the simulation through
 * AdvanceFrame. The session calls back for saving and loading state, for re-advancing frames and
 * for connection events, and most of those handlers record progress in the NonGameState.
 */
using System;
using FootsiesGGPO;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Keeps the simulation state and the connection and UI state apart, so that only the GameState
    /// is serialized for rollback.
    /// </summary>
    public class BattleCoreOnline
    {
        public GameState gs;

        public FootsiesGGPO.NonGameState ngs;

        /// <summary>
        /// Debug values taken from the last confirmed saved frame whose number is a multiple of
        /// 200, so two peers can compare them.
        /// </summary>
        public int debug_lastConfirmChecksumFrame;

        public int debug_lastConfirmChecksum;

        public event Action<string> OnLog;

        private bool CallbackBeginGame(string name)
        {
            return true;
        }

        private bool OnEventConnectedToPeerDelegate(int connected_player)
        {
            ngs.SetConnectState(connected_player, PlayerConnectState.Synchronizing);
            return true;
        }

        public bool OnEventSynchronizingWithPeerDelegate(int synchronizing_player, int synchronizing_count, int synchronizing_total)
        {
            // The multiply comes before the divide so the integer result is a whole percentage;
            // for example, 3 of 5 gives 300 / 5 = 60.
            int progress = 100 * synchronizing_count / synchronizing_total;
            ngs.UpdateConnectProgress(synchronizing_player, progress);
            return true;
        }

        public bool OnEventSynchronizedWithPeerDelegate(int synchronized_player)
        {
            ngs.UpdateConnectProgress(synchronized_player, 100);
            return true;
        }

        public bool OnEventRunningDelegate()
        {
            // Calls the SetConnectState overload that takes no player handle, unlike the
            // per-player calls in the other handlers.
            ngs.SetConnectState(PlayerConnectState.Running);
            return true;
        }

        public bool OnEventConnectionInterruptedDelegate(int connection_interrupted_player, int connection_interrupted_disconnect_timeout)
        {
            // Passes the current time from Helper.TimeGetTime together with the timeout the
            // session reports for the interrupted player.
            ngs.SetDisconnectTimeout(connection_interrupted_player, Helper.TimeGetTime(), connection_interrupted_disconnect_timeout);
            return true;
        }

        public bool OnEventConnectionResumedDelegate(int connection_resumed_player)
        {
            ngs.SetConnectState(connection_resumed_player, PlayerConnectState.Running);
            return true;
        }

        public bool OnEventDisconnectedFromPeerDelegate(int disconnected_player)
        {
            ngs.SetConnectState(disconnected_player, PlayerConnectState.Disconnected);
            return true;
        }

        public bool OnEventEventcodeTimesyncDelegate(int timesync_frames_ahead)
        {
            // Stores the session's frames-ahead value as the recommended frame delay, and changes
            // nothing else.
            ngs.recommend_frame_delay = timesync_frames_ahead;
            return true;
        }

        /// <summary>
        /// Called from inside the session rather than from RunFrame. It fetches the synchronized
        /// inputs itself and then goes through the same AdvanceFrame path, so state and bookkeeping
        /// are updated in the same way.
        /// </summary>
        private bool CallbackAdvanceFrame(int flags)
        {
            ulong[] inputs = new ulong[2];
            int disconnect_flags;
            ReportFailure(GGPO.Instance.SynchronizeInput(inputs, out disconnect_flags));
            AdvanceFrame(inputs, disconnect_flags);
            return true;
        }

        private bool CallbackLoadGameState(byte[] data)
        {
            // Deserializes into the existing GameState instance, so anything holding a reference
            // to gs sees the restored state.
            GameState.FromBytes(gs, data);

            return true;
        }

        private bool CallbackSaveGameState(FootsiesGGPO.Sync.SavedFrame save)
        {

            byte[] buffer = GameState.ToBytes(gs);
            // The Fletcher-32 checksum is computed from the same bytes that are stored, so a frame
            // reloaded from this buffer matches its checksum.
            save.checksum = Helper.CalcFletcher32(buffer);
            save.buffer = buffer;

            return true;
        }

        private bool CallbackLogGameState(string filename, byte[] data)
        {
            filename = System.IO.Directory.GetCurrentDirectory() + @"\log_state_Exe_" + System.DateTime.Now.ToString("yyyyMMdd") + ".txt";

            return true;
        }

        private void CallbackFreeBuffer(byte[] data)
        {
        }

        /// <summary>
        /// Registers every entry of players with the session, but records only local and remote
        /// players in the two-slot ngs.players array, in list order.
        /// </summary>
        public void InitSession(System.Collections.Generic.IList<GGPOPlayer> players)
        {
            // Initialize the game state
            gs.InitRound();

            // Fill in a ggpo callbacks structure to pass to start_session.
            GGPOErrorCode result = GGPO.Instance.StartSession(
                                CallbackBeginGame,
                                CallbackAdvanceFrame,
                                CallbackLoadGameState,
                                CallbackLogGameState,
                                CallbackSaveGameState,
                                CallbackFreeBuffer,
                                OnEventConnectedToPeerDelegate,
                                OnEventSynchronizingWithPeerDelegate,
                                OnEventSynchronizedWithPeerDelegate,
                                OnEventRunningDelegate,
                                OnEventConnectionInterruptedDelegate,
                                OnEventConnectionResumedDelegate,
                                OnEventDisconnectedFromPeerDelegate,
                                OnEventEventcodeTimesyncDelegate,
                                "FOOTSIES",
                                2);

            // ReportFailure quietly ignores the not-synchronized and prediction-threshold codes
            // and turns any other failure into status text and a log line.
            ReportFailure(result);
            ReportFailure(GGPO.Instance.SetDisconnectTimeout(3000));
            // With a notify start of 1000 below the timeout of 3000, the interruption event comes
            // before the peer is dropped.
            ReportFailure(GGPO.Instance.SetDisconnectNotifyStart(1000));

            // Local players get controller ids 0, 1 and so on in the order they are met, and
            // RunFrame uses these ids to index the input buffers.
            int localControllerId = 0;
            int playerConnectionInfoId = 0;
            ngs.players = new PlayerConnectionInfo[2];
            for (int i = 0; i < players.Count; i++)
            {
                ReportFailure(GGPO.Instance.AddPlayer(players[i]));
                if (players[i].type == GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL)
                {
                    PlayerConnectionInfo info = new PlayerConnectionInfo();
                    info.handle = players[i].player_num;
                    info.type = players[i].type;
                    info.connect_progress = 100;
                    info.controllerId = localControllerId++;
                    ngs.players[playerConnectionInfoId++] = info;
                    ngs.SetConnectState(info.handle, PlayerConnectState.Connecting);
                    // The frame delay applies to local handles only and comes from the game
                    // manager's online input delay setting.
                    ReportFailure(GGPO.Instance.SetFrameDelay(info.handle, (int)GameManager.Instance.onlineInputDelay));
                }
                else if (players[i].type == GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE)
                {
                    PlayerConnectionInfo info = new PlayerConnectionInfo();
                    info.handle = players[i].player_num;
                    info.type = players[i].type;
                    // Remote players start at 0 progress and get no controller id, because
                    // RunFrame never reads input for them.
                    info.connect_progress = 0;
                    ngs.players[playerConnectionInfoId++] = info;
                }
            }
            SetStatusText("CONNECTING");
        }

        /// <summary>
        /// Starts the spectator session against hostId and registers no players with it.
        /// </summary>
        public void InitSpectator(Epic.OnlineServices.ProductUserId hostId)
        {
            // Initialize the game state
            gs.InitRound();

            ngs.players = new PlayerConnectionInfo[2];
            // Both slots are marked remote, so RunFrame adds no local input and only takes
            // synchronized inputs from the host.
            ngs.players[0].type = GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE;
            ngs.players[1].type = GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE;

            // Fill in a ggpo callbacks structure to pass to start_spectator_session.
            GGPO.Instance.StartSpectatorSession(
                CallbackBeginGame,
                CallbackAdvanceFrame,
                CallbackLoadGameState,
                CallbackLogGameState,
                CallbackSaveGameState,
                CallbackFreeBuffer,
                OnEventConnectedToPeerDelegate,
                OnEventSynchronizingWithPeerDelegate,
                OnEventSynchronizedWithPeerDelegate,
                OnEventRunningDelegate,
                OnEventConnectionInterruptedDelegate,
                OnEventConnectionResumedDelegate,
                OnEventDisconnectedFromPeerDelegate,
                OnEventEventcodeTimesyncDelegate,
                "FOOTSIES", 2, hostId);
            SetStatusText("CONNECTING");
        }

        /// <summary>
        /// Same setup as InitSession, but it sets no frame delay and stores local players at their
        /// list index with controller id equal to that index. Remote entries are registered with
        /// the session and left unrecorded.
        /// </summary>
        public void InitRollbackAISession(System.Collections.Generic.IList<GGPOPlayer> players)
        {
            // Initialize the game state
            gs.InitRound();

            // Fill in a ggpo callbacks structure to pass to start_session.
            GGPOErrorCode result = GGPO.Instance.StartSession(
                                CallbackBeginGame,
                                CallbackAdvanceFrame,
                                CallbackLoadGameState,
                                CallbackLogGameState,
                                CallbackSaveGameState,
                                CallbackFreeBuffer,
                                OnEventConnectedToPeerDelegate,
                                OnEventSynchronizingWithPeerDelegate,
                                OnEventSynchronizedWithPeerDelegate,
                                OnEventRunningDelegate,
                                OnEventConnectionInterruptedDelegate,
                                OnEventConnectionResumedDelegate,
                                OnEventDisconnectedFromPeerDelegate,
                                OnEventEventcodeTimesyncDelegate,
                                "FOOTSIES",
                                2);

            ReportFailure(result);
            ReportFailure(GGPO.Instance.SetDisconnectTimeout(3000));
            ReportFailure(GGPO.Instance.SetDisconnectNotifyStart(1000));

            ngs.players = new PlayerConnectionInfo[2];
            for (int i = 0; i < players.Count; i++)
            {
                ReportFailure(GGPO.Instance.AddPlayer(players[i]));
                if (players[i].type == GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL)
                {
                    PlayerConnectionInfo info = new PlayerConnectionInfo();
                    info.handle = players[i].player_num;
                    info.type = players[i].type;
                    info.connect_progress = 100;
                    info.controllerId = i;
                    ngs.players[i] = info;
                    ngs.SetConnectState(info.handle, PlayerConnectState.Connecting);
                }
            }
            SetStatusText("CONNECTING");
        }

        /// <summary>
        /// playerIndex is a slot in ngs.players, not a GGPO handle, and an index at or past the
        /// array length does nothing.
        /// </summary>
        public void DisconnectPlayer(int playerIndex)
        {
            if (playerIndex < ngs.players.Length)
            {
                string s;
                GGPOErrorCode result = GGPO.Instance.DisconnectPlayer(ngs.players[playerIndex].handle);
                if (GGPO.SUCCEEDED(result))
                {
                    s = "DISCONNECTED";
                }
                else
                {
                    // Puts the returned error code into the status text.
                    s = String.Format("DISCONNECTED({0}).", result);
                }
                SetStatusText(s);
            }
        }

        /// <summary>
        /// The shared step for both per-tick methods and the session's advance callback: it updates
        /// the game, records the frame, and then tells the session the frame is done.
        /// </summary>
        private void AdvanceFrame(ulong[] inputs, int disconnect_flags)
        {
            gs.Update(inputs, disconnect_flags);
            ngs.now.framenumber = gs.frameNumber;
            ngs.now.checksum = 0;
            // Every 90th frame, for example 90 and 180, the current frame info is copied into
            // ngs.periodic.
            if (gs.frameNumber % 90 == 0)
            {
                ngs.periodic = ngs.now;
            }

            // Called only after gs.Update, so the session counts this frame as simulated.
            ReportFailure(GGPO.Instance.AdvanceFrame());

            FootsiesGGPO.Sync.SavedFrame savedFrame = GGPO.Instance.GetLastConfirmedSaveFrame();
            // Takes the last confirmed save frame only when its number is a multiple of 200, for
            // example 400, and the debug fields keep their old values in between.
            if (savedFrame != null && savedFrame.frame % 200 == 0)
            {
                debug_lastConfirmChecksumFrame = savedFrame.frame;
                debug_lastConfirmChecksum = savedFrame.checksum;
            }
        }

        public FootsiesGGPO.GGPOErrorCode RunFrame()
        {
            GGPOErrorCode result = GGPOErrorCode.GGPO_OK;
            ulong[] controllerInputBuffers = InputManager.Instance.GetBattleInputBuffers();
            // Adds input only for slots typed local, reading the controller buffer at the slot's
            // controllerId.
            for (int i = 0; i < ngs.players.Length; i++)
            {
                PlayerConnectionInfo info = ngs.players[i];
                if (info.type == GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL)
                {
                    ulong input = controllerInputBuffers[info.controllerId];
                    result = GGPO.Instance.AddLocalInput(info.handle, input);
                }
            }

            // read inputs from ggpo and advance gamestate x frames.
            if (!GGPO.SUCCEEDED(result))
            {
                SetStatusText(GGPO.GetErrorCodeMessage(result));
            }
            else
            {
                ulong[] inputs = new ulong[2] { 0, 0 };
                int disconnect_flags;
                result = GGPO.Instance.SynchronizeInput(inputs, out disconnect_flags);
                if (GGPO.SUCCEEDED(result))
                {
                    AdvanceFrame(inputs, disconnect_flags);
                    SetStatusText(string.Empty);
                }
                else
                {
                    SetStatusText(GGPO.GetErrorCodeMessage(result));
                }
            }
            // runFrame grows on every call, even when synchronization fails, so it counts ticks
            // rather than simulated frames.
            ngs.runFrame++;
            return result;
        }

        /// <summary>
        /// Drives a session in which read_inputs[0] is local handle 0 and read_inputs[1] is passed
        /// in as remote handle 1, with a fixed lag of kInputDelay frames.
        /// </summary>
        public FootsiesGGPO.GGPOErrorCode RunFrameRollbackAI(ulong[] read_inputs)
        {
            GGPOErrorCode result = GGPOErrorCode.GGPO_OK;
            int kInputDelay = 8;

            result = GGPO.Instance.AddLocalInput(0, read_inputs[0]);

            // Retrieve remote player inputs after delay.
            if (ngs.runFrame >= kInputDelay)
            {
                GameInput remote_input;
                remote_input.frame = ngs.runFrame - kInputDelay;
                remote_input.input = read_inputs[1];
                result = GGPO.Instance.AddRemoteInput(1, remote_input);
                // Gives the session one unit of idle time right after each injected remote input.
                Idle(1);
            }

            // read inputs from ggpo and advance gamestate x frames.
            if (!GGPO.SUCCEEDED(result))
            {
                SetStatusText(GGPO.GetErrorCodeMessage(result));
            }
            else
            {
                ulong[] inputs = new ulong[2] { 0, 0 };
                int disconnect_flags;
                // If this succeeds, the frame advances with whatever inputs the session returns
                // for both handles.
                result = GGPO.Instance.SynchronizeInput(inputs, out disconnect_flags);
                if (GGPO.SUCCEEDED(result))
                {
                    AdvanceFrame(inputs, disconnect_flags);
                    SetStatusText(string.Empty);
                }
                else
                {
                    SetStatusText(GGPO.GetErrorCodeMessage(result));
                }
            }
            ngs.runFrame++;
            return result;
        }

        public void Idle(int time)
        {
            ReportFailure(GGPO.Instance.Idle(time));
        }

        public void EndSession()
        {
            // The null check lets EndSession run safely even when no GGPO instance exists.
            if (GGPO.Instance != null)
            {
                GGPO.Instance.CloseSession();
            }
        }

        private void SetStatusText(string status)
        {
            // Status goes only into ngs.status, and the same field is cleared with an empty string
            // after a successful advance.
            ngs.status = status;
        }

        /// <summary>
        /// Has to run before any other method, because every callback dereferences gs or ngs.
        /// </summary>
        public void Init(GameState _gs, NonGameState _ngs)
        {
            gs = _gs;
            ngs = _ngs;
        }

        private void ReportFailure(GGPOErrorCode result, string prefix = "")
        {
            if (!GGPO.SUCCEEDED(result))
            {
                if (result == GGPOErrorCode.GGPO_ERRORCODE_NOT_SYNCHRONIZED || result == GGPOErrorCode.GGPO_ERRORCODE_PREDICTION_THRESHOLD)
                {
                    // skip as it is not an actual problem.  These error codes just notify us they might occur.
                    return;
                }

                SetStatusText(GGPO.GetErrorCodeMessage(result));
                // Tags the log line with ngs.runFrame. Every call shown leaves prefix empty.
                Debug.Log($"Online[{ngs.runFrame}]: {prefix}[{GGPO.GetErrorCodeMessage(result)}]");
            }
        }
    }
}

/*
 * Wraps at most one rollback session object behind a Unity singleton component that survives scene
 * loads. StartSession or StartSpectatorSession copies the caller's callback delegates, game name
 * and player count into a config, builds a P2PSession or SpectatorSession from it and relays that
 * session's log messages through OnLog. Every other public method forwards to the held session,
 * returning GGPO_ERRORCODE_INVALID_SESSION (or null for the saved-frame getters) while none
 * exists. CloseSession must run before a new session can be started, and it also runs when the
 * application quits. The static helpers turn result codes into a success test and a display
 * string.
 */
using System;

namespace FootsiesGGPO {
    public class GGPO : Footsies.Singleton<GGPO> {

        /// <summary>
        /// Null whenever no session is running; the start methods refuse to replace a non-null
        /// value, so it only changes from null to a new session, or back to null in CloseSession.
        /// </summary>
        private GGPOSessionBase session;

        /// <summary>
        /// Receives every message the current session raises through its own OnLog, because each
        /// start method subscribes Log to it and CloseSession removes that subscription.
        /// </summary>
        public event Action<string> OnLog;

        void Awake() {
            // Keeps this object, and so the running session, alive across Unity scene loads.
            DontDestroyOnLoad(gameObject);
        }

        void OnApplicationQuit() {
            // Closes any open session on exit; when none is open the call just returns
            // GGPO_ERRORCODE_INVALID_SESSION, which is ignored here.
            CloseSession();
        }

        ////////////////////////////////////////////////

        public GGPOErrorCode StartSession(
            BeginGameDelegate beginGame,
            AdvanceFrameDelegate advanceFrame,
            LoadGameStateDelegate loadGameState,
            LogGameStateDelegate logGameState,
            SaveGameStateDelegate saveGameState,
            FreeBufferDelegate freeBuffer,
            OnEventConnectedToPeerDelegate onEventConnectedToPeer,
            OnEventSynchronizingWithPeerDelegate onEventSynchronizingWithPeer,
            OnEventSynchronizedWithPeerDelegate onEventSynchronizedWithPeer,
            OnEventRunningDelegate onEventRunning,
            OnEventConnectionInterruptedDelegate onEventConnectionInterrupted,
            OnEventConnectionResumedDelegate onEventConnectionResumed,
            OnEventDisconnectedFromPeerDelegate onEventDisconnectedFromPeer,
            OnEventTimesyncDelegate onEventTimesync,
            string gameName, 
            int numPlayers
        ) {
            // A second start while a session is open is rejected instead of replacing it, so
            // callers must call CloseSession first; the spectator start has the same guard, so at
            // most one session of either kind exists.
            if (session != null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;

            P2PSession.P2PConfig config     = new P2PSession.P2PConfig();
            config.callbacks.beginGameCallback                      = beginGame;
            config.callbacks.advanceFrameCallback                   = advanceFrame;
            config.callbacks.loadGameStateCallback                  = loadGameState;
            config.callbacks.logGameStateCallback                   = logGameState;
            config.callbacks.saveGameStateCallback                  = saveGameState;
            config.callbacks.freeBufferCallback                     = freeBuffer;
            config.callbacks.onEventConnectedToPeerCallback         = onEventConnectedToPeer;
            config.callbacks.onEventSynchronizingWithPeerCallback   = onEventSynchronizingWithPeer;
            config.callbacks.onEventSynchronizedWithPeerCallback    = onEventSynchronizedWithPeer;
            config.callbacks.onEventRunningCallback                 = onEventRunning;
            config.callbacks.onEventConnectionInterruptedCallback   = onEventConnectionInterrupted;
            config.callbacks.onEventConnectionResumedCallback       = onEventConnectionResumed;
            config.callbacks.onEventDisconnectedFromPeerCallback    = onEventDisconnectedFromPeer;
            config.callbacks.onEventTimesyncCallback                = onEventTimesync;
            config.gameName = gameName;
            config.numPlayers = numPlayers;
            // The session is built only after every callback and setting is in the config, since
            // the constructor receives the finished config.
            session = new P2PSession(config);
            // Subscribing here, and unsubscribing in CloseSession, ties log forwarding to the
            // lifetime of this one session object.
            session.OnLog += Log;
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Works like StartSession but builds a SpectatorSession and also passes the Epic Online
        /// Services ProductUserId given as hostId.
        /// </summary>
        public GGPOErrorCode StartSpectatorSession(
            BeginGameDelegate           beginGame,
            AdvanceFrameDelegate        advanceFrame,
            LoadGameStateDelegate       loadGameState,
            LogGameStateDelegate        logGameState,
            SaveGameStateDelegate       saveGameState,
            FreeBufferDelegate          freeBuffer,
            OnEventConnectedToPeerDelegate      onEventConnectedToPeer,
            OnEventSynchronizingWithPeerDelegate    onEventSynchronizingWithPeer,
            OnEventSynchronizedWithPeerDelegate     onEventSynchronizedWithPeer,
            OnEventRunningDelegate              onEventRunning,
            OnEventConnectionInterruptedDelegate    onEventConnectionInterrupted,
            OnEventConnectionResumedDelegate        onEventConnectionResumed,
            OnEventDisconnectedFromPeerDelegate     onEventDisconnectedFromPeer,
            OnEventTimesyncDelegate     onEventTimesync,
            string gameName, 
            int numPlayers,
            Epic.OnlineServices.ProductUserId hostId
        ) {
            if (session != null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;

            SpectatorSession.SpectatorConfig config     = new SpectatorSession.SpectatorConfig();
            config.callbacks.beginGameCallback                      = beginGame;
            config.callbacks.advanceFrameCallback                   = advanceFrame;
            config.callbacks.loadGameStateCallback                  = loadGameState;
            config.callbacks.logGameStateCallback                   = logGameState;
            config.callbacks.saveGameStateCallback                  = saveGameState;
            config.callbacks.freeBufferCallback                     = freeBuffer;
            config.callbacks.onEventConnectedToPeerCallback         = onEventConnectedToPeer;
            config.callbacks.onEventSynchronizingWithPeerCallback   = onEventSynchronizingWithPeer;
            config.callbacks.onEventSynchronizedWithPeerCallback    = onEventSynchronizedWithPeer;
            config.callbacks.onEventRunningCallback                 = onEventRunning;
            config.callbacks.onEventConnectionInterruptedCallback   = onEventConnectionInterrupted;
            config.callbacks.onEventConnectionResumedCallback       = onEventConnectionResumed;
            config.callbacks.onEventDisconnectedFromPeerCallback    = onEventDisconnectedFromPeer;
            config.callbacks.onEventTimesyncCallback                = onEventTimesync;
            config.gameName = gameName;
            config.numPlayers = numPlayers;
            config.hostId = hostId;
            session = new SpectatorSession(config);
            session.OnLog += Log;
            return GGPOErrorCode.GGPO_OK;
        }

        public GGPOErrorCode CloseSession() {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            // Unsubscribing before the session's own close means messages it logs while shutting
            // down are not forwarded to OnLog.
            session.OnLog -= Log;
            session.CloseSession();
            // Clearing the field afterwards is what lets StartSession or StartSpectatorSession
            // succeed again.
            session = null;
            return GGPOErrorCode.GGPO_OK;
        }

        public GGPOErrorCode GetNetworkStats(int phandle, out GGPONetworkStats stats) {
            // The out parameter is assigned before the null check so callers get a default struct
            // on failure; a running session fills it by ref.
            stats = default;
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.GetNetworkStats(ref stats, phandle);
        }

        public GGPOErrorCode SetDisconnectNotifyStart(int timeout) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.SetDisconnectNotifyStart(timeout);
        }

        public GGPOErrorCode SetDisconnectTimeout(int timeout) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.SetDisconnectTimeout(timeout);
        }

        public GGPOErrorCode SynchronizeInput(ulong[] inputs, out int disconnect_flags) {
            // Set to 0 first so the out value is defined even when no session exists.
            disconnect_flags = default;
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.SynchronizeInput(inputs, out disconnect_flags);
        }

        public GGPOErrorCode AddLocalInput(int local_player_handle, ulong inputs) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.AddLocalInput(local_player_handle, inputs);
        }

        public GGPOErrorCode AddRemoteInput(int local_player_handle, GameInput inputs) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.AddRemoteInput(local_player_handle, inputs);
        }

        public GGPOErrorCode Idle(int time) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            // Unlike the other forwarded calls, a session that does not override Idle answers
            // GGPO_OK here, because that is the GGPOSessionBase default.
            return session.Idle(time);
        }

        public GGPOErrorCode AddPlayer(GGPOPlayer player) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.AddPlayer(player);
        }

        public GGPOErrorCode DisconnectPlayer(int phandle) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.DisconnectPlayer(phandle);
        }

        public GGPOErrorCode SetFrameDelay(int phandle, int frame_delay) {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.SetFrameDelay(phandle, frame_delay);
        }

        public GGPOErrorCode AdvanceFrame() {
            if (session == null)
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION;
            return session.AdvanceFrame();
        }

        /// <summary>
        /// Returns null instead of an error code when no session is open, so callers must check for
        /// null.
        /// </summary>
        public Sync.SavedFrame GetLastConfirmedSaveFrame() {
            if (session == null)
                return null;
            return session.GetLastConfirmedSaveFrame();
        }

        public Sync.SavedFrame GetSaveFrame(int index) {
            if (session == null)
                return null;
            return session.GetSaveFrame(index);
        }

        /// <summary>
        /// Forwarding target for the session's OnLog; the null-conditional call drops messages when
        /// nothing listens to this component's event.
        /// </summary>
        private void Log(string s) {
            OnLog?.Invoke(s);
        }

        ////////////////////////////////////////////////
        // UTILITIES

        public static bool SUCCEEDED(GGPOErrorCode result) {
            // Only GGPO_OK counts as success; every other code, including
            // GGPO_ERRORCODE_PREDICTION_THRESHOLD, is treated as failure.
            return result == GGPOErrorCode.GGPO_OK;
        }

        public static string GetErrorCodeMessage(GGPOErrorCode result) {
            switch (result) {
            case GGPOErrorCode.GGPO_OK:                         return "ERROR_OK";
            case GGPOErrorCode.GGPO_ERRORCODE_GENERAL_FAILURE:  return "ERROR_GENERAL_FAILURE";
            case GGPOErrorCode.GGPO_ERRORCODE_INVALID_SESSION:  return "ERROR_INVALID_SESSION";
            case GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE:    return "ERROR_INVALID_PLAYER_HANDLE";
            case GGPOErrorCode.GGPO_ERRORCODE_PLAYER_OUT_OF_RANGE:  return "ERROR_PLAYER_OUT_OF_RANGE";
            // This one code maps to a status text rather than an ERROR_ name.
            case GGPOErrorCode.GGPO_ERRORCODE_PREDICTION_THRESHOLD: return "WAITING FOR INPUT";
            case GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED:      return "ERROR_UNSUPPORTED";
            case GGPOErrorCode.GGPO_ERRORCODE_NOT_SYNCHRONIZED: return "ERROR_NOT_SYNCHRONIZED";
            case GGPOErrorCode.GGPO_ERRORCODE_IN_ROLLBACK:      return "ERROR_IN_ROLLBACK";
            case GGPOErrorCode.GGPO_ERRORCODE_INPUT_DROPPED:    return "ERROR_INPUT_DROPPED";
            case GGPOErrorCode.GGPO_ERRORCODE_PLAYER_DISCONNECTED:  return "ERROR_PLAYER_DISCONNECTED";
            case GGPOErrorCode.GGPO_ERRORCODE_TOO_MANY_SPECTATORS:  return "ERROR_TOO_MANY_SPECTATORS";
            case GGPOErrorCode.GGPO_ERRORCODE_INVALID_REQUEST:  return "ERROR_INVALID_REQUEST";
            case GGPOErrorCode.GGPO_ERRORCODE_SPECTATOR_TIMEOUT:    return "ERROR_SPECTATOR_TIMEOUT";
            case GGPOErrorCode.GGPO_ERRORCODE_SPECTATOR_TIMEOUT_NOTIFY: return "ERROR_SPECTATOR_TIMEOUT_NOTIFY";
            }
            // Reached only for a value outside the listed cases, such as an integer cast to the
            // enum; it is logged to the Unity console and a fixed marker string is returned.
            UnityEngine.Debug.Log("INVALID_ERRORCODE: " + result);
            return "INVALID_ERRORCODE";
        }
    }
}

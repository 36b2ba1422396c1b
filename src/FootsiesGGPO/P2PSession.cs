using Footsies;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FootsiesGGPO
{
    /// <summary>
    /// Peer-to-peer rollback session. Local players' inputs go into Sync at once and out to every
    /// remote player; remote inputs arrive through UdpConnection; missing inputs are predicted and
    /// a wrong prediction is repaired by rollback. The host also feeds confirmed frames to
    /// spectators. A session with only local players (the rollback AI) runs without any peer and
    /// takes the second player's input late through AddRemoteInput.
    /// </summary>
    public class P2PSession : GGPOSessionBase
    {
        public class P2PConfig
        {
            public GGPOSessionCallbacks callbacks;
            public string gameName;
            public int numPlayers;
        }

        /// <summary>
        /// Frames the game may run ahead of the last confirmed frame. The rollback AI injects input
        /// 8 frames late, which keeps it 9 behind, so this must be at least 10.
        /// </summary>
        public const int MAX_PREDICTION_FRAMES = 10;
        const int MAX_SPECTATORS = 32;
        const int RECOMMENDATION_INTERVAL = 240;

        GGPOSessionCallbacks _callbacks;
        Sync _sync;
        int _num_players;
        bool _synchronizing;
        int _next_recommended_sleep;
        uint _disconnect_timeout;
        uint _disconnect_notify_start;

        // Per player number: whether it was added, whether it is local, and its endpoint (null
        // for local players).
        bool[] _player_added;
        bool[] _is_local;
        UdpConnection[] _endpoints;
        UdpConnectionStatus[] _local_connect_status;

        List<UdpConnection> _spectators = new();
        // Next confirmed frame each spectator gets, and whether it has dropped.
        List<int> _spectator_next_frame = new();
        List<bool> _spectator_disconnected = new();

        List<int> _pending_disconnects = new();

        Sync.SavedFrame _no_confirmed_frame = new Sync.SavedFrame();

        public P2PSession(P2PConfig config)
        {
            _callbacks = config.callbacks;
            // Input messages carry exactly UDP_MSG_MAX_PLAYERS (2) statuses, so that is also the
            // most players a session can have.
            _num_players = Math.Clamp(config.numPlayers, 1, UdpConnection.UDP_MSG_MAX_PLAYERS);
            _synchronizing = true;
            _next_recommended_sleep = 0;

            _local_connect_status = new UdpConnectionStatus[UdpConnection.UDP_MSG_MAX_PLAYERS];
            for (int i = 0; i < _local_connect_status.Length; i++)
            {
                _local_connect_status[i] = new UdpConnectionStatus();
            }
            _player_added = new bool[_num_players];
            _is_local = new bool[_num_players];
            _endpoints = new UdpConnection[_num_players];

            _sync = new Sync(_callbacks, _num_players, MAX_PREDICTION_FRAMES, _local_connect_status);

            _callbacks.beginGameCallback(config.gameName);
        }

        public override GGPOErrorCode AddPlayer(GGPOPlayer player)
        {
            if (player.type == GGPOPlayerType.GGPO_PLAYERTYPE_SPECTATOR)
            {
                return AddSpectator(player);
            }

            int handle = player.player_num;
            if (handle < 0 || handle >= _num_players)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_PLAYER_OUT_OF_RANGE;
            }
            if (_player_added[handle])
            {
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE;
            }

            _player_added[handle] = true;
            if (player.type == GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL)
            {
                _is_local[handle] = true;
            }
            else
            {
                UdpConnection endpoint = CreateEndpoint(handle, player.userId);
                _endpoints[handle] = endpoint;
                SetupConnectionEvent(endpoint);
                endpoint.Synchronize();
            }

            // Running is announced from the next poll, once the game has recorded every player.
            return GGPOErrorCode.GGPO_OK;
        }

        private GGPOErrorCode AddSpectator(GGPOPlayer player)
        {
            if (_spectators.Count >= MAX_SPECTATORS)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_TOO_MANY_SPECTATORS;
            }
            UdpConnection endpoint = CreateEndpoint(player.player_num, player.userId);
            int index = _spectators.Count;
            _spectators.Add(endpoint);
            _spectator_next_frame.Add(0);
            _spectator_disconnected.Add(false);
            SetupSpectatorEvent(endpoint, index);
            endpoint.Synchronize();
            return GGPOErrorCode.GGPO_OK;
        }

        private UdpConnection CreateEndpoint(int id, Epic.OnlineServices.ProductUserId userId)
        {
            UdpConnection endpoint = new UdpConnection();
            endpoint.OnLog += Log;
            // No socket of its own: UdpConnection sends through EOSManager.
            endpoint.Init(null, id, userId, _local_connect_status);
            // Timeouts set before the endpoint existed apply to it too.
            endpoint.SetDisconnectTimeout(_disconnect_timeout);
            endpoint.SetDisconnectNotifyStart(_disconnect_notify_start);
            return endpoint;
        }

        /// <summary>
        /// Input frames use the session's frame count plus the player's frame delay. For example,
        /// at frame 20 with a delay of 2 the input is queued and sent as frame 22.
        /// </summary>
        public override GGPOErrorCode AddLocalInput(int player, ulong input)
        {
            if (_sync.InRollback())
            {
                return GGPOErrorCode.GGPO_ERRORCODE_IN_ROLLBACK;
            }
            if (_synchronizing)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_NOT_SYNCHRONIZED;
            }
            if (!IsPlayer(player))
            {
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE;
            }

            GameInput gameInput = new GameInput(GameInput.NullFrame, input);
            if (!_sync.AddLocalInput(player, ref gameInput))
            {
                return GGPOErrorCode.GGPO_ERRORCODE_PREDICTION_THRESHOLD;
            }

            // -1 means the queue dropped it (the delay was lowered); nothing is sent then.
            if (gameInput.frame != GameInput.NullFrame)
            {
                _local_connect_status[player].last_frame = gameInput.frame;
                for (int i = 0; i < _num_players; i++)
                {
                    if (_endpoints[i] != null && !_local_connect_status[i].disconnected)
                    {
                        _endpoints[i].AddPendingInput(gameInput);
                        _endpoints[i].SendPendingInput();
                    }
                }
            }
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Feeds a player's input for a frame the caller chooses, as if it had come from the
        /// network. The rollback AI uses it on a local handle to deliver the CPU's input 8 frames
        /// late; a wrong prediction is then rolled back on the next Idle.
        /// </summary>
        public override GGPOErrorCode AddRemoteInput(int player, GameInput input)
        {
            if (_sync.InRollback())
            {
                return GGPOErrorCode.GGPO_ERRORCODE_IN_ROLLBACK;
            }
            if (!IsPlayer(player))
            {
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE;
            }
            if (_local_connect_status[player].disconnected)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_PLAYER_DISCONNECTED;
            }
            _sync.AddRemoteInput(player, ref input);
            if (input.frame != GameInput.NullFrame)
            {
                _local_connect_status[player].last_frame = input.frame;
            }
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Also answers during rollback, where the game's advance callback calls it for every
        /// frame simulated again.
        /// </summary>
        public override GGPOErrorCode SynchronizeInput(ulong[] inputs, out int disconnect_flags)
        {
            disconnect_flags = 0;
            if (_synchronizing)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_NOT_SYNCHRONIZED;
            }
            disconnect_flags = _sync.SynchronizeInputs(inputs);
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Called once the game has stepped: counts the frame and saves the state. Outside a
        /// rollback it then polls the network, which may itself roll back.
        /// </summary>
        public override GGPOErrorCode AdvanceFrame()
        {
            _sync.IncrementFrame();
            if (!_sync.InRollback())
            {
                DoPoll();
            }
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// The timeout is ignored; one poll runs per call.
        /// </summary>
        public override GGPOErrorCode Idle(int timeout)
        {
            if (!_sync.InRollback())
            {
                DoPoll();
            }
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Disconnecting a local player drops every remote player at the current frame; a remote
        /// player is dropped at the last frame received from it.
        /// </summary>
        public override GGPOErrorCode DisconnectPlayer(int handle)
        {
            if (!IsPlayer(handle))
            {
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE;
            }
            if (_local_connect_status[handle].disconnected)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_PLAYER_DISCONNECTED;
            }

            if (_endpoints[handle] == null)
            {
                int current_frame = _sync.GetFrameCount();
                for (int i = 0; i < _num_players; i++)
                {
                    if (_endpoints[i] != null)
                    {
                        DisconnectPlayerQueue(i, current_frame);
                    }
                }
            }
            else
            {
                DisconnectPlayerQueue(handle, _local_connect_status[handle].last_frame);
            }
            return GGPOErrorCode.GGPO_OK;
        }

        public override GGPOErrorCode GetNetworkStats(ref GGPONetworkStats stats, int handle)
        {
            if (handle >= 0 && handle < _num_players && _endpoints[handle] != null)
            {
                stats = _endpoints[handle].GetNetworkStats();
                return GGPOErrorCode.GGPO_OK;
            }
            for (int i = 0; i < _spectators.Count; i++)
            {
                if (_spectators[i].connection_id == handle)
                {
                    stats = _spectators[i].GetNetworkStats();
                    return GGPOErrorCode.GGPO_OK;
                }
            }
            return GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE;
        }

        public override GGPOErrorCode SetFrameDelay(int player, int delay)
        {
            if (!IsPlayer(player))
            {
                return GGPOErrorCode.GGPO_ERRORCODE_INVALID_PLAYER_HANDLE;
            }
            _sync.SetFrameDelay(player, delay);
            return GGPOErrorCode.GGPO_OK;
        }

        public override GGPOErrorCode SetDisconnectTimeout(int timeout)
        {
            _disconnect_timeout = (uint)Math.Max(timeout, 0);
            ForEachEndpoint(endpoint => endpoint.SetDisconnectTimeout(_disconnect_timeout));
            return GGPOErrorCode.GGPO_OK;
        }

        public override GGPOErrorCode SetDisconnectNotifyStart(int timeout)
        {
            _disconnect_notify_start = (uint)Math.Max(timeout, 0);
            ForEachEndpoint(endpoint => endpoint.SetDisconnectNotifyStart(_disconnect_notify_start));
            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Quiet close: the peer notices through its own disconnect timeout.
        /// </summary>
        public override void CloseSession()
        {
            ForEachEndpoint(endpoint => endpoint.CloseConnection());
            for (int i = 0; i < _endpoints.Length; i++)
            {
                _endpoints[i] = null;
            }
            lock (_spectators)
            {
                _spectators.Clear();
                _spectator_next_frame.Clear();
                _spectator_disconnected.Clear();
            }
        }

        public override Sync.SavedFrame GetLastConfirmedSaveFrame()
        {
            return _sync.GetLastConfirmedSaveFrame();
        }

        public override Sync.SavedFrame GetSaveFrame(int index)
        {
            return _sync.GetSaveFrame(index);
        }

        ////////////////////////////////////////////////

        private bool IsPlayer(int handle)
        {
            return handle >= 0 && handle < _num_players && _player_added[handle];
        }

        private bool HasEndpoints()
        {
            for (int i = 0; i < _endpoints.Length; i++)
            {
                if (_endpoints[i] != null)
                {
                    return true;
                }
            }
            return _spectators.Count > 0;
        }

        private void ForEachEndpoint(Action<UdpConnection> action)
        {
            for (int i = 0; i < _endpoints.Length; i++)
            {
                if (_endpoints[i] != null)
                {
                    action(_endpoints[i]);
                }
            }
            lock (_spectators)
            {
                for (int i = 0; i < _spectators.Count; i++)
                {
                    action(_spectators[i]);
                }
            }
        }

        /// <summary>
        /// One network step: read packets, run endpoint timers, then (once running) roll back
        /// wrong predictions, confirm frames, feed spectators and pass on a time-sync advice.
        /// </summary>
        private void DoPoll()
        {
            // A session of local players only (the rollback AI) has no peer and leaves the
            // transport alone.
            if (HasEndpoints())
            {
                ReadP2PPacket();
            }

            Sync.SavedFrame confirmed = _sync.GetLastConfirmedSaveFrame() ?? _no_confirmed_frame;
            for (int i = 0; i < _num_players; i++)
            {
                if (_endpoints[i] != null)
                {
                    _endpoints[i].Update(confirmed);
                }
            }
            lock (_spectators)
            {
                for (int i = 0; i < _spectators.Count; i++)
                {
                    if (!_spectator_disconnected[i])
                    {
                        _spectators[i].Update(confirmed);
                    }
                }
            }

            ProcessPendingDisconnects();
            CheckInitialSync();
            if (_synchronizing)
            {
                return;
            }

            int rollback_frames = _sync.CheckSimulation();
            if (rollback_frames > 0)
            {
                Log($"P2PSession: rolled back {rollback_frames} frames");
            }

            int current_frame = _sync.GetFrameCount();
            for (int i = 0; i < _num_players; i++)
            {
                if (_endpoints[i] != null)
                {
                    // The stat keeps the size of the latest rollback.
                    if (rollback_frames > 0)
                    {
                        _endpoints[i].SetRollbackFramesStat(rollback_frames);
                    }
                    _endpoints[i].SetLocalFrameNumber(current_frame);
                }
            }

            int min_confirmed = PollPlayers();
            if (min_confirmed >= 0)
            {
                SendToSpectators(min_confirmed);
                _sync.SetLastConfirmedFrame(min_confirmed);
            }

            if (current_frame > _next_recommended_sleep)
            {
                int interval = 0;
                for (int i = 0; i < _num_players; i++)
                {
                    if (_endpoints[i] != null)
                    {
                        interval = Math.Max(interval, _endpoints[i].RecommendFrameDelay());
                    }
                }
                if (interval > 0)
                {
                    _callbacks.onEventTimesyncCallback?.Invoke(interval);
                    _next_recommended_sleep = current_frame + RECOMMENDATION_INTERVAL;
                }
            }
        }

        /// <summary>
        /// The newest frame every connected player's input is known for, or -1 if some player has
        /// sent none yet. A peer that reports its own player as disconnected is dropped here.
        /// </summary>
        private int PollPlayers()
        {
            int min_confirmed = int.MaxValue;
            for (int i = 0; i < _num_players; i++)
            {
                bool queue_connected = true;
                if (_endpoints[i] != null && _endpoints[i].isRunning && i < UdpConnection.UDP_MSG_MAX_PLAYERS)
                {
                    queue_connected = _endpoints[i].GetPeerConnectStatus(i, out _);
                }
                if (!_local_connect_status[i].disconnected)
                {
                    min_confirmed = Math.Min(min_confirmed, _local_connect_status[i].last_frame);
                }
                if (!queue_connected && !_local_connect_status[i].disconnected)
                {
                    DisconnectPlayerQueue(i, min_confirmed);
                }
            }
            return min_confirmed == int.MaxValue ? -1 : min_confirmed;
        }

        /// <summary>
        /// Each running spectator gets every confirmed frame from 0 on, packed as one input
        /// (player 1 in the bits above the low 8, player 2 in the low 8). For example, inputs 3
        /// and 5 go out as 0x0305.
        /// </summary>
        private void SendToSpectators(int min_confirmed)
        {
            lock (_spectators)
            {
                ulong[] values = new ulong[_num_players];
                for (int s = 0; s < _spectators.Count; s++)
                {
                    UdpConnection spectator = _spectators[s];
                    if (_spectator_disconnected[s] || !spectator.isRunning)
                    {
                        continue;
                    }
                    int frame = _spectator_next_frame[s];
                    bool added = false;
                    while (frame <= min_confirmed)
                    {
                        if (!_sync.GetConfirmedInputs(values, frame, out _))
                        {
                            break;
                        }
                        ulong packed = ((values[0] & 0xff) << 8) | (_num_players > 1 ? (values[1] & 0xff) : 0);
                        spectator.AddPendingInput(new GameInput(frame, packed));
                        frame++;
                        added = true;
                    }
                    _spectator_next_frame[s] = frame;
                    if (added)
                    {
                        spectator.SendPendingInput();
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the synchronizing state once every player is added and every remote player's
        /// endpoint is running or disconnected; the game is told once.
        /// </summary>
        private void CheckInitialSync()
        {
            if (!_synchronizing)
            {
                return;
            }
            for (int i = 0; i < _num_players; i++)
            {
                if (!_player_added[i])
                {
                    return;
                }
                if (_endpoints[i] != null && !_endpoints[i].isRunning && !_local_connect_status[i].disconnected)
                {
                    return;
                }
            }
            _synchronizing = false;
            _callbacks.onEventRunningCallback?.Invoke();
        }

        /// <summary>
        /// Marks the player disconnected from syncto on: later frames give it no input. If the
        /// game already ran past syncto, those frames are simulated again. Repeats are ignored.
        /// </summary>
        private void DisconnectPlayerQueue(int queue, int syncto)
        {
            if (_local_connect_status[queue].disconnected)
            {
                return;
            }
            int framecount = _sync.GetFrameCount();
            if (_endpoints[queue] != null)
            {
                _endpoints[queue].SendDisconnectMsg();
            }
            _local_connect_status[queue].disconnected = true;
            _local_connect_status[queue].last_frame = syncto;

            if (!_synchronizing && syncto < framecount)
            {
                _sync.AdjustSimulation(Math.Max(syncto, 0));
            }

            _callbacks.onEventDisconnectedFromPeerCallback?.Invoke(queue);
            CheckInitialSync();
        }

        private void ProcessPendingDisconnects()
        {
            while (_pending_disconnects.Count > 0)
            {
                int queue = _pending_disconnects[0];
                _pending_disconnects.RemoveAt(0);
                DisconnectPlayerQueue(queue, _local_connect_status[queue].last_frame);
            }
        }

        private void SetupConnectionEvent(UdpConnection connection)
        {
            int handle = connection.connection_id;

            connection.OnConnected += () => { _callbacks.onEventConnectedToPeerCallback?.Invoke(handle); };

            // The event supplies (total, count), but the callback takes (handle, count, total).
            connection.OnSynchronizing += (total, count) => { _callbacks.onEventSynchronizingWithPeerCallback?.Invoke(handle, count, total); };

            connection.OnSynchronized += () => { _callbacks.onEventSynchronizedWithPeerCallback?.Invoke(handle); CheckInitialSync(); };

            connection.OnNetworkInterrupted += (disconnect_timeout) => { _callbacks.onEventConnectionInterruptedCallback?.Invoke(handle, (int)disconnect_timeout); };

            connection.OnNetworkResumed += () => { _callbacks.onEventConnectionResumedCallback?.Invoke(handle); };

            // Raised inside Update or OnMsg, and again after the shutdown timer, so the drop is
            // queued once and done after the read loop.
            connection.OnDisconnected += () =>
            {
                if (!_local_connect_status[handle].disconnected && !_pending_disconnects.Contains(handle))
                {
                    _pending_disconnects.Add(handle);
                }
            };

            // Frames arrive in order, each one after the last; rollback waits for the poll.
            connection.OnInput += (newInputList) =>
            {
                if (_local_connect_status[handle].disconnected)
                {
                    return;
                }
                for (int i = 0; i < newInputList.Count; i++)
                {
                    GameInput input = newInputList[i];
                    _sync.AddRemoteInput(handle, ref input);
                    if (input.frame != GameInput.NullFrame)
                    {
                        _local_connect_status[handle].last_frame = input.frame;
                    }
                }
            };
        }

        private void SetupSpectatorEvent(UdpConnection connection, int index)
        {
            // Spectators send no inputs; the handler only has to exist.
            connection.OnInput += (newInputList) => { };

            connection.OnDisconnected += () =>
            {
                lock (_spectators)
                {
                    if (index < _spectator_disconnected.Count && !_spectator_disconnected[index])
                    {
                        _spectator_disconnected[index] = true;
                        Log($"P2PSession: spectator {connection.connection_id} disconnected");
                    }
                }
            };
        }

        /// <summary>
        /// Drains every pending packet and hands each to the endpoint of its sender, players
        /// first. An unknown type or any exception stops reading for this call.
        /// </summary>
        private void ReadP2PPacket()
        {
            while (true)
            {
                try
                {
                    EOSManager.P2PPacket p2pPacket = EOSManager.Instance.ReadP2PPacket();
                    if (p2pPacket == null)
                    {
                        break;
                    }

                    BinaryReader reader = new(new MemoryStream(p2pPacket.Data));
                    UdpConnection.MessageType messageType = (UdpConnection.MessageType)reader.ReadByte();
                    UdpMessageBase udpMessageObject = CreateUdpMessageObject(messageType);
                    if (udpMessageObject == null)
                    {
                        Log("P2PSession: OnMsg cannot resolve message type");
                        break;
                    }
                    udpMessageObject.Deserialize(reader);

                    UdpConnection target = FindEndpoint(p2pPacket.UserId, udpMessageObject);
                    if (target != null)
                    {
                        target.OnMsg(udpMessageObject);
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.StackTrace);
                    break;
                }
            }
        }

        private UdpConnection FindEndpoint(Epic.OnlineServices.ProductUserId fromId, UdpMessageBase msg)
        {
            for (int i = 0; i < _num_players; i++)
            {
                if (_endpoints[i] != null && _endpoints[i].HandlesMsg(fromId, msg))
                {
                    return _endpoints[i];
                }
            }
            lock (_spectators)
            {
                for (int i = 0; i < _spectators.Count; i++)
                {
                    if (!_spectator_disconnected[i] && _spectators[i].HandlesMsg(fromId, msg))
                    {
                        return _spectators[i];
                    }
                }
            }
            return null;
        }
    }
}

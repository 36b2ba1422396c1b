/*
 * Lets a spectator receive a host's inputs over Epic Online Services P2P packets and hand them to
 * the game one frame at a time. The constructor wires the host connection's events and starts
 * synchronizing. Idle drains pending packets into that connection, whose OnInput event queues
 * inputs under a lock. SynchronizeInput then takes them off that queue in strict frame order. The
 * _synchronizing flag, cleared only by the OnSynchronized event, gates both Idle's frame logic and
 * SynchronizeInput.
 */
using Epic.OnlineServices;
using Footsies;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace FootsiesGGPO
{
    public class SpectatorSession : GGPOSessionBase
    {
        public class SpectatorConfig
        {
            public GGPOSessionCallbacks callbacks;
            public string gameName;
            public int localPort;
            public int numPlayers;
            public string hostIP;
            public int hostPort;
            public ProductUserId hostId;
        }

        UdpClient _udp;
        UdpConnection _host;
        Thread udpThread;
        GGPOSessionCallbacks _callbacks;
        bool _synchronizing;
        int _input_size;
        int _num_players;
        int _last_sync_input_frame; // frame of last input delivered
        int _last_acked_frame; // last frame we acked
        /// <summary>
        /// Newest input handed over by the connection; its frame drives catch-up and acking in Idle
        /// and the timeout checks in SynchronizeInput.
        /// </summary>
        GameInput _last_received_input;
        /// <summary>
        /// Connection time at which that input arrived, compared against GetTime() to detect a
        /// stalled host.
        /// </summary>
        uint _last_recv_time;

        /// <summary>
        /// Inputs received but not yet consumed; the OnInput handler and SynchronizeInput both
        /// touch it only while holding a lock on the list itself.
        /// </summary>
        List<GameInput> _new_inputs = new();
        private const int SPECTATOR_FRAME_BUFFER_SIZE = 60 * 20; // 20 seconds at 60 fps

        public SpectatorSession(SpectatorConfig spectatorConfig)
        {
            _num_players = spectatorConfig.numPlayers;
            _last_sync_input_frame = GameInput.NullFrame;
            _last_acked_frame = GameInput.NullFrame;
            _callbacks = spectatorConfig.callbacks;

            _synchronizing = true;
            _host = new UdpConnection();
            _host.OnLog += Log;
            _host.Init(_udp, 0, spectatorConfig.hostId, null);

            // These handlers are what clear _synchronizing once the host connection reports it is
            // synchronized.
            SetupConnectionEvent(_host);

            _host.Synchronize();

            // The game is begun right away; until synchronization finishes, SynchronizeInput keeps
            // returning NOT_SYNCHRONIZED.
            _callbacks.beginGameCallback(spectatorConfig.gameName);
        }

        public override void CloseSession()
        {
            _host.CloseConnection();
            if (udpThread != null)
            {
                udpThread.Abort();
            }
        }

        public override GGPOErrorCode Idle(int timeout)
        {
            ReadP2PPacket();
            if (!_synchronizing)
            {
                // Catch-up: run two extra frames when the newest received frame is more than 180
                // past the last consumed one, one extra when more than 90. E.g. last consumed 100
                // and received 250 gives a gap of 150, so one extra advance.
                if (_last_received_input.frame > _last_sync_input_frame + 180)
                {
                    _callbacks.advanceFrameCallback(0);
                    _callbacks.advanceFrameCallback(0);
                }
                else if (_last_received_input.frame > _last_sync_input_frame + 90)
                {
                    _callbacks.advanceFrameCallback(0);
                }

                // At most one ack per call, and only when a newer frame than the last acked one
                // has arrived.
                if (_last_acked_frame < _last_received_input.frame)
                {
                    _host.SendInputAck();
                    _last_acked_frame = _last_received_input.frame;
                }
            }

            return GGPOErrorCode.GGPO_OK;
        }

        /// <summary>
        /// Each OK result consumes exactly one queued frame and fills sync_inputs[0] and
        /// sync_inputs[1], so the array needs at least two slots.
        /// </summary>
        public override GGPOErrorCode SynchronizeInput(ulong[] sync_inputs, out int disconnect_flags)
        {
            disconnect_flags = 0;
            if (_synchronizing)
            {
                return GGPOErrorCode.GGPO_ERRORCODE_NOT_SYNCHRONIZED;
            }

            lock (_new_inputs)
            {
                // With an empty queue, if no input past frame 0 has arrived yet,
                // PREDICTION_THRESHOLD tells the caller to wait; otherwise the time since the last
                // arrival picks the result.
                if (_new_inputs.Count == 0)
                {
                    uint current_timestamp = _host.GetTime();
                    if (_last_received_input.frame > 0)
                    {
                        // In GetTime() units, a gap over 7000 gives TIMEOUT and a gap over 1000
                        // gives TIMEOUT_NOTIFY; e.g. a gap of 3000 yields the notify code.
                        if (_last_recv_time + 7000 < current_timestamp)
                        {
                            return GGPOErrorCode.GGPO_ERRORCODE_SPECTATOR_TIMEOUT;
                        }
                        else if (_last_recv_time + 1000 < current_timestamp)
                        {
                            return GGPOErrorCode.GGPO_ERRORCODE_SPECTATOR_TIMEOUT_NOTIFY;
                        }
                    }

                    return GGPOErrorCode.GGPO_ERRORCODE_PREDICTION_THRESHOLD;
                }

                GameInput input = _new_inputs[0];
                // A head input that is not the next frame stays queued, so every later call
                // returns INPUT_DROPPED until the gap is resolved.
                if (input.frame != (_last_sync_input_frame + 1))
                {
                    return GGPOErrorCode.GGPO_ERRORCODE_INPUT_DROPPED;
                }

                _new_inputs.RemoveAt(0);

                // Bits above the low 8 go to player 0 and the low 8 bits to player 1; e.g. 0x0305
                // splits into 0x03 and 0x05.
                sync_inputs[0] = input.input >> 8;
                sync_inputs[1] = (input.input - (sync_inputs[0] << 8));
                _last_sync_input_frame = input.frame;

                return GGPOErrorCode.GGPO_OK;
            }
        }

        /// <summary>
        /// Frame advance and the two timeout setters below are no-ops that only report success.
        /// </summary>
        public override GGPOErrorCode AdvanceFrame()
        {
            return GGPOErrorCode.GGPO_OK;
        }

        public override GGPOErrorCode SetDisconnectTimeout(int timeout)
        {
            return GGPOErrorCode.GGPO_OK;
        }

        public override GGPOErrorCode SetDisconnectNotifyStart(int timeout)
        {
            return GGPOErrorCode.GGPO_OK;
        }

        private void SetupConnectionEvent(UdpConnection connection)
        {
            // This one captured handle is passed to every peer callback.
            int handle = connection.connection_id;

            connection.OnConnected += () => { _callbacks.onEventConnectedToPeerCallback?.Invoke(handle); };

            // The event supplies (total, count), but the callback takes count before total.
            connection.OnSynchronizing += (total, count) => { _callbacks.onEventSynchronizingWithPeerCallback?.Invoke(handle, count, total); };

            // This is the only place _synchronizing becomes false, which unlocks Idle's frame
            // logic and SynchronizeInput.
            connection.OnSynchronized += () => { _callbacks.onEventSynchronizedWithPeerCallback?.Invoke(handle); _synchronizing = false; };

            connection.OnNetworkInterrupted += (disconnect_timeout) => { _callbacks.onEventConnectionInterruptedCallback?.Invoke(handle, (int)disconnect_timeout); };

            connection.OnNetworkResumed += () => { _callbacks.onEventConnectionResumedCallback?.Invoke(handle); };

            connection.OnDisconnected += () => { _callbacks.onEventDisconnectedFromPeerCallback?.Invoke(handle); };

            // For each input it passes the frame to the connection, queues the input, records it
            // as newest along with its arrival time, and fires the running callback.
            connection.OnInput += (newInputList) =>
            {
                lock (_new_inputs)
                {
                    for (int i = 0; i < newInputList.Count; i++)
                    {
                        _host.SetLocalFrameNumber(newInputList[i].frame);
                        _new_inputs.Add(newInputList[i]);

                        _last_received_input = newInputList[i];
                        _last_recv_time = _host.GetTime();

                        _callbacks.onEventRunningCallback?.Invoke();
                    }
                }
            };
        }

        /// <summary>
        /// Reads packets until none is left, the message type is unknown, or an exception occurs;
        /// anything still pending is read on the next Idle call. Each packet's first byte selects
        /// the message class, and the rest is deserialized into it.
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
                        Log("SpectatorSession: OnMsg cannot resolve message type");
                        break;
                    }

                    udpMessageObject.Deserialize(reader);

                    // The sender id decides whether this message is handed to the host connection.
                    if (_host.HandlesMsg(p2pPacket.UserId, udpMessageObject))
                    {
                        _host.OnMsg(udpMessageObject);
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.StackTrace);
                    break;
                }
            }
        }
    }
}

/*
 * Runs one peer link as a state machine: Synchronize enters Syncing, a sync reply, an is_sync
 * request or an input message moves it to Running, and Disconnect moves it to Disconnected. The
 * owner calls Update for retries, resends, pings, keep-alives and timeout events, and hands
 * received messages to OnMsg for dispatch by type. AddPendingInput queues inputs, which are resent
 * in batches until the peer's ack frame passes them; received batches are cut to gap-free new
 * frames and raised through OnInput. SendMsg stamps and serializes every outgoing message and
 * sends it through EOSManager to the user ID given to Init. Times are GetTime milliseconds since
 * its first call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace FootsiesGGPO
{
    public class UdpConnection
    {
        public event Action OnConnected;
        public event Action<int, int> OnSynchronizing;
        public event Action OnSynchronized;
        public event Action<List<GameInput>> OnInput;
        public event Action OnDisconnected;
        /// <summary>
        /// The argument is the milliseconds left before the disconnect timeout, computed in Update
        /// as timeout minus notify start.
        /// </summary>
        public event Action<uint> OnNetworkInterrupted;
        public event Action OnNetworkResumed;
        public event Action<string> OnLog;

        public class Event
        {
            public enum Type
            {
                Unknown = -1,
                Connected,
                Synchronizing,
                Synchronzied,
                Input,
                Disconnected,
                NetworkInterrupted,
                NetworkResumed
            }

            // Some shared variable placeholders
            public GameInput input;                             /* Synchronized Input */

            // Possible shared variables
            public int total;
            public int count;
            public int disconnect_timeout;

            public Type type = Type.Unknown;
            public Event(Type t)
            {
                type = t;
            }
        }

        public int connection_id { get { return _id; } }
        /// <summary>
        /// _id starts at -1, so until Init assigns another id, Update, AddPendingInput, Synchronize
        /// and both HandlesMsg overloads return early.
        /// </summary>
        public bool isInitialized { get { return _id != -1; } }
        public bool isRunning { get { return _current_state == State.Running; } }

        private class MessageEntry
        {
            int queue_time;
            IPEndPoint dest_addr;
            MessageEntry() { }
        }

        private int _id = -1;
        public enum MessageType
        {
            Invalid = 0,
            SyncRequest,
            SyncReply,
            Input,
            QualityReport,
            QualityReply,
            KeepAlive,
            InputAck
        }

        private UdpClient _udp;
        /// <summary>
        /// Starts as Any:0 and is read only by the IPEndPoint overload of HandlesMsg.
        /// </summary>
        private IPEndPoint _peer_addr;
        private Thread _udp_receive_thread;
        private uint _magic_number;
        /// <summary>
        /// Copied from the peer's magic on sync replies and on the message that finishes syncing.
        /// </summary>
        private uint _remote_magic_number;
        private bool _connected;
        private int _send_latency;
        private int _oop_percent;
        private MessageEntry _oo_packet;


        List<MessageEntry> _send_queue;
        private int _local_frame_behind;
        private int _remote_frame_behind;

        bool _disconnect_event_sent;
        /// <summary>
        /// Milliseconds of silence since _last_recv_time before OnDisconnected fires in Running;
        /// zero turns that check off, and zero in _disconnect_notify_start turns off the interrupt
        /// notice.
        /// </summary>
        uint _disconnect_timeout;
        uint _disconnect_notify_start;
        /// <summary>
        /// Set once OnNetworkInterrupted fires; OnMsg clears it and raises OnNetworkResumed when a
        /// handled message arrives.
        /// </summary>
        bool _disconnect_notify_sent;

        /// <summary>
        /// Post-incremented by every SendMsg, so each outgoing message gets a distinct number until
        /// the uint wraps.
        /// </summary>
        uint _next_send_seq;
        uint _next_recv_seq;

        int _stat_rollback_frames; // Number of frames predicted/rollbacked
        private int _round_trip_time;

        int _packets_sent;
        int _bytes_sent;
        int _kbps_sent;
        uint _stats_start_time;

        /// <summary>
        /// Zero until the first GetTime call records the current ticks; all millisecond times are
        /// offsets from it.
        /// </summary>
        long _base_ticks_time;
        TimeSync _timesync = new TimeSync();

        /// <summary>
        /// Array passed to Init and kept by reference; each input message sends this same array as
        /// its peer_connect_status.
        /// </summary>
        UdpConnectionStatus[] _local_connect_status;
        /// <summary>
        /// One entry per player slot, merged from peer input messages: disconnected flags only ever
        /// turn on and last_frame only grows.
        /// </summary>
        UdpConnectionStatus[] _peer_connect_status;

        public enum State
        {
            Syncing,
            Synchronzied,
            Running,
            Disconnected
        }
        private State _current_state;
        /// <summary>
        /// Refreshed from the saved frame on every initialized Update and sent with each input
        /// message.
        /// </summary>
        public int my_last_confirm_frame = -1;
        public int remote_last_confirm_frame = -1;
        public int my_last_confirm_checksum;
        public int remote_last_confirm_checksum;

        private Epic.OnlineServices.ProductUserId _userId;

        /// <summary>
        /// Millisecond timestamps from GetTime; Update treats zero in the report, stats and
        /// input-send fields as never done, so those fire on the first Running Update.
        /// </summary>
        public struct StateSync
        {
            public uint roundtrips_remaining;
            public uint random;
            public uint last_sync_req_time;
            public uint last_quality_report_time;
            public uint last_network_stats_interval;
            public uint last_input_packet_recv_time;
        }
        private StateSync _state;

        /*
         * Network Data
         */
        GameInput _last_received_input;
        GameInput _last_sent_input;
        GameInput _last_acked_input;
        int _last_acked_frame;
        uint _last_send_time;
        uint _last_recv_time;
        uint _shutdown_timeout;
        /// <summary>
        /// Queued inputs in the order added; the front is dropped once its frame is below the
        /// peer's ack frame, and up to 300 from the front go into each input message.
        /// </summary>
        private List<GameInput> _pending_output = new List<GameInput>();
        private System.Random _random = new System.Random();


        const int MAX_COMPRESSED_BITS = 4096;
        public const int UDP_MSG_MAX_PLAYERS = 2;
        const int UDP_HEADER_SIZE = 28;     // Size of IP + UDP headers
        const int NUM_SYNC_PACKETS = 5;
        /// <summary>
        /// Sync retries wait 800 ms while roundtrips_remaining still equals NUM_SYNC_PACKETS and
        /// 1500 ms otherwise.
        /// </summary>
        const int SYNC_RETRY_INTERVAL = 1500;
        const int SYNC_FIRST_RETRY_INTERVAL = 800;
        const int RUNNING_RETRY_INTERVAL = 200;
        const int KEEP_ALIVE_INTERVAL = 200;
        const int QUALITY_REPORT_INTERVAL = 1000;
        const int NETWORK_STATS_INTERVAL = 1000;
        const int UDP_SHUTDOWN_TIMER = 3000;
        const int MAX_SEQ_DISTANCE = 32768;

        public UdpConnection() {
            _local_frame_behind = 0;
            _remote_frame_behind = 0;
            _id = -1;
            _magic_number = 0;
            _remote_magic_number = 0;
            _packets_sent = 0;
            _bytes_sent = 0;
            _stats_start_time = 0;
            _last_send_time = 0;
            _shutdown_timeout = 0;
            _disconnect_timeout = 0;
            _disconnect_notify_start = 0;
            _disconnect_notify_sent = false;
            _disconnect_event_sent = false;
            _connected = false;
            _next_send_seq = 0;
            _next_recv_seq = 0;
            // FinishSync resets the received frame to NullFrame, and OnInputMessage rebases any
            // negative received frame on the next packet's start frame.
            _last_sent_input = new GameInput(GameInput.NullFrame, 0);
            _last_received_input = new GameInput(GameInput.NullFrame, 0);
            _last_acked_input = new GameInput(GameInput.NullFrame, 0);
            _state = new StateSync();
            // Each slot gets an object up front because OnInputMessage only updates fields of
            // existing entries.
            _peer_connect_status = new UdpConnectionStatus[UDP_MSG_MAX_PLAYERS];
            for (int i = 0; i < _peer_connect_status.Length; i++)
            {
                _peer_connect_status[i] = new UdpConnectionStatus();
            }
            _peer_addr = new IPEndPoint(IPAddress.Any, 0);
            _send_latency = 0;
            _oop_percent = 0;
        }

        /// <summary>
        /// Must precede other calls: an id other than -1 enables the guarded methods, and userId is
        /// where SendMsg directs every packet.
        /// </summary>
        public void Init(UdpClient udp, int id, Epic.OnlineServices.ProductUserId userId, UdpConnectionStatus[] status)
        {
            _udp = udp;
            _id = id;
            _userId = userId;

            _local_connect_status = status;
        }

        public void CloseConnection()
        {
        }

        /// <summary>
        /// Trims first, then queues: with pending frames 10, 11 and 12 and ack frame 12, frames 10
        /// and 11 go, _last_acked_input becomes the 11 entry and 12 stays. Outside Running the
        /// input is dropped and TimeSync does not advance.
        /// </summary>
        public void AddPendingInput(GameInput input)
        {
            if (!isInitialized)
                return;

            /*
             * Remove confirmed inputs
             */
            while (_pending_output.Count > 0 && _pending_output[0].frame < _last_acked_frame)
            {
                _last_acked_input = _pending_output[0];
                _pending_output.RemoveAt(0);
            }
            if (_current_state == State.Running)
            {
                _timesync.AdvanceFrame(input, _local_frame_behind, _remote_frame_behind);
                _pending_output.Add(input);
            }
        }

        /// <summary>
        /// With nothing queued it returns before sending anything. Otherwise it copies at most 300
        /// inputs from the front without removing them; only start_frame is sent, so the receiver
        /// numbers them consecutively. Example: 450 queued from frame 100 sends frames 100 to 399.
        /// </summary>
        public void SendPendingInput()
        {
            UdpInputMessage msg = new UdpInputMessage();
            if (_pending_output.Count <= 0)
            {
                msg.start_frame = 0;
                msg.input_size = 0;
                return;
            }
            else
            {
                msg.start_frame = (uint)_pending_output[0].frame;
                int numFrames = _pending_output.Count;
                msg.input_size = (uint)Mathf.Min(numFrames, 300);

                msg.inputs = new ulong[msg.input_size];
                for (int i = 0; i < msg.input_size; i++)
                {
                    msg.inputs[i] = _pending_output[i].input;
                    _last_sent_input = _pending_output[i];
                }
            }
            msg.last_confirm_frame = my_last_confirm_frame;
            msg.last_confirm_checksum = my_last_confirm_checksum;
            msg.frame_behind = _local_frame_behind;
            // Tells the peer the newest gap-free frame received here so it can trim its own queue
            // in AddPendingInput.
            msg.ack_frame = _last_received_input.frame;
            // True after Disconnect; the receiving OnInputMessage then raises OnDisconnected
            // instead of merging status.
            msg.disconnect_requested = _current_state == State.Disconnected;
            msg.peer_connect_status = _local_connect_status;
            SendMsg(msg);
        }

        public void SendInputAck()
        {
            UdpInputAckMessage msg = new UdpInputAckMessage();
            msg.ack_frame = _last_received_input.frame;
            SendMsg(msg);
        }

        /// <summary>
        /// Call every tick: records the confirmed frame, then runs the timers for the current
        /// state; Synchronzied does nothing.
        /// </summary>
        public void Update(Sync.SavedFrame lastConfirmSave)
        {
            if (!isInitialized)
                return;

            uint now = GetTime();
            my_last_confirm_frame = lastConfirmSave.frame;
            my_last_confirm_checksum = lastConfirmSave.checksum;
            switch (_current_state)
            {
                case State.Syncing:
                    int next_interval = (_state.roundtrips_remaining == NUM_SYNC_PACKETS) ? SYNC_FIRST_RETRY_INTERVAL : SYNC_RETRY_INTERVAL;
                    if (_state.last_sync_req_time + next_interval < now)
                    {
                        SendSyncRequest();
                    }
                    break;
                case State.Running:
                    // Send the input messages if we haven't for 200 ms.
                    if (_state.last_input_packet_recv_time == 0 || _state.last_input_packet_recv_time + RUNNING_RETRY_INTERVAL < now)
                    {
                        SendPendingInput();
                        _state.last_input_packet_recv_time = now;
                    }
                    if (_state.last_quality_report_time == 0 || _state.last_quality_report_time + QUALITY_REPORT_INTERVAL < now)
                    {
                        UdpQualityReportMessage msg = new UdpQualityReportMessage();
                        // Carries this side's GetTime; the peer echoes it as pong and
                        // OnQualityReply subtracts it from the current time.
                        msg.ping = GetTime();
                        SendMsg(msg);
                        _state.last_quality_report_time = now;
                    }
                    if (_state.last_network_stats_interval == 0 || _state.last_network_stats_interval + NETWORK_STATS_INTERVAL < now)
                    {
                        UpdateNetworkStats();
                        _state.last_network_stats_interval = now;
                    }
                    // SendMsg updates _last_send_time for every message, so a keep-alive goes out
                    // only after 200 ms with no outgoing traffic of any kind.
                    if (_last_send_time != 0 && _last_send_time + KEEP_ALIVE_INTERVAL < now)
                    {
                        UdpKeepAliveMessage msg = new UdpKeepAliveMessage();
                        SendMsg(msg);
                    }
                    // Example: notify start 1000 and timeout 5000 raise OnNetworkInterrupted(4000)
                    // once after 1 s without a handled message and OnDisconnected once after 5 s;
                    // _last_recv_time stays zero until a message is handled.
                    if (_disconnect_timeout != 0 && _disconnect_notify_start != 0 &&
                        !_disconnect_notify_sent && (_last_recv_time + _disconnect_notify_start < now))
                    {
                        uint timeout = _disconnect_timeout - _disconnect_notify_start;
                        OnNetworkInterrupted?.Invoke(timeout);
                        _disconnect_notify_sent = true;
                    }
                    if (_disconnect_timeout != 0 && (_last_recv_time + _disconnect_timeout < now) && !_disconnect_event_sent)
                    {
                        OnDisconnected?.Invoke();
                        _disconnect_event_sent = true;
                    }
                    break;

                case State.Disconnected:
                    // Disconnect sets _shutdown_timeout to 3000 ms past its call; zero means the
                    // shutdown is done.
                    if (_shutdown_timeout != 0 && _shutdown_timeout < now)
                    {
                        // Zeroing _shutdown_timeout makes this branch fire only once per
                        // Disconnect call.
                        _udp = null;
                        _shutdown_timeout = 0;
                        if (OnDisconnected != null)
                            OnDisconnected();
                    }
                    break;
                case State.Synchronzied:
                    break;
            }
        }

        public void Disconnect()
        {
            // The state changes first so a following SendPendingInput flags disconnect_requested;
            // Update then releases the client after 3000 ms.
            _current_state = State.Disconnected;
            _shutdown_timeout = GetTime() + UDP_SHUTDOWN_TIMER;
        }

        public void SendDisconnectMsg()
        {
            // Order matters: Disconnect must run before the message is built, or
            // disconnect_requested would be false.
            Disconnect();
            SendPendingInput();
        }

        /// <summary>
        /// is_sync is true only once Running, which makes the peer's OnSyncRequest finish syncing
        /// rather than reply. The retry clock reads _last_send_time, which SendMsg has just set to
        /// now.
        /// </summary>
        private void SendSyncRequest()
        {
            _state.random = (uint)_random.Next();
            UdpSyncRequestMessage msg = new UdpSyncRequestMessage();
            msg.is_sync = _current_state == State.Running;
            SendMsg(msg);
            _state.last_sync_req_time = _last_send_time;
        }

        /// <summary>
        /// Stamps magic and the next sequence number, adds the stream length to the kbps stats and
        /// refreshes the keep-alive clock before handing the buffer to EOSManager.
        /// </summary>
        private void SendMsg(UdpMessageBase msg)
        {
            msg.magic = _magic_number;
            msg.sequence_number = _next_send_seq++;

            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            msg.Serialize(bw);
            _packets_sent++;
            _bytes_sent += (int)ms.Length;

            _last_send_time = GetTime();

            Footsies.EOSManager.Instance.SendP2PPacket(_userId, ms.GetBuffer());
        }

        /// <summary>
        /// Loopback on either side matches on port alone; otherwise address and port must equal the
        /// stored peer endpoint. The message is not inspected.
        /// </summary>
        public bool HandlesMsg(IPEndPoint from, UdpMessageBase msg)
        {
            if (!isInitialized)
                return false;
            if (from.Address.ToString() == "127.0.0.1" || _peer_addr.Address.ToString() == "127.0.0.1")
                if (from.Port == _peer_addr.Port)
                    return true;


            return _peer_addr.Equals(from);
        }

        /// <summary>
        /// Matches only the user ID given to Init; the message itself is not inspected.
        /// </summary>
        public bool HandlesMsg(Epic.OnlineServices.ProductUserId fromId, UdpMessageBase msg)
        {
            if (!isInitialized)
                return false;
            if (_userId != fromId)
                return false;
            return true;
        }

        /// <summary>
        /// Acts only in Syncing. Setting Running before SendSyncRequest makes that request carry
        /// is_sync, telling the peer to finish too; resetting the received frame lets the next
        /// input packet rebase the frame count.
        /// </summary>
        private void FinishSync()
        {
            if (_current_state != State.Syncing)
                return;
            _current_state = State.Running;
            _last_received_input.frame = GameInput.NullFrame;

            if (OnSynchronized != null)
            {
                OnSynchronized();
            }
            SendSyncRequest();
        }

        /// <summary>
        /// Every message overwrites _next_recv_seq, with no order check. Only handled messages
        /// refresh _last_recv_time; quality messages marked is_lobby return false and don't count
        /// as traffic, and an unknown type is ignored.
        /// </summary>
        public void OnMsg(UdpMessageBase msg)
        {
            _next_recv_seq = msg.sequence_number;
            LogMsg($"Udp[{connection_id}]: [--Recv--]", msg);
            bool handled = false;
            if (msg.type == MessageType.Input)
                handled = OnInputMessage((UdpInputMessage)msg);
            else if (msg.type == MessageType.InputAck)
                handled = OnInputAck((UdpInputAckMessage)msg);
            else if (msg.type == MessageType.KeepAlive)
                handled = OnKeepAlive((UdpKeepAliveMessage)msg);
            else if (msg.type == MessageType.QualityReply)
                handled = OnQualityReply((UdpQualityReplyMessage)msg);
            else if (msg.type == MessageType.QualityReport)
                handled = OnQualityReport((UdpQualityReportMessage)msg);
            else if (msg.type == MessageType.SyncReply)
                handled = OnSyncReply((UdpSyncReplyMessage)msg);
            else if (msg.type == MessageType.SyncRequest)
                handled = OnSyncRequest((UdpSyncRequestMessage)msg);

            if (handled)
            {
                _last_recv_time = GetTime();
                if (_disconnect_notify_sent && _current_state == State.Running)
                {
                    if (OnNetworkResumed != null)
                        OnNetworkResumed();

                    _disconnect_notify_sent = false;
                }

            }
        }

        private void UpdateNetworkStats()
        {
            uint now = GetTime();
            if (_stats_start_time == 0)
            {
                _stats_start_time = now;
            }
            // Averages all bytes since the first call: 3072 bytes after 2 s gives 1536 B/s, which
            // truncates to 1 kbps.
            float seconds = (float)((now - _stats_start_time) / 1000.0);
            // The first call only starts the clock.
            if (seconds == 0)
            {
                return;
            }
            float bps = _bytes_sent / seconds;
            _kbps_sent = (int)(bps / 1024.0);
        }

        /// <summary>
        /// Starts the handshake with an immediate request; Update repeats it while still Syncing.
        /// </summary>
        public void Synchronize()
        {
            if (!isInitialized)
                return;
            _current_state = State.Syncing;
            _state.roundtrips_remaining = NUM_SYNC_PACKETS;
            SendSyncRequest();
        }

        /// <summary>
        /// id indexes the two-slot peer array, so only 0 and 1 are valid; returns false once a peer
        /// message has marked that slot disconnected.
        /// </summary>
        public bool GetPeerConnectStatus(int id, out int frame)
        {
            frame = _peer_connect_status[id].last_frame;
            return !_peer_connect_status[id].disconnected;
        }

        private bool OnSyncRequest(UdpSyncRequestMessage msg)
        {
            // A request with is_sync comes from a peer already Running and ends syncing here; a
            // plain request gets a reply, which finishes sync in the sender's OnSyncReply.
            if (msg.is_sync)
            {
                FinishSync();
                _remote_magic_number = msg.magic;
            }
            else
            {
                UdpSyncReplyMessage reply = new UdpSyncReplyMessage();
                SendMsg(reply);
            }
            return true;
        }

        private bool OnSyncReply(UdpSyncReplyMessage msg)
        {
            // OnConnected fires at most once, and only if the first reply arrives while Syncing.
            if (!_connected)
            {
                if (_current_state == State.Syncing)
                    OnConnected?.Invoke();
                _connected = true;
            }

            FinishSync();

            _remote_magic_number = msg.magic;
            return true;
        }

        private bool OnInputMessage(UdpInputMessage msg)
        {
            if (msg.disconnect_requested)
            {
                // Fires OnDisconnected at most once and skips the status merge for this message.
                if (_current_state != State.Disconnected && !_disconnect_event_sent)
                {
                    OnDisconnected?.Invoke();
                    _disconnect_event_sent = true;
                }
            }
            else
            {
                // Peer update check
                UdpConnectionStatus[] remote_status = msg.peer_connect_status;
                // Merges only as many slots as both arrays hold, and none when the status array is
                // null.
                int status_count = remote_status == null ? 0 : Math.Min(_peer_connect_status.Length, remote_status.Length);
                for (int i = 0; i < status_count; i++)
                {
                    _peer_connect_status[i].disconnected = _peer_connect_status[i].disconnected || remote_status[i].disconnected;
                    _peer_connect_status[i].last_frame = Mathf.Max(_peer_connect_status[i].last_frame, remote_status[i].last_frame);
                }
            }

            if (_current_state == State.Syncing)
            {
                FinishSync();
                _remote_magic_number = msg.magic;
            }

            /*
             * Get pending frames
            */
            var new_inputs = new List<GameInput>();
            ulong[] inputs = msg.inputs;
            uint frame = msg.start_frame;

            // Rebasing a negative frame to start_frame - 1 makes the first entry of this packet
            // accepted.
            if (_last_received_input.frame < 0)
            {
                _last_received_input.frame = (int)msg.start_frame - 1;
            }

            int input_count = inputs == null ? 0 : (int)Math.Min(msg.input_size, inputs.Length);
            for (int i = 0; i < input_count; i++)
            {
                // Only the next frame is kept. Example: last received 10 and a packet of 5 from
                // frame 8 skips 8, 9 and 10 and accepts 11 and 12; a packet starting at 13 adds
                // nothing.
                bool useInputs = (frame == _last_received_input.frame + 1);
                _last_received_input.input = inputs[i];
                if (useInputs)
                {
                    _last_received_input.frame = (int)frame;
                    _state.last_input_packet_recv_time = GetTime();
                    new_inputs.Add(_last_received_input);
                }
                frame++;
            }
            // Raised even when no new frame was accepted.
            OnInput.Invoke(new_inputs);

            remote_last_confirm_frame = msg.last_confirm_frame;
            remote_last_confirm_checksum = msg.last_confirm_checksum;

            _remote_frame_behind = msg.frame_behind;
            // Lets AddPendingInput drop queued inputs the peer has confirmed.
            _last_acked_frame = msg.ack_frame;
            return true;
        }

        private bool OnInputAck(UdpInputAckMessage msg)
        {
            _last_acked_frame = msg.ack_frame;
            return true;
        }

        private bool OnQualityReport(UdpQualityReportMessage msg)
        {
            if (msg.is_lobby)
                return false;
            UdpQualityReplyMessage reply = new UdpQualityReplyMessage();
            reply.pong = msg.ping;
            SendMsg(reply);
            return true;
        }

        private bool OnQualityReply(UdpQualityReplyMessage msg)
        {
            if (msg.is_lobby)
                return false;
            // Both times come from this instance's GetTime, so this is the round trip in
            // milliseconds.
            _round_trip_time = (int)(GetTime() - msg.pong);
            return true;
        }

        private bool OnKeepAlive(UdpKeepAliveMessage msg)
        {
            return true;
        }

        public GGPONetworkStats GetNetworkStats()
        {
            GGPONetworkStats s = new GGPONetworkStats();
            s.ping = _round_trip_time;
            s.send_queue_len = _pending_output.Count;
            s.kbps_sent = _kbps_sent;
            s.remote_frames_behind = _remote_frame_behind;
            s.local_frames_behind = _local_frame_behind;
            s.rollback_frames = _stat_rollback_frames;
            return s;
        }

        /// <summary>
        /// Example: last received frame 100 and a 200 ms round trip estimate remote frame 106; at
        /// local frame 103, _local_frame_behind becomes 3, which feeds TimeSync and the input
        /// messages.
        /// </summary>
        public void SetLocalFrameNumber(int localFrame)
        {
            /*
             * Estimate which frame the other guy is one by looking at the
             * last frame they gave us plus some delta for the one-way packet
             * trip.
             */
            int remoteFrame = _last_received_input.frame + (_round_trip_time * 30 / 1000);
            _local_frame_behind = remoteFrame - localFrame;
        }

        public void SetRollbackFramesStat(int rollbackFrames)
        {
            _stat_rollback_frames = rollbackFrames;
        }

        /// <summary>
        /// Delegates to TimeSync, which AddPendingInput feeds each Running frame with both
        /// frames-behind values.
        /// </summary>
        public int RecommendFrameDelay()
        {
            return _timesync.RecommendFrameWaitDuration();
        }

        /// <summary>
        /// Milliseconds; zero disables the Running disconnect check.
        /// </summary>
        public void SetDisconnectTimeout(uint timeout)
        {
            _disconnect_timeout = timeout;
        }

        /// <summary>
        /// Milliseconds of silence before OnNetworkInterrupted; zero disables that notice.
        /// </summary>
        public void SetDisconnectNotifyStart(uint timeout)
        {
            _disconnect_notify_start = timeout;
        }

        private void LogMsg(string prefix, UdpMessageBase msg)
        {
        }

        /// <summary>
        /// The first call returns 0, which Update's zero checks read as never; the uint result
        /// wraps after about 49.7 days.
        /// </summary>
        public uint GetTime()
        {
            long currentTicks = DateTime.Now.Ticks;
            if (_base_ticks_time == 0)
            {
                _base_ticks_time = currentTicks;
            }
            return (uint)((currentTicks - _base_ticks_time) / System.TimeSpan.TicksPerMillisecond);
        }

        private void Log(string s)
        {
            OnLog?.Invoke(s);
        }
    }
}

// Stand-in for the EOS C# SDK peer-to-peer interface (Epic.OnlineServices.P2P): packets travel as loopback UDP datagrams between the users' sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Epic.OnlineServices.P2P
{
    public enum PacketReliability
    {
        /// <summary>
        /// Only unreliable unordered exists here, unlike the EOS SDK, which also offers
        /// ReliableUnordered and ReliableOrdered. SendPacket ignores the Reliability option, so
        /// each packet goes out as a single UDP datagram with no retry or ordering.
        /// </summary>
        UnreliableUnordered = 0
    }

    public enum NATType
    {
        /// <summary>
        /// NATType has only Unknown here, while the EOS SDK also has Open, Moderate and Strict.
        /// </summary>
        Unknown = 0
    }

    public class SocketId
    {
        public string SocketName { get; set; }
    }

    public class AddNotifyPeerConnectionRequestOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public SocketId SocketId { get; set; }
    }

    public class OnIncomingConnectionRequestInfo
    {
        public ProductUserId RemoteUserId { get; set; }
        public SocketId SocketId { get; set; }
    }

    public delegate void OnIncomingConnectionRequestCallback(OnIncomingConnectionRequestInfo data);

    public class AcceptConnectionOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId RemoteUserId { get; set; }
        public SocketId SocketId { get; set; }
    }

    public class CloseConnectionOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId RemoteUserId { get; set; }
        public SocketId SocketId { get; set; }
    }

    public class CloseConnectionsOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public SocketId SocketId { get; set; }
    }

    public class SendPacketOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId RemoteUserId { get; set; }
        public SocketId SocketId { get; set; }
        public byte[] Data { get; set; }
        public bool AllowDelayedDelivery { get; set; }
        public PacketReliability Reliability { get; set; }
    }

    public class GetNextReceivedPacketSizeOptions
    {
        public ProductUserId LocalUserId { get; set; }
    }

    public class ReceivePacketOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public uint MaxDataSizeBytes { get; set; }
    }

    public class GetNATTypeOptions
    {
    }

    /// <summary>
    /// A datagram is the sender id, the recipient id and the socket name, each as a length byte and
    /// ASCII, then the payload; datagrams for another recipient are dropped. Received packets wait
    /// in one queue in arrival order. Delivery is not gated on AcceptConnection; the first packet
    /// from a (peer, socket) pair that this user has not sent to or accepted raises a connection
    /// request on the next Tick.
    /// </summary>
    public sealed class P2PInterface : Handle
    {
        /// <summary>
        /// The EOS SDK caps a packet at 1170 bytes, but this stub accepts payloads up to 60000
        /// bytes. A size that passes here can get LimitExceeded from the real service.
        /// </summary>
        private const int MaxPacketBytes = 60000;

        private struct Packet
        {
            public string Peer;
            public string Socket;
            public byte[] Data;
        }

        private readonly LocalService m_Service;
        private readonly Queue<Packet> m_Received = new Queue<Packet>();
        private readonly Dictionary<string, int> m_PeerPorts = new Dictionary<string, int>();
        private readonly HashSet<string> m_Connections = new HashSet<string>();
        private readonly List<Packet> m_Requests = new List<Packet>();
        private readonly Dictionary<ulong, AddNotifyPeerConnectionRequestOptions> m_RequestOptions = new Dictionary<ulong, AddNotifyPeerConnectionRequestOptions>();
        private readonly Dictionary<ulong, OnIncomingConnectionRequestCallback> m_RequestHandlers = new Dictionary<ulong, OnIncomingConnectionRequestCallback>();
        private readonly byte[] m_Buffer = new byte[65536];

        internal P2PInterface(LocalService service)
        {
            m_Service = service;
        }

        public ulong AddNotifyPeerConnectionRequest(AddNotifyPeerConnectionRequestOptions options, object clientData, OnIncomingConnectionRequestCallback connectionRequestHandler)
        {
            if (options == null || connectionRequestHandler == null)
            {
                return 0;
            }
            ulong id = m_Service.NextNotificationId();
            m_RequestOptions[id] = options;
            m_RequestHandlers[id] = connectionRequestHandler;
            return id;
        }

        public void RemoveNotifyPeerConnectionRequest(ulong notificationId)
        {
            m_RequestOptions.Remove(notificationId);
            m_RequestHandlers.Remove(notificationId);
        }

        public Result AcceptConnection(AcceptConnectionOptions options)
        {
            if (options == null || !ValidPeer(options.RemoteUserId) || options.SocketId == null)
            {
                return Result.InvalidParameters;
            }
            m_Connections.Add(Key(options.RemoteUserId.Id, options.SocketId.SocketName));
            return Result.Success;
        }

        public Result CloseConnection(CloseConnectionOptions options)
        {
            if (options == null || !ValidPeer(options.RemoteUserId) || options.SocketId == null)
            {
                return Result.InvalidParameters;
            }
            m_Connections.Remove(Key(options.RemoteUserId.Id, options.SocketId.SocketName));
            return Result.Success;
        }

        public Result CloseConnections(CloseConnectionsOptions options)
        {
            if (options == null)
            {
                return Result.InvalidParameters;
            }
            string suffix = "\n" + (options.SocketId == null ? null : options.SocketId.SocketName);
            m_Connections.RemoveWhere(k => options.SocketId == null || k.EndsWith(suffix, StringComparison.Ordinal));
            return Result.Success;
        }

        public Result SendPacket(SendPacketOptions options)
        {
            // This stub only rejects an empty socket name, while the EOS SDK also limits socket
            // names to 32 characters.
            if (options == null || !ValidPeer(options.RemoteUserId) || options.SocketId == null ||
                string.IsNullOrEmpty(options.SocketId.SocketName) || options.Data == null)
            {
                return Result.InvalidParameters;
            }
            if (!m_Service.IsLocalUser(options.LocalUserId) || m_Service.Udp == null)
            {
                return Result.InvalidUser;
            }
            if (options.Data.Length > MaxPacketBytes)
            {
                return Result.LimitExceeded;
            }
            string peer = options.RemoteUserId.Id;
            m_Connections.Add(Key(peer, options.SocketId.SocketName));
            int port;
            if (!m_PeerPorts.TryGetValue(peer, out port))
            {
                UserRecord user = m_Service.ReadUser(peer);
                if (user == null)
                {
                    // The peer is not online yet; like the real service, the send is not an error.
                    return Result.Success;
                }
                port = user.Port;
                m_PeerPorts[peer] = port;
            }
            List<byte> datagram = new List<byte>();
            foreach (string text in new string[] { m_Service.LocalUser.Id, peer, options.SocketId.SocketName })
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                datagram.Add((byte)bytes.Length);
                datagram.AddRange(bytes);
            }
            datagram.AddRange(options.Data);
            try
            {
                m_Service.Udp.SendTo(datagram.ToArray(), new IPEndPoint(IPAddress.Loopback, port));
            }
            catch (SocketException e)
            {
                m_PeerPorts.Remove(peer);
                Warn(e.Message);
            }
            return Result.Success;
        }

        public Result GetNextReceivedPacketSize(GetNextReceivedPacketSizeOptions options, out uint outPacketSizeBytes)
        {
            outPacketSizeBytes = 0;
            if (options == null || !m_Service.IsLocalUser(options.LocalUserId))
            {
                return Result.InvalidParameters;
            }
            Drain();
            if (m_Received.Count == 0)
            {
                return Result.NotFound;
            }
            outPacketSizeBytes = (uint)m_Received.Peek().Data.Length;
            return Result.Success;
        }

        public Result ReceivePacket(ReceivePacketOptions options, out ProductUserId outPeerId, out SocketId outSocketId, out byte outChannel, out byte[] outData)
        {
            outPeerId = null;
            outSocketId = null;
            // The channel is always 0 here, because these options have no channel to send on or
            // filter by. In the EOS SDK, each packet carries a channel byte.
            outChannel = 0;
            outData = null;
            if (options == null || !m_Service.IsLocalUser(options.LocalUserId))
            {
                return Result.InvalidParameters;
            }
            Drain();
            if (m_Received.Count == 0)
            {
                return Result.NotFound;
            }
            Packet packet = m_Received.Dequeue();
            outPeerId = new ProductUserId(packet.Peer);
            outSocketId = new SocketId() { SocketName = packet.Socket };
            outData = packet.Data.Length <= options.MaxDataSizeBytes ? packet.Data : packet.Data.Take((int)options.MaxDataSizeBytes).ToArray();
            return Result.Success;
        }

        public Result GetNATType(GetNATTypeOptions options, out NATType outNATType)
        {
            // No NAT query is ever made on loopback.
            outNATType = NATType.Unknown;
            return Result.NotFound;
        }

        /// <summary>
        /// Called from Tick: reads what arrived and raises the connection requests found.
        /// </summary>
        internal void Poll()
        {
            Drain();
            if (m_Requests.Count == 0)
            {
                return;
            }
            List<Packet> requests = m_Requests.ToList();
            m_Requests.Clear();
            foreach (Packet request in requests)
            {
                foreach (KeyValuePair<ulong, AddNotifyPeerConnectionRequestOptions> registration in m_RequestOptions.ToList())
                {
                    SocketId wanted = registration.Value.SocketId;
                    OnIncomingConnectionRequestCallback handler;
                    if ((wanted == null || wanted.SocketName == request.Socket) && m_RequestHandlers.TryGetValue(registration.Key, out handler))
                    {
                        handler(new OnIncomingConnectionRequestInfo()
                        {
                            RemoteUserId = new ProductUserId(request.Peer),
                            SocketId = new SocketId() { SocketName = request.Socket }
                        });
                    }
                }
            }
        }

        private void Drain()
        {
            Socket udp = m_Service.Udp;
            while (udp != null)
            {
                int length;
                try
                {
                    if (udp.Available == 0)
                    {
                        return;
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    length = udp.ReceiveFrom(m_Buffer, ref from);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                int start = 0;
                string sender = ReadString(length, ref start);
                string recipient = ReadString(length, ref start);
                string socketName = ReadString(length, ref start);
                if (string.IsNullOrEmpty(sender) || recipient != m_Service.LocalUser.Id || string.IsNullOrEmpty(socketName))
                {
                    continue;
                }
                Packet packet = new Packet()
                {
                    Peer = sender,
                    Socket = socketName,
                    Data = m_Buffer.Skip(start).Take(length - start).ToArray()
                };
                m_Received.Enqueue(packet);
                if (m_Connections.Add(Key(packet.Peer, packet.Socket)))
                {
                    m_Requests.Add(packet);
                }
            }
        }

        /// <summary>
        /// Reads one length-prefixed ASCII string of the datagram in m_Buffer; null past its end.
        /// </summary>
        private string ReadString(int length, ref int position)
        {
            if (position >= length || position + 1 + m_Buffer[position] > length)
            {
                position = length;
                return null;
            }
            string text = Encoding.ASCII.GetString(m_Buffer, position + 1, m_Buffer[position]);
            position += 1 + m_Buffer[position];
            return text;
        }

        private static bool ValidPeer(ProductUserId userId)
        {
            return !ReferenceEquals(userId, null) && userId.Id != null;
        }

        private static string Key(string peer, string socketName)
        {
            return peer + "\n" + socketName;
        }

        private static void Warn(string message)
        {
            Logging.LoggingInterface.Write(Logging.LogLevel.Warning, "EOS stand-in P2P: " + message);
        }
    }
}

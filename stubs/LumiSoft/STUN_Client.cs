// Stand-in for LumiSoft.Net's STUN client (LumiSoft.Net.STUN.Client): a real RFC 5389 Binding request over the caller's socket.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LumiSoft.Net.STUN.Client
{
    public enum STUN_NetType
    {
        UdpBlocked,
        OpenInternet,
        SymmetricUdpFirewall,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric,
    }

    public class STUN_Result
    {
        internal STUN_Result(STUN_NetType netType, IPEndPoint publicEndPoint)
        {
            NetType = netType;
            PublicEndPoint = publicEndPoint;
        }

        public STUN_NetType NetType { get; }

        public IPEndPoint PublicEndPoint { get; }
    }

    /// <summary>
    /// Asks one STUN server (RFC 5389) which address and port the given UDP socket is seen from.
    /// </summary>
    public class STUN_Client
    {
        private const ushort BindingRequest = 0x0001;
        private const ushort BindingSuccessResponse = 0x0101;
        private const ushort BindingErrorResponse = 0x0111;
        private const ushort AttrMappedAddress = 0x0001;
        private const ushort AttrXorMappedAddress = 0x0020;
        // XOR-MAPPED-ADDRESS as numbered by pre-RFC 5389 servers.
        private const ushort AttrXorMappedAddressOld = 0x8020;
        private const uint MagicCookie = 0x2112A442;
        private const int HeaderLength = 20;
        // Wait per attempt in milliseconds: the request is sent again after each wait that ends without an answer.
        private static readonly int[] RetryTimeouts = { 500, 1000, 1500 };

        /// <summary>
        /// Sends Binding requests from socket to host:port and classifies what the answer shows.
        /// What a single server can judge (no CHANGE-REQUEST tests are made):
        /// - no answer (or the name doesn't resolve, or only an error response comes back): UdpBlocked;
        /// - mapped address equal to the socket's own address and port: OpenInternet
        ///   (for a socket bound to the wildcard address, any address of this machine counts as its own);
        /// - otherwise there is a NAT in between: reported as PortRestrictedCone, the plain NAT case.
        ///   Telling full/restricted cone and symmetric NATs apart needs a server that answers from a
        ///   second address, which is not asked for here.
        /// </summary>
        public static STUN_Result Query(string host, int port, Socket socket)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            if (socket == null)
            {
                throw new ArgumentNullException(nameof(socket));
            }
            if (port < 1 || port > 65535)
            {
                throw new ArgumentException("Port value must be between 1 and 65535.", nameof(port));
            }

            IPEndPoint server = ResolveServer(host, port, socket.AddressFamily);
            if (server == null)
            {
                return new STUN_Result(STUN_NetType.UdpBlocked, null);
            }

            IPEndPoint mapped = Exchange(socket, server);
            if (mapped == null)
            {
                return new STUN_Result(STUN_NetType.UdpBlocked, null);
            }

            IPEndPoint local = socket.LocalEndPoint as IPEndPoint;
            if (local != null && local.Port == mapped.Port && IsOwnAddress(local.Address, mapped.Address))
            {
                return new STUN_Result(STUN_NetType.OpenInternet, mapped);
            }
            return new STUN_Result(STUN_NetType.PortRestrictedCone, mapped);
        }

        private static IPEndPoint ResolveServer(string host, int port, AddressFamily family)
        {
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                try
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(host);
                    address = addresses.FirstOrDefault(a => a.AddressFamily == family) ?? addresses.FirstOrDefault();
                }
                catch (SocketException)
                {
                    return null;
                }
            }
            if (address == null)
            {
                return null;
            }
            if (family == AddressFamily.InterNetworkV6 && address.AddressFamily == AddressFamily.InterNetwork)
            {
                address = address.MapToIPv6();
            }
            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// Sends a Binding request and returns the mapped endpoint from the matching success
        /// response, or null when no usable answer arrives within the retries.
        /// </summary>
        private static IPEndPoint Exchange(Socket socket, IPEndPoint server)
        {
            byte[] transactionId = RandomNumberGenerator.GetBytes(12);
            byte[] request = new byte[HeaderLength];
            WriteUInt16(request, 0, BindingRequest);
            WriteUInt16(request, 2, 0);
            WriteUInt32(request, 4, MagicCookie);
            Buffer.BlockCopy(transactionId, 0, request, 8, 12);

            byte[] buffer = new byte[2048];
            foreach (int timeout in RetryTimeouts)
            {
                try
                {
                    socket.SendTo(request, server);
                }
                catch (SocketException)
                {
                    continue;
                }

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0 || !socket.Poll(remaining * 1000, SelectMode.SelectRead))
                    {
                        break;
                    }

                    int length;
                    try
                    {
                        EndPoint from = new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                        length = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        // e.g. an ICMP port-unreachable reported on the socket; wait on for the rest of this attempt.
                        continue;
                    }

                    ushort type;
                    if (!IsResponseTo(buffer, length, transactionId, out type))
                    {
                        // Not our answer (another packet for the game socket, or a stale transaction): ignore it.
                        continue;
                    }
                    if (type == BindingErrorResponse)
                    {
                        return null;
                    }
                    if (type == BindingSuccessResponse)
                    {
                        return ParseMappedAddress(buffer, length, transactionId);
                    }
                }
            }
            return null;
        }

        private static bool IsResponseTo(byte[] buffer, int length, byte[] transactionId, out ushort type)
        {
            type = 0;
            if (length < HeaderLength || (buffer[0] & 0xC0) != 0 || ReadUInt32(buffer, 4) != MagicCookie)
            {
                return false;
            }
            if (HeaderLength + ReadUInt16(buffer, 2) > length)
            {
                return false;
            }
            for (int i = 0; i < 12; i++)
            {
                if (buffer[8 + i] != transactionId[i])
                {
                    return false;
                }
            }
            type = ReadUInt16(buffer, 0);
            return true;
        }

        /// <summary>
        /// Walks the attributes; XOR-MAPPED-ADDRESS wins over MAPPED-ADDRESS.
        /// </summary>
        private static IPEndPoint ParseMappedAddress(byte[] buffer, int length, byte[] transactionId)
        {
            IPEndPoint mapped = null;
            int end = HeaderLength + ReadUInt16(buffer, 2);
            int offset = HeaderLength;
            while (offset + 4 <= end)
            {
                ushort attrType = ReadUInt16(buffer, offset);
                int attrLength = ReadUInt16(buffer, offset + 2);
                int value = offset + 4;
                if (value + attrLength > end)
                {
                    break;
                }

                if (attrType == AttrXorMappedAddress || attrType == AttrXorMappedAddressOld)
                {
                    IPEndPoint xored = ReadAddress(buffer, value, attrLength, true, transactionId);
                    if (xored != null)
                    {
                        return xored;
                    }
                }
                else if (attrType == AttrMappedAddress && mapped == null)
                {
                    mapped = ReadAddress(buffer, value, attrLength, false, transactionId);
                }

                // Attribute values are padded to a multiple of 4 bytes.
                offset = value + ((attrLength + 3) & ~3);
            }
            return mapped;
        }

        private static IPEndPoint ReadAddress(byte[] buffer, int offset, int length, bool xor, byte[] transactionId)
        {
            if (length < 4)
            {
                return null;
            }
            byte family = buffer[offset + 1];
            int addressLength = family == 0x01 ? 4 : family == 0x02 ? 16 : 0;
            if (addressLength == 0 || length < 4 + addressLength)
            {
                return null;
            }

            int port = ReadUInt16(buffer, offset + 2);
            byte[] address = new byte[addressLength];
            Buffer.BlockCopy(buffer, offset + 4, address, 0, addressLength);
            if (xor)
            {
                // The port is XORed with the cookie's top 16 bits, the address with the cookie followed by the transaction id.
                port ^= (int)(MagicCookie >> 16);
                byte[] mask = new byte[16];
                WriteUInt32(mask, 0, MagicCookie);
                Buffer.BlockCopy(transactionId, 0, mask, 4, 12);
                for (int i = 0; i < addressLength; i++)
                {
                    address[i] ^= mask[i];
                }
            }
            return new IPEndPoint(new IPAddress(address), port);
        }

        private static bool IsOwnAddress(IPAddress local, IPAddress mapped)
        {
            if (local.IsIPv4MappedToIPv6)
            {
                local = local.MapToIPv4();
            }
            if (mapped.IsIPv4MappedToIPv6)
            {
                mapped = mapped.MapToIPv4();
            }
            if (local.Equals(mapped))
            {
                return true;
            }
            if (!local.Equals(IPAddress.Any) && !local.Equals(IPAddress.IPv6Any))
            {
                return false;
            }
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Any(u => u.Address.Equals(mapped));
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}

/*
 * Defines the binary wire format of the UDP protocol messages, each class writing and reading its
 * fields with BinaryWriter and BinaryReader in one fixed order. Serialize on every message writes
 * a one-byte type tag, then magic and sequence number, then its own fields. Deserialize reads from
 * magic onward, so the caller must consume the type byte first and use it to pick the class to
 * fill. Both sides must keep the exact same field order and widths, since nothing in the stream
 * names the fields.
 */
using System.IO;

namespace FootsiesGGPO {
    /// <summary>
    /// Per-peer connection state carried inside each input message, taking 5 bytes: a one-byte
    /// bool, then a 4-byte frame number.
    /// </summary>
    public class UdpConnectionStatus {
        public bool disconnected;
        /// <summary>
        /// Starts at GameInput.NullFrame so an unset entry reads as no frame yet rather than frame
        /// 0.
        /// </summary>
        public int last_frame = GameInput.NullFrame;

        public void Serialize(BinaryWriter bw) {
            bw.Write(disconnected);
            bw.Write(last_frame);
        }
        
        public void Deserialize(BinaryReader br) {
            disconnected = br.ReadBoolean();
            last_frame = br.ReadInt32();
        }
    }

    public abstract class UdpMessageBase {
        public uint magic;
        public uint sequence_number;

        /// <summary>
        /// The base reports Invalid; each concrete message overrides this so that the tag written
        /// first in Serialize identifies it.
        /// </summary>
        public virtual UdpConnection.MessageType type => UdpConnection.MessageType.Invalid;

        public virtual void Serialize(BinaryWriter bw) {
            // Casting to byte writes a single byte, so every message begins with a 9-byte header:
            // the tag, a 4-byte magic and a 4-byte sequence number.
            bw.Write((byte)type);
            bw.Write(magic);
            bw.Write(sequence_number);
        }

        public virtual void Deserialize(BinaryReader br) {
            magic = br.ReadUInt32();
            sequence_number = br.ReadUInt32();
        }
    };

    /////////////////////////////////////////////////////////////////////////////

    public class UdpInputMessage : UdpMessageBase {
        /// <summary>
        /// The array starts with null elements; each one must be assigned before Serialize, which
        /// calls into every entry, while Deserialize replaces all entries with new objects.
        /// </summary>
        public UdpConnectionStatus[] peer_connect_status = new UdpConnectionStatus[UdpConnection.UDP_MSG_MAX_PLAYERS];
        public bool disconnect_requested;
        public int ack_frame;
        public uint start_frame;    
        /// <summary>
        /// This is written and read as a count of 8-byte entries of inputs, and
        /// inputs must hold at least that many.
        /// </summary>
        public uint input_size;
        public int last_confirm_frame;
        public int last_confirm_checksum;
        public int frame_behind;
        public ulong[] inputs;      // bits that are the actual input payload

        public override UdpConnection.MessageType type => UdpConnection.MessageType.Input;

        public override void Serialize(BinaryWriter bw) {
            base.Serialize(bw);
            for (int i = 0; i < peer_connect_status.Length; ++i) {
                peer_connect_status[i].Serialize(bw);
            }
            bw.Write(disconnect_requested);
            bw.Write(ack_frame);
            bw.Write(start_frame);
            bw.Write(input_size);
            bw.Write(last_confirm_frame);
            bw.Write(last_confirm_checksum);
            bw.Write(frame_behind);

            // Only the first input_size entries are written, so inputs must hold at least that
            // many; each one takes 8 bytes.
            for (uint i = 0; i < input_size; ++i) {
                bw.Write(inputs[i]);
            }
        }

        public override void Deserialize(BinaryReader br) {
            base.Deserialize(br);
            
            for (int i = 0; i < peer_connect_status.Length; ++i) { 
                peer_connect_status[i] = new UdpConnectionStatus();
                peer_connect_status[i].Deserialize(br);
            }
            disconnect_requested = br.ReadBoolean();
            ack_frame = br.ReadInt32();
            start_frame = br.ReadUInt32();
            input_size = br.ReadUInt32();
            last_confirm_frame = br.ReadInt32();
            last_confirm_checksum = br.ReadInt32();
            frame_behind = br.ReadInt32();
            // Rejects a count that the bytes left in a seekable stream cannot hold, before
            // allocating the array; for example, 20 bytes remaining allow at most 2 inputs, so an
            // input_size of 3 throws. Non-seekable streams skip this check and rely on ReadUInt64
            // throwing when the data runs out.
            if (br.BaseStream.CanSeek &&
                input_size > (br.BaseStream.Length - br.BaseStream.Position) / sizeof(ulong)) {
                throw new EndOfStreamException();
            }
            inputs = new ulong[input_size];
            for (uint i = 0; i < input_size; ++i) {
                inputs[i] = br.ReadUInt64();
            }
        }
    };

    public class UdpInputAckMessage : UdpMessageBase {
        public int ack_frame;

        public override UdpConnection.MessageType type => UdpConnection.MessageType.InputAck;

        public override void Serialize(BinaryWriter bw) {
            base.Serialize(bw);
            bw.Write(ack_frame);
        }

        public override void Deserialize(BinaryReader br) {
            base.Deserialize(br);
            ack_frame = br.ReadInt32();
        }
    };

    public class UdpQualityReportMessage : UdpMessageBase {
        public uint ping;
        public bool is_lobby;

        public override UdpConnection.MessageType type => UdpConnection.MessageType.QualityReport;

        public override void Serialize(BinaryWriter bw) {
            base.Serialize(bw);
            bw.Write(ping);
            bw.Write(is_lobby);
        }

        public override void Deserialize(BinaryReader br) {
            base.Deserialize(br);
            ping = br.ReadUInt32();
            is_lobby = br.ReadBoolean();
        }
    };

    public class UdpQualityReplyMessage : UdpMessageBase {
        public uint pong;
        public bool is_lobby;

        public override UdpConnection.MessageType type => UdpConnection.MessageType.QualityReply;

        public override void Serialize(BinaryWriter bw) {
            base.Serialize(bw);
            bw.Write(pong);
            bw.Write(is_lobby);
        }

        public override void Deserialize(BinaryReader br) {
            base.Deserialize(br);
            pong = br.ReadUInt32();
            is_lobby = br.ReadBoolean();
        }
    };

    /// <summary>
    /// Consists of the 9-byte header only, since it adds no fields.
    /// </summary>
    public class UdpKeepAliveMessage : UdpMessageBase {
        public override UdpConnection.MessageType type => UdpConnection.MessageType.KeepAlive;
    };

    public class UdpSyncRequestMessage : UdpMessageBase {
        public bool is_sync;
        public override UdpConnection.MessageType type => UdpConnection.MessageType.SyncRequest;
        public override void Serialize(BinaryWriter bw) {
            base.Serialize(bw);
            bw.Write(is_sync);
        }

        public override void Deserialize(BinaryReader br) {
            base.Deserialize(br);
            is_sync = br.ReadBoolean();
        }
    };

    public class UdpSyncReplyMessage : UdpMessageBase {
        public override UdpConnection.MessageType type => UdpConnection.MessageType.SyncReply;
        /// <summary>
        /// Writes only the header; the override adds nothing to the base behavior.
        /// </summary>
        public override void Serialize(BinaryWriter bw) {
            base.Serialize(bw);
        }

        public override void Deserialize(BinaryReader br) {
            base.Deserialize(br);
        }
    };
}

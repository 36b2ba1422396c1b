/*
 * Defines the operations every session offers, with defaults so a subclass overrides only what it
 * supports: Idle succeeds, the other result-returning calls answer GGPO_ERRORCODE_UNSUPPORTED,
 * CloseSession does nothing and the saved-frame getters return null. It also maps a message type
 * to an empty message object of the matching class, ready for decoding.
 */
using System;

namespace FootsiesGGPO {
    public abstract class GGPOSessionBase {
        public event Action<string> OnLog;

        public virtual GGPOErrorCode Idle(int timeout)
            => GGPOErrorCode.GGPO_OK;

        public virtual GGPOErrorCode AddPlayer(GGPOPlayer player)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode AddLocalInput(int player, ulong input)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode AddRemoteInput(int player, GameInput input)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode SynchronizeInput(ulong[] inputs, out int disconnect_flags)
            { disconnect_flags = 0; return GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED; }

        public virtual GGPOErrorCode AdvanceFrame()
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode DisconnectPlayer(int handle)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode GetNetworkStats(ref GGPONetworkStats stats, int handle)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode SetFrameDelay(int player, int delay)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode SetDisconnectTimeout(int timeout)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual GGPOErrorCode SetDisconnectNotifyStart(int timeout)
            => GGPOErrorCode.GGPO_ERRORCODE_UNSUPPORTED;

        public virtual void CloseSession() {}

        public virtual Sync.SavedFrame GetLastConfirmedSaveFrame()
            => null;

        public virtual Sync.SavedFrame GetSaveFrame(int index)
            => null;

        /// <summary>
        /// Gives back a blank instance to be filled by its Deserialize; the type byte written first
        /// by UdpMessageBase.Serialize is what selects the class here, since Deserialize itself
        /// does not read that byte.
        /// </summary>
        protected UdpMessageBase CreateUdpMessageObject(UdpConnection.MessageType type) {
            if (type == UdpConnection.MessageType.Input)
                return new UdpInputMessage();
            if (type == UdpConnection.MessageType.InputAck)
                return new UdpInputAckMessage();
            if (type == UdpConnection.MessageType.KeepAlive)
                return new UdpKeepAliveMessage();
            if (type == UdpConnection.MessageType.QualityReply)
                return new UdpQualityReplyMessage();
            if (type == UdpConnection.MessageType.QualityReport)
                return new UdpQualityReportMessage();
            if (type == UdpConnection.MessageType.SyncReply)
                return new UdpSyncReplyMessage();
            if (type == UdpConnection.MessageType.SyncRequest)
                return new UdpSyncRequestMessage();
            // Any other type, including Invalid, yields null, so callers must check before
            // deserializing.
            return null;
        }

        protected void Log(string s) {
        }
    }
}

/*
 * Three checks on the online layer. An input message written with BinaryWriter and read back keeps
 * its fields. A disconnected connection raises OnDisconnected once, even across several updates
 * after its shutdown timer. The online name has banned words removed, is cut to fifteen
 * characters, and is saved to PlayerPrefs.
 */
using System.IO;
using FootsiesGGPO;
using UnityEngine;
using Xunit;

namespace Footsies.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void InputMessageSurvivesTheWire()
        {
            UdpInputMessage sent = new UdpInputMessage
            {
                magic = 0xBEEF, sequence_number = 7, disconnect_requested = true, ack_frame = 41, start_frame = 40,
                input_size = 2, last_confirm_frame = 39, last_confirm_checksum = -5, frame_behind = 3,
                inputs = new ulong[] { 5, 2 },
            };
            // A new message already holds a peer_connect_status array, so its slots are filled in
            // place; the reading side relies on the same array.
            sent.peer_connect_status[0] = new UdpConnectionStatus { last_frame = 40 };
            sent.peer_connect_status[1] = new UdpConnectionStatus { disconnected = true, last_frame = 12 };
            MemoryStream stream = new MemoryStream();
            sent.Serialize(new BinaryWriter(stream));

            BinaryReader reader = new BinaryReader(new MemoryStream(stream.ToArray()));
            // Serialize writes the message-type byte first, and Deserialize starts after it, so
            // the test reads that byte off before handing the reader over.
            Assert.Equal((byte)UdpConnection.MessageType.Input, reader.ReadByte());
            UdpInputMessage read = new UdpInputMessage();
            read.Deserialize(reader);
            Assert.Equal(new ulong[] { 5, 2 }, read.inputs);
            Assert.Equal((0xBEEFu, 7u, true, 41, 40u, 39, -5, 3), (read.magic, read.sequence_number, read.disconnect_requested, read.ack_frame, read.start_frame, read.last_confirm_frame, read.last_confirm_checksum, read.frame_behind));
            Assert.True(read.peer_connect_status[1].disconnected);
            Assert.Equal(12, read.peer_connect_status[1].last_frame);
        }

        [Fact]
        public void ADisconnectedConnectionReportsItsShutdownOnce()
        {
            UdpConnection connection = new UdpConnection();
            connection.Init(null, 0, null, new UdpConnectionStatus[2]);
            int disconnects = 0;
            connection.OnDisconnected += () => disconnects++;
            connection.Disconnect();
            // Past the 3 s shutdown timer, every later update finds the shutdown done.
            System.Threading.Thread.Sleep(3100);
            for (int i = 0; i < 3; i++) connection.Update(new Sync.SavedFrame());
            Assert.Equal(1, disconnects);
        }

        [Fact]
        public void OnlineNameLosesBannedWordsAndIsCutAndSaved()
        {
            // The banned run is cut out of the middle of the word, and the letters around it close
            // up.
            Assert.Equal("Classic hit", NetworkService.replaceBannedWords("ClasSEXsic hit"));

            using Game game = new Game();
            // Boot brings up NetworkService.Instance, which the name calls below use.
            game.Boot();
            // Nineteen letters go in; only the first fifteen are kept, both in memory and under
            // SAVE_ONLINE_NAME.
            NetworkService.Instance.SetOnlinePlayerName("ABCDEFGHIJKLMNOPQRS");
            Assert.Equal("ABCDEFGHIJKLMNO", NetworkService.Instance.onlinePlayerName);
            Assert.Equal("ABCDEFGHIJKLMNO", PlayerPrefs.GetString(NetworkService.SAVE_ONLINE_NAME, ""));
        }
    }
}

using System;
using LorroTix.Core.Interop.Packets;
using LorroTix.Core.IO;
using Xunit;

namespace LorroTix.Tests
{
    public class PacketTests
    {
        private static IncomingPacket Feed(byte[] bytes, int pieceSize)
        {
            var builder = new IncomingPacketBuilder();
            for (int offset = 0; offset < bytes.Length; offset += pieceSize)
            {
                int processed;
                if (builder.AddBuffer(bytes, offset, Math.Min(pieceSize, bytes.Length - offset), out processed))
                {
                    return builder.Build();
                }
            }
            return null;
        }

        [Theory]
        [InlineData(int.MaxValue)]
        [InlineData(3)]
        public void WrittenPacketIsReadBack(int pieceSize)
        {
            byte[] bytes = OutgoingPacket.Create(2, true, "report text").ToByteArray();

            IncomingPacket packet = Feed(bytes, pieceSize);

            Assert.Equal(2, packet.OpCode);
            using (var reader = new CustomBinaryReader(packet.DataStream))
            {
                Assert.True(reader.ReadBoolean());
                Assert.Equal("report text", reader.ReadWideBString());
            }
        }

        [Fact]
        public void BadLengthAndBadSignatureAreRefused()
        {
            byte[] badLength = OutgoingPacket.Create(1, true).ToByteArray();
            badLength[0] = 4;
            Assert.Throws<InvalidPacketException>(() => Feed(badLength, int.MaxValue));

            byte[] badSignature = OutgoingPacket.Create(1, true).ToByteArray();
            badSignature[12] ^= 1;
            Assert.Throws<InvalidOperationException>(() => Feed(badSignature, int.MaxValue));
        }
    }
}

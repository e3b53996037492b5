/*
 * Round-trips packets through the incoming builder and a real named pipe, and checks that a
 * corrupted length or signature is refused. Feed is the shared path: every byte test goes through
 * it, so the builder is exercised both with whole buffers and with small pieces.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using LorroTix.Core.Interop.NamedPipes;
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
            // With pieceSize int.MaxValue the whole array goes in one call. With 3, the builder
            // must keep its partial state across many calls, and Math.Min trims the last piece to
            // the bytes left.
            for (int offset = 0; offset < bytes.Length; offset += pieceSize)
            {
                int processed;
                if (builder.AddBuffer(bytes, offset, Math.Min(pieceSize, bytes.Length - offset), out processed))
                {
                    return builder.Build();
                }
            }
            // Null means the bytes ended before the builder reported a complete packet.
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
            // The payload is read back in the order Create was given it: the boolean first, then
            // the string.
            using (var reader = new CustomBinaryReader(packet.DataStream))
            {
                Assert.True(reader.ReadBoolean());
                Assert.Equal("report text", reader.ReadWideBString());
            }
        }

        [Fact]
        public void ReplyWrittenInTwoPartsReachesThePipeClient()
        {
            // A fresh GUID in the name keeps concurrent runs from meeting on the same pipe.
            string pipeName = "lorroTixTest" + Guid.NewGuid().ToString("N");
            byte[] reply = OutgoingPacket.Create(2, true, "report text").ToByteArray();
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Task serving = Task.Run(() =>
                {
                    server.WaitForConnection();
                    // The server consumes the request before it answers, as the client expects.
                    server.Read(new byte[8192], 0, 8192);
                    // The first 10 bytes are sent and flushed, and the rest follows 200 ms later,
                    // so the client must join a reply that arrives in separate reads.
                    server.Write(reply, 0, 10);
                    server.Flush();
                    Thread.Sleep(200);
                    server.Write(reply, 10, reply.Length - 10);
                });

                IncomingPacket result;
                Assert.True(NamedPipeClient.TrySendPacketTo(pipeName, TimeSpan.FromSeconds(5), OutgoingPacket.Create(1, true), out result));
                Assert.Equal(2, result.OpCode);
                // Waiting here brings any exception from the server task back into the test.
                serving.Wait();
            }
        }

        [Fact]
        public void BadLengthAndBadSignatureAreRefused()
        {
            byte[] badLength = OutgoingPacket.Create(1, true).ToByteArray();
            // Overwriting the first byte corrupts the length, and the builder throws
            // InvalidPacketException.
            badLength[0] = 4;
            Assert.Throws<InvalidPacketException>(() => Feed(badLength, int.MaxValue));

            byte[] badSignature = OutgoingPacket.Create(1, true).ToByteArray();
            // A flipped signature bit fails with a different exception type than the bad length.
            badSignature[12] ^= 1;
            Assert.Throws<InvalidOperationException>(() => Feed(badSignature, int.MaxValue));
        }
    }
}

using System;
using LorroTix.Core.Interop.NamedPipes;
using LorroTix.Core.Interop.Packets;
using LorroTix.Core.IO;
using LorroTix.CSE.Client.NamedPipes;
using Xunit;

namespace LorroTix.Tests
{
    public class FacadePipeTests
    {
        [Fact]
        public void SyncAndUpdateRequestsAreAnsweredOverThePipe()
        {
            string pipeName = "lorroTixTest" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServer<LorroTixFacadeServer>(new NamedPipeServerStreamParameters(pipeName), (owner, stream) => new LorroTixFacadeServer(owner, stream)))
            {
                server.Start();
                foreach (var opCode in new[] { LorroTixFacadeOpcode.FullSync, LorroTixFacadeOpcode.UpdateProducts })
                {
                    IncomingPacket result;
                    Assert.True(NamedPipeClient.TrySendPacketTo(pipeName, TimeSpan.FromSeconds(5), OutgoingPacket.Create((int)opCode, true), out result));

                    Assert.Equal((int)opCode, result.OpCode);
                    using (var reader = new CustomBinaryReader(result.DataStream))
                    {
                        // Without a registered computer and a cloud to reach, both requests fail
                        // and say why.
                        Assert.False(reader.ReadBoolean());
                        Assert.NotEmpty(reader.ReadWideBString());
                    }
                }
                server.Stop(true);
            }
        }
    }
}

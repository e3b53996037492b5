using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using LorroTix.Core.Interop.NamedPipes;
using LorroTix.Core.Interop.Packets;

namespace LorroTix.CSE.Client.NamedPipes
{
    /// <summary>
    /// Serves one pipe client of the service: a full sync or an update check through
    /// <see cref="LorroTixFacade"/>, each answered with its opcode, a Boolean success and a wide
    /// B-string: the status or report text, or the failure's message.
    /// </summary>
    public class LorroTixFacadeServer : NamedPipeServerClient
    {
        public LorroTixFacadeServer(INamedPipeServer server, NamedPipeServerStream clientConnection)
            : base(server, clientConnection)
        {
        }

        [PacketHandler((int)LorroTixFacadeOpcode.FullSync)]
        private OutgoingPacket FullSync(bool foreground)
        {
            try
            {
                LorroTixFacade.Instance.SyncTask(foreground);
                LorroTixLog.Instance.WriteInformation("Successfully synced with the cloud (on request).");
                return OutgoingPacket.Create((int)LorroTixFacadeOpcode.FullSync, true, "The computer has been synced with the cloud.");
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteException("An error occurred when syncing on request", ex);
                return OutgoingPacket.Create((int)LorroTixFacadeOpcode.FullSync, false, Describe(ex));
            }
        }

        [PacketHandler((int)LorroTixFacadeOpcode.UpdateProducts)]
        private OutgoingPacket UpdateProducts()
        {
            try
            {
                var report = new StringWriter();
                LorroTixFacade.Instance.UpdateProducts(report);
                return OutgoingPacket.Create((int)LorroTixFacadeOpcode.UpdateProducts, true, report.ToString());
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteException("An error occurred when checking for updates on request", ex);
                return OutgoingPacket.Create((int)LorroTixFacadeOpcode.UpdateProducts, false, Describe(ex));
            }
        }

        /// <summary>
        /// The message of the failure the task or the retrying proxy wrapped, a line each.
        /// </summary>
        private static string Describe(Exception exception)
        {
            exception = exception.GetBaseException();
            var aggregate = exception as AggregateException;
            return aggregate == null
                ? exception.Message
                : string.Join(Environment.NewLine, aggregate.InnerExceptions.Select(inner => inner.Message));
        }
    }
}

using System.ServiceModel;
using LorroTix.DTO.Synchronization.Operations;

namespace LorroTix.CSE.Client.Common
{
    /// <summary>
    /// The synchronization service contract as a WCF client channel.
    /// </summary>
    public interface ICloudSynchronizationClientChannel : ICloudSynchronizationService, IClientChannel
    {
    }
}

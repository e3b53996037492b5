using System.ServiceModel;
using LorroTix.DTO.Registration.Operations;

namespace LorroTix.CSE.Client.Common
{
    /// <summary>
    /// The registration service contract as a WCF client channel.
    /// </summary>
    public interface ICloudRegistrationClientChannel : ICloudRegistrationService, IClientChannel
    {
    }
}

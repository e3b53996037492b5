/*
 * Creates a WCF ChannelFactory for any requested channel contract type.
 */
using System.ServiceModel;

namespace LorroTix.CSE.Client.Common
{
    internal interface IChannelFactoryFactory
    {
        ChannelFactory<TChannel> CreateFactory<TChannel>();
    }
}

using System;
using System.ServiceModel;

namespace LorroTix.CSE.Client.Common
{
    internal interface ICloudServiceRetryPolicy<T> where T : class, IClientChannel
    {
        /// <summary>
        /// Generates a cloud service channel
        /// </summary>
        /// <param name="currentRetryCount">
        /// A count of how many times a channel request was made
        /// </param>
        /// <param name="lastException">
        /// The exception the last time was request was made
        /// </param>
        /// <param name="retryInterval">
        /// The interval to wait before the next attempt
        /// </param>
        /// <param name="clientChannel">
        /// The cloud service channel generated.
        /// </param>
        bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval, out T clientChannel);
    }
}

/*
 * Decides after each failed cloud call whether to retry and on which endpoint, walking an
 * enumerator of channel factories. Access-denied and fault exceptions stop at once. Endpoint and
 * security errors move to another factory, and other errors retry the same factory until its
 * budget is spent. Moving stops when the walk returns to the factory current at construction, or
 * reaches the end when not cyclic. The wait grows by 100 ms per retry on one factory and drops to
 * zero after a move.
 */
using System;
using System.Net;
using System.ServiceModel;
using LorroTix.CSE.Client.Common.Exceptions;
using System.Collections.Generic;

namespace LorroTix.CSE.Client.Common
{
    /// <summary>
    /// Implements a simple incremental cloud service retry policy.
    /// </summary>
    class CloudServiceDefaultRetryPolicy<T> : ICloudServiceRetryPolicy<T>
        where T : class, IClientChannel
    {
        /// <summary>
        /// The enumerator must already be positioned on a factory, since its Current is taken as
        /// the start. The policy advances and resets it, so the caller's enumerator moves too.
        /// </summary>
        readonly IEnumerator<ChannelFactory<T>> m_channelFactoryEnumerator;
        readonly int m_maxRetryCountPerChannelFactory;
        readonly int m_maxRetryCount;
        /// <summary>
        /// True wraps from the end of the factory list back to its start; false treats the end as
        /// no further retry.
        /// </summary>
        readonly bool m_cyclic;

        /// <summary>
        /// The starting factory, compared by reference; landing on it again means every factory has
        /// been tried.
        /// </summary>
        readonly ChannelFactory<T> m_firstChannelFactory;
        int m_retryCountPerCurrentChannelFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudServiceDefaultRetryPolicy{T}"/> class.
        /// </summary>
        /// <param name="channelFactoryEnumerator">Channel factory enumerator</param>
        /// <param name="maxRetryCountPerChannelFactory">The maximum number of attempts to retry an operation per channel factory.</param>
        /// <param name="maxRetryCount">The maximum total number of retry attempts; -1 means no limit.</param>
        /// <param name="cyclic">Whether each retry attempt should cycle or stay on the failing service</param>
        internal CloudServiceDefaultRetryPolicy(IEnumerator<ChannelFactory<T>> channelFactoryEnumerator, int maxRetryCountPerChannelFactory = 1, int maxRetryCount = -1, bool cyclic = false)
        {
            m_channelFactoryEnumerator = channelFactoryEnumerator;
            m_maxRetryCountPerChannelFactory = maxRetryCountPerChannelFactory;
            m_maxRetryCount = maxRetryCount;
            m_cyclic = cyclic;
            m_firstChannelFactory = channelFactoryEnumerator.Current;
        }

        /// <summary>
        /// Indicates whether the request should be retried.
        /// </summary>
        /// <param name="currentRetryCount">The current retry attempt count.</param>
        /// <param name="lastException">The exception that caused the retry conditions to occur.</param>
        /// <param name="retryInterval">The interval that indicates how long to wait until the next retry.</param>
        /// <param name="clientChannel">Contains the cloud service client channel value to be used in the retry.</param>
        /// <returns>Returns true if the request should be retried; otherwise, returns false.</returns>
        public bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval, out T clientChannel)
        {
            // currentRetryCount comes from the caller, so this limit counts attempts across all
            // factories; -1 disables it.
            if (m_maxRetryCount != -1 && currentRetryCount >= m_maxRetryCount)
            {
                retryInterval = TimeSpan.Zero;
                clientChannel = null;
                return false;
            }
            // Another attempt or endpoint cannot help these failures, so they end retrying.
            if (lastException is CloudServiceOperationAccessDeniedException || lastException is CloudServiceOperationFaultException)
            {
                retryInterval = TimeSpan.Zero;
                clientChannel = null;
                return false;
            }

            bool faultTypeChanged = false;
            bool nameResolutionFailure = false;
            // Host of the factory that just failed, used to skip other factories on the same host
            // after a name lookup failure.
            var lastHost = m_channelFactoryEnumerator.Current.Endpoint.Address.Uri.Host;

            if (lastException is CloudServiceEndpointException)
            {
                var endpointNotFoundException = lastException.InnerException as EndpointNotFoundException;
                if (endpointNotFoundException != null)
                {
                    var webException = endpointNotFoundException.InnerException as WebException;
                    if (webException != null && webException.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        // A name lookup failure after this factory's budget is spent ends retrying
                        // instead of moving on.
                        if (m_retryCountPerCurrentChannelFactory >= m_maxRetryCountPerChannelFactory)
                        {
                            retryInterval = TimeSpan.Zero;
                            clientChannel = null;
                            return false;
                        }

                        nameResolutionFailure = true;
                    }
                }
                // Any endpoint error moves to another factory, whether or not the name lookup
                // failed.
                faultTypeChanged = true;
            }
            else if (lastException is CloudServiceSecurityException)
            {
                faultTypeChanged = true;
            }
            else if (m_retryCountPerCurrentChannelFactory >= m_maxRetryCountPerChannelFactory)
            {
                // Other errors move only once the budget is spent; with a budget of 2, the first
                // two failures retry here and the third moves.
                faultTypeChanged = true;
            }

            // Counted before the move; a move resets it to zero, so the first try on a new factory
            // has no wait.
            m_retryCountPerCurrentChannelFactory++;
            
            if (faultTypeChanged)
            {
                // Retry another Cloud Service

                bool movedNext;

                // Loops only after a name lookup failure, skipping factories on the host that just
                // failed.
                do
                {
                    movedNext = m_channelFactoryEnumerator.MoveNext();
                    if (!movedNext)
                    {
                        if (m_cyclic)
                        {
                            // Reset followed by MoveNext restarts at the first factory; an empty
                            // list still has no position.
                            m_channelFactoryEnumerator.Reset();
                            movedNext = m_channelFactoryEnumerator.MoveNext();
                        }
                        
                        if (!movedNext)
                        {
                            // Leaves the enumerator on its first factory before giving up, so a
                            // later walk starts from the top.
                            m_channelFactoryEnumerator.Reset();
                            m_channelFactoryEnumerator.MoveNext();
                            retryInterval = TimeSpan.Zero;
                            clientChannel = null;
                            return false;
                        }
                    }

                    // Retried all services, fail
                    if (ReferenceEquals(m_channelFactoryEnumerator.Current, m_firstChannelFactory))
                    {
                        retryInterval = TimeSpan.Zero;
                        clientChannel = null;
                        return false;
                    }

                    if (!nameResolutionFailure)
                    {
                        break;
                    }

                    var newHost = m_channelFactoryEnumerator.Current.Endpoint.Address.Uri.Host;
                    // Host names are compared case-insensitively.
                    var sameHost = String.Equals(newHost, lastHost, StringComparison.OrdinalIgnoreCase);
                    
                    if (!sameHost)
                        break;
                }
                while (nameResolutionFailure);

                m_retryCountPerCurrentChannelFactory = 0;
            }

            // For example, the second consecutive retry on one factory waits 200 ms, while the
            // first try after a move waits 0 ms.
            retryInterval = TimeSpan.FromMilliseconds(100 * m_retryCountPerCurrentChannelFactory);
            var channelFactory = m_channelFactoryEnumerator.Current;
            // A new channel is created from the chosen factory for each retry and handed back
            // through clientChannel.
            clientChannel = channelFactory.CreateChannel();
            return true;
        }
    }
}

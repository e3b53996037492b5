/*
 * Checks how the default retry policy walks a list of channel factories. An endpoint error moves
 * to the next factory with no delay until the list runs out, and an operation fault stops at once.
 * The hosts use the reserved .invalid domain, so no request can reach a real server.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using LorroTix.CSE.Client.Common;
using LorroTix.CSE.Client.Common.Exceptions;
using Xunit;

namespace LorroTix.Tests
{
    public class RetryPolicyTests
    {
        private static IEnumerator<ChannelFactory<ICloudSynchronizationClientChannel>> Factories()
        {
            var factories = new List<ChannelFactory<ICloudSynchronizationClientChannel>>
            {
                new ChannelFactory<ICloudSynchronizationClientChannel>(new BasicHttpBinding(), "http://first.invalid/"),
                new ChannelFactory<ICloudSynchronizationClientChannel>(new BasicHttpBinding(), "http://second.invalid/"),
            };
            // The enumerator is advanced before it is handed over, so the policy begins on the
            // first factory and a retry moves to the second.
            var enumerator = factories.GetEnumerator();
            enumerator.MoveNext();
            return enumerator;
        }

        [Fact]
        public void EndpointErrorsWalkTheFactoriesOnceAndFaultsStop()
        {
            var policy = new CloudServiceDefaultRetryPolicy<ICloudSynchronizationClientChannel>(Factories(), 1, -1, true);
            TimeSpan delay;
            ICloudSynchronizationClientChannel channel;

            // At attempt 0, an endpoint error yields a channel built from the second factory and a
            // zero delay.
            Assert.True(policy.ShouldRetry(0, new CloudServiceEndpointException("Sync", null), out delay, out channel));
            Assert.Equal("second.invalid", channel.RemoteAddress.Uri.Host);
            Assert.Equal(TimeSpan.Zero, delay);

            // With no factory left, the policy declines and hands back no channel.
            Assert.False(policy.ShouldRetry(1, new CloudServiceEndpointException("Sync", null), out delay, out channel));
            Assert.Null(channel);

            // A fresh enumerator is needed because the first policy has used up the shared one.
            var faulted = new CloudServiceDefaultRetryPolicy<ICloudSynchronizationClientChannel>(Factories(), 1, -1, true);
            // A fault is refused even though a second factory is still available.
            Assert.False(faulted.ShouldRetry(0, new CloudServiceOperationFaultException("Sync", null), out delay, out channel));
        }
    }
}

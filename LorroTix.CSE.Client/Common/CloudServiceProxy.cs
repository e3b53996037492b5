/*
 * Routes calls on a WCF client-channel interface through a remoting proxy. Each call runs on a
 * real channel, is retried under a retry policy, and reports failures as typed cloud-service
 * exceptions. CloudServiceProxy holds an enumerator over channel factories, either passed in or
 * built from Configuration's ordered endpoint list. For each intercepted call it hands the current
 * factory, plus a default retry policy over the same enumerator, to
 * CloudServiceProxyMethodCallImpl. That class creates a channel, runs the method by reflection,
 * maps WCF, timeout and socket errors to domain exceptions, and loops while the policy supplies a
 * delay and a replacement channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using LorroTix.CSE.Client.Common.Exceptions;


namespace LorroTix.CSE.Client.Common
{
    /// <summary>
    /// Intercepts calls made through the transparent proxy for T. T must be a client-channel
    /// interface, so the proxy can be cast to it and its channels can be aborted and closed.
    /// </summary>
    internal class CloudServiceProxy<T> :
        RealProxy
        where T : class, IClientChannel
    {
        /// <summary>
        /// Shared by every call on this proxy. Invoke reads Current, so the enumerator must already
        /// sit on a factory before the first call, and each retry policy receives this same
        /// instance.
        /// </summary>
        readonly IEnumerator<ChannelFactory<T>> m_channelFactoryEnumerator;

        /// <summary>
        /// Stores the enumerator without advancing it, so the caller must already have called
        /// MoveNext and got true, or Current is undefined on the first call.
        /// </summary>
        public CloudServiceProxy(IEnumerator<ChannelFactory<T>> channelFactoryEnumerator)
            : base(typeof (T))
        {
            m_channelFactoryEnumerator = channelFactoryEnumerator;
        }
        

        public CloudServiceProxy(string relativeUri, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate)
            : base(typeof(T))
        {
            // Endpoints come back in preference order, and the list is empty when every candidate
            // failed to build.
            List<ServiceEndpoint> endpoints = Configuration.GetServiceEndpoints<T>(relativeUri, clientCertificate);

            List<ChannelFactory<T>> resultList =
                endpoints.Select(serviceEndpoint => new ChannelFactory<T>(serviceEndpoint)).ToList();

            IEnumerator<ChannelFactory<T>> enumerator = resultList.GetEnumerator();
            // One MoveNext both places Current on the first factory and detects an empty list, so
            // a proxy is never built without an endpoint.
            if (!enumerator.MoveNext())
            {
                throw new InvalidOperationException("No endpoints");
            }

            m_channelFactoryEnumerator = enumerator;
        }
        
        /// <summary>
        /// Static in a generic class, so there is one lock per closed type T. All proxies for the
        /// same T run calls one at a time, including retries and their sleeps, which also keeps the
        /// shared enumerator from being moved by two calls at once.
        /// </summary>
        private static readonly object s_syncRoot = new object();

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override IMessage Invoke(IMessage message)
        {
            lock (s_syncRoot)
            {
                // The message is treated as a method call; its MethodBase is the interface method
                // later invoked by reflection on each channel.
                IMethodCallMessage methodCall = (IMethodCallMessage)message;
                MethodInfo methodInfo = methodCall.MethodBase as MethodInfo;
                var methodCallImpl = new CloudServiceProxyMethodCallImpl<T>(methodCall, methodInfo);
                ChannelFactory<T> clientChannelFactory = m_channelFactoryEnumerator.Current;

                // A fresh policy is built for every call but over the shared enumerator, so any
                // advance the policy makes carries over to later calls, which read Current.
                ICloudServiceRetryPolicy<T> retryPolicy = new CloudServiceDefaultRetryPolicy<T>(m_channelFactoryEnumerator, 1, -1, true);
                
                return methodCallImpl.Invoke(clientChannelFactory, retryPolicy);
            }
        }
    }


    /// <summary>
    /// Carries one intercepted call: the remoting message, with its arguments and call context, and
    /// the interface method to run on each channel attempt.
    /// </summary>
    internal class CloudServiceProxyMethodCallImpl<T>
        where T : class, IClientChannel
    {
        readonly IMethodCallMessage m_message;
        readonly MethodInfo m_methodInfo;



        internal CloudServiceProxyMethodCallImpl(IMethodCallMessage message, MethodInfo methodInfo)
        {
            m_message = message;
            m_methodInfo = methodInfo;
        }
        
        /// <summary>
        /// Returns a ReturnMessage for every outcome inside the try: a result message on success,
        /// or one wrapping the exception so the remoting layer throws it at the call site. The
        /// null-policy check sits outside the try, so it throws directly instead.
        /// </summary>
        internal ReturnMessage Invoke(ChannelFactory<T> clientChannelFactory, ICloudServiceRetryPolicy<T> retryPolicy)
        {
            if (retryPolicy == null)
            {
                throw new ArgumentNullException("retryPolicy");
            }

            try
            {
                object result;
                int retryCount                      = 0;
                List<Exception> exceptions          = null;
                TimeSpan delay                      = TimeSpan.Zero;
                // The first attempt uses a channel from the given factory; later attempts use
                // whatever channel the policy hands back.
                T clientChannel                     = clientChannelFactory.CreateChannel();

                for (;;)
                {
                    // Delay starts at zero, so the first attempt runs at once; each later wait is
                    // the one the policy returned for that retry.
                    if (delay != TimeSpan.Zero)
                    {
                        System.Threading.Thread.Sleep(delay);
                    }

                    try
                    {
                        result = Invoke(clientChannel);
                        break;
                    }
                    catch (Exception exception)
                    {
                        // The failed channel is aborted before the policy is asked, because
                        // ShouldRetry overwrites clientChannel with the channel for the next
                        // attempt.
                        clientChannel.Abort();
                        bool shouldRetry = retryPolicy.ShouldRetry(retryCount, exception, out delay, out clientChannel);
                        
                        // Traced: a failure with no earlier retry rethrows the original exception
                        // unchanged. After two retries, the third failure is appended and all
                        // three are thrown together in an AggregateException named after the
                        // method.
                        if (!shouldRetry)
                        {
                            if (exceptions == null || exceptions.Count == 0)
                            {
                                throw;
                            }

                            exceptions.Add(exception);
                            string message = string.Format("One or more errors occurred during {0}", m_message.MethodName);
                            throw new AggregateException(message, exceptions);
                        }

                        if (exceptions == null)
                        {
                            exceptions = new List<Exception>();
                        }

                        exceptions.Add(exception);
                        // retryCount is the number of failures already retried and is what the
                        // policy sees on the next failure: 0 on the first, 1 on the second.
                        ++retryCount;
                    }
                }

                // The channel of the successful attempt is closed gracefully; if Close throws,
                // Abort releases it and the result is still returned.
                if (clientChannel != null)
                {
                    try
                    {
                        clientChannel.Close();
                    }
                    catch (Exception)
                    {
                        clientChannel.Abort();
                    }
                }

                // No out or ref arguments are copied back: the out-argument array is null with a
                // count of 0.
                return new ReturnMessage(result, null, 0, m_message.LogicalCallContext, m_message);
            }
            catch (Exception exception)
            {
                // Any exception from the loop, including the AggregateException, becomes the
                // call's exception.
                return new ReturnMessage(exception, m_message);
            }
        }

        /// <summary>
        /// Runs the interface method on one channel and turns each failure into a cloud-service
        /// exception carrying the method name and the channel. Catch order matters: the specific
        /// WCF exceptions listed first, and FaultException, all derive from CommunicationException.
        /// Moving that clause up would turn them into generic communication errors.
        /// </summary>
        private object Invoke(T clientChannel)
        {
            object result = null;

            try
            {
                try
                {
                    // Invoke the method and send the result to the sender.
                    result = m_methodInfo.Invoke(clientChannel, m_message.InArgs);
                }
                catch (TargetInvocationException e)
                {
                    // Here we unwrap the actual exception thrown by
                    // unwinding one extra exception level.
                    throw e.InnerException;
                }
            }
            catch (MessageSecurityException messageSecurityException)
            {
                var errorMessage = FormatExceptionMessage("A security error", clientChannel, messageSecurityException.Message);
                throw new CloudServiceSecurityException(m_message.MethodName, clientChannel, errorMessage, messageSecurityException);
            }
            catch (SecurityNegotiationException securityNegotiationException)
            {
                var errorMessage = FormatExceptionMessage("A security error", clientChannel, securityNegotiationException.Message);
                throw new CloudServiceSecurityException(m_message.MethodName, clientChannel, errorMessage, securityNegotiationException);
            }
            catch (SecurityAccessDeniedException securityAccessDeniedException)
            {
                // Access denials and service faults use a message shape that names the method but
                // omits the remote address.
                var errorMessage = string.Format("Cloud service could not process {0} as requested:{1}{2}", m_message.MethodName, Environment.NewLine, securityAccessDeniedException.Message);
                throw new CloudServiceOperationAccessDeniedException(m_message.MethodName, clientChannel, errorMessage, securityAccessDeniedException);
            }
            catch (ChannelTerminatedException channelTerminatedException)
            {
                var errorMessage = FormatExceptionMessage("A network error", clientChannel, channelTerminatedException.Message);
                throw new CloudServiceCommunicationException(m_message.MethodName, clientChannel, errorMessage, channelTerminatedException);
            }
            catch (EndpointNotFoundException endpointNotFoundException)
            {
                // When the inner exception is a WebException its message becomes the description;
                // otherwise the endpoint exception's own is used. The full exception is still
                // attached as the inner exception.
                var webException = endpointNotFoundException.InnerException as System.Net.WebException;
                var innerExceptionMessage = webException != null ? webException.Message : endpointNotFoundException.Message;
                var errorMessage = FormatExceptionMessage("A network error", clientChannel, innerExceptionMessage);
                throw new CloudServiceEndpointException(m_message.MethodName, clientChannel, errorMessage, endpointNotFoundException);
            }
            catch (ServerTooBusyException serverTooBusyException)
            {
                var errorMessage = FormatExceptionMessage("A communication error", clientChannel, serverTooBusyException.Message);
                throw new CloudServiceCommunicationException(m_message.MethodName, clientChannel, errorMessage, serverTooBusyException);
            }
            catch (AddressAccessDeniedException addressAccessDeniedException)
            {
                var errorMessage = FormatExceptionMessage("Access denied", clientChannel, addressAccessDeniedException.Message);
                throw new CloudServiceEndpointException(m_message.MethodName, clientChannel, errorMessage, addressAccessDeniedException);
            }
            catch (FaultException faultException)
            {
                var errorMessage = string.Format("Cloud service could not process {0} as requested:{1}{2}", m_message.MethodName, Environment.NewLine, faultException.Message);
                throw new CloudServiceOperationFaultException(m_message.MethodName, clientChannel, errorMessage, faultException);
            }
            catch (CommunicationException communicationException)
            {
                var errorMessage = FormatExceptionMessage("A communication error", clientChannel, communicationException.Message);
                throw new CloudServiceCommunicationException(m_message.MethodName, clientChannel, errorMessage, communicationException);                
            }
            catch (TimeoutException timeoutException)
            {
                var errorMessage = FormatExceptionMessage("A network error", clientChannel, timeoutException.Message);
                throw new CloudServiceNetworkException(m_message.MethodName, clientChannel, errorMessage, timeoutException);
            }
            catch (System.Net.Sockets.SocketException socketException)
            {
                var socketErrorCode = socketException.SocketErrorCode;
                // AccessDenied is an endpoint error; any other socket error is a network error.
                if (socketErrorCode == System.Net.Sockets.SocketError.AccessDenied)
                {
                    var errorMessage = FormatExceptionMessage("Access denied", clientChannel, socketException.Message);
                    throw new CloudServiceEndpointException(m_message.MethodName, clientChannel, errorMessage, socketException);
                }
                var networkErrorMessage = FormatExceptionMessage("A network error", clientChannel, socketException.Message);
                throw new CloudServiceNetworkException(m_message.MethodName, clientChannel, networkErrorMessage, socketException);
            }
            catch (Exception exception)
            {
                // Anything not matched above, such as an error raised by the reflection call
                // itself rather than by the target, is reported as an unexpected communication
                // error.
                var errorMessage = FormatExceptionMessage("An unexpected error", clientChannel, exception.Message);
                throw new CloudServiceCommunicationException(m_message.MethodName, clientChannel, errorMessage, exception);
            }

            return result;
        }



        /// <summary>
        /// Example: "A network error" for method GetData gives "A network error occurred during
        /// sending GetData to", then the channel's remote URI, a colon, a newline and the
        /// description. It reads clientChannel.RemoteAddress, so the channel must have an address.
        /// </summary>
        private string FormatExceptionMessage(string exceptionType, IClientChannel clientChannel, string description)
        {
            return string.Format("{0} occurred during sending {1} to {2}:{3}{4}", exceptionType, m_message.MethodName, clientChannel.RemoteAddress.Uri, Environment.NewLine, description);
        }
    }
}

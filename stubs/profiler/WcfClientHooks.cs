// Part of the stand-in for the native CLR profiler, for the .NET WCF client (net10.0 only). The
// profiler rewrites the client runtime's ImmutableClientRuntime.BeforeSendRequest and
// AfterReceiveReply and ServiceChannel.HandleReply. Added to a client endpoint, this behavior
// stands in for that rewrite: WCF calls its message inspector from inside BeforeSendRequest and
// AfterReceiveReply with the call's channel and its request or reply, and the inspector runs
// those methods' hooks with a ProxyRpc made of them. The .NET client runtime calls no HandleReply
// for a one-way operation, so OneWay runs HandleReply's hooks when the one-way call returns.
namespace ClrProfilerStandIn
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    public class WcfClientHooks : IEndpointBehavior, IClientMessageInspector
    {
        private const BindingFlags Internal = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly Assembly Wcf = typeof(ChannelFactory).Assembly;
        private static readonly Type ProxyRpcType = Wcf.GetType("System.ServiceModel.Dispatcher.ProxyRpc");
        private static readonly Type ImmutableClientRuntimeType = Wcf.GetType("System.ServiceModel.Dispatcher.ImmutableClientRuntime");
        private static readonly Type ServiceChannelType = Wcf.GetType("System.ServiceModel.Channels.ServiceChannel");
        private ClientRuntime _clientRuntime;

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            _clientRuntime = clientRuntime;
            clientRuntime.ClientMessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// The ImmutableClientRuntime the channels of this endpoint run on.
        /// </summary>
        private object Runtime
        {
            get { return typeof(ClientRuntime).GetMethod("GetRuntime", Internal).Invoke(_clientRuntime, null); }
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            ClrProfiler.Hook(ImmutableClientRuntimeType.GetMethod("BeforeSendRequest", Internal), Runtime, ProxyRpc(channel, request, null));
            return channel;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            ClrProfiler.Hook(ImmutableClientRuntimeType.GetMethod("AfterReceiveReply", Internal), Runtime, ProxyRpc(correlationState, null, reply));
        }

        /// <summary>
        /// Makes the one-way call through the proxy, then runs HandleReply's hooks with the
        /// operation's ProxyOperationRuntime.
        /// </summary>
        public void OneWay(object proxy, string operationName, Action call)
        {
            call();
            object channel = Wcf.GetType("System.ServiceModel.Channels.ServiceChannelFactory").GetMethod("GetServiceChannel", Internal).Invoke(null, new[] { proxy });
            object operation = ImmutableClientRuntimeType.GetMethod("GetOperationByName", Internal).Invoke(Runtime, new object[] { operationName });
            ClrProfiler.Hook(ServiceChannelType.GetMethod("HandleReply", Internal), channel, operation, ProxyRpc(channel, null, null));
        }

        private static object ProxyRpc(object channel, Message request, Message reply)
        {
            object rpc = RuntimeHelpers.GetUninitializedObject(ProxyRpcType);
            ProxyRpcType.GetField("Channel", Internal).SetValue(rpc, channel);
            ProxyRpcType.GetField("Request", Internal).SetValue(rpc, request);
            ProxyRpcType.GetField("Reply", Internal).SetValue(rpc, reply);
            ProxyRpcType.GetField("Action", Internal).SetValue(rpc, request == null ? null : request.Headers.Action);
            return rpc;
        }
    }
}

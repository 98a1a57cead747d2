/*
 * Tests the WCF client and service instrumentation against the in-process agent from the shared
 * "agent" collection. Client tests build a real ChannelFactory proxy with WcfClientHooks added as
 * an endpoint behavior and call a loopback HTTP endpoint that records what arrives and answers
 * with a fixed service exit id. The net.tcp test instead invokes the service channel's internal
 * Call through reflection while nothing listens. Service tests build messages and a MessageRpc
 * look-alike, pass them to ClrProfiler.Hook with the dispatcher's request and reply methods, and
 * then read the reply's headers. Each test opens its own trace with StartTrace, ends it with
 * EndTrace and waits for the collector's events under that trace id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using AspNetCoreApp;
using ClrProfilerStandIn;
using DiagnosticTool.Tests;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Implementation.Handler;
using Xunit;

namespace AspNetCore.Tests
{
    /// <summary>
    /// The WCF instrumenters: the client with the real .NET WCF client runtime, through the
    /// profiler stand-in's client hooks, against a loopback SOAP endpoint; the service with
    /// objects shaped as the dispatcher's (no WCF service host runs on .NET 10).
    /// </summary>
    [Collection("agent")]
    public class WcfTests
    {
        /// <summary>
        /// Namespace of the traceparent and X-Trace SOAP headers, used both on requests sent and on
        /// replies.
        /// </summary>
        private const string SoapNameSpace = "http://namespace.solsarix.com/valvavio";
        /// <summary>
        /// Has the traceparent form. Its parent-id part, c7ad6b7169203331, must come back as the
        /// Edge of the client's exit, which ties that exit to the service's reply.
        /// </summary>
        private const string ServiceExitId = "00-4af7651916cd43dd8448eb211c80319c-c7ad6b7169203331-01";
        private readonly AgentFixture _agent;
        private readonly RealHandler _handler = new RealHandler();

        public WcfTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// A SOAP endpoint on a free loopback port: it keeps each request's body and traceparent
        /// header and answers two-way calls with the service's exit id in an X-Trace reply header.
        /// </summary>
        private static string StartEndpoint(List<string> received)
        {
            // received is appended on the listener's thread and read by the test thread, so the
            // lock guards it. Each entry is the HTTP traceparent header, a space, then the request
            // body.
            return HttpEvents.Listen((context, body) =>
            {
                lock (received)
                    received.Add(context.Request.Headers["traceparent"] + " " + body);
                // One-way Notify calls get a 202 with no body, so no X-Trace header comes back for
                // them.
                if (body.Contains("<Notify"))
                {
                    context.Response.StatusCode = 202;
                    return;
                }
                // The reply envelope carries ServiceExitId in an X-Trace header in SoapNameSpace,
                // and "order" as the GetOrder result.
                byte[] reply = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header><h:X-Trace xmlns:h=\"" + SoapNameSpace + "\">" + ServiceExitId
                    + "</h:X-Trace></s:Header><s:Body><GetOrderResponse xmlns=\"http://tempuri.org/\"><GetOrderResult>order</GetOrderResult></GetOrderResponse></s:Body></s:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
            }) + "orders";
        }

        private static IOrders Client(string url, WcfClientHooks hooks)
        {
            // BasicHttpBinding sends SOAP 1.1 over HTTP, which is what the loopback listener
            // parses and answers.
            var factory = new ChannelFactory<IOrders>(new BasicHttpBinding(), new EndpointAddress(url));
            factory.Endpoint.EndpointBehaviors.Add(hooks);
            return factory.CreateChannel();
        }

        /// <summary>
        /// Returns the third dash-separated part of the X-Trace field, so "X-Trace:00-T-S-01" gives
        /// S, the event's own op id.
        /// </summary>
        private static string OpId(string line)
        {
            return line.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length).Split('-')[2];
        }

        [Fact]
        public void RequestReplyCarriesTheTraceAndEndsOnTheReplysEdge()
        {
            var received = new List<string>();
            IOrders orders = Client(StartEndpoint(received), new WcfClientHooks());
            Assert.True(_handler.StartTrace(null, null, "wcf-caller", "/wcf", null, false));
            string traceId = _handler.GetCurrentLogTraceId(true);

            Assert.Equal("order", orders.GetOrder(7));
            _handler.EndTrace("wcf-caller", null, false);

            // Four events are expected: the wcf-caller entry and exit, plus one WCF-Client entry
            // and exit.
            string[] events = HttpEvents.InTrace(_agent.Collector, traceId, 4);
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:WCF-Client"));
            Assert.Contains("SoapAction:http://tempuri.org/IOrders/GetOrder\tIsService:True\tRemoteURL:" + ((IClientChannel)orders).RemoteAddress.Uri, entry);
            // The traceparent sent out is built from the trace id and the client entry's op id
            // with flags 01. It must appear both as the HTTP header and as a SOAP header in the
            // body.
            string sent = "00-" + traceId + "-" + OpId(entry) + "-01";
            Assert.StartsWith(sent + " ", received.Single());
            Assert.Contains("<traceparent xmlns=\"" + SoapNameSpace + "\">" + sent + "</traceparent>", received.Single());
            Assert.Contains("Edge:c7ad6b7169203331", events.Single(e => e.Contains("Label:exit\tLayer:WCF-Client")));
        }

        [Fact]
        public void OneWayAndBeginEndCallsHaveEntryAndExit()
        {
            var hooks = new WcfClientHooks();
            IOrders orders = Client(StartEndpoint(new List<string>()), hooks);
            Assert.True(_handler.StartTrace(null, null, "wcf-caller", "/wcf-async", null, false));
            string traceId = _handler.GetCurrentLogTraceId(true);

            // The one-way Notify goes through hooks.OneWay with its operation name; the Begin/End
            // pair runs through the proxy directly.
            hooks.OneWay(orders, "Notify", () => orders.Notify("shipped"));
            Assert.Equal("order", orders.EndGetOrder(orders.BeginGetOrder(8, null, null)));
            _handler.EndTrace("wcf-caller", null, false);

            // Six events are expected: the caller's entry and exit, plus an entry and an exit for
            // each of the two calls.
            string[] events = HttpEvents.InTrace(_agent.Collector, traceId, 6);
            Assert.Equal(2, events.Count(e => e.Contains("Label:entry\tLayer:WCF-Client")));
            Assert.Contains(events, e => e.Contains("Label:exit\tLayer:WCF-Client") && e.Contains("Async:True"));
            Assert.Contains(events, e => e.Contains("Label:exit\tLayer:WCF-Client") && e.Contains("Edge:c7ad6b7169203331"));
        }

        [Fact]
        public void FaultedNetTcpCallEndsWithAnErrorExit()
        {
            // FreePort releases the port it probed, so nothing is listening at this net.tcp
            // address and the call cannot connect.
            var factory = new ChannelFactory<IOrders>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://127.0.0.1:" + HttpEvents.FreePort() + "/orders"));
            IOrders orders = factory.CreateChannel();
            // Public is included as well, so each lookup below finds its member whatever its
            // access.
            const System.Reflection.BindingFlags Internal = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            Type serviceChannelFactory = typeof(ChannelFactory).Assembly.GetType("System.ServiceModel.Channels.ServiceChannelFactory");
            // These reflection steps reach the proxy's internal service channel, the client
            // runtime's operation for GetOrder and the five-parameter Call. That Call is then
            // invoked through ClrProfiler.Invoke with the action, a false one-way flag, the
            // operation and the in and out arguments.
            object channel = serviceChannelFactory.GetMethod("GetServiceChannel", Internal).Invoke(null, new object[] { orders });
            object runtime = typeof(System.ServiceModel.Dispatcher.ClientRuntime).GetMethod("GetRuntime", Internal).Invoke(channel.GetType().GetProperty("ClientRuntime", Internal).GetValue(channel), null);
            object operation = runtime.GetType().GetMethod("GetOperationByName", Internal).Invoke(runtime, new object[] { "GetOrder" });
            System.Reflection.MethodInfo call = channel.GetType().GetMethods(Internal).Single(m => m.Name == "Call" && m.GetParameters().Length == 5);
            Assert.True(_handler.StartTrace(null, null, "wcf-caller", "/wcf-tcp", null, false));
            string traceId = _handler.GetCurrentLogTraceId(true);

            // The failed connection surfaces as a CommunicationException, and the client exit must
            // carry Spec:error.
            Assert.ThrowsAny<CommunicationException>(() => ClrProfiler.Invoke(call, channel, "http://tempuri.org/IOrders/GetOrder", false, operation, new object[] { 7 }, new object[0]));
            _handler.EndTrace("wcf-caller", null, false);

            Assert.Contains(HttpEvents.InTrace(_agent.Collector, traceId, 3), e => e.Contains("Label:exit\tLayer:WCF-Client") && e.Contains("Spec:error"));
        }

        /// <summary>
        /// A request context that only exposes its message; its reply and close members do nothing,
        /// because Serve never replies through it.
        /// </summary>
        private sealed class Request : RequestContext
        {
            private readonly Message _message;

            public Request(Message message)
            {
                _message = message;
            }

            public override Message RequestMessage { get { return _message; } }
            public override void Abort() { }
            public override void Close() { }
            public override void Close(TimeSpan timeout) { }
            public override void Reply(Message message) { }
            public override void Reply(Message message, TimeSpan timeout) { }
            public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state) { return null; }
            public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return null; }
            public override void EndReply(IAsyncResult result) { }
        }

        /// <summary>
        /// The members of the dispatcher's MessageRpc that the service instrumenters read.
        /// </summary>
        private sealed class MessageRpc
        {
            public Message Request;
            public Message Reply;
            public Operation Operation;
        }

        private sealed class Operation
        {
            public bool IsOneWay { get; set; }
        }

        /// <summary>
        /// Internal dispatcher types are found by name in the WCF assembly, and their methods are
        /// handed to ClrProfiler.Hook with a null instance.
        /// </summary>
        private static readonly Type ChannelHandler = typeof(ChannelFactory).Assembly.GetType("System.ServiceModel.Dispatcher.ChannelHandler");
        private static readonly Type DispatchRuntime = typeof(ChannelFactory).Assembly.GetType("System.ServiceModel.Dispatcher.ImmutableDispatchRuntime");

        /// <summary>
        /// A request arrives (HandleRequest) and its reply is prepared (PrepareAndAddressReply, or
        /// PrepareReply for one-way), with the trace header as the caller put it.
        /// </summary>
        private static Message Serve(string action, string soapHeader, string httpHeader, bool oneWay)
        {
            // The trace header can arrive as a SOAP header in SoapNameSpace, as a traceparent in
            // the HTTP request property, or not at all when both are null.
            Message request = Message.CreateMessage(MessageVersion.Soap11, action, "order 9");
            request.Headers.To = new Uri("http://127.0.0.1/orders");
            if (soapHeader != null)
                request.Headers.Add(MessageHeader.CreateHeader("traceparent", SoapNameSpace, soapHeader));
            if (httpHeader != null)
            {
                var http = new HttpRequestMessageProperty();
                http.Headers["traceparent"] = httpHeader;
                request.Properties[HttpRequestMessageProperty.Name] = http;
            }
            var rpc = new MessageRpc { Request = request, Reply = Message.CreateMessage(MessageVersion.Soap11, action + "Response", "ok"), Operation = new Operation { IsOneWay = oneWay } };

            // HandleRequest gets the request context that wraps the message. The reply step then
            // gets the rpc, and its Reply is returned with whatever X-Trace header the
            // instrumenter added.
            ClrProfiler.Hook(ChannelHandler.GetMethod("HandleRequest", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public), null, new Request(request), null);
            ClrProfiler.Hook(DispatchRuntime.GetMethod(oneWay ? "PrepareReply" : "PrepareAndAddressReply", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public), null, rpc);
            return rpc.Reply;
        }

        [Fact]
        public void ServiceContinuesSampledTracesAndAnswersWithItsExit()
        {
            // Makes three calls: a sampled request-reply with a SOAP header, a sampled one-way
            // call with an HTTP header, and an unsampled request-reply with flags 00.
            Message reply = Serve("urn:orders/Get", "00-5af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01", null, false);
            Serve("urn:orders/Notify", null, "00-6af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01", true);
            Serve("urn:orders/Unsampled", "00-7af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-00", null, false);

            string[] events = HttpEvents.InTrace(_agent.Collector, "5af7651916cd43dd8448eb211c80319c", 2);
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:WCF-Service"));
            Assert.Contains("\tEdge:b7ad6b7169203331\t", entry);
            Assert.Contains("SoapAction:urn:orders/Get\tRequest-Orig-URI:http://127.0.0.1/orders", entry);
            string exit = events.Single(e => e.Contains("Label:exit\tLayer:WCF-Service"));
            Assert.Contains("TransactionName:urn:orders/Get", exit);
            // The reply header must be 00, the incoming trace id, the service exit's op id and 01,
            // which is the id a caller takes as its edge.
            Assert.Equal("00-5af7651916cd43dd8448eb211c80319c-" + OpId(exit) + "-01", reply.Headers.GetHeader<string>("X-Trace", SoapNameSpace));
            Assert.Contains(HttpEvents.InTrace(_agent.Collector, "6af7651916cd43dd8448eb211c80319c", 2), e => e.Contains("Label:exit\tLayer:WCF-Service") && e.Contains("TransactionName:urn:orders/Notify"));
            // The unsampled call must leave no event at all under its trace id.
            Assert.DoesNotContain(File.ReadAllLines(_agent.Collector.EventsFile), e => e.Contains("7af7651916cd43dd8448eb211c80319c"));
        }
    }
}

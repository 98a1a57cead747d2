/*
 * Opens the WCF-Client layer just before the client runtime sends a request, and carries the trace
 * to the service. Prologue takes the Request message from its single argument by reflection and
 * records an entry event with the remote endpoint URI and the SOAP Action. It then writes the
 * current edge ID into a SOAP header through HeaderHelper. It also writes the edge ID into an
 * outbound HTTP header when an HTTP request property already exists or the endpoint scheme starts
 * with http. The edge ID is read only after Enter has returned true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ValteMex.Agent;
using ValvaVio.Instrumenters35.Helpers;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class ImmutableClientRuntimeBeforeSendRequestInstrumenter : ImmutableWCFRuntimeBase {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ImmutableClientRuntimeBeforeSendRequestInstrumenter", TracingScope.EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_BEFORE_SEND_REQUEST_INSTRUMENTER);

        public override string LayerName {
            get { return "WCF-Client"; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            return
                string.Format("{0}.{1}", method.DeclaringType, method.Name)
                      .Equals("System.ServiceModel.Dispatcher.ImmutableClientRuntime.BeforeSendRequest");
        }

        /// <summary>
        /// Client entry before the request is sent. The trace goes on in the request's SOAP
        /// header and, to an HTTP endpoint, in its HTTP request header.
        /// </summary>
        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "ImmutableClientRuntimeBeforeSendRequestInstrumenter.Prologue(): Invoked.");

            // GetPropertyValue reads a field named Request, not a property. A wrong argument count
            // or a missing field gives null, and the call is logged and skipped.
            Message request = args == null || args.Length != 1 ? null : GetPropertyValue<Message>(args[0], "Request");
            if (request == null) {
                Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableClientRuntimeBeforeSendRequestInstrumenter::Prologue(): ProxyRPC missing.");
                return;
            }
            EndpointAddress remoteAddress = GetRemoteEndPointAddress(args[0]);
            // A null endpoint records an empty RemoteURL. If Enter fails, the request is sent with
            // no trace headers.
            if (!EnterEvent(remoteAddress == null ? string.Empty : remoteAddress.Uri.ToString(), GetPropertyValue<string>(args[0], "Action"), false)) {
                return;
            }
            string edgeId = XTraceContext.Current.EdgeId;
            HeaderHelper.SetSoapHeader(request, edgeId);
            HttpRequestMessageProperty httpRequest = GetHTTPRequest(request);
            // StartsWith("http") also matches https, so HTTP and HTTPS endpoints without the
            // property get a new one attached; other schemes get only the SOAP header.
            if (httpRequest == null && remoteAddress != null && remoteAddress.Uri.Scheme.StartsWith(Uri.UriSchemeHttp)) {
                httpRequest = new HttpRequestMessageProperty();
                request.Properties[HTTPRequest] = httpRequest;
            }
            if (httpRequest != null) {
                // The indexer overwrites any value already set under this header name.
                httpRequest.Headers[Constants.GetOutboundTraceRequestHeader()] = edgeId;
            }
        }

        /// <summary>
        /// Builds the entry pairs and returns Enter's result; async is passed through and the other
        /// three flags are false.
        /// </summary>
        protected bool EnterEvent(string url, string action, bool async) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "ImmutableClientRuntimeBeforeSendRequestInstrumenter.EnterEvent(): Invoked.");

            List<string> kvps = CreateEnterEvent(url, action);
            
            return AbstractOboeManaged.Instance.Enter(LayerName, kvps, async, false, false, false);
        }

        /// <summary>
        /// Always returns a list. The four pairs are Spec=rsc, SoapAction, IsService=True and
        /// RemoteURL, and if adding one throws, the pairs added so far are returned.
        /// </summary>
        private List<string> CreateEnterEvent(string rawUrl, string action) {

            List<string> kvps = new List<string>();

            try {
                kvps.Add(new KeyValue("Spec", "rsc").ToString());
                kvps.Add(new KeyValue("SoapAction", action).ToString());
                kvps.Add(new KeyValue("IsService", "True").ToString());
                kvps.Add(new KeyValue("RemoteURL", rawUrl).ToString());

            } catch (Exception e) {
                Scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, "ImmutableClientRuntimeBeforeSendRequestInstrumenter.CreateEnterEvent(): Failed while aggregating event data. {0}", e.Message);
                Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
            return kvps;
        }
    }
}

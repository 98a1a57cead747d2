using System.ServiceModel.Channels;
using ValvaVio.Instrumenters35.Helpers;

namespace ValvaVio.Instrumentation {

    public partial class ImmutableClientRuntimeAfterReceiveReplyInstrumenter {

        /// <summary>
        /// Client exit: the edge is the sampled id the service returned in the reply's SOAP
        /// header, else in its HTTP header. A one-way call has no reply, and its exit has no edge.
        /// </summary>
        protected void ProcessExitEvent(object proxyRpc, bool async) {
            string edgeId = string.Empty;
            Message reply = GetPropertyValue<Message>(proxyRpc, "Reply");
            if (reply != null && !HeaderHelper.GetMessageReplyHeaderSampled(reply, out edgeId)) {
                HttpResponseMessageProperty httpResponse = GetHTTPResponse(reply);
                edgeId = httpResponse == null ? null : httpResponse.Headers[Constants.GetOutboundTraceReplyHeader()];
                if (AbstractOboeManaged.TraceIdNotSampled(edgeId)) {
                    edgeId = string.Empty;
                }
            }
            LeaveEvent(edgeId, async);
        }
    }
}

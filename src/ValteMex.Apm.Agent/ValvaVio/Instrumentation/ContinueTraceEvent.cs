/*
 * Continues an existing trace: Report passes the stored trace id, layer name, URL and base-class
 * event data to TraceBase.ContinueTrace once.
 */
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
    public class ContinueTraceEvent : AbstractTraceEvent
    {
        string traceId;
        string _url;

        internal ContinueTraceEvent(string layerName, string traceId)
            : base(layerName)
        {
            this.traceId = traceId;
            // An empty string, not null, is reported when no URL is given.
            _url = string.Empty;
        }

        internal ContinueTraceEvent(string layerName, string traceId, string url)
        : base(layerName)
        {
            this.traceId = traceId;
            _url = url;
        }

        public override void Report()
        {
            // Later calls do nothing once the event has been reported.
            if (!isReported)
            {
                TraceBase.ContinueTrace(traceId, traceId, layerName, _url, eventInfo, backTrace);
                isReported = true;
            }
        }
    }
}

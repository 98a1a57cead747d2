using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// A trace context: XTraceId names the trace and EdgeId is the id to hand on (the header
    /// value), both W3C trace ids; an unsampled context holds only NonTraceId.
    /// </summary>
    public class XTraceContext
    {
        public XTraceContext(string nonTraceId)
        {
            NonTraceId = nonTraceId;
            XTraceId = string.Empty;
            EdgeId = string.Empty;
        }

        /// <summary>
        /// edgeId may be a full id or only the 16 hex op id, which is then joined to the trace of
        /// xTraceId.
        /// </summary>
        public XTraceContext(string xTraceId, string edgeId)
        {
            XTraceId = xTraceId ?? string.Empty;
            NonTraceId = string.Empty;
            string traceId, opId, edgeTraceId, edgeOpId;
            bool sampled, edgeSampled;
            if (oboe.Ids.TryParse(edgeId, out edgeTraceId, out edgeOpId, out edgeSampled) && edgeTraceId.Length == 0
                && oboe.Ids.TryParse(XTraceId, out traceId, out opId, out sampled) && traceId.Length > 0)
            {
                EdgeId = oboe.Ids.Make(traceId, edgeOpId, sampled);
            }
            else
            {
                EdgeId = edgeId ?? string.Empty;
            }
        }

        public string XTraceId { get; set; }
        public string EdgeId { get; set; }
        public string NonTraceId { get; private set; }

        /// <summary>
        /// What instrumenters keep with the span's context, such as the request and its response.
        /// </summary>
        public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();

        /// <summary>
        /// True when the ids are set and sampled.
        /// </summary>
        public bool IsTracing
        {
            get { return !IsTraceIdsNotSet(this) && !AbstractOboeManaged.TraceIdNotSampled(EdgeId); }
        }

        /// <summary>
        /// The context of the current thread or async flow, or null.
        /// </summary>
        public static XTraceContext Current
        {
            get { return AbstractOboeManaged.Instance.GetContext(); }
        }

        public static bool IsTraceIdsNotSet(XTraceContext context)
        {
            return context == null || string.IsNullOrEmpty(context.XTraceId) || string.IsNullOrEmpty(context.EdgeId);
        }
    }
}

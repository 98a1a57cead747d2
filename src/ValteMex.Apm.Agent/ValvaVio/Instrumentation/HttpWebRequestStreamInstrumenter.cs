using System.Net;
using System.Reflection;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// The span of a request with a body (PUT/POST) begins when the body's stream is opened,
    /// while its headers can still carry the trace. The request is then marked, so that its
    /// GetResponse reports no second entry and closes this span.
    /// </summary>
    [Instrumenter]
    public class HttpWebRequestStreamInstrumenter : HttpWebRequestInstrumenter
    {
        public override bool IsTargetMethod(MethodBase method)
        {
            return method.DeclaringType == typeof(HttpWebRequest) && method.Name == "GetRequestStream";
        }

        public override AsyncMethodSupport AsyncSupport
        {
            get { return AsyncMethodSupport.NotSupported; }
        }

        /// <summary>
        /// Marks the request with its span's entry id; the span stays open.
        /// </summary>
        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
        {
            string[] hints = { string.Format("{0}:{1}", __this__.GetHashCode(), GetType()) };
            XTraceContext context;
            if (XTraceContextMap.TryFind(hints, out context))
            {
                HttpWebRequest request = (HttpWebRequest)__this__;
                request.Headers[_RequestStream] = true.ToString();
                request.Headers[_Edge] = context.Data[_Edge] as string;
                XTraceContextMap.TryRemove(hints);
            }
        }
    }
}

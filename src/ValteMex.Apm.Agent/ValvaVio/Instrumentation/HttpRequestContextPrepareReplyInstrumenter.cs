/*
 * When a WCF service replies through HttpRequestContext.OnReply, copies the X-Trace-Edge-End value
 * from the incoming HTTP request into the outgoing HTTP response headers. Prologue goes from the
 * request context to its request message and reads the HTTP request property through
 * GetHTTPRequest. It then reaches the response headers by reflection through the listenerContext
 * field, its Response and its Headers. A missing link anywhere in that chain ends the work
 * quietly. Every exception is caught and logged, so the reply itself goes on, and Epilogue only
 * logs.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ValvaVio.Instrumentation {
    [Instrumenter]
    public class HttpRequestContextPrepareReplyInstrumenter : ImmutableWCFRuntimeBase {
        private static TracingScope _scope = new TracingScope("ValvaVio.Instrumentation.ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter", TracingScope.EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_AFTER_RECEIVE_REQUEST_CORE_INSTRUMENTER);

        public override string LayerName {
            get { return "WCF-Service"; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            return string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Channels.HttpRequestContext.OnReply");
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "HttpRequestContextPrepareReplyInstrumenter.Prologue(): Invoked.");

            try {
                // Read X-Trace-Edge-End from Request Header 
                RequestContext requestContext = __this__ as RequestContext;
                // __this__ is cast with as, so an instance that is not a RequestContext gives null
                // here, and the resulting exception lands in the outer catch.
                Message request = requestContext.RequestMessage;

                HttpRequestMessageProperty httpRequest;
                try {
                    // A failure while reading the HTTP property is logged at INFO rather than
                    // ERROR and ends the prologue.
                    httpRequest = GetHTTPRequest(request);
                } catch (Exception e) {
                    _scope.TraceFormat(TracingScope.LogLevel.INFO, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "HttpRequestContextPrepareReplyInstrumenter.Epilogue(): HttpRequest is no longer able to be read. {0}", e.Message);
                    return;
                }

                // A message without the httpRequest property yields null here; the resulting
                // exception is caught by the outer handler.
                string edgeEnd = httpRequest.Headers[EdgeEnd];
            
                // A missing header and an empty header both end the prologue without touching the
                // response.
                if (String.IsNullOrEmpty(edgeEnd)) {
                    _scope.Trace(TracingScope.LogLevel.INFO, TracingScope.EVENT_ID_EPILOGUE, "X-Trace-Edge-End not found in WCF Message Header.");
                    return;
                }

                object context;
                // listenerContext is read by reflection, public or not; GetField leaves context
                // null when the field is absent or unreadable.
                GetField(requestContext, "listenerContext", out context);
                if (context == null) {
                    return;
                }
                object response;
                GetProperty(context, "Response", out response);
                if (response == null) {
                    return;
                }
                object headers;
                GetProperty(response, "Headers", out headers);
                if (headers == null) {
                    return;
                }

                // This is an as cast, so a Headers object that is not a NameValueCollection
                // reaches SetResponseHeader as null.
                var responseHeaders = headers as NameValueCollection;
                Constants.SetResponseHeader(responseHeaders, edgeEnd);
            } catch (Exception e) {
                // Any failure in the chain is logged with its stack trace and swallowed, so
                // OnReply itself still runs.
                _scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "HttpRequestContextPrepareReplyInstrumenter.Epilogue(): An error trying to set the http resonse header. {0}", e.Message);
                _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        }

        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) {
            _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EPILOGUE, "HttpRequestContextPrepareReplyInstrumenter.Epilogue(): Invoked.");
        }
    }
}

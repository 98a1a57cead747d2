using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ValteMex.Agent;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation
{
    [Instrumenter]
    public class HttpClientHandlerSendAsyncInstrumenter : InstrumentedMethodBase
    {
        /// <summary>
        /// This tracing scope is shared by all instances because the response handlers are static.
        /// </summary>
        private static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.HttpClientHandlerSendAsyncInstrumenter", TracingScope.EVENT_ID_TYPE_HTTP_CLIENT_HANDLER_INSTRUMENTER);

        const string LAYER_NAME = "HttpClient";

        /// <summary>
        /// Returns the name of the layer on which the method's implementation will be instrumented.
        /// </summary>
        public override string LayerName { get { return LAYER_NAME; } }

        /// <summary>
        /// Gets a value indicating whether the specified method is the method that should be instrumented.
        /// </summary>
        /// <param name="method">Method to check.</param>
        /// <returns>True if the method should be instrumented with this Instrumenter, false if not.</returns>
        public override bool IsTargetMethod(System.Reflection.MethodBase method)
        {
            // Matching is done by the declaring type's full name and the method name only, so
            // every overload with that name is instrumented.
            return ((method.DeclaringType.ToString().Equals("System.Net.Http.HttpClientHandler") && (method.Name.Equals("SendAsync")))
                 || (method.DeclaringType.ToString().Equals("System.Net.Http.HttpClient") && (method.Name.Equals("Send")))
                 || (method.DeclaringType.ToString().Equals("System.Net.Http.HttpMessageHandler") && (method.Name.Equals("SendAsync"))));
        }

        /// <summary>
        /// Reports the entry event for the request about to be sent.
        /// </summary>
        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            SendEnterEvent(args[0] as HttpRequestMessage);
        }

        /// <summary>
        /// Reports the exit event once the returned task has finished, without blocking the caller;
        /// HttpClient.Send returns the response itself.
        /// </summary>
        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
        {
            Task<HttpResponseMessage> response = returnValue as Task<HttpResponseMessage>;
            if (response != null)
                response.ContinueWith(TryProcessResponse, TaskContinuationOptions.ExecuteSynchronously);
            else
                TryLeaveEvent(returnValue as HttpResponseMessage, false);
        }

        /// <summary>
        /// Logs the entry event.
        /// </summary>
        private void SendEnterEvent(HttpRequestMessage request)
        {
            // build a sufficient list of key-values to satisfy the RUM reporting collector
            // on KeyValueInfo
            List<string> keyValues = new List<string>();
            // These two keys are always added, even when the request has no URI, method or
            // content.
            keyValues.Add(new KeyValue("IsService", "True").ToString());
            keyValues.Add(new KeyValue("Spec", "rsc").ToString());

            // on RequestContext
            if (request.RequestUri != null)
            {
                // The URL is rebuilt from scheme, host, port and path plus query, so user info and
                // the fragment in the original URI are left out.
                UriBuilder uri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, request.RequestUri.AbsolutePath, request.RequestUri.Query);
                keyValues.Add(new KeyValue("RemoteURL", uri.ToString()).ToString());
            }

            if (request.Method != null)
            {
                keyValues.Add(new KeyValue("HTTPMethod", request.Method.Method).ToString());
            }

            if (request.Content != null && request.Content.Headers != null)
            {
                if (request.Content.Headers.ContentLength != null)
                {
                    // A zero content length is not reported; only positive sizes become
                    // BytesUploaded.
                    if (request.Content.Headers.ContentLength.Value > 0)
                    {
                        keyValues.Add(new KeyValue("BytesUploaded", request.Content.Headers.ContentLength.Value.ToString()).ToString());
                    }
                }
            }

            // Send Stacktrace
            Helpers.Backtrace.SetBackTrace(keyValues, 2);

            // Enter outbound http request exit layer
            if (!AbstractOboeManaged.Instance.Enter(LayerName, keyValues, false, false, false, false))
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, "HttpClientSendAsyncInstrumenter.TryEnterEvent(): Failed to report Enter event.");
        }

        /// <summary>
        /// Decides what kind of response has been returned by the method that was instrumented.
        /// </summary>
        /// <param name="response">Response from the instrumented method.</param>
        private static void TryProcessResponse(Task<HttpResponseMessage> response)
        {
            // Any exception raised while reporting is logged and swallowed, so instrumentation
            // never changes the outcome of the instrumented task.
            try
            {
                if (response == null)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Exception, TracingScope.EVENT_ID_EPILOGUE_ERROR, "HttpClientHandlerSendAsyncInstrumenter.TryProcessResponse Task<HttpResponseMessage> is null");
                    return;
                }

                // A faulted or cancelled task is reported as an error leave; reading Result on it
                // would throw instead.
                if (response.Status == TaskStatus.Faulted || response.Status == TaskStatus.Canceled)
                {
                    TryLeaveEventError((Exception)response.Exception ?? new TaskCanceledException(response));
                    return;
                }

                TryLeaveEvent(response.Result);
            }
            catch (Exception e)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Exception, TracingScope.EVENT_ID_EPILOGUE_ERROR, "HttpClientHandlerSendAsyncInstrumenter.TryProcessResponse error:{0}", e.Message);
                Scope.TraceFormat(TracingScope.LogLevel.Exception, TracingScope.EVENT_ID_EPILOGUE_ERROR, "HttpClientHandlerSendAsyncInstrumenter.TryProcessResponse stack trace:{0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Logs the exit event of the response.
        /// </summary>
        /// <param name="response">Response to process.</param>
        /// <param name="async">Whether the Async key is reported.</param>
        private static void TryLeaveEventError(Exception exception, bool async = true)
        {
            // Exit R outbound http request exit layer
            // create the necessary LeaveEvent key values
            List<string> keyValues = new List<string>();
            if (async) keyValues.Add(new KeyValue("Async", true.ToString()).ToString());
            // For a faulted task this is usually an AggregateException, so its type name and
            // message are what get reported.
            keyValues.Add(new KeyValue("ErrorClass", exception.GetType().Name).ToString());
            keyValues.Add(new KeyValue("ErrorMsg", exception.Message).ToString());

            if (!AbstractOboeManaged.Instance.Leave(LAYER_NAME, keyValues, "", false))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "HttpClientSendAsyncInstrumenter.TryLeaveEvent(): Failed to report Leave event.");
            }
        }

        private static void TryLeaveEvent(HttpResponseMessage response, bool async = true)
        {
            // Exit R outbound http request exit layer
            // create the necessary LeaveEvent key values
            List<string> keyValues = new List<string>();
            if (async) keyValues.Add(new KeyValue("Async", true.ToString()).ToString());
            if (response != null)
            {
                // The numeric status code is sent, for example 404 rather than NotFound.
                keyValues.Add(new KeyValue("HTTPStatus", Convert.ToInt32(response.StatusCode).ToString()).ToString());
                // this can be a span and should not impact the http status result
                try
                {
                    // A failure while reading the body headers is caught locally, so the status
                    // code above is still reported.
                    if (response.Content != null && response.Content.Headers != null)
                    {
                        if (response.Content.Headers.ContentLength != null)
                        {
                            // Unlike the upload size, a length of zero is reported here.
                            keyValues.Add(new KeyValue("BytesDownloaded", response.Content.Headers.ContentLength.Value.ToString()).ToString());
                        }

                    }
                }
                catch (Exception e)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Exception, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "HttpClientSendAsyncInstrumenter.TryLeaveEvent(): Issue with reporting BytesDownloaded: {0}", e.Message);
                }

                // this can be a span and should not impact the http status result
                try
                {
                    // The header lookup has its own try block, so a bad reply header cannot stop
                    // the Leave event from being sent.
                    if (response.Headers != null && response.Headers.Contains(Constants.GetOutboundTraceReplyHeader()))
                    {
                        IEnumerable<string> outboundXTraceIds = null;
                        // Only the first value of the reply header is used when the header appears
                        // more than once.
                        if (response.Headers.TryGetValues(Constants.GetOutboundTraceReplyHeader(), out outboundXTraceIds))
                        {
                            // the following supports any instrumenter context processor
                            string outboundXTraceId = outboundXTraceIds.First();
                            // verify we have not extracted a non-traced value when the outboundxtraceId is extracted
                            if (!AbstractOboeManaged.TraceIdNotSampled(outboundXTraceId))
                            {
                                // Set a clone of original request trace id to update the edge on next Leave event.
                                // this will not change the original
                                AbstractOboeManaged.SetEdgeId(keyValues, outboundXTraceId);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Exception, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "HttpClientSendAsyncInstrumenter.TryLeaveEvent(): Issue with reporting Edge: {0}", e.Message);
                }
            }

            // The Leave event is sent even when the response is null; it then carries only the
            // Async flag.
            if (!AbstractOboeManaged.Instance.Leave(LAYER_NAME, keyValues, "", false))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "HttpClientSendAsyncInstrumenter.TryLeaveEvent(): Failed to report Leave event.");
            }
        }

        /// <summary>
        /// Gets a value determining whether the instrumentation should only run if X-Trace context is already present.
        /// </summary>
        public override bool MustHaveContext
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value determining whether the instrumentation should only run if X-Trace ID is provided and valid.
        /// </summary>
        public override bool MustHaveTraceId
        {
            // Instrumentation runs only when a valid trace id is present, although an existing
            // context is not required.
            get { return true; }
        }

        /// <summary>
        /// Gets a value determining whether the instrumentation should only run if Oboe is initialized.
        /// </summary>
        public override bool MustHaveOboeInitialized
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether to skip processing this Layer span depending on configured flag
        /// </summary>
        protected override bool ReEntryFilteringEnabled
        {
            get
            {
                // Re-entry filtering is turned off, so nested calls to the matched methods each
                // report their own Enter and Leave events.
                return false;
            }
        }
    }
}

/*
 * Middleware that traces the requests passing through it. Before calling the next delegate it
 * starts the trace through HttpRequestHandler.BeginRequest and registers an OnStarting callback
 * that writes the trace id and options response headers. Afterwards, in a finally block, it calls
 * HttpRequestHandler.EndRequest with the error state and the exit edge captured at the start. The
 * static constructor runs once per process; if it finds an older ValvaVio.Instrumentation.Internal
 * assembly loaded, it sets _middlewareDisabled and Invoke then only passes requests on. Failures
 * in the tracing steps are logged and do not stop the request.
 */
using ValvaVio.Instrumentation.Implementation.Handler;
using ValvaVio.Agent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ValvaVio.Instrumentation
{
    public class ValvaVioMiddleware
    {
        private readonly RequestDelegate _next;
        private static readonly TracingScope _scope;
        /// <summary>
        /// Assigned only when the constructor's scan finishes without disabling the middleware, and
        /// null otherwise, so every use checks it first.
        /// </summary>
        private static IInstrumentationAPI _handler;
        private static bool _middlewareDisabled ;


        /// <summary>
        /// Scans only the assemblies already loaded when the type is first used; an assembly loaded
        /// later is never checked.
        /// </summary>
        static ValvaVioMiddleware()
        {
            _scope = new TracingScope(typeof(ValvaVioMiddleware).FullName, 10000);

            _middlewareDisabled=false;
            try
            {
                //Check to see if an older nuget SDK is being used. If so, disable it as the the auto-instrumentation middleware persists.

                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var item in assemblies)
                {
                    try
                    {
                        AssemblyName name = new AssemblyName(item.FullName);

                        // Any version up to 4.0, for example 3.5 or 4.0, counts as older.
                        if (name.Name.Equals("ValvaVio.Instrumentation.Internal", StringComparison.InvariantCultureIgnoreCase) && (name.Version.Major < 4 || (name.Version.Major == 4 && name.Version.Minor == 0)))
                        {
                            // For example, versions 3.9 and 4.0.5 disable the middleware, while
                            // 4.1 does not. Returning here also leaves _handler null.
                            _scope.TraceFormat(TracingScope.LogLevel.WARN, TracingScope.EVENT_ID_INSTRUMENTER_CREATE_INSTANCE, "Automatic Instrumentation Middleware has been DISABLED as an older version of the ValvaVio .NET Core Nuget SDK is being used. Nuget SDK Version: {0}", name.Version.ToString());
                            _middlewareDisabled = true;
                            return;
                        }
                    }
                    catch (Exception nugetCheckException)
                    {
                        // A failure on one assembly is logged and the scan moves on to the next.
                        _scope.TraceFormat(TracingScope.LogLevel.WARN, 0, "Error with checking Nuget SDK version: {0}", nugetCheckException.Message);
                    }
                }

                _handler = new RealHandler();
                _scope.Trace(TracingScope.LogLevel.TRACE, 0, "ValvaVio middleware initialized");
            }
            catch (Exception e)
            {
                // Here _middlewareDisabled stays false and _handler may be null, so requests are
                // still traced but exceptions are not reported.
                _scope.TraceFormat(TracingScope.LogLevel.WARN, 0, "Initialization failed : {0}", e.Message);
            }
        }

        public ValvaVioMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            if (_middlewareDisabled)
            {
                await _next.Invoke(context);
                return;
            }

            string xTraceResponseId = string.Empty;
            string xTraceOptionsResponseHeader = string.Empty;
            string exitEdgeId = string.Empty;
            try
            {
                BeginRequest(context, out exitEdgeId, out xTraceResponseId, out xTraceOptionsResponseHeader);
                // Headers can only change before the response starts, so they are written from
                // OnStarting. The lambda reads the locals when it runs, after BeginRequest has
                // filled them.
                context.Response.OnStarting(() => {
                    SetXTraceResponseHeader(context, xTraceResponseId, xTraceOptionsResponseHeader);
                    return Task.CompletedTask;
                });
            }
            catch (Exception e)
            {
                _scope.TraceFormat(TracingScope.LogLevel.WARN, 0, "Failed to instrument the http request start : {0}. Actual code execution is not affected.", e.Message);
            }

            var hasError = false;
            try
            {
                await _next.Invoke(context);
            }
            catch (Exception e)
            {
                // The exception is reported and hasError is set before the finally block runs, so
                // EndRequest sees the failure.
                if (_handler != null) 
                {
                    _handler.ReportException(e);
                }
                hasError = true;
                // The server answers an unhandled exception with 500 unless the response has started.
                if (!context.Response.HasStarted)
                    context.Response.StatusCode = 500;
                // Rethrown so outer middleware and the server still handle the exception.
                throw;
            }
            finally
            {
                try
                {
                    // Runs on both success and failure; its own exceptions are logged, so they
                    // never replace the request's outcome.
                    EndRequest(context, hasError, exitEdgeId);
                }
                catch (Exception e)
                {
                    _scope.TraceFormat(TracingScope.LogLevel.WARN, 0, "Failed to instrument the http request end : {0}. Actual code execution not affected.", e.Message);
                }
            }
        }


        private static void BeginRequest(
            HttpContext context,
            out string exitEdgeId,
            out string xTraceResponseId,
            out string xTraceOptionsResponseHeader
        )
        {
            // Outputs are set empty first, so a failure below hands empty values back to Invoke.
            exitEdgeId = String.Empty;
            xTraceResponseId = String.Empty;
            xTraceOptionsResponseHeader = String.Empty;

            try
            {
                var url = GetAbsoluteUri(context.Request, OboeInit.IncludeQueryString);
                // Both the absolute and the raw URL honor OboeInit.IncludeQueryString.
                var rawUrl = GetRawUrl(context, OboeInit.IncludeQueryString);
                var path = context.Request.Path;

                HttpRequestHandler.BeginRequest(_scope,
                    context, rawUrl, url, path, out xTraceOptionsResponseHeader, out xTraceResponseId);

                // The edge id is read from XTraceContext.Current after
                // HttpRequestHandler.BeginRequest has run, and is kept only when non-empty.
                if (!String.IsNullOrEmpty(XTraceContext.Current.EdgeId))
                {
                    exitEdgeId = XTraceContext.Current.EdgeId;
                }

            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "HttpInstrumentationModule.OnBeginRequest(): exception " + ex.Message + " thrown");
                _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        private void SetXTraceResponseHeader(HttpContext httpContext, string xTraceId, string xTraceOptionsResponseHeader)
        {
            try
            {
                // An inbound trace response header that is already present is left unchanged.
                SetResponseHeader(httpContext.Response.Headers, xTraceId);
#pragma warning disable CS0618 // Type or member is obsolete
                if (!String.IsNullOrEmpty(xTraceOptionsResponseHeader))
#pragma warning restore CS0618 // Type or member is obsolete
                    httpContext.Response.Headers.Add("X-Trace-Options-Response", xTraceOptionsResponseHeader);
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "HttpInstrumentationModule.Setting exception " + ex.Message + " thrown");
                _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        private static void EndRequest(
            HttpContext context,
            bool hasError,
            string exitEdgeId
        )
        {
            // The exception handler feature carries an exception that exception handler middleware
            // caught, which is reported here. It marks the request as an error only when
            // OboeInit.ErrorMetricsIncludeApplicationErrorHandled is set.
            var exception = context.Features.Get<IExceptionHandlerFeature>();
            if (exception != null)
            {
                // _handler is null when its construction failed at startup.
                if (_handler != null)
                    _handler.ReportException(exception.Error);
                if (OboeInit.ErrorMetricsIncludeApplicationErrorHandled)
                {
                    hasError = true;
                }
            }

            var url = GetAbsoluteUri(context.Request, OboeInit.IncludeQueryString);
            
            HttpRequestHandler.EndRequest(_scope, context, hasError, url, exitEdgeId);
          
        }

        private static void SetResponseHeader(IHeaderDictionary headers, string xTraceId)
        {
            if (headers.ContainsKey(Constants.GetInboundTraceResponseHeader()))
            {
                return;
            }
            headers.Add(Constants.GetInboundTraceResponseHeader(), xTraceId);


        }

        private static string GetAbsoluteUri(HttpRequest request, bool includeQuery)
        {
            return String.Format(
            "{0}://{1}{2}{3}",
            request.Scheme,
            request.Host,
            request.Path,
            includeQuery ? request.QueryString.ToString() : String.Empty);
        }

        private static string GetRawUrl(HttpContext context, bool includeQuery)
        {
            // RawTarget is the request target as received, before path decoding.
            string rawUrl = context.Features.Get<IHttpRequestFeature>().RawTarget;

            //get full path, drops port and querystring.
            Uri myUri = new Uri(String.Format("{0}://{1}{2}", context.Request.Scheme, context.Request.Host, rawUrl));

            return myUri.Scheme + "://" + myUri.Authority + (includeQuery ? myUri.PathAndQuery : myUri.AbsolutePath);

        }
    }
}

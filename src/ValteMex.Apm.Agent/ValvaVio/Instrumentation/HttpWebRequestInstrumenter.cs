using ValvaVio;
using ValvaVio.Instrumentation.Helpers;
using ValteMex.Agent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using oboe.managed.Helpers;

namespace ValvaVio.Instrumentation
{
	/// <summary>
	/// HttpWebRequestInstrumenter provides cross-host tracing for outgoing HTTP calls.
	/// </summary>
	[ValvaVio.Instrumentation.Instrumenter]
	public class HttpWebRequestInstrumenter : InstrumentedAsyncMethodBase
	{
		#region Private/internal members

		// The set of {methodName, hasOneArg} tuples we wish to patch.
		// A value of "false" would suggest there are multiple methods grouped
		// under the same name. In that case, use IsTargetMethod() to
		// wire it up instead add'l.
		private static Dictionary<string, bool> _TargetMethods = new Dictionary<string, bool>();

		static HttpWebRequestInstrumenter()
		{
			_TargetMethods.Add("BeginGetResponse", true);
			_TargetMethods.Add("EndGetResponse", true);
			_TargetMethods.Add("GetResponse", true);
		}

		#endregion

		#region Instrumenter methods

		/// <summary>
		/// Tells whether or not this instrumenter is a viable candidate
		/// to patch the target method.
		/// </summary>
		/// <param name="method">The method that needs patching.</param>
		/// <returns>TRUE if this instrumenter should patch method; FALSE otherwise.</returns>
		public override bool IsTargetMethod(MethodBase method)
		{
			// Refuse to instrument if we are not the owner...
			if (method.DeclaringType != typeof(HttpWebRequest))
				return false;

			return _TargetMethods.ContainsKey(method.Name);
		}

		/// <summary>
		/// Gets the layer name.
		/// </summary>
		public override string LayerName
		{
			get
			{
				return LayerNameSet;
			}
		}
		/// <summary>
		/// Gets the layer name.
		/// </summary>
		public static string LayerNameSet
		{
			get
			{
				return Enum.GetName(typeof(Layers), Layers.HttpWebRequest);
			}
		}

		/// <summary>
		/// Get the method name of an async method name if current method was called by an 
		/// async operation.
		/// </summary>
		/// <param name="sender"></param>
		/// <returns></returns>
		protected override string GetCallbackLayerName(Object sender)
		{
			return "BeginGetResponse";
		}

		/// <summary>
		/// Gets a value that indicates if target method is async.
		/// </summary>
		public override AsyncMethodSupport AsyncSupport { get { return AsyncMethodSupport.Async; } }

        /// <summary>
        /// Overridden to disable reentry filtering because it is already being done in OboeManaged.
        /// </summary>
        protected override bool ReEntryFilteringEnabled { get { return false; } }

        /// <summary>
		/// Invoked before the instrumented method. Supports synchronous methods only.
		/// </summary>
		/// <param name="__this__">A reference to "this".</param>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <param name="directives">A handle providing more control over instrumentation.</param>
		public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives)
		{
			Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, "HttpWebRequestInstrumentation.Prologue(): Invoked. TID={0}", Thread.CurrentThread.ManagedThreadId);

			// Can only support synchronous HttpWebRequest.GetResponse() calls...
			HttpWebRequest request = __this__ as HttpWebRequest;

			if (!AbstractOboeManaged.Instance.HasTracingContext)
			{
				// With no active trace but a non-traced ID set (for example a transaction filter),
				// the ID is still forwarded so the called service makes the same sampling
				// decision.
				if (AbstractOboeManaged.Instance.NonTraceId != "" && AbstractOboeManaged.Instance.NonTraceId != null)
				{
					request.Headers.Add(Constants.GetOutboundTraceRequestHeader(), AbstractOboeManaged.Instance.NonTraceId);
					Constants.SetorUpdateOutboundTraceStateHeaderCollection(Scope, request.Headers, AbstractOboeManaged.Instance.NonTraceId, AbstractOboeManaged.Instance.TraceState);
				}
				Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE_ERROR, "HttpWebRequestInstrumentation.Prologue(): Must have context");
                return;
			}

            XTraceContext context = XTraceContext.Current;
            // The request-stream marker is moved from the request headers into context data so it
            // is not sent to the remote service while still marking the call as PUT/POST.
            string tempStringRef = request.Headers[_RequestStream];
            if (!string.IsNullOrEmpty(tempStringRef))
			{
				context.Data.Add(_RequestStream, tempStringRef);
                request.Headers.Remove(_RequestStream);
			}

			// Begin a new trace...
			if (BeginTrace(request, false, ref context))
			{
				Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "HttpWebRequestInstrumenter.Prologue(): XTraceID={0}.", context.XTraceId);

				// Store the request object so that we can extract its endpoint in CreateTraceData()...
				if (!context.Data.ContainsKey("__this__"))
				{
					context.Data.Add("__this__", __this__);
				}

				// Storing a reference to the context...
				XTraceContextMap.TryAdd(context, new string[] { __this__.GetHashCode().ToString(), string.Format("{0}:{1}", (__this__.GetHashCode()).ToString(), this.GetType().ToString()) });
            }
			else
			{
				Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, "HttpWebRequestInstrumenter.Prologue(): Failed to begin trace");
			}
		}

		/// <summary>
		/// Invoked after the instrumented method. Supports synchronous methods only.
		/// </summary>
		/// <param name="__this__">A reference to "this".</param>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <param name="returnValue">What the instrumented method is returning.</param>
		/// <param name="directives">A handle providing more control over instrumentation.</param>
		public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE, "HttpWebRequestInstrumentation.Epilogue(): Invoked.");

			if (!AbstractOboeManaged.Instance.HasTracingContext)
			{
				Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE_ERROR, "HttpWebRequestInstrumentation.Epilogue(): Must have context");
				return;
			}

			string[] hints = new string[] { (__this__.GetHashCode()).ToString() };
			System.Net.HttpWebResponse webResponse = returnValue as System.Net.HttpWebResponse;
			if (webResponse != null)
			{
				XTraceContext xtraceCntxt = null;
				if (XTraceContextMap.TryFind(hints, out xtraceCntxt))
				{
					// Uses Add, so a second Epilogue for the same context would throw; EndEpilogue
					// checks for this key before adding.
					xtraceCntxt.Data.Add("HttpWebResponse", webResponse);
                    try
                    {
                        xtraceCntxt.Data.Add("HttpWebResponseData", new ResponseData(webResponse.ContentLength, webResponse.StatusCode, webResponse.Headers));
                    }
                    catch (System.Exception e)
                    {
                        Scope.Trace(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_EPILOGUE_ERROR, string.Format("HttpWebRequestInstrumenter.EndEpilogue(): copying data from HttpWebResponse exception {0} thrown", e.Message));
                        Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                    }
                }

                // Now, we set the context - passing both the task id and edge id.
                if (!XTraceContext.IsTraceIdsNotSet(xtraceCntxt) && !string.IsNullOrEmpty(webResponse.Headers[Constants.GetOutboundTraceReplyHeader()]) &&
					!AbstractOboeManaged.TraceIdNotSampled(webResponse.Headers[Constants.GetOutboundTraceReplyHeader()])) {
					XTraceContext ctx = new XTraceContext(xtraceCntxt.XTraceId, webResponse.Headers[Constants.GetOutboundTraceReplyHeader()]);
					if (!AbstractOboeManaged.Instance.SetContext(ctx))
					{
						Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "HttpWebRequestInstrumenter::Epilogue(): Attempting to set context has failed.");
					}
				}
			}
			EndTrace(hints, false);
        }

		/// <summary>
		/// Invoked before the instrumented BeginXXX() method is invoked. Supports asynchronous methods only.
		/// </summary>
		/// <param name="__this__">A reference to "this".</param>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <param name="directives">A handle providing more control over instrumentation.</param>
		/// <remarks>
		/// The calling sequence is as follows: BeginPrologue()-->Epilogue()-->BeginCallbackEntry()-->BeginCallbackExit()
		/// </remarks>
		public override void BeginPrologue(object __this__, object[] args, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_BEGIN_PROLOGUE, "HttpWebRequestInstrumentation.BeginPrologue(): Invoked.");

			HttpWebRequest request = __this__ as HttpWebRequest;

			// Getting T-TraceID set by an HttpModule
			string tParentTraceID = request.Headers[_TTraceID];
			Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, "HttpWebRequestInstrumentation.BeginPrologue(): Getting T-TraceID:{0}.", tParentTraceID);

			// An incoming T-TraceID from the HttpModule takes priority over any existing context.
			if (tParentTraceID != null && tParentTraceID != "")
			{
				// An unsampled parent ID tears down any active context and is remembered as the
				// non-traced ID, so it is forwarded without tracing.
				if (AbstractOboeManaged.TraceIdNotSampled(tParentTraceID))
				{
					if (AbstractOboeManaged.Instance.HasTracingContext)
					{
						Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, "HttpWebRequestInstrumentation.BeginPrologue(): context needed to be destroyed");
						AbstractOboeManaged.Instance.DestroyContext();
					}
					AbstractOboeManaged.Instance.NonTraceId = tParentTraceID;
					return;
				}

				// The parent ID serves as both trace ID and edge ID of the new context.
				if (!AbstractOboeManaged.Instance.SetContext(new XTraceContext(tParentTraceID, tParentTraceID)))
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_BEGIN_PROLOGUE_ERROR, "HttpWebRequestInstrumentation.BeginPrologue(): Setting context has failed.");
                    return;
				}
			}
			else
			{
				if (!AbstractOboeManaged.Instance.HasTracingContext) { // we have no incoming context and we're not tracing

					if (AbstractOboeManaged.Instance.NonTraceId != "" && AbstractOboeManaged.Instance.NonTraceId != null)
					{ // we have a transaction filter

						request.Headers.Add(Constants.GetOutboundTraceRequestHeader(), AbstractOboeManaged.Instance.NonTraceId);
						Constants.SetorUpdateOutboundTraceStateHeaderCollection(Scope, request.Headers, AbstractOboeManaged.Instance.NonTraceId, AbstractOboeManaged.Instance.TraceState);
					}
					Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "HttpWebRequestInstrumentation.BeginPrologue(): Must have context to trace");
					return;
				}
			}
			base.BeginPrologue(__this__, args, directives);
		}

		/// <summary>
		/// Invoked after the instrumented BeginXXX() method is invoked. Supports asynchronous methods only.
		/// </summary>
		/// <param name="__this__">A reference to "this".</param>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <param name="returnValue">Whatever the instrumented method is returning.</param>
		/// <param name="directives">A handle providing more control over instrumentation.</param>
		public override void BeginEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_BEGIN_EPILOGUE, "HttpWebRequestInstrumenter.BeginEpilogue(): Invoked.");
		}

		/// <summary>
		/// Invoked before the instrumented EndXXX() method is invoked. Supports asynchronous methods only.
		/// </summary>
		/// <param name="__this__">A reference to "this".</param>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <param name="directives">A handle providing more control over instrumentation.</param>
		/// <remarks>
		/// The calling sequence is as follows-->BeginCallbackEntry()-->EndPrologue()-->Epilogue()-->BeginCallbackExit()
		/// </remarks>
		public override void EndPrologue(object __this__, object[] args, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_END_PROLOGUE, "HttpWebRequestInstrumenter.EndPrologue(): Invoked.");
        }

        /// <summary>
		/// Invoked after the instrumented EndXXX() method is invoked. Supports asynchronous methods only.
		/// </summary>
		/// <param name="__this__">A reference to "this".</param>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <param name="returnValue">Whatever the instrumented method is returning.</param>
		/// <param name="directives">A handle providing more control over instrumentation.</param>
		public override void EndEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_END_EPILOGUE, "HttpWebRequestInstrumenter.EndEpilogue(): Invoked.");

			XTraceContext context = null;
			// The key is "<hash>:<instrumenter type>", the same second key that Prologue
			// registers, so a context can be found both from the synchronous hint and from this
			// per-type hint.
			string[] hints = new string[] { string.Format("{0}:{1}", (__this__.GetHashCode()).ToString(), this.GetType().ToString()) };
			// The guard on an existing "HttpWebResponse" entry keeps Data.Add from throwing a
			// duplicate-key exception when Epilogue has already stored the response for the same
			// context.
			if (XTraceContextMap.TryFind(hints, out context) && returnValue != null && !context.Data.ContainsKey("HttpWebResponse"))
			{
				context.Data.Add("HttpWebResponse", returnValue);
                try
                {
                    HttpWebResponse webResponse = returnValue as HttpWebResponse;
                    // A copy of length, status and headers is kept because the caller may dispose
                    // the response before the exit event is built; CreateTraceData falls back to
                    // this copy on ObjectDisposedException.
                    context.Data.Add("HttpWebResponseData", new ResponseData(webResponse.ContentLength, webResponse.StatusCode, webResponse.Headers));
                }
                catch (System.Exception e)
                {
                    Scope.Trace(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_EPILOGUE_ERROR, string.Format("HttpWebRequestInstrumenter.EndEpilogue(): copying data from HttpWebResponse exception {0} thrown", e.Message));
                    Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                }
            }
		}

		/// <summary>
		/// Can be used to intercept the OboeManaged.Enter() call so that we can modify the KVP collection sent in X-Trace header.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="context"></param>
		protected virtual void OnEntryEventSent(object sender, ref XTraceContext context)
		{
			HttpWebRequest request = sender as HttpWebRequest;

			if (request != null) {
				if(string.IsNullOrEmpty(request.Headers[Constants.GetOutboundTraceRequestHeader()]))
				{
					request.Headers.Add(Constants.GetOutboundTraceRequestHeader(), XTraceContext.Current.EdgeId);
					Constants.SetorUpdateOutboundTraceStateHeaderCollection(Scope, request.Headers, XTraceContext.Current.EdgeId, AbstractOboeManaged.Instance.TraceState);
				}
				else if(!IsPutOrPost(request, ref context))
				{
					request.Headers[Constants.GetOutboundTraceRequestHeader()] = XTraceContext.Current.EdgeId;
					Constants.SetorUpdateOutboundTraceStateHeaderCollection(Scope, request.Headers, XTraceContext.Current.EdgeId, AbstractOboeManaged.Instance.TraceState);
                }
			}
		}

		/// <summary>
		/// Gets the specified async invocation pattern. Can be invoked only once per method signature.
		/// </summary>
		/// <param name="args">A list of arguments provided to the method.</param>
		/// <returns></returns>
		public override AsyncPatternProperties GetAsyncPatternProperties(object[] args)
		{
			if (MatchSignature(args, new Type[] { typeof(System.AsyncCallback), typeof(Object) }))
			{
				// Index 0 is the AsyncCallback argument and index 1 the state object, matching
				// BeginGetResponse(AsyncCallback, object).
				return new AsyncPatternProperties(0, 1);
			}

			// Null means the arguments do not follow the Begin pattern with callback and state.
			return null;
		}

		/// <summary>
		/// Extracts required attributes from the sender.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="entryEvent">Event type.</param>
		/// <param name="isAsync">Whether or not this is an async operation.</param>
		/// <param name="moreData"></param>
		/// <returns>KeyValue list.</returns>
		public override List<string> CreateTraceData(object sender, bool entryEvent, bool isAsync, List<string> moreData = null)
		{
			HttpWebRequest webRequest = sender as HttpWebRequest;
			if (webRequest == null)
			{
				throw new ArgumentNullException("HttpWebRequest was not provided. Required in order to extract endpoint's URL.");
			}

			List<string> kvps = new List<string>();

			if (entryEvent)
			{
				string remoteUrl = string.Empty;
				if (webRequest.RequestUri != null) {
					// Rebuilt from scheme, host, port and path so that user info in the URI is not
					// reported.
					remoteUrl = new UriBuilder(webRequest.RequestUri.Scheme, webRequest.RequestUri.Host, webRequest.RequestUri.Port, webRequest.RequestUri.AbsolutePath, webRequest.RequestUri.Query).ToString();
				}

				// Always add first to ensure correct data filtering in the ValvaVio UI
				kvps.AddRange(new string[] {
					new KeyValue("RemoteURL", remoteUrl).ToString(),
					new KeyValue("IsService", "True").ToString(),
					new KeyValue("Spec", "rsc").ToString(),
					new KeyValue("HTTPMethod", webRequest.Method).ToString(),
				});				
				// The skip depth is one frame deeper on the async path because of the extra
				// wrapper frame.
				Helpers.Backtrace.SetBackTrace(kvps, (isAsync ? 5 : 4));
				if (webRequest.ContentLength > 0)
				{
					kvps.Add(new KeyValue("BytesUploaded", webRequest.ContentLength.ToString()).ToString());
				}
				// entryEvent is always true inside this block, so this condition is never met and
				// no Async key is added here.
				if (!entryEvent & isAsync) {
					kvps.Add(new KeyValue("Async", isAsync.ToString()).ToString());
				}
            }

			if (moreData != null && moreData.Count > 0)
			{
				kvps.AddRange(moreData);
			}

			XTraceContext context = null;
			string[] hints = new string[] { string.Format("{0}:{1}", (sender.GetHashCode()).ToString(), this.GetType().ToString()) };
			// Response keys are added only on the exit event and only when a response was stored
			// by Epilogue or EndEpilogue; a request that failed without a response gets no status
			// or size keys.
			if (!entryEvent && XTraceContextMap.TryFind(hints, out context) && context.Data.ContainsKey("HttpWebResponse"))
			{
				HttpWebResponse webResponse = context.Data["HttpWebResponse"] as HttpWebResponse;
                try
                {
                    SetResponseKeys(isAsync, kvps, webResponse.ContentLength, webResponse.StatusCode, webResponse.Headers);
                }
                catch (System.ObjectDisposedException) // case when client doesn't handle HttpWebResponse and closes it by themselves
                {
                    Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_CREATE_EXIT_EVENT_ERROR, "HttpWebRequestInstrumenter::CreateTraceData(): HttpWebResponse was disposed.");
                    try
                    {
                        if (context.Data.ContainsKey("HttpWebResponseData"))
                        {
                            ResponseData responseData = context.Data["HttpWebResponseData"] as ResponseData;
                            SetResponseKeys(isAsync, kvps, responseData.ContentLength, responseData.StatusCode, responseData.Headers);
                        } 
                        else
                        {
                            Scope.Trace(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_CREATE_EXIT_EVENT_ERROR, "HttpWebRequestInstrumenter::CreateTraceData(): HttpWebResponse was disposed and ResponseData not found.");
                        }
                    }
                    catch (System.Exception e)
                    {
                        Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CREATE_EXIT_EVENT_ERROR, string.Format("HttpWebRequestInstrumenter.CreateTraceData(): set response keys from ResponseData exception {0} thrown", e.Message));
                        Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                    }
                }
			}

            return kvps;
		}

		/// <summary>
		/// Sets response keys
		/// </summary>
		/// <param name="isAsync"></param>
		/// <param name="kvps"></param>
		/// <param name="contentLength"></param>
		/// <param name="statusCode"></param>
		/// <param name="headers"></param>
		private static void SetResponseKeys(bool isAsync, List<string> kvps, long contentLength, HttpStatusCode statusCode, WebHeaderCollection headers)
		{
			kvps.Add(new KeyValue("BytesDownloaded", contentLength.ToString()).ToString());

			// HTTPStatus is sent as the numeric code, for example HttpStatusCode.NotFound becomes
			// "404".
			kvps.Add(new KeyValue("HTTPStatus", Convert.ToInt32(statusCode).ToString()).ToString()); // Required key
			if (isAsync)
			{
				string r = headers[Constants.GetOutboundTraceReplyHeader()];
				// Skip ill-crafted c-task id's...
				if (!string.IsNullOrEmpty(r) && !AbstractOboeManaged.TraceIdNotSampled(r))
				{
					AbstractOboeManaged.SetEdgeId(kvps, r);
				}
			}
		}

		/// <summary>
		/// Invoked on ExecutionContext.Run() processing.
		/// </summary>
		/// <param name="context">An X-Tracing context.</param>
		/// <param name="moreData">Additional trace conext.</param>
		/// <returns>KeyValue list.</returns>
		public override List<string> CreateCallbackEntryTraceData(ref XTraceContext context, Dictionary<string, string> moreData = null)
		{
			// Throws KeyNotFoundException if Prologue did not store "__this__" for this context.
			object sender = context.Data["__this__"];
			List<string> kvps = new List<string>();

			if (ShouldReportAsyncForCallback(sender, true))
			{
				kvps.Add(new KeyValue("Async", true.ToString()).ToString()); // Do this after new operation to ensure correct data filtering in ValvaVio DB
			}
			
			return kvps;
		}

		/// <summary>
		/// Deals with tracing the start of an invocation of a method.
		/// </summary>
		/// <param name="sender">The object from which the method is invoked.</param>
		/// <param name="isAsync">Whether or not this is an async operation.</param>
		/// <param name="context">An X-Tracing context.</param>
		/// <param name="data">Key-Value list.</param>
		/// <returns></returns>
		public override bool BeginTrace(object sender, bool isAsync, ref XTraceContext context, List<string> data = null)
		{
			if (sender == null)
			{
				Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "HttpWebRequestInstrumenter::BeginTrace(): sender can not be null.");
				return false;
			}
			List<string> kvps = CreateTraceData(sender, true, isAsync, data);

			bool bIsAsync = false;
			XTraceContext savedContext = XTraceContext.Current; 
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER, "HttpWebRequestInstrumenter::BeginTrace(): Invoking OboeManaged.Instance.Enter().");
			if (ShouldReportEnterEvent(sender, ref context))
			{
				if (!AbstractOboeManaged.Instance.Enter(LayerName, kvps, isAsync))
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "HttpWebRequestInstrumenter::BeginTrace(): OboeManaged.Instance.Enter() method returned an error.");
					return false;
				}
			}

			// Captured after Enter so the stored edge is the one produced by the entry event, not
			// the caller's edge saved above.
			XTraceContext currentContext = XTraceContext.Current;
			OnEntryEventSent(sender, ref context);

			// The first edge recorded wins; a repeated BeginTrace on the same context keeps the
			// original edge used later in EndTrace.
			if (!context.Data.ContainsKey(_Edge))
			{
				context.Data.Add(_Edge, currentContext.EdgeId);
			}

			if (isAsync)
			{
				bIsAsync = true;
			}

			// Needed to set this so that the server-side instrumentation can pickup the current context
			// In the HttpWebRequest scenario, the start and end events are within the same method so
			// we can store the task id and edge id in memory since they are extracted from there.
			context.XTraceId = currentContext.XTraceId;
			context.EdgeId = currentContext.EdgeId;

			// Not restoring the context if this call is part of an HttpClient.SendAsync() call. 
			// Restoring would break the parenting of spans for cloned HttpWebRequest objects.
			bool bIsHttpClient = false;
			// The request-stream header marks a request cloned by HttpClient.SendAsync; for those
			// the saved context is not restored, so later spans stay parented to this one.
			if (sender != null && !string.IsNullOrEmpty((sender as HttpWebRequest).Headers[_RequestStream]))
			{
				bIsHttpClient = true;
			}
			if (!bIsHttpClient)
			{
				// Only asynchronous begins restore the caller's context, because Enter moved the
				// current context to the new span and the calling thread must continue on its own
				// edge.
				if (bIsAsync && !XTraceContext.IsTraceIdsNotSet(savedContext) && !AbstractOboeManaged.Instance.SetContext(savedContext))
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "HttpWebRequestInstrumenter::BeginTrace(); OboeManaged.Instance.SetContext() method has failed.");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Deals with closing a trace.
		/// </summary>
		/// <param name="hints">Contextual data to re-create the Span that we started. Used to create a pseudo-Span.</param>
		/// <param name="isAsync">Whether or not this is an async operation.</param>
		/// <param name="data">Key-Value pairs.</param>
		public override void EndTrace(string[] hints, bool isAsync, List<string> data = null)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpWebRequestInstrumenter::EndTrace(): Invoked.");
			// Find an existing Span for hints. Keep existing Span so that it can be reported on in next iteration.
			XTraceContext pseudoContext = null;
			if (XTraceContextMap.TryFind(hints, out pseudoContext))
			{
				try
				{
					object sender = pseudoContext.Data["__this__"];

					// The exit event is built inside try so any failure is only logged, and the
					// finally block always removes the hints from the map so entries do not
					// accumulate.
					if (ShouldReportLeaveEvent(sender, ref pseudoContext))
					{
						if (pseudoContext.Data.ContainsKey(_Edge))
						{
							if (ShouldReportAsyncForCallback(sender, isAsync))
							{
                                // For async completions the current context is switched to the
                                // edge saved at entry so the exit event links back to the entry
                                // event; if that fails the exit event is skipped but the map entry
                                // is still removed.
                                if (!AbstractOboeManaged.Instance.SetContext(new XTraceContext(XTraceContext.Current.XTraceId, pseudoContext.Data[_Edge] as String)))
                                {
                                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT_ERROR, "application_Error(): Setting context has failed.");
                                    return;
                                }
							}
							else
							{
                                // For synchronous calls the saved edge is passed as an extra edge
                                // key instead of changing the current context.
                                if (data == null) {
                                    data = new List<string>();
                                }
                                string edgeId = pseudoContext.Data[_Edge] as String;
								AbstractOboeManaged.SetEdgeId(data, edgeId);
							}
						}

                        // Note, if we set data here, it will not be updated because operation completed inside BeginEpilogue()
                        List<string> kvps = CreateTraceData(sender, false, isAsync, data);
                        if (sender != null)
						{
                            HttpWebRequest webRequest = sender as HttpWebRequest;
							string edgeRequestHeaderName = Constants.GetOutboundTraceRequestHeader();
							// The edge sent in the outbound header is also added as an edge of the
							// exit event.
							if (!string.IsNullOrEmpty(webRequest.Headers[edgeRequestHeaderName]))
							{
								string edgeId = (webRequest.Headers[edgeRequestHeaderName]);
								AbstractOboeManaged.SetEdgeId(kvps, edgeId);
							}
						}

						if (!AbstractOboeManaged.Instance.Leave(LayerName, kvps, ""))
						{
							Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "HttpWebRequestInstrumenter::EndTrace(): Invoking span.EndTrace() has failed.");
                            
						}
					}
				}
				catch (Exception e)
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, string.Format("HttpWebRequestInstrumenter.EndTrace(): Failed while preparing and/or sending exit event. {0}", e.Message));
					Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                }
                finally
                {
                    // cleanup
                    XTraceContextMap.TryRemove(hints);
                }
			}
		}


        /// <summary>
        /// Invoked from Prologues, this updates the execution context with newly added items
        /// </summary>
        /// <param name="__this__"></param>
        /// <param name="args"></param>
        /// <param name="directives"></param>
        /// <param name="context"></param>
        /// <param name="items"></param>
        protected override void PersistExecutionContext(object __this__, object[] args, InstrumentationDirectives directives, ref XTraceContext context, KeyValuePair<string, object>[] items)
		{
			base.PersistExecutionContext(__this__, args, directives, ref context, items);

			HttpWebRequest request = __this__ as HttpWebRequest;

			string tempStringRef2 = request.Headers[_RequestStream];
			if (!string.IsNullOrEmpty(tempStringRef2))
			{
				context.Data.Add(_RequestStream, tempStringRef2);
				request.Headers.Remove(_RequestStream);
			}

			// The stream instrumenter subclass handles its own edge; here only PUT/POST requests
			// of this class copy the entry edge from the request header.
			if (!(this is HttpWebRequestStreamInstrumenter) && IsPutOrPost(request, ref context))
			{
				string tempStringRef3 = request.Headers[_Edge];
				if (!string.IsNullOrEmpty(tempStringRef3))
				{
					context.Data.Add(_Edge, tempStringRef3);
					request.Headers.Remove(_Edge);
				}
				else
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "HttpWebRequestInstrumenter.PersistExecutionContext(): The entry Edge is missing for the POST method.");
				}
			}

			string tempStringRef4 = request.Headers[_TTraceID];
			if (!string.IsNullOrEmpty(tempStringRef4))
			{
				if (this is HttpWebRequestStreamInstrumenter)
				{
					// Marks the context as coming from HttpClient when the stream instrumenter
					// sees a T-TraceID.
					context.Data.Add(_HttpClient, true);
				}
				// Removed so the internal header is never sent to the remote service.
				request.Headers.Remove(_TTraceID);
			}
		}

		/// <summary>
		/// Gets a value that indicates whether or not there is a need for proper calling context.
		/// </summary>
		public override bool MustHaveContext { get { return false; } }

		/// <summary>
		/// Override to add custom rules for determining when to report enter events.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="context"></param>
		/// <returns>TRUE if we should report the enter event; FALSE otherwise.</returns>
		protected virtual bool ShouldReportEnterEvent(object sender, ref XTraceContext context)
		{
			if (sender != null) 
			{
				HttpWebRequest webRequest = sender as HttpWebRequest;

				// PUT and POST requests, marked by the request-stream entry in the context, report
				// no enter event here; their span is started elsewhere.
				if (IsPutOrPost(webRequest, ref context))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Override to add custom rules for determining when to report leave event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="context"></param>
		/// <returns>TRUE if we should report the leave event; FALSE otherwise.</returns>
		protected virtual bool ShouldReportLeaveEvent(object sender, ref XTraceContext context)
		{
			return true;
		}

		protected virtual bool ShouldReportAsyncForCallback(object sender, bool isAsync)
		{
			if (!isAsync)
			{
				return false;
			}
			return true;
		}

		private bool IsPutOrPost(HttpWebRequest request, ref XTraceContext context)
		{
			// PUT/POST is inferred only from the request-stream entry in context data, not from
			// request.Method.
			if (context.Data.ContainsKey(_RequestStream))
			{
				return true;
			}
			return false;
		}

		#endregion
	}
}

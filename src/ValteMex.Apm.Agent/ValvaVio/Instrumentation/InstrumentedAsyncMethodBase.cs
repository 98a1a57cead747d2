using System;
using System.Collections.Generic;
using System.Linq;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Base of instrumenters of Begin/End (async pattern) methods. A Begin call opens the span
    /// (entry event), keeps its context in XTraceContextMap under the sender's hash, and wraps
    /// the AsyncCallback. The wrapper reports the callback as a span of its own
    /// (GetCallbackLayerName), runs the caller's callback, and then closes the Begin call's span
    /// through EndTrace: BeginPrologue --> BeginCallbackEntry --> EndPrologue/EndEpilogue -->
    /// BeginCallbackExit.
    /// </summary>
    public abstract class InstrumentedAsyncMethodBase : InstrumentedMethodBase
    {
        protected static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.InstrumentedAsyncMethodBase", TracingScope.EVENT_ID_TYPE_INSTRUMENTED_ASYNC_METHOD_BASE);

        #region Marker names: agent-internal request headers, and XTraceContext.Data keys

        /// <summary>
        /// Marks a request whose body is written (PUT/POST); its span began at the stream.
        /// </summary>
        protected const string _RequestStream = "X-ValvaVio-Request-Stream";
        /// <summary>
        /// The trace id the HTTP module hands to an outgoing request.
        /// </summary>
        protected const string _TTraceID = "X-ValvaVio-T-TraceID";
        /// <summary>
        /// The id of the span's entry event.
        /// </summary>
        protected const string _Edge = "X-ValvaVio-Edge";
        /// <summary>
        /// Marks a request that HttpClient made.
        /// </summary>
        protected const string _HttpClient = "X-ValvaVio-HttpClient";

        #endregion

        public override AsyncMethodSupport AsyncSupport
        {
            get { return AsyncMethodSupport.Async; }
        }

        /// <summary>
        /// The layer of the callback's span.
        /// </summary>
        protected virtual string GetCallbackLayerName(object sender)
        {
            return LayerName;
        }

        /// <summary>
        /// Where the Begin method takes its callback; null when the arguments do not follow the
        /// pattern, and no callback is wrapped.
        /// </summary>
        public virtual AsyncPatternProperties GetAsyncPatternProperties(object[] args)
        {
            return null;
        }

        /// <summary>
        /// The key-values of the span's entry or exit event.
        /// </summary>
        public virtual List<string> CreateTraceData(object __this__, bool entryEvent, bool isAsync, List<string> moreData = null)
        {
            return moreData ?? new List<string>();
        }

        /// <summary>
        /// The key-values of the callback's entry event.
        /// </summary>
        public virtual List<string> CreateCallbackEntryTraceData(ref XTraceContext context, Dictionary<string, string> moreData = null)
        {
            return moreData == null ? new List<string>() : moreData.Select(item => new ValteMex.Agent.KeyValue(item.Key, item.Value).ToString()).ToList();
        }

        /// <summary>
        /// Reports the span's entry; context then names the entry event.
        /// </summary>
        public virtual bool BeginTrace(object __this__, bool isAsync, ref XTraceContext context, List<string> data = null)
        {
            if (!AbstractOboeManaged.Instance.Enter(LayerName, CreateTraceData(__this__, true, isAsync, data), isAsync))
            {
                return false;
            }
            XTraceContext current = XTraceContext.Current;
            context.XTraceId = current.XTraceId;
            context.EdgeId = current.EdgeId;
            return true;
        }

        /// <summary>
        /// Reports the exit of the span kept under the hints, and forgets it.
        /// </summary>
        public virtual void EndTrace(string[] hints, bool isAsync, List<string> data = null)
        {
            XTraceContext context;
            if (XTraceContextMap.TryFind(hints, out context))
            {
                object sender;
                context.Data.TryGetValue("__this__", out sender);
                AbstractOboeManaged.Instance.Leave(LayerName, CreateTraceData(sender, false, isAsync, data));
                XTraceContextMap.TryRemove(hints);
            }
        }

        /// <summary>
        /// Keeps the items in the span's context, for the callback and the End call.
        /// </summary>
        protected virtual void PersistExecutionContext(object __this__, object[] args, InstrumentationDirectives directives, ref XTraceContext context, KeyValuePair<string, object>[] items)
        {
            foreach (KeyValuePair<string, object> item in items ?? new KeyValuePair<string, object>[0])
            {
                context.Data[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// True when args fit the types; a null argument fits any type.
        /// </summary>
        protected bool MatchSignature(object[] args, Type[] types)
        {
            if (args == null || types == null || args.Length != types.Length)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != null && !types[i].IsInstanceOfType(args[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens the span of a Begin call and wraps its callback, which closes the span.
        /// </summary>
        public override void BeginPrologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            XTraceContext current = XTraceContext.Current;
            if (__this__ == null || XTraceContext.IsTraceIdsNotSet(current))
            {
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_BEGIN_PROLOGUE_ERROR, "InstrumentedAsyncMethodBase.BeginPrologue(): no context to trace.");
                return;
            }
            var context = new XTraceContext(current.XTraceId, current.EdgeId);
            PersistExecutionContext(__this__, args, directives, ref context, new[] { new KeyValuePair<string, object>("__this__", __this__) });
            if (!BeginTrace(__this__, true, ref context))
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_BEGIN_PROLOGUE_ERROR, "InstrumentedAsyncMethodBase.BeginPrologue(): {0} did not begin its span.", LayerName);
                return;
            }
            string[] hints = { __this__.GetHashCode().ToString(), string.Format("{0}:{1}", __this__.GetHashCode(), GetType()) };
            XTraceContextMap.TryAdd(context, hints);

            AsyncPatternProperties pattern = GetAsyncPatternProperties(args);
            if (pattern != null && pattern.CallbackIndex < args.Length && args[pattern.CallbackIndex] != null)
            {
                var callback = (AsyncCallback)args[pattern.CallbackIndex];
                XTraceContext span = context;
                args[pattern.CallbackIndex] = new AsyncCallback(result => CallbackInTheMiddle(callback, result, __this__, span, hints));
                directives.ModifiedArguments.Add(pattern.CallbackIndex);
            }
        }

        [HideMethodInBacktrace]
        private void CallbackInTheMiddle(AsyncCallback callback, IAsyncResult result, object sender, XTraceContext context, string[] hints)
        {
            XTraceContext previous = AbstractOboeManaged.Instance.GetContext();
            string callbackLayer = GetCallbackLayerName(sender);
            bool entered = false;
            try
            {
                AbstractOboeManaged.Instance.SetContext(new XTraceContext(context.XTraceId, context.EdgeId));
                entered = AbstractOboeManaged.Instance.Enter(callbackLayer, CreateCallbackEntryTraceData(ref context), true);
            }
            catch (Exception e)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_RESTORE_CONTEXT_ERROR, "InstrumentedAsyncMethodBase: callback entry failed: {0}", e.Message);
            }
            try
            {
                callback(result);
            }
            finally
            {
                try
                {
                    if (entered)
                    {
                        AbstractOboeManaged.Instance.Leave(callbackLayer, new List<string>());
                    }
                    EndTrace(hints, true);
                }
                catch (Exception e)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CREATE_EXIT_EVENT_ERROR, "InstrumentedAsyncMethodBase: callback exit failed: {0}", e.Message);
                }
                AbstractOboeManaged.Instance.SetContext(previous);
            }
        }
    }
}

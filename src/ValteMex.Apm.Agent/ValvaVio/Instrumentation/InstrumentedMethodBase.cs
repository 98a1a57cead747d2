using System;
using System.Collections.Generic;
using System.Reflection;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Base of every instrumenter. By default an instrumented call is reported as an entry and
    /// an exit event of LayerName, and it runs only where a sampled context exists. A per-thread
    /// counter per FilteringScope (or per method) lets an instrumenter skip calls it is already
    /// inside of.
    /// </summary>
    public abstract class InstrumentedMethodBase : IInstrumentedMethod
    {
        private static readonly TracingScope BaseScope = new TracingScope("ValvaVio.Instrumentation.InstrumentedMethodBase", TracingScope.EVENT_ID_TYPE_INSTRUMENTED_METHOD_BASE);

        [ThreadStatic]
        private static Dictionary<string, int> _reEntryCounters;

        public Guid MethodID { get; set; }

        public abstract bool IsTargetMethod(MethodBase method);

        public virtual AsyncMethodSupport AsyncSupport
        {
            get { return AsyncMethodSupport.NotSupported; }
        }

        /// <summary>
        /// One instance serves every call of its method.
        /// </summary>
        public virtual bool IsReusable
        {
            get { return true; }
        }

        public abstract string LayerName { get; }

        /// <summary>
        /// Calls share a re-entry counter when they share this name; null counts per method.
        /// </summary>
        public virtual string FilteringScope
        {
            get { return null; }
        }

        public virtual bool MustHaveContext
        {
            get { return true; }
        }

        public virtual bool MustHaveTraceId
        {
            get { return false; }
        }

        public virtual bool MustHaveOboeInitialized
        {
            get { return false; }
        }

        /// <summary>
        /// When true, a call made while another call of the same filtering scope is running on
        /// the thread is not instrumented.
        /// </summary>
        protected virtual bool ReEntryFilteringEnabled
        {
            get { return false; }
        }

        #region Request timer

        /// <summary>
        /// When the current request's operation began, for the span metric reported at its end.
        /// </summary>
        protected static readonly System.Threading.AsyncLocal<DateTime?> RequestStartTime = new System.Threading.AsyncLocal<DateTime?>();

        protected void StartRequestTimer(DateTime startTimeUtc)
        {
            RequestStartTime.Value = startTimeUtc;
        }

        #endregion

        #region Re-entry filter

        public void BeforePrologue(MethodBase method)
        {
            string key = FilteringKey(method);
            int count;
            Counters.TryGetValue(key, out count);
            Counters[key] = count + 1;
        }

        public void AfterEpilogue(MethodBase method)
        {
            string key = FilteringKey(method);
            int count;
            if (Counters.TryGetValue(key, out count))
            {
                if (count > 1)
                    Counters[key] = count - 1;
                else
                    Counters.Remove(key);
            }
        }

        /// <summary>
        /// reEntryCounter is the number of calls of the filtering scope open on this thread.
        /// </summary>
        public bool ShouldSkip(MethodBase method, out int? reEntryCounter)
        {
            int count;
            Counters.TryGetValue(FilteringKey(method), out count);
            reEntryCounter = count;
            return ReEntryFilteringEnabled && count > 1;
        }

        private static Dictionary<string, int> Counters
        {
            get { return _reEntryCounters ?? (_reEntryCounters = new Dictionary<string, int>()); }
        }

        private string FilteringKey(MethodBase method)
        {
            return FilteringScope ?? (method == null ? GetType().FullName : method.DeclaringType + "." + method.Name);
        }

        #endregion

        #region IEpiloguePrologue

        public virtual void Prologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            if (!AbstractOboeManaged.Instance.Enter(LayerName, new List<string>()))
            {
                BaseScope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_PROLOGUE_ERROR, "InstrumentedMethodBase.Prologue(): no entry event for {0}.", LayerName);
            }
        }

        public virtual void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
        {
            if (!AbstractOboeManaged.Instance.Leave(LayerName, new List<string>()))
            {
                BaseScope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EPILOGUE_ERROR, "InstrumentedMethodBase.Epilogue(): no exit event for {0}.", LayerName);
            }
        }

        #endregion

        #region IEpiloguePrologueAsync

        /// <summary>
        /// A Begin call opens the span, as Prologue does.
        /// </summary>
        public virtual void BeginPrologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            Prologue(__this__, args, directives);
        }

        public virtual void BeginEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
        {
            BaseScope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_BEGIN_EPILOGUE, "InstrumentedMethodBase.BeginEpilogue(): {0} stays open until its End call.", LayerName);
        }

        public virtual void EndPrologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            BaseScope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_END_PROLOGUE, "InstrumentedMethodBase.EndPrologue(): {0} closes after its End call.", LayerName);
        }

        /// <summary>
        /// An End call closes the span, as Epilogue does.
        /// </summary>
        public virtual void EndEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
        {
            Epilogue(__this__, args, returnValue, directives);
        }

        #endregion
    }
}

/*
 * Keeps per-request trace state in AsyncLocal slots. A value set in one logical call flow is seen
 * by the awaits and tasks it starts later, but changes made inside a child async call do not flow
 * back to its caller. String getters turn an unset slot into an empty string. The string setters
 * store empty first and then keep only a non-empty argument, so null and empty input read back
 * alike. Task ids are captured lazily from Task.CurrentId. ClearContext resets ten of the thirteen
 * slots and keeps the async, async-end and task-id slots.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation
{
    public class OboeManagedContextAsyncLocalContext : IOboeManagedContext
    {
        public bool ManagedContextEnabled => true;

        /// <summary>
        /// Stores the id of the running task and reports success. Outside any task Task.CurrentId
        /// is null, so it returns false and leaves the stored id as it was.
        /// </summary>
        private bool SetTaskRunning()
        {
            // Capture the task id - this is incredibly useful
            int? taskId = Task.CurrentId;
            if (!taskId.HasValue)
                return false;

            _asyncTaskContext.Value = taskId;
            return true;
        }

        /// <summary>
        /// Returns true as soon as any id is stored in this flow, even one captured under an
        /// earlier task; only otherwise does it try to capture the current one.
        /// </summary>
        public bool CheckAsyncTaskContext()
        {
            if (_asyncTaskContext.Value.HasValue)
                return true;
            return SetTaskRunning();
        }

        /// <summary>
        /// Recaptures on each call, so outside a task it returns empty even if an id was stored
        /// before. Inside task 7 it stores 7 and returns "7".
        /// </summary>
        public string GetAsyncTaskContext()
        {
            if (!SetTaskRunning())
                return string.Empty;

            return _asyncTaskContext.Value.ToString();
        }

        /// <summary>
        /// Setting null affects only this flow and the ones it starts afterwards; an awaiting
        /// caller keeps its own values once a child async method that cleared them returns.
        /// </summary>
        public void ClearContext()
        {
            _xTraceContext.Value = null;
            _customServiceName.Value = null;
            _aoTraceId.Value = null;
            _traceEndRequest.Value = null;
            _traceStartRequest.Value = null;
            _traceStarted.Value = null;
            _traceState.Value = null;
            _queryContext.Value = null;
            _queryText.Value = null;
            _openSpanContext.Value = null;
        }

        /// <summary>
        /// Root span support is off: the count and exit id below are fixed, and their setters
        /// discard any value.
        /// </summary>
        public bool RootSpanEnabled => false; // default value - not using Root Span

        public string RootSpanExitId { get => string.Empty; set { } }
        public int RootSpanCount { get => 0; set { } }
        /// <summary>
        /// False when no context is set in this flow.
        /// </summary>
        public bool IsTracing => _xTraceContext.Value == null ? false : _xTraceContext.Value.IsTracing;

        public XTraceContext XTraceContext
        {
            get => _xTraceContext.Value;
            set => _xTraceContext.Value = value;
        }

        public XTraceContext XTraceContextOpenSpan
        {
            get => _openSpanContext.Value;
            set => _openSpanContext.Value = value;
        }

        public string GetXtraceId()
        {
            return _xTraceContext.Value == null ? string.Empty : _xTraceContext.Value.XTraceId;
        }

        public string GetXtraceEdgeId()
        {
            return _xTraceContext.Value == null ? string.Empty : _xTraceContext.Value.EdgeId;
        }

        /// <summary>
        /// Left empty, so the edge id read by GetXtraceEdgeId only changes when a new XTraceContext
        /// is assigned.
        /// </summary>
        public void SetTraceEdgeId(string edgeId)
        {
            // Do nothing by default
        }

        /// <summary>
        /// Null or empty input leaves no context at all, so IsTracing turns false and the id
        /// getters return empty; otherwise the id is wrapped in a fresh XTraceContext.
        /// </summary>
        public void SetNonTraceContext(string nonTraceId)
        {
            // Dispose any non-valid x/nontrace ID
            _xTraceContext.Value = null;

            /* Create a new x-trace Context */
            if (!String.IsNullOrEmpty(nonTraceId))
                _xTraceContext.Value = new XTraceContext(nonTraceId);
        }

        public string GetNonTraceContext()
        {
            return _xTraceContext.Value == null ? string.Empty : _xTraceContext.Value.NonTraceId;
        }

        public Guid? GetAoTraceId()
        {
            if (_aoTraceId.Value == null)
                return null;
            return _aoTraceId.Value;
        }

        /// <summary>
        /// Both branches store the argument as given, so passing null clears the id.
        /// </summary>
        public void SetAoTraceId(Guid? aoTraceId)
        {
            if (aoTraceId != null)
                _aoTraceId.Value = aoTraceId;
            else
                _aoTraceId.Value = null;
        }

        /// <summary>
        /// Example: SetTraceState(null) stores an empty string, and GetTraceState then returns
        /// empty, just as it would for a slot never set.
        /// </summary>
        public void SetTraceState(string traceState)
        {
            // Clear any old value
            _traceState.Value = string.Empty;

            // Persist trace state if valid
            if (!String.IsNullOrEmpty(traceState))
                _traceState.Value = traceState;
        }

        public string GetTraceState()
        {
            return _traceState.Value == null ? string.Empty : _traceState.Value;
        }

        public string GetCustomServiceName()
        {
            return _customServiceName.Value == null ? string.Empty : _customServiceName.Value;
        }

        public void SetCustomServiceName(string customServiceName)
        {
            // Clear any old value
            _customServiceName.Value = string.Empty;

            // Persist new value if valid
            if (!String.IsNullOrEmpty(customServiceName))
                _customServiceName.Value = customServiceName;
        }

        public string GetTraceStartedLayer()
        {
            return _traceStarted.Value == null ? string.Empty : _traceStarted.Value;
        }

        public void SetTraceStarted(string entryLayer)
        {
            // Clear any old value
            _traceStarted.Value = string.Empty;

            // Persist TraceStarted value if valid
            if (!String.IsNullOrEmpty(entryLayer))
                _traceStarted.Value = entryLayer;
        }

        public string GetAsyncContext()
        {
            return _asyncContext.Value == null ? string.Empty : _asyncContext.Value;
        }

        public void PersistAsync(string xTraceId)
        {
            // Clear any old value
            _asyncContext.Value = string.Empty;

            // Persist new value if valid
            if (!String.IsNullOrEmpty(xTraceId))
                _asyncContext.Value = xTraceId;
        }

        public string GetAsyncEndContext()
        {
            return _asyncEndContext.Value == null ? string.Empty : _asyncEndContext.Value;
        }

        public void PersistAsyncEnd(string xTraceId)
        {
            // Clear any old value
            _asyncEndContext.Value = string.Empty;

            // Persist new value if valid
            if (!String.IsNullOrEmpty(xTraceId))
                _asyncEndContext.Value = xTraceId;
        }

        /// <summary>
        /// Unlike the string getters, the times come back as null when not set.
        /// </summary>
        public DateTime? GetTraceStartRequest()
        {
            return _traceStartRequest.Value;
        }

        public void PersistTraceStartRequest(DateTime? startTime)
        {
            _traceStartRequest.Value = startTime;
        }

        public DateTime? GetTraceEndRequest()
        {
            return _traceEndRequest.Value;
        }

        public void PersistTraceEndRequest(DateTime? endTime)
        {
            _traceEndRequest.Value = endTime;
        }

        public string GetQueryContext()
        {
            return _queryContext.Value == null ? string.Empty : _queryContext.Value;
        }

        public void SetQueryContext(string queryContext)
        {
            // Clear any old value
            _queryContext.Value = string.Empty;

            // Persist new value if valid
            if (!string.IsNullOrEmpty(queryContext))
                _queryContext.Value = queryContext;
        }

        public string GetQueryText()
        {
            return _queryText.Value == null ? string.Empty : _queryText.Value;
        }

        public void SetQueryText(string queryText)
        {
            // Clear any old value
            _queryText.Value = string.Empty;

            // Persist new value if valid
            if (!string.IsNullOrEmpty(queryText))
                _queryText.Value = queryText;
        }

        /// <summary>
        /// Each instance owns its own slots, so state set through one instance is not seen through
        /// another.
        /// </summary>
        private AsyncLocal<XTraceContext> _xTraceContext = new AsyncLocal<XTraceContext>();
        private AsyncLocal<string> _customServiceName = new AsyncLocal<string>();
        private AsyncLocal<Guid?> _aoTraceId = new AsyncLocal<Guid?>();
        private AsyncLocal<string> _asyncContext = new AsyncLocal<string>();
        private AsyncLocal<string> _asyncEndContext = new AsyncLocal<string>();
        private AsyncLocal<DateTime?> _traceStartRequest = new AsyncLocal<DateTime?>();
        private AsyncLocal<DateTime?> _traceEndRequest = new AsyncLocal<DateTime?>();
        /// <summary>
        /// Holds the task id captured by SetTaskRunning; it stays null until a call runs inside a
        /// task.
        /// </summary>
        private AsyncLocal<Int32?> _asyncTaskContext = new AsyncLocal<Int32?>();
        private AsyncLocal<string> _traceStarted = new AsyncLocal<string>();
        private AsyncLocal<XTraceContext> _openSpanContext = new AsyncLocal<XTraceContext>();
        private AsyncLocal<string> _traceState = new AsyncLocal<string>();
        private AsyncLocal<string> _queryContext = new AsyncLocal<string>();
        private AsyncLocal<string> _queryText = new AsyncLocal<string>();
    }
}

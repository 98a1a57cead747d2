using System;
using Microsoft.Win32;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation
{
    public interface IOboeManagedContext
    {
        /// <summary>
        /// Checks whether an async task context is present before GetAsyncTaskContext reads it.
        /// </summary>
        bool CheckAsyncTaskContext();
        string GetAsyncTaskContext();

        /// <summary>
        /// Reports whether context is kept on the managed side.
        /// </summary>
        bool ManagedContextEnabled { get; }
        bool RootSpanEnabled { get; }

        /// <summary>
        /// Holds the exit op id of the root span, read through GetRootSpanExitId.
        /// </summary>
        string RootSpanExitId { get; set; }
        /// <summary>
        /// Counts open root spans; it is settable so that nested entries can be counted up and
        /// down.
        /// </summary>
        int RootSpanCount { get; set; }
        bool IsTracing { get; }
        XTraceContext XTraceContext { get; set; }
        /// <summary>
        /// Holds the context of the span that is still open, kept apart from the current context.
        /// </summary>
        XTraceContext XTraceContextOpenSpan { get; set; }

        /// <summary>
        /// Clear both the native context and the cached context in UpstreamContext.
        /// </summary>
        void ClearContext();

        #region Trace information

        /// <summary>
        /// returns the part of the xtrace that represents the trace (all of it excluding the edge id)
        /// </summary>
        string GetXtraceId();

        /// <summary>
        /// returns the edge part of the xtrace (range ending at the last 8 bytes (16 hex chars))
        /// </summary>
        string GetXtraceEdgeId();

        /// <summary>
        /// Sets the edge id of the xtrace (range ending at the last 8 bytes (16 hex chars))
        /// </summary>
        void SetTraceEdgeId(string edgeId);

        /// <summary>
        /// Sets the non trace context.
        /// </summary>
        void SetNonTraceContext(string nonTraceId);

        /// <summary>
        /// Returns the value stored by SetNonTraceContext.
        /// </summary>
        string GetNonTraceContext();
        #endregion

        #region custom trace information
        /// <summary>
        /// Set the custom service name (only via sdk api)
        /// </summary>

        void SetCustomServiceName(string customServiceName);

        /// <summary>
        /// Gets the custom service name 
        /// </summary>
        string GetCustomServiceName();
        #endregion

        #region trace state information
        /// <summary>
        /// Set trace state
        /// </summary>
        void SetTraceState(string traceState);
        /// <summary>
        /// Get trace state
        /// </summary>
        string GetTraceState();
        #endregion
        #region TraceStartedLayer information
        /// <summary>
        /// Gets the layer the trace was started with
        /// </summary>
        string GetTraceStartedLayer();

        /// <summary>
        /// Records the entry layer that GetTraceStartedLayer later returns.
        /// </summary>
        void SetTraceStarted(string entryLayer);
        #endregion

        #region AO trace id
        /// <summary>
        /// Sets the AO trace id
        /// </summary>
        void SetAoTraceId(Guid? aoTraceId);
        /// <summary>
        /// Gets aoTraceId set via SetAoTraceId
        /// </summary>
        Guid? GetAoTraceId();

        #endregion

        #region get and set async context (used when a span crosses a thread boundary)
        /// <summary>
        /// Returns the context stored by PersistAsync, for a span that resumes on another thread.
        /// </summary>
        string GetAsyncContext();
        /// <summary>
        /// Persists the async context.
        /// </summary>
        void PersistAsync(string xTraceId);

        /// <summary>
        /// Returns the value stored by PersistAsyncEnd.
        /// </summary>
        string GetAsyncEndContext();
        /// <summary>
        /// Persists the End of the async operation.
        /// </summary>
        void PersistAsyncEnd(string xTraceId);
        #endregion

        #region get and set trace start/end requests
        /// <summary>
        /// Gets DateTime of trace start request if it occurred.
        /// </summary>
        /// <returns></returns>
        DateTime? GetTraceStartRequest();

        /// <summary>
        /// this function sets startTime as trace start request and reset trace end request
        /// </summary>
        /// <param name="startTime"></param>
        void PersistTraceStartRequest(DateTime? startTime);

        /// <summary>
        /// Gets DateTime of Trace end requested by user.
        /// </summary>
        /// <returns></returns>
        DateTime? GetTraceEndRequest();

        /// <summary>
        /// this function sets endTime as the trace end request
        /// </summary>
        /// <param name="endTime"></param>
        void PersistTraceEndRequest(DateTime? endTime);
        #endregion

        #region Await support
        /// <summary>
        /// Stores the query context and text across an await, since the continuation may run on
        /// another thread.
        /// </summary>
        void SetQueryContext(string queryContext);
        string GetQueryContext();
        void SetQueryText(string queryText);
        string GetQueryText();

        #endregion
    }
}

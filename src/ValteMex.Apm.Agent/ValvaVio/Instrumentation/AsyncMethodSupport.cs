namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Indicates the API support for different events origin. Enum values are bit flag - any combination of value causes profiler to
    /// instrument location of communication with Oboe engine.
    /// </summary>
    public enum AsyncMethodSupport : byte
    {
        /// <summary>
        /// We do not support asynchronous methods, calls from instrumented mehod to Oboe will be not instrumented automaticaly.
        /// </summary>
        NotSupported = 0,

        /// <summary>
        /// Full support for async API (BeginInvoke, EndInvoke) with ValvaVio managed context synchronization (async local)
        /// </summary>
        Async = 1,

        /// <summary>
        /// We do not need to support asynchronous methods explicitly, we support async local mechanism.
        /// </summary>
        AsyncLocal = 2
    }
}

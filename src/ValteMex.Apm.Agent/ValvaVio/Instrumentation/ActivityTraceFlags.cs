using System;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// See traceparent of https://github.com/w3c/trace-context/blob/master/spec/20-http_header_format.md#trace-flags
    /// </summary>
    [Flags]
    public enum ActivityTraceFlags
    {
        /// <summary>
        /// NotSet is outside the wire flag values and marks that no flags were provided.
        /// </summary>
        NotSet = -1,
        None = 0,
        Sampled = 1
    }
}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// List of options for trace id to be logged on warning message for 503 http status code
    /// </summary>
    public enum LoggedTraceId
    {
        /// <summary>
        /// Trace id is not logged
        /// </summary>
        None = 0,

        /// <summary>
        /// All traces will be logged in a message with 503 status code
        /// </summary>
        All = 1,

        /// <summary>
        /// Only sampled traces will be logged in a message with 503 status code.
        /// </summary>
        SampledOnly = 2
    }
}

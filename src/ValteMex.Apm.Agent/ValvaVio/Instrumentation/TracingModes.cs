namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Trace is a trace triggered by user. Services usually accept trace only if tracingMode=enabled.
    /// </summary>
    /// <remarks>
    /// Internal oboe call has values "disabled" = 0, "enabled" = 1
    /// </remarks>
    public enum TracingModes
    {
        /// <summary>
        /// Indicates tracing mode is not set yet
        /// </summary>
        NotSet = -1,

        /// <summary>
        /// Indicates tracing mode is enabled. New traces may be started. Sampling rate applies.
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// Indicates tracing mode is Disabled. No new traces may be started. Sampling rate has no influence.
        /// </summary>
        Disabled = 0
    }
}

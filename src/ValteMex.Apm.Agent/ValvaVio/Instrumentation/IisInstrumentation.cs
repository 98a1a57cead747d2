namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Possible choices for iis instrumentation
    /// </summary>
    public enum IisInstrumentation
    {
        /// <summary>
        /// iis instrumentation is not set
        /// </summary>
        NotSet = -1,

        /// <summary>
        /// iis instrumentation is fully disabled (no events at all)
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// iis instrumentation is enabled (http events and request + response headers)
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// iis instrumentation is only disabled for full framework events and headers (useful if customer uses opentelemetry instead).
        /// </summary>
        DisabledIISFramework = 2,

        /// <summary>
        /// iis instrumentation is only disabled for core events and headers (useful if customer uses opentelemetry instead).
        /// </summary>
        DisabledIISCore = 3,


    }
}

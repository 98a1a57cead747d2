namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Defines if timing data is sent for a count metric or if it's only sent its count.
    /// </summary>
    public enum MetricTiming
    {
        /// <summary>
        /// Indicates a Count type metric. The samples limit to turn this off will not apply to the metric.
        /// </summary>
        NoTiming = 0x00,

        // Indicates a Rate_Count type metric. The samples limit to turn this off will not apply to the metric.

        Duration = 0x01
    }
}

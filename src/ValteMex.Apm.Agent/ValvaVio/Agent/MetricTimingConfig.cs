namespace ValvaVio.Agent
{
    /// <summary>
    /// Whether requests are timed for metrics by default.
    /// </summary>
    public enum MetricTimingConfig
    {
        NoMetrics = 0,

        Duration = 1
    }
}

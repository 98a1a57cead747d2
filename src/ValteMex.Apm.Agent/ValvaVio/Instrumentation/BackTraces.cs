namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// List of supported behavior for back traces for traces.
    /// </summary>
    public enum BackTraces : byte
    {
        /// <summary>
        /// For each message (end of trace, entry event and exit event a back trace is created by .NET profiler).
        /// </summary>
        EnabledAll = 2,

        /// <summary>
        /// For any trace event with an error associated, back trace is created by .NET profiler.
        /// </summary>
        ErrorsOnly = 1,

        /// <summary>
        /// Back traces are disabled.
        /// </summary>
        Disabled = 0
    }
}

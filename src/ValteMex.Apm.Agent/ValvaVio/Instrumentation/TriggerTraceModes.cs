namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// TriggerTrace is a trace request that is externally triggered (by the user), sampling should be discarded in this case
    /// </summary>
    public enum TriggerTraceModes
    {
        /// <summary>
        /// Indicates trigger trace mode is not set yet
        /// </summary>
        NotSet = -1,

        /// <summary>
        /// Indicates trigger trace mode is enabled. Trigger tracing is used.
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// Indicates trigger trace mode is Disabled. Trigger tracing is not used.
        /// </summary>
        Disabled = 0
    }
}

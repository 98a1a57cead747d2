namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Prerequisites check list enums
    /// </summary>
    public enum PreconnectionCheck : byte
    {
        /// <summary>
        /// The check is disabled, so no action or message is made
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Add actions or messages about checks, that is prerequisites of multi-thread connection
        /// </summary>
        EnabledRequiredChecks = 1,

        /// <summary>
        /// All checks are enabled
        /// </summary>
        EnabledAll = 2
    }
}

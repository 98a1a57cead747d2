namespace ValvaVio.Instrumentation.Helpers
{
    /// <summary>
    /// Triggered type or Normal type
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Triggered type of request
        /// </summary>
        Trigger = 1,
        /// <summary>
        /// Normal type of request
        /// </summary>
        Normal = 0,
    }
}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Possible response code Collector may return.
    /// </summary>
    public enum CollectorServerResponse
    {
        /// <summary>
        /// Unknown is the default value of the enum; the others follow as 1 through 5.
        /// </summary>
        Unknown = 0,
        Ok,
        TryLater,
        LimitExceeded,
        InvalidApiKey,
        ConnectError
    }
}

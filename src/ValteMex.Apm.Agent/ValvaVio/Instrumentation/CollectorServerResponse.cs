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
        UNKNOWN_ERROR = 0,
        OK,
        TRY_AGAIN,
        LIMIT_EXCEEDED,
        INVALID_SERVICE_KEY,
        CONNECT_ERROR
    }
}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Indicates what breed of method we're trying to instrument
    /// </summary>
    public enum InvocationModes
    {
        /// <summary>
        /// Normal synchronous method call.
        /// </summary>
        Synchronous = 0x00,

        /// <summary>
        /// Async method call pair beginning (BeginExecute)
        /// </summary>
        AsyncBegin,

        /// <summary>
        /// Async method call pair ending (EndExecute)
        /// </summary>
        AsyncEnd,

        /// <summary>
        /// Start Local Async task (start/continuewith)
        /// </summary>
        AsyncLocalBegin,

        /// <summary>
        /// End Local Async task (start/continuewith)
        /// </summary>
        AsyncLocalEnd
    }

}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Representation of code instrumentation properties concerning asynchronous calls.
    /// </summary>
    public enum InvocationModes
    {
        /// <summary>
        /// When AsynchMode disabled then Synchronous method row is used
        /// </summary>
        Synchronous = 0,

        /// <summary>
        /// BeginExecuteRow, where an API is called to begin asynchronous operation
        /// </summary>
        AsyncBegin = 1,

        /// <summary>
        /// EndExecuteRow, where an API is called to end asynchronous operation
        /// </summary>
        AsyncEnd = 2,

        /// <summary>
        /// These are used only with Managed Thread / Async Local capable Instrumenters, ignored by default
        /// </summary>
        AsyncLocalBegin = 3,

        /// <summary>
        /// These are used only with Managed Thread / Async Local capable Instrumenters, ignored by default
        /// </summary>
        AsyncLocalEnd = 4
    }
}

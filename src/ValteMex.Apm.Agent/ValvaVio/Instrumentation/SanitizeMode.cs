namespace ValvaVio.Instrumentation
{
	/// <summary>
    /// Available sanitize modes for sanitizing SQL statements from quated string literals (escaping parameter values).
    /// </summary>
    public enum SanitizeMode
    {
        /// <summary>
        /// Don't sanitize SQL statement at all.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Let sanitizer guess parameter quoting based on full class name.
        /// </summary>
        Auto,

        /// <summary>
        /// Always remove strings inside of double quotes.
        /// </summary>
        DropDoubleQuoted,

        /// <summary>
        /// Always keep strings inside of double quotes.
        /// </summary>
        KeepDoubleQuoted
    }
}

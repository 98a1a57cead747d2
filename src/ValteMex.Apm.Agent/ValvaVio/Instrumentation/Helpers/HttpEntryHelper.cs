namespace ValvaVio.Instrumentation.Helpers
{
    public static class HttpEntryHelper
    {
        /// <summary>
        /// The port a URL of the scheme has when it names none.
        /// </summary>
        public static string DefaultPort(string scheme)
        {
            return string.Equals(scheme, "https", System.StringComparison.OrdinalIgnoreCase) ? "443" : "80";
        }
    }
}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Extensions for the logging exit and entry events. They reflect the "layer" that we are instrumenting.
    /// </summary>
    public enum Layers
    {
        /// <summary>
        /// Services layer extension for logging DB API calls.
        /// </summary>
        ADO_NET,

        /// <summary>
        /// Services layer extension for logging http gets.
        /// </summary>
        HttpWebRequest,

        /// <summary>
        /// Services layer extension for logging HttpClient 
        /// </summary>
        HttpClient,

        /// <summary>
        /// Services layer extension for logging MVC calls.
        /// </summary>
        MVC,
    }
}

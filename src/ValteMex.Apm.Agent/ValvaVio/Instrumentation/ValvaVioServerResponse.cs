/*
 * Lists result codes for a server request; an unset value, being zero, reads as Unknown.
 */
namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Server response codes
    /// </summary>
    public enum ValvaVioServerResponse
    {
        Unknown = 0,
        Ok = 1,
        TryLater = 2,
        LimitExceeded = 3,
        InvalidApiKey = 4,
        ConnectError = 5
    }

}

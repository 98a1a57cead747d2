/*
 * Two request kinds; implicit values make Normal 0 and Trigger 1.
 */
namespace ValvaVio.Instrumentation.Helpers
{
    public enum RequestType
    {
        Normal,
        Trigger
    }
}

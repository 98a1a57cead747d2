/*
 * Four sanitize modes with explicit values; a default-initialized value of zero means Disabled.
 */
namespace ValvaVio.Instrumentation
{
    public enum SanitizeMode
    {
        Disabled = 0,
        Auto = 1,
        DropDoubleQuoted = 2,
        KeepDoubleQuoted = 3
    }
}

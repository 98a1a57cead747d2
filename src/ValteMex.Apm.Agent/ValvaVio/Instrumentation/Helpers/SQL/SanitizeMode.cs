/*
 * Lists four SQL sanitize modes, from Disabled through KeepDoubleQuoted.
 */
namespace ValvaVio.Instrumentation.Helpers.SQL
{
    public enum SanitizeMode
    {
        Disabled,
        Auto,
        DropDoubleQuoted,
        KeepDoubleQuoted
    }
}

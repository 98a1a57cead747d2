/*
 * Builds the Oracle sanitizer; outside the DropDoubleQuoted and KeepDoubleQuoted modes,
 * double-quoted text is kept as an identifier.
 */
namespace ValvaVio.Instrumentation.Helpers.SQL
{
    public class PLSQLSanitizer : SQLSanitizerBase
    {
        public PLSQLSanitizer(SanitizeMode sanitizeMode)
        {
            providerName = "oracle";
            sanitizer = SQLSanitizer.GetSanitizer(sanitizeMode, providerName);
        }
    }
}

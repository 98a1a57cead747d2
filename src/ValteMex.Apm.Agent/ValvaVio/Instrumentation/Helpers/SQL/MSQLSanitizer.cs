/*
 * Builds the MySQL sanitizer, where backquotes also enclose identifiers, whose text is kept;
 * Disabled mode leaves queries unchanged.
 */
namespace ValvaVio.Instrumentation.Helpers.SQL
{
    public class MSQLSanitizer : SQLSanitizerBase
    {
        public MSQLSanitizer(SanitizeMode sanitizeMode)
        {
            providerName = "mysql";
            sanitizer = SQLSanitizer.GetSanitizer(sanitizeMode, providerName);
        }
    }
}

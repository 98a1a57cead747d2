/*
 * Builds the Microsoft SQL sanitizer, where square brackets also enclose identifiers, whose text
 * is copied unmasked.
 */
namespace ValvaVio.Instrumentation.Helpers.SQL
{
    public class TSQLSanitizer : SQLSanitizerBase
    {
        public TSQLSanitizer(SanitizeMode sanitizeMode)
        {
            providerName = "microsoft";
            sanitizer = SQLSanitizer.GetSanitizer(sanitizeMode, providerName);
        }
    }
}

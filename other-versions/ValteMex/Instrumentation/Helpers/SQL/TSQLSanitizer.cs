/*
 * Builds a sanitizer fixed to the "microsoft" provider: in Auto mode double quotes are literals
 * and square brackets quote identifiers.
 */
using ValvaVio.Instrumentation;
using ValteMex.Agent;

namespace ValteMex.Instrumentation.Helpers.SQL
{
	/// <summary>
	/// SQL query sanitizer for TSQL.
	/// </summary>
    public class TSQLSanitizer : SQLSanitizerBase
    {
    
		public TSQLSanitizer(SanitizeMode sanitizeMode)
        {
            providerName = "microsoft";
            sanitizer = SQLSanitizer.GetSanitizer(sanitizeMode, providerName);
        }
    }
}

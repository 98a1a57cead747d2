using System.Data.SqlClient;
using ValvaVio.Instrumentation.Helpers.SQL;

/// <summary>
/// Base class for sanitizing Sql
/// Provides basic structure only
/// </summary>
namespace ValvaVio.Instrumentation.Helpers.SQL
{
    /// <summary>
    /// Dialect subclasses set providerName and sanitizer in their constructors; this base only
    /// delegates to the sanitizer.
    /// </summary>
    public class SQLSanitizerBase : ISQLSanitizer
    {
        // Text description of the DB provider type.  For example, "oracle", "mysql" and "microsoft"
        protected string providerName = "unknown";
        protected Helpers.SQL.SanitizeMode sanitizeMode;
        protected Helpers.SQL.SQLSanitizer sanitizer;

        public string SanitizeQuery(string sql)
        {
            // GetSanitizer returns null for Disabled, so the query then passes through
            // unchanged.
            if (sanitizer != null)
                return (sanitizer.SanitizeQuery(sql));
            else
                return sql;
        }    
    }
}

/// <summary>
/// Interface for sanitizing Sql
/// </summary>
namespace ValvaVio.Instrumentation.Helpers.SQL
{
    /// <summary>
    /// SQLSanitizerBase implements this; the dialect subclasses differ only in the provider name
    /// they pass.
    /// </summary>
    public interface ISQLSanitizer
    {
        string SanitizeQuery(string query);
    }
}

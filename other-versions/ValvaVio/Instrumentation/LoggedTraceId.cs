/*
 * Three trace-id logging choices; None is 0, so a default-initialized value selects None.
 */
namespace ValvaVio.Instrumentation
{
    public enum LoggedTraceId
    {
        None = 0,
        All = 1,
        SampledOnly = 2
    }
}

/*
 * Tri-state tracing setting: NotSet at -1 keeps an unset value apart from Disabled at 0.
 */
namespace ValvaVio.Instrumentation
{
    public enum TracingModes
    {
        NotSet = -1,
        Disabled = 0,
        Enabled = 1,
    }
}

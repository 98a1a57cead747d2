/*
 * Instrumentation states with explicit values; NotSet is -1, so a default zero reads as Disabled.
 */
namespace ValvaVio.Instrumentation
{
    public enum IisInstrumentation
    {
        NotSet = -1,
        Disabled = 0,
        Enabled = 1,
        DisabledIISFramework = 2,
        DisabledIISCore = 3,
    }
}

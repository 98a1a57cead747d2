/*
 * Tri-state trigger-trace setting; a default zero reads as Disabled, while unset is -1.
 */
namespace ValvaVio.Instrumentation
{
    public enum TriggerTraceModes
    {
        NotSet = -1,
        Disabled = 0,
        Enabled = 1,
    }
}

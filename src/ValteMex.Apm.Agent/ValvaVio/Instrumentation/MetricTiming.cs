/*
 * Two timing options: by default numbering, NoTiming is 0 and Duration is 1.
 */
namespace ValvaVio.Instrumentation
{
    public enum MetricTiming
    {
        NoTiming,

        Duration
    }
}

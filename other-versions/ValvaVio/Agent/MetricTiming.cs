/*
 * Enumerates two metric timing choices: no timing, or duration.
 */
using System.Collections.Concurrent;

namespace ValvaVio.Agent
{
    public enum MetricTiming
    {
        NoTiming,
        Duration
    }
}

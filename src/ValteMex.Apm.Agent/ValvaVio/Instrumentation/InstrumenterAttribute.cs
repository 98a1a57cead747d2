using System;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Marks a class whose IsTargetMethod the profiler asks about each method it may instrument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class InstrumenterAttribute : Attribute
    {
    }
}

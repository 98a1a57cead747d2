using System;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Marks an agent method that backtraces leave out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class HideMethodInBacktraceAttribute : Attribute
    {
    }
}

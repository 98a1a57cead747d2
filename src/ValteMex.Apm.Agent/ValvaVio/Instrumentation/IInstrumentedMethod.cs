using System;
using System.Reflection;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Base interface of an instrumented method.
    /// </summary>
    public interface IInstrumentedMethod : IEpiloguePrologue, IEpiloguePrologueAsync
    {
        /// <summary>
        /// Settable so that the host can assign an identity to each instrumented method.
        /// </summary>
        Guid MethodID { get; set; }

        /// <summary>
        /// .NET Profiler calls this method to find out it is in interested in the instrumenting of the method.
        /// </summary>
        bool IsTargetMethod(MethodBase method);

        /// <summary>
        /// Tells which event origins the profiler instruments for this method; see
        /// AsyncMethodSupport.
        /// </summary>
        AsyncMethodSupport AsyncSupport { get; }

        /// <summary>
        /// Tells whether the instrumentation code can be reused.
        /// </summary>
        bool IsReusable { get; }

        /// <summary>
        /// This definition is common to all siblings of <see cref="IInstrumentedMethod"/>.
        /// In general it should divide event by origin.
        /// </summary>
        string LayerName { get; }

        /// <summary>
        /// A grouping string used to filter events, alongside LayerName.
        /// </summary>
        string FilteringScope { get; }
         /// <summary>
         /// if the method should always have context in order to be instrumented
         /// </summary>
        bool MustHaveContext { get; }

    }
}

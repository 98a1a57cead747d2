using ValvaVio.Instrumentation;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Prologue and epilogue callbacks of the begin and end parts of an asynchronous instrumented method.
    /// </summary>
    public interface IEpiloguePrologueAsync
    {
        // Async
        void BeginPrologue(object __this__, object[] args, InstrumentationDirectives directives);
        /// <summary>
        /// The begin and end halves each get a prologue and an epilogue, which gives four callbacks
        /// per asynchronous method.
        /// </summary>
        void BeginEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives);
        void EndPrologue(object __this__, object[] args, InstrumentationDirectives directives);
        void EndEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives);
    }
}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Prologue and epilogue callbacks of an instrumented method.
    /// </summary>
    public interface IEpiloguePrologue
    {
        /// <summary>
        /// Called on entry of the instrumented method.
        /// </summary>
        void Prologue(object __this__, object[] args, InstrumentationDirectives directives);

        /// <summary>
        /// Called on exit of the instrumented method.
        /// </summary>
        void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives);
    }
}

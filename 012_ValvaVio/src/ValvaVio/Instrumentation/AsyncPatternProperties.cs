namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Where a Begin method of the async pattern takes its AsyncCallback and its state.
    /// </summary>
    public class AsyncPatternProperties
    {
        public AsyncPatternProperties(int callbackIndex, int stateIndex)
        {
            CallbackIndex = callbackIndex;
            StateIndex = stateIndex;
        }

        public int CallbackIndex { get; private set; }
        public int StateIndex { get; private set; }
    }
}

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Where a Begin method of the async pattern takes its AsyncCallback (and its state, which
    /// the agent leaves as it is).
    /// </summary>
    public class AsyncPatternProperties
    {
        public AsyncPatternProperties(int callbackIndex, int stateIndex)
        {
            CallbackIndex = callbackIndex;
        }

        public int CallbackIndex { get; private set; }
    }
}

using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// What a Prologue tells the instrumented call: ModifiedArguments lists the indexes of the
    /// args[] entries it replaced, which the call is then made with.
    /// </summary>
    public class InstrumentationDirectives
    {
        private readonly List<int> _modifiedArguments = new List<int>();

        public List<int> ModifiedArguments
        {
            get { return _modifiedArguments; }
        }
    }
}

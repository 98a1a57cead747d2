/*
 * Holds a tracing mode and a sample rate as a mutable pair; the rate starts at -1, so an unset
 * rate can be told apart from zero.
 */
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public class SampleRateConfig
    {
        private TracingModes _tracingMode;

        public TracingModes TracingMode
        {
            get { return _tracingMode; }
            set { _tracingMode = value; }
        }

        private int _sampleRate = -1;

        public int SampleRate
        {
            get { return _sampleRate; }
            set { _sampleRate = value; }
        }
    }
}

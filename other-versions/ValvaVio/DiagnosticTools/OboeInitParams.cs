/*
 * Holds the settings Diagnostic reads on each call: the command-line service key, the layer name
 * passed to the Diagnostic call, the log file path and the verbose flag.
 */
using ValvaVio.Instrumentation;
using ValvaVio.Utils;
namespace ValvaVio.DiagnosticTools
{
    public class OboeInitParams
    {
        #region Public Members
        public string ServiceKey
        {
            get
            {
                return _serviceKey;
            }
            set
            {
                _serviceKey = value;
            }
        }

        public string Layer
        {
            get
            {
                return _layer;
            }
            set
            {
                _layer = value;
            }
        }

        public string LogFile
        {
            get
            {
                return _logFile;
            }
            set
            {
                _logFile = value;
            }
        }

        public bool Verbose
        {
            get
            {
                return _verbose;
            }
            set
            {
                _verbose = value;
            }
        }
        #endregion

        #region Private members
        /// <summary>
        /// Strings default to empty rather than null, so Diagnostic's IsNullOrEmpty checks treat an
        /// unset key or log file as absent. An assigned null is treated the same way by those
        /// checks.
        /// </summary>
        private string _serviceKey = string.Empty;
        private string _layer = string.Empty;
        private string _logFile = string.Empty;
        /// <summary>
        /// With false, Diagnostic keeps the tracing level from TracingScope and leaves the gRPC
        /// variables untouched.
        /// </summary>
        private bool _verbose = false;
        #endregion
    }
}

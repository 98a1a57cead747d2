using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Helpers
{
    /// <summary>
    /// The parsed X-Trace-Options and X-Trace-Options-Signature request headers.
    /// </summary>
    public class XTraceOptions
    {
        public bool HasXtraceHeader { get; set; }
        public string Signature { get; set; } = string.Empty;
        public string Options { get; set; } = string.Empty;
        public RequestType RequestType { get; set; } = RequestType.Normal;
        public Dictionary<string, string> ParsedOptions { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> IgnoredOptions { get; } = new Dictionary<string, string>();
        public ICollection<string> ParsedFlags { get; } = new List<string>();
        public ICollection<string> IgnoredFlags { get; } = new List<string>();
        /// <summary>
        /// The "ts" option, Unix seconds; it dates the signature.
        /// </summary>
        public long Timestamp { get; set; }
    }

    /// <summary>
    /// What the sampling decision says about the trigger-trace request, for the
    /// X-Trace-Options-Response header.
    /// </summary>
    public class XTraceOptionsResponse
    {
        public string AuthMessage { get; set; } = string.Empty;
        /// <summary>
        /// -1 no signature was checked, 0 the signature is good, above 0 it was refused.
        /// </summary>
        public int AuthStatus { get; set; } = -1;
        public string ResponseHeader { get; set; } = string.Empty;
        /// <summary>
        /// 1 when a trigger trace was started for the request.
        /// </summary>
        public int RequestProvisioned { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public Dictionary<string, string> CustomKeys { get; } = new Dictionary<string, string>();
        public string PDKeys { get; set; } = string.Empty;
    }
}

using System.Collections.Generic;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Holds the agent's one reporting instance and the id helpers that need no instance.
    /// </summary>
    public abstract class AbstractOboeManaged
    {
        private static readonly OboeManaged _instance = new OboeManaged();

        /// <summary>
        /// Never null; it reports nothing until Init or Diagnostic reached a collector.
        /// </summary>
        public static OboeManaged Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// True once Init has run.
        /// </summary>
        public static bool OboeInitialized { get; protected set; }

        /// <summary>
        /// True when the id's sampled flag is off, or when it is not an id at all.
        /// </summary>
        public static bool TraceIdNotSampled(string traceId)
        {
            string trace, op;
            bool sampled;
            return !oboe.Ids.TryParse(traceId, out trace, out op, out sampled) || trace.Length == 0 || !sampled;
        }

        /// <summary>
        /// Adds an Edge key-value with the op id of a full id or of a bare op id.
        /// </summary>
        public static void SetEdgeId(List<string> kvps, string xtraceOrEdge)
        {
            string trace, op;
            bool sampled;
            if (kvps != null && oboe.Ids.TryParse(xtraceOrEdge, out trace, out op, out sampled))
            {
                kvps.Add(new KeyValue("Edge", op).ToString());
            }
        }
    }
}

/*
 * Records an error exit on the WCF-Client layer after a synchronous ServiceChannel.Call returns
 * with the channel faulted. Prologue does nothing. Epilogue reads the channel's
 * Binder.RemoteAddress by reflection and returns early for http and https endpoints. It goes on
 * only when the channel State prints as Faulted and the current trace IDs are set. LeaveEvent then
 * submits an exit event with Spec=error.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Reflection;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class ServiceChannelCallFaultedInstrumenter : ImmutableWCFRuntimeBase {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ServiceChannelCallFaultedInstrumenter", 40000);

        public override string LayerName {
            get { return "WCF-Client"; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            // Only the method name is compared, so every Call overload on ServiceChannel matches.
            if ((string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Channels.ServiceChannel.Call")))
                return true;            
            return false;
        }

        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) {
            if (__this__ == null) {
                Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ServiceChannelCallFaultedInstrumenter::Epilogue(): ProxyRPC missing.");
                return;
            }

            object binder;
            GetProperty(__this__, "Binder", out binder);
            // A missing binder or address does not stop the method; it falls through to the state
            // checks.
            if (binder != null) {
                object remoteAddress;
                GetProperty(binder, "RemoteAddress", out remoteAddress);
                if (remoteAddress != null) {
                    EndpointAddress eAddress = (EndpointAddress)remoteAddress;
                    // The schemes are compared exactly, so net.tcp and other schemes go on to the
                    // fault check.
                    if (eAddress.Uri.Scheme == Uri.UriSchemeHttp || eAddress.Uri.Scheme == Uri.UriSchemeHttps) {
                        Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "ServiceChannelCallFaultedInstrumenter::Epilogue(): Http(s) is handled through HttpWebRequestStreamInstrumenter.");
                        return;
                    }
                }
            }

            object state;
            GetProperty(__this__, "State", out state);
            if (state == null) {
                return;
            }

            // State is compared by its string form, so any state but Faulted, such as Opened, ends
            // the epilogue.
            if (!state.ToString().Equals("Faulted")) {
                return;
            }

            // With no trace in progress, no exit event is emitted.
            if (XTraceContext.IsTraceIdsNotSet(XTraceContext.Current)) {
                return;
            }

            if (!LeaveEvent(LayerName)) {
                Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ServiceChannelCallFaultedInstrumenter::Prologue(): Failed to create and exit event.");
            }
        }
        /// <summary>
        /// Empty: the fault can only be seen after Call has returned.
        /// </summary>
        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) { }

        /// <summary>
        /// Takes the layer name as a parameter. The event is an empty exit list plus Spec=error,
        /// and a rejected Leave is logged with the X-Trace ID and returns false.
        /// </summary>
        protected bool LeaveEvent(string layerName) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "ServiceChannelCallFaultedInstrumenter.LeaveEvent(): Invoked.");

            List<string> kvps = CreateExitEvent(string.Empty);
            kvps.Add(new KeyValue("Spec", "error").ToString());
            
            if (!AbstractOboeManaged.Instance.Leave(layerName, kvps)) {
                Scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "ServiceChannelCallFaultedInstrumenter.LeaveEvent() failed for X-TraceID: {0}", XTraceContext.Current.XTraceId);
                return false;
            }

            return true;
        }
    }
}

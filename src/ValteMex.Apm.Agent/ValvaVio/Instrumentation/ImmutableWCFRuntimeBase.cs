/*
 * Shared base for the WCF instrumenters. It fixes the header names, message property keys and SOAP
 * namespace they share, defaults to the "WCF" layer with no required context and no re-entry
 * filtering, and has an empty Epilogue. CreateExitEvent starts an exit-event list, with a
 * transaction name when one is given. The reflection helpers read fields, properties, string
 * indexers and methods from WCF objects. Each clears its out value first, skips null instances,
 * logs and swallows exceptions, and returns this so lookups can be chained, with a broken link
 * giving null at the end. GetHTTPRequest and GetHTTPResponse fetch the HTTP message properties by
 * key.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation {
    public abstract class ImmutableWCFRuntimeBase : InstrumentedMethodBase {
        
        /// <summary>
        /// SOAP header name that carries a trace ID into the service request.
        /// </summary>
        protected const string Edge = "X-Trace-Edge";
        /// <summary>
        /// HTTP request header whose value the service copies back into its HTTP response.
        /// </summary>
        protected const string EdgeEnd = "X-Trace-Edge-End";
        /// <summary>
        /// Keys under which WCF stores HttpRequestMessageProperty and HttpResponseMessageProperty
        /// in a message's Properties.
        /// </summary>
        protected const string HTTPRequest = "httpRequest";
        protected const string HTTPResponse = "httpResponse";
        /// <summary>
        /// Namespace of the X-Trace-Edge SOAP header.
        /// </summary>
        protected const string SoapNameSpace = "http://namespace.solsarix.com/valvavio";
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ImmutableWCFRuntimeBase", TracingScope.EVENT_ID_TYPE_IMMUTABLE_WCF_RUNTIME_BASE);
        
        public override string LayerName {
            get { return "WCF"; }
        }

        public override bool MustHaveContext {
            get { return false; }
        }

        protected override bool ReEntryFilteringEnabled {
            get { return false; }
        }

        /// <summary>
        /// Always returns a list. A null or empty name gives an empty list, which callers then add
        /// to.
        /// </summary>
        protected virtual List<string> CreateExitEvent(string transactionName) {

            List<string> kvps = new List<string>();
            try {
                if (!string.IsNullOrEmpty(transactionName)) {
                    kvps.Add(new KeyValue("TransactionName", transactionName).ToString()); // Default Transaction Name
                }
            } catch (Exception e) {
                Scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_CREATE_EXIT_EVENT_ERROR, "ImmutableWCFRuntimeBase.CreateExitEvent(): Failed while aggregating event data. {0}", e.Message);
                Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }

            return kvps;
        }

        /// <summary>
        /// Empty, so subclasses that do not override it do nothing on exit.
        /// </summary>
        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) { }

        #region Reflection methods

        /// <summary>
        /// Reads a field, not a property, despite the name. A missing field gives default(T), while
        /// a value of another type throws InvalidCastException here, because this cast is outside
        /// the try.
        /// </summary>
        protected virtual T GetPropertyValue<T>(object proxyRpc, string type) {
            object rpcProperty = null;
            GetField(proxyRpc, type, out rpcProperty);
            if (rpcProperty == null) return default(T);
            return (T)rpcProperty;
        }

        /// <summary>
        /// Follows the Channel field, then Binder, then RemoteAddress. A break at any step gives
        /// null, because each helper skips a null instance.
        /// </summary>
        protected virtual EndpointAddress GetRemoteEndPointAddress(object proxyRpc) {

            object serviceChannel = null;
            object factoryBinder = null;
            object remoteAddress = null;
            GetField(proxyRpc, "Channel", out serviceChannel)
                   .GetProperty(serviceChannel, "Binder", out factoryBinder)
                   .GetProperty(factoryBinder, "RemoteAddress", out remoteAddress);

            return (EndpointAddress)remoteAddress;
        }

        /// <summary>
        /// Same chain as GetRemoteEndPointAddress, ending at ListenUri; subclasses can replace the
        /// path.
        /// </summary>
        protected virtual Uri GetBinderListenUri(object proxyRpc) {

            object serviceChannel = null;
            object factoryBinder = null;
            object listenUri = null;
            GetField(proxyRpc, "Channel", out serviceChannel)
                    .GetProperty(serviceChannel, "Binder", out factoryBinder)
                    .GetProperty(factoryBinder, "ListenUri", out listenUri);

            return (Uri)listenUri;
        }

        /// <summary>
        /// Looks up a property named indexerName that takes one string index and reads it with
        /// indexArg. GetProperty with a type array sees public members only.
        /// </summary>
        internal ImmutableWCFRuntimeBase GetIndexer(object instance, string indexerName, string indexArg, out object value) {
            value = null;

            if (instance != null) {
                try {
                    var propInfo = instance.GetType().GetProperty(indexerName, new[] { typeof(string) });
                    if (propInfo != null) {
                        value = propInfo.GetValue(instance, new object[] { indexArg });
                    }
                } catch (Exception e) {
                    Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROPERTY_VALUE_REFLECTION_ERROR, string.Format("ImmutableWCFRuntimeBase::GetIndexer(): Failed while getting this[string] indexer value using reflection (indexerName={0}). [{1}]", indexerName, e.Message));
                    Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                }
            }

            return this;
        }

        /// <summary>
        /// Finds instance fields, public or not, on the runtime type. Type.GetField does not return
        /// private fields declared on base classes, so those give null.
        /// </summary>
        internal ImmutableWCFRuntimeBase GetField(object instance, string propertyName, out object value) {
            value = null;

            if (instance != null) {
                try {
                    var fieldInfo = instance.GetType().GetField(propertyName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (fieldInfo != null) {
                        value = fieldInfo.GetValue(instance);
                    }
                } catch (Exception e) {
                    Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROPERTY_VALUE_REFLECTION_ERROR, string.Format("ImmutableWCFRuntimeBase::GetProperty(): Failed while getting property value using reflection (propertyName={0}). [{1}]", propertyName, e.Message));
                    Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                }
            }

            return this;
        }

        /// <summary>
        /// Includes static and non-public properties. Two properties with the same name raise
        /// AmbiguousMatchException, which is caught and gives null.
        /// </summary>
        internal ImmutableWCFRuntimeBase GetProperty(object instance, string propertyName, out object value) {
            value = null;

            if (instance != null) {
                try {
                    var propInfo = instance.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
                    if (propInfo != null) {
                        value = propInfo.GetValue(instance,null);
                    }
                } catch (Exception e) {
                    Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_INSTRUMENTER_GET_PROPERTY_ERROR, string.Format("ImmutableWCFRuntimeBase::GetProperty(): Failed while getting property value using reflection (propertyName={0}). [{1}]", propertyName, e.Message));
                    Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                }
            }

            return this;
        }

        /// <summary>
        /// With null types it looks up only a public method by name, and overloads raise
        /// AmbiguousMatchException, which is caught. Pass a types array to choose an overload, or
        /// to call a method with no parameters pass an empty array.
        /// </summary>
        internal ImmutableWCFRuntimeBase Invoke(object instance, string methodName, Type[] types, object[] args, out object result) {
            result = null;

            if (instance != null) {
                try {
                    System.Reflection.MethodInfo methodInfo;
                    if (types != null) {
                        methodInfo = instance.GetType().GetMethod(methodName, types);
                    } else {
                        methodInfo = instance.GetType().GetMethod(methodName);
                    }

                    if (methodInfo != null) {
                        result = methodInfo.Invoke(instance, args);
                    }
                } catch (Exception e) {
                    Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_INVOKE_ERROR, string.Format("ImmutableWCFRuntimeBase::Invoke(): Failed while invoking method using reflection (methodName={0}). [{1}]", methodName, e.Message));
                    Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                }
            }

            return this;
        }
        #endregion

        /// <summary>
        /// Returns null when the property is absent. A null message throws, because the lookup is
        /// not guarded.
        /// </summary>
        protected HttpRequestMessageProperty GetHTTPRequest(Message message) {

            object obj;
            if (message.Properties.TryGetValue(HTTPRequest, out obj)) {
                return (HttpRequestMessageProperty)obj;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Same as GetHTTPRequest, for the response property.
        /// </summary>
        protected HttpResponseMessageProperty GetHTTPResponse(Message message) {

            object obj;
            if (message.Properties.TryGetValue(HTTPResponse, out obj)) {
                return (HttpResponseMessageProperty)obj;
            } else {
                return null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// The methods the profiler instruments: it registers each method it may rewrite, which
    /// gets an id when an [Instrumenter] class says it is a target, and the injected hooks find
    /// that instrumenter again by the id.
    /// </summary>
    public static class Instrumenters
    {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.Instrumenters", TracingScope.EVENT_ID_TYPE_INSTRUMENTERS);
        private static readonly object _lock = new object();
        private static readonly Dictionary<uint, Registration> _byId = new Dictionary<uint, Registration>();
        private static readonly Dictionary<MethodBase, uint> _byMethod = new Dictionary<MethodBase, uint>();
        private static readonly List<InstrumentedMethodBase> _probes = new List<InstrumentedMethodBase>();
        private static readonly HashSet<Assembly> _scanned = new HashSet<Assembly>();

        private class Registration
        {
            public MethodBase Method;
            public InvocationModes Mode;
            public InstrumentedMethodBase Instrumenter;
        }

        /// <summary>
        /// Asks each [Instrumenter] class whether the method is its target. The first that says
        /// yes is registered for it; methodID is then the id the hooks pass in.
        /// </summary>
        public static bool Register(MethodBase method, out uint methodID)
        {
            lock (_lock)
            {
                if (_byMethod.TryGetValue(method, out methodID))
                {
                    return true;
                }
                foreach (InstrumentedMethodBase probe in Probes())
                {
                    bool isTarget = false;
                    try
                    {
                        isTarget = probe.IsTargetMethod(method);
                    }
                    catch (Exception e)
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_IS_TARGET_METHOD, "Instrumenters.Register(): {0}.IsTargetMethod failed: {1}", probe.GetType().Name, e.Message);
                    }
                    if (!isTarget)
                    {
                        continue;
                    }
                    methodID = (uint)_byId.Count + 1;
                    var instrumenter = (InstrumentedMethodBase)Activator.CreateInstance(probe.GetType());
                    instrumenter.MethodID = Guid.NewGuid();
                    _byId[methodID] = new Registration { Method = method, Mode = GetInvocationMode(instrumenter.AsyncSupport, method), Instrumenter = instrumenter };
                    _byMethod[method] = methodID;
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_IS_TARGET_METHOD, "Instrumenters.Register(): {0}.{1} is instrumented by {2} (id {3}, {4}).", method.DeclaringType, method.Name, probe.GetType().Name, methodID, _byId[methodID].Mode);
                    return true;
                }
                methodID = 0;
                return false;
            }
        }

        /// <summary>
        /// The instrumenter registered under the id (a new one unless it is reusable), or null.
        /// </summary>
        public static object CreateInstance(uint methodID, out InvocationModes mode, out MethodBase methodInfo)
        {
            Registration registration;
            lock (_lock)
            {
                _byId.TryGetValue(methodID, out registration);
            }
            if (registration == null)
            {
                mode = InvocationModes.Synchronous;
                methodInfo = null;
                return null;
            }
            mode = registration.Mode;
            methodInfo = registration.Method;
            if (registration.Instrumenter.IsReusable)
            {
                return registration.Instrumenter;
            }
            try
            {
                var instrumenter = (InstrumentedMethodBase)Activator.CreateInstance(registration.Instrumenter.GetType());
                instrumenter.MethodID = registration.Instrumenter.MethodID;
                return instrumenter;
            }
            catch (Exception e)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INSTRUMENTER_CREATE_INSTANCE_ERROR, "Instrumenters.CreateInstance(): {0}: {1}", registration.Instrumenter.GetType().Name, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Begin and End methods of an instrumenter that supports the async pattern are hooked as
        /// such; every other method is synchronous.
        /// </summary>
        private static InvocationModes GetInvocationMode(AsyncMethodSupport support, MethodBase method)
        {
            bool begin = method.Name.StartsWith("Begin", StringComparison.Ordinal);
            bool end = method.Name.StartsWith("End", StringComparison.Ordinal);
            switch (support)
            {
                case AsyncMethodSupport.Async:
                    return begin ? InvocationModes.AsyncBegin : (end ? InvocationModes.AsyncEnd : InvocationModes.Synchronous);
                case AsyncMethodSupport.AsyncLocal:
                    return begin ? InvocationModes.AsyncLocalBegin : (end ? InvocationModes.AsyncLocalEnd : InvocationModes.Synchronous);
                default:
                    return InvocationModes.Synchronous;
            }
        }

        /// <summary>
        /// One instance of every [Instrumenter] class in the loaded assemblies, including those
        /// loaded since the last call.
        /// </summary>
        private static List<InstrumentedMethodBase> Probes()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(loaded => _scanned.Add(loaded)))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types.Where(t => !t.IsAbstract && typeof(InstrumentedMethodBase).IsAssignableFrom(t) && t.IsDefined(typeof(InstrumenterAttribute), false)))
                {
                    try
                    {
                        _probes.Add((InstrumentedMethodBase)Activator.CreateInstance(type));
                    }
                    catch (Exception e)
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INSTRUMENTER_CREATE_INSTANCE_ERROR, "Instrumenters: {0} cannot be made: {1}", type.Name, e.Message);
                    }
                }
            }
            return _probes;
        }
    }
}

using System;
using System.Reflection;

namespace ValvaVio.Instrumentation
{
    public static class Invokers
    {
        /// <summary>
        /// The assembly holding the CLR 4 helpers (ContextConcurrentDictionaryService,
        /// ProfileServiceContextConcurrent): this agent assembly, built for .NET Framework 4.8.
        /// Null on an older runtime.
        /// </summary>
        public static Assembly LoadAssemblyNet40()
        {
            return Environment.Version.Major >= 4 ? typeof(Invokers).Assembly : null;
        }
    }
}

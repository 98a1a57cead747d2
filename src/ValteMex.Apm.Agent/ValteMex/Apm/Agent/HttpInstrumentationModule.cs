using System;
using System.Web;
using ValvaVio.Instrumentation;

namespace ValteMex.Apm.Agent
{
    /// <summary>
    /// The agent's IIS module, which the setup tool registers for the instrumented application
    /// pools. It starts the agent once per process, in a process the setup tool instrumented,
    /// and traces the application's requests through HttpModuleHelper.
    /// </summary>
    public class HttpInstrumentationModule : IHttpModule
    {
        private static TracingScope scope = new TracingScope("ValteMex.Apm.Agent.HttpInstrumentationModule", TracingScope.EVENT_ID_TYPE_HTTP_INSTRUMENTATION_MODULE);
        private static readonly Lazy<bool> _IsInstrumentationEnabled = new Lazy<bool>(HttpRuntimeInstrumenter.Initialize);

        public void Init(HttpApplication application)
        {
            if (!_IsInstrumentationEnabled.Value)
            {
                return;
            }
            application.BeginRequest += (sender, e) => HttpModuleHelper.BeginRequest(scope);
            application.Error += (sender, e) => HttpModuleHelper.ReportError(scope, ((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => HttpModuleHelper.EndRequest(scope, ((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }
    }
}

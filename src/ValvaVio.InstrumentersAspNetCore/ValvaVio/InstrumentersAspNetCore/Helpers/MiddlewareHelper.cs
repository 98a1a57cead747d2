/*
 * Adds ValvaVioMiddleware to the given application pipeline with UseMiddleware after logging an
 * INFO line; its position depends on when the caller invokes this.
 */
using Microsoft.AspNetCore.Builder;
using ValvaVio.Instrumentation;

namespace ValvaVio.InstrumentersAspNetCore.Helpers
{
    internal class MiddlewareHelper
    {
        private static TracingScope _scope = new TracingScope("Middleware.Setup", 0);

        public static void SetupValvaVioMiddleware(IApplicationBuilder app) 
        {
            _scope.TraceFormat(TracingScope.LogLevel.INFO, 0, "Setup ValteMexAPM Middleware");
            app.UseMiddleware<ValvaVioMiddleware>();
        }

   
    }
}

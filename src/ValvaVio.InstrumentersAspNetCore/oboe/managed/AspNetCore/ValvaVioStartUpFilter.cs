using ValvaVio.Instrumentation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using System;


namespace oboe.managed.AspNetCore
{
    /// <summary>
    /// Registered as an IStartupFilter so the middleware is added before the application's own
    /// middleware.
    /// </summary>
    public class ValvaVioStartUpFilter : IStartupFilter
    {
        /// <summary>
        /// Add the sw middleware inline. Any middleware defined AFTER this won't be instrumented.
        /// Tested to work with STATIC files served and Index.html. Allows you to put the middleware inline far before UseRouting takes place allowing instrumentation of the entire pipeline. 
        /// </summary>
        /// <param name="next"> Represents the normal chain of calls, including down to UseRouting </param>
        /// <returns></returns>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return delegate (IApplicationBuilder builder)
            {

                // Added before next runs, so it wraps all middleware the application configures,
                // including routing.
                builder.UseMiddleware<ValvaVioMiddleware>();

                next(builder);
            };
        }
    }
}

/*
 * Hooks host-building methods so that ValvaVioStartUpFilter is registered as a transient
 * IStartupFilter, which puts ValvaVioMiddleware ahead of the application's own middleware.
 * IsTargetMethod picks the two hooked methods and Prologue does the registration. The static flag
 * _middlewareInsertChecked is shared by every instance and makes later Prologue calls return
 * early.
 */
using System;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using ValvaVio.InstrumentersAspNetCore.Helpers;
using oboe.managed.AspNetCore;
using ValvaVio.Agent;

namespace ValvaVio.Instrumentation
{
    [Instrumenter]
    public class AspNetCoreWebHostBuilderInstrumenter : InstrumentedMethodBase
    {
        /// <summary>
        /// Set to true by the first Prologue that gets past the early return. This happens
        /// whichever branch runs, including in no-operation mode and when neither builder type
        /// matches. Being public and static, it is shared across all instances.
        /// </summary>
        public static bool _middlewareInsertChecked = false;
        static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.AspNetCoreWebHostBuilderInstrumenter", 400001);

        public AspNetCoreWebHostBuilderInstrumenter() { }

        /// <summary>
        /// Both the declaring type's full name and the method name must match exactly. Because only
        /// the name is compared, every overload with that name on those types is selected.
        /// </summary>
        public override bool IsTargetMethod(MethodBase method)
        {

            //we need to insert the valtemex    middleware as the first entry in the middleware pipeline BEfORE UseRouting is called, which is the first IStartup filter after this.
            return (method.DeclaringType.ToString().Equals("Microsoft.Extensions.Hosting.GenericHostWebHostBuilderExtensions") && method.Name.Equals("ConfigureWebHost")) 

                || (method.DeclaringType.ToString().Equals("Microsoft.AspNetCore.Hosting.WebHostBuilder") && method.Name.Equals("BuildCommonServices"));
        }

        public override string LayerName
        {
            get { return "Middleware"; }
        }

        protected override bool ReEntryFilteringEnabled
        {
            get { return false; }
        }

        /// <summary>
        /// Runs before the hooked method, while the host is still being configured, so the filter
        /// is already in the service collection when the host resolves its startup filters.
        /// </summary>
        public override void Prologue(object __this__, object[] args, 

            InstrumentationDirectives directives)
        {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "AspNetCoreWebHostBuilderInstrumenter.ConfigureWebHost.Prologue(): Invoked.");
            if (_middlewareInsertChecked)
            {
                Scope.Trace(TracingScope.LogLevel.TRACE, TracingScope.EVENT_ID_PROLOGUE, "Middleware was already checked to see if it should be added.");
                return;
            }
            // In no-operation mode the flag is still set, so the mode check is not repeated on
            // later calls.
            if (OboeInit.NoOperationMode)
            {
                _middlewareInsertChecked = true;
                Scope.Trace(TracingScope.LogLevel.WARN, TracingScope.EVENT_ID_PROLOGUE, "Agent is in no operation mode, middleware was not inserted.");
                return;
            }

            // When the hooked call's instance is an IWebHostBuilder, the filter is registered
            // through that builder's ConfigureServices.
            if (__this__ is IWebHostBuilder) //Prologue for ConfigureWebHost
            {
                ((IWebHostBuilder)__this__).ConfigureServices(services => {
                    services.AddTransient<IStartupFilter, ValvaVioStartUpFilter>(); 
                }); 
                Scope.TraceFormat(TracingScope.LogLevel.INFO, TracingScope.EVENT_ID_PROLOGUE, "Added {0}Middleware to list of WebHostBuilder StartUpFilters","ValvaVio");
            }

            else if (args != null && args[0] != null) //Prologue for BuildCommonServices
            {
                ((IHostBuilder)args[0]).ConfigureServices((hostContext, services) => {
                    // In this branch the first argument is used as an IHostBuilder. The lambda
                    // runs later, when that host builds its services.
                    services.AddTransient<IStartupFilter, ValvaVioStartUpFilter>();
                });
                Scope.TraceFormat(TracingScope.LogLevel.INFO, TracingScope.EVENT_ID_PROLOGUE, "Added {0}Middleware to list of HostBuilder StartUpFilters","ValvaVio");
            }
          

            // Reached after either branch, or neither, so a call that fits no branch still stops
            // all later checks.
            _middlewareInsertChecked = true;
        }


        public override void Epilogue(object __this__, object[] args, object returnValue, 
            InstrumentationDirectives directives)
        {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EPILOGUE, "AspNetCoreWebHostBuilderInstrumenter.ConfigureWebHost.Epilogue(): Invoked.");

            
        }

        public override bool MustHaveContext
        {
            get { return false; }
        }
    }
}

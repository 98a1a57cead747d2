using System;
using System.Reflection;
using ClrProfilerStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValvaVio.OboeManaged;

namespace AspNetCoreApp
{
    /// <summary>
    /// Starts the agent by touching DynamicLoader, then a Kestrel host on 127.0.0.1 (the URL in
    /// the first argument, else a free port) whose ConfigureWebHost call runs through the profiler
    /// stand-in, as the profiler rewrites it.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            new DynamicLoader();
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:0";
            IHostBuilder builder = Host.CreateDefaultBuilder();
            Action<IWebHostBuilder> configure = web => web.UseKestrel().UseUrls(url)
                .ConfigureServices(services => services.AddControllers())
                .Configure(app =>
                {
                    app.UseRouting();
                    app.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllerRoute("default", "{controller}/{action}/{id?}");
                        endpoints.MapPost("/soap/orders", OrdersClient.Serve);
                    });
                });
            MethodInfo configureWebHost = typeof(GenericHostWebHostBuilderExtensions).GetMethod("ConfigureWebHost", new[] { typeof(IHostBuilder), typeof(Action<IWebHostBuilder>) });
            ClrProfiler.Invoke(configureWebHost, null, builder, configure);
            IHost host = builder.Build();
            host.Start();
            Console.WriteLine("listening on {0}", string.Join(" ", host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses));
            host.WaitForShutdown();
        }
    }

    public class OrdersController : Controller
    {
        public string List(int id)
        {
            return "orders of customer " + id;
        }

        /// <summary>
        /// Calls the app's own SOAP endpoint through a WCF client.
        /// </summary>
        public string Remote()
        {
            return OrdersClient.Run(Request.Scheme + "://" + Request.Host + "/soap/orders");
        }

        public string Fail()
        {
            throw new InvalidOperationException("Order 42 was not found");
        }
    }
}

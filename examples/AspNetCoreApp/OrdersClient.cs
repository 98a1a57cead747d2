using System;
using System.IO;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClrProfilerStandIn;
using Microsoft.AspNetCore.Http;

namespace AspNetCoreApp
{
    [ServiceContract]
    public interface IOrders
    {
        [OperationContract]
        string GetOrder(int id);

        [OperationContract(IsOneWay = true)]
        void Notify(string text);

        [OperationContract(AsyncPattern = true, Action = "http://tempuri.org/IOrders/GetOrder", ReplyAction = "http://tempuri.org/IOrders/GetOrderResponse")]
        IAsyncResult BeginGetOrder(int id, AsyncCallback callback, object state);

        string EndGetOrder(IAsyncResult result);
    }

    /// <summary>
    /// The app's WCF client calls and the small SOAP endpoint (/soap/orders) they go to.
    /// </summary>
    public static class OrdersClient
    {
        /// <summary>
        /// A request-reply, a one-way and a Begin/End call through a WCF client whose runtime the
        /// profiler stand-in hooks.
        /// </summary>
        public static string Run(string url)
        {
            var hooks = new WcfClientHooks();
            var factory = new ChannelFactory<IOrders>(new BasicHttpBinding(), new EndpointAddress(url));
            factory.Endpoint.EndpointBehaviors.Add(hooks);
            IOrders orders = factory.CreateChannel();
            string first = orders.GetOrder(7);
            hooks.OneWay(orders, "Notify", () => orders.Notify("order 7 shipped"));
            string second = orders.EndGetOrder(orders.BeginGetOrder(8, null, null));
            factory.Close();
            return first + ", " + second;
        }

        /// <summary>
        /// Prints the action and the trace header of each SOAP request, answers GetOrder, and
        /// accepts Notify.
        /// </summary>
        public static async Task Serve(HttpContext context)
        {
            string envelope = await new StreamReader(context.Request.Body).ReadToEndAsync();
            Console.WriteLine("soap endpoint received {0} with trace header {1}", context.Request.Headers["SOAPAction"], Regex.Match(envelope, "<traceparent[^>]*>([^<]*)<").Groups[1].Value);
            if (envelope.Contains("<Notify"))
            {
                context.Response.StatusCode = 202;
                return;
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><GetOrderResponse xmlns=\"http://tempuri.org/\"><GetOrderResult>order "
                + Regex.Match(envelope, "<id>(\\d+)</id>").Groups[1].Value + "</GetOrderResult></GetOrderResponse></s:Body></s:Envelope>");
        }
    }
}

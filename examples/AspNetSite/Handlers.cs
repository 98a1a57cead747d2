using System;
using System.Net;
using System.Threading;
using System.Web;
using ClrProfilerStandIn;

namespace AspNetSite
{
    /// <summary>
    /// Answers every request with a short text.
    /// </summary>
    public class HelloHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write("hello from " + context.Request.Path);
        }
    }

    /// <summary>
    /// Fails every request with an unhandled exception.
    /// </summary>
    public class FailingHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException("Order 42 was not found");
        }
    }

    /// <summary>
    /// Makes two calls to the site's /wait through the profiler stand-in, each taking several
    /// profiling intervals: a GetResponse, then a BeginGetResponse/EndGetResponse.
    /// </summary>
    public class SlowHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string wait = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/wait";
            var first = (HttpWebRequest)WebRequest.Create(wait);
            using ((WebResponse)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("GetResponse"), first)) { }
            var second = (HttpWebRequest)WebRequest.Create(wait);
            var result = (IAsyncResult)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("BeginGetResponse"), second, null, null);
            using ((WebResponse)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("EndGetResponse"), second, result)) { }
            context.Response.ContentType = "text/plain";
            context.Response.Write("slow answer");
        }
    }

    /// <summary>
    /// Answers after half a second.
    /// </summary>
    public class WaitHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            Thread.Sleep(500);
            context.Response.Write("waited");
        }
    }
}

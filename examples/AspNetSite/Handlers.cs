using System;
using System.Web;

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
}

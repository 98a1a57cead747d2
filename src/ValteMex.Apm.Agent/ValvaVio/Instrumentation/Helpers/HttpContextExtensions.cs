using System;
using System.Web;

namespace ValvaVio.Instrumentation.Helpers
{
    public static class HttpContextExtensions
    {
        private const string REQUEST_ID_KEY = "AO_REQUEST_ID";

        /// <summary>
        /// An id for the request, made on the first call and kept in the context's Items, so
        /// every log line of one request carries the same id.
        /// </summary>
        public static string GetRequestID(this HttpContext context)
        {
            string requestId = context.Items[REQUEST_ID_KEY] as string;
            if (requestId == null)
            {
                requestId = Guid.NewGuid().ToString();
                context.Items[REQUEST_ID_KEY] = requestId;
            }
            return requestId;
        }
    }
}

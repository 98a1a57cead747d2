/*
 * Holds the content length, status code and headers of an HTTP response. The values are set once
 * in the constructor and exposed through properties with private setters.
 */
namespace oboe.managed.Helpers
{
    using System.Net;

    internal class ResponseData
    {
        public long ContentLength {
            get;
            private set;
        }

        public HttpStatusCode StatusCode {
            get;
            private set;
        }

        public WebHeaderCollection Headers {
            get;
            private set;
        }
        
        /// <summary>
        /// Init of response data
        /// </summary>
        /// <param name="headers">this not nullable assumption</param>
        public ResponseData(long contentLength, HttpStatusCode statusCode, WebHeaderCollection headers) {
            this.ContentLength = contentLength;
            this.StatusCode = statusCode;
            // The headers are stored as given, with no null check, so Headers is null if null is
            // passed.
            this.Headers = headers;
        }
    }
}

/*
 * Reads and writes the string-valued trace SOAP headers that carry trace ids on WCF messages, all
 * in one fixed namespace. The two getters differ only in the header name they pass to
 * GetMessageHeaderSampled, and SetSoapHeader adds the outbound request header.
 */
using System;
using ValvaVio.Instrumentation;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace ValvaVio.Instrumenters35.Helpers
{
    class HeaderHelper
    {
        /// <summary>
        /// Must match the namespace the other side uses, or FindHeader will not locate the header.
        /// </summary>
        private const string SoapNameSpace = "http://namespace.solsarix.com/valvavio";

        internal static bool GetMessageRequestHeader(Message messageRequest, out string requestHeader)
        {
            return GetMessageHeaderSampled(messageRequest, Constants.GetOutboundTraceRequestHeader(), out requestHeader);
        }

        internal static bool GetMessageReplyHeaderSampled(Message messageReply, out string replyHeader)
        {
            return GetMessageHeaderSampled(messageReply, Constants.GetOutboundTraceReplyHeader(), out replyHeader);
        }

        /// <summary>
        /// Returns false when the header is absent, and also when a non-empty value is flagged by
        /// TraceIdNotSampled, in which case the value is still handed back. A present but empty
        /// header returns true with an empty value.
        /// </summary>
        static bool GetMessageHeaderSampled(Message message, string headerName, out string headerValue)
        {
            headerValue = string.Empty;
            var idx = message.Headers.FindHeader(headerName, SoapNameSpace);
            if (idx < 0)
                return false;

            headerValue = message.Headers.GetHeader<string>(idx);
            if (!String.IsNullOrEmpty(headerValue) && AbstractOboeManaged.TraceIdNotSampled(headerValue))
            {
                    return false;
            }

            return true;
        }

        internal static void SetSoapHeader(Message request, string xtraceId)
        {
            var xTraceHeader = new MessageHeader<string>(xtraceId);
            // Non-mandatory, so receivers that do not know the header can ignore it.
            xTraceHeader.MustUnderstand = false;
            request.Headers.Add(xTraceHeader.GetUntypedHeader(Constants.GetOutboundTraceRequestHeader(), SoapNameSpace));
        }
    }
}

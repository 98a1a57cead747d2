/*
 * Masks the API-token part of a service key so it can be shown without revealing the token. The
 * first four and last four characters are kept, and any ':'-prefixed service name is left
 * untouched.
 */
namespace ValvaVio.Utils
{
    using System.Text;

    public static class StringUtils
    {
        private const char SEPARATOR_CHARACTER = ':';
        private const char MASK_CHARACTER = '*';
        private const int MASK_CHARACTER_COUNT_HEAD = 4;
        private const int MASK_CHARACTER_COUNT_TAIL = 4;
        private const int NOT_FOUND = -1;

        public static string MaskServiceKey(this string value)
        {
            int serviceNameIndex = value.IndexOf(SEPARATOR_CHARACTER);
            // The service name part starts at the separator, so it keeps the ':' and the
            // concatenation at the end restores the original layout.
            string serviceName = serviceNameIndex != NOT_FOUND ? value.Substring(serviceNameIndex) : null;
            string apiToken = serviceNameIndex != NOT_FOUND ? value.Substring(0, serviceNameIndex) : value;

            // Example: "abcdefghij:svc" has a 10-character token, which is more than 8, so 2 stars
            // replace the middle and the result is "abcd**ghij:svc". Tokens of 8 or fewer
            // characters are returned unmasked.
            if (apiToken.Length > MASK_CHARACTER_COUNT_HEAD + MASK_CHARACTER_COUNT_TAIL)
            {
                StringBuilder builder = new StringBuilder();

                for (var index = 0; index < apiToken.Length - (MASK_CHARACTER_COUNT_HEAD + MASK_CHARACTER_COUNT_TAIL); ++index)
                {
                    builder.Append(MASK_CHARACTER);
                }

                apiToken = apiToken.Substring(0, MASK_CHARACTER_COUNT_HEAD) +
                    builder.ToString() +
                    apiToken.Substring(apiToken.Length - MASK_CHARACTER_COUNT_TAIL);
            }

            return serviceName == null ? apiToken : apiToken + serviceName;
        }
    }
}

/*
 * Stores a service key and service name for a site, both derived through Constants helpers, so
 * that either constructor leaves a key and a name read back from that same key.
 */
namespace ValvaVio.Agent
{
    using ValvaVio.Instrumentation;

    public class IisSiteConfig
    {
        private string _serviceKey = string.Empty;
        private string _serviceName = string.Empty;

        /// <summary>
        /// for compact form ServiceKey = ApiToken:ServiceName
        /// </summary>
        public IisSiteConfig(string serviceKey)
        {
            _serviceKey = serviceKey;
            _serviceName = Constants.GetServiceName( serviceKey);
        }

        // long form will not have the ':' separator in the servicekey
        public IisSiteConfig(string serviceKey, string serviceName)
        {
            string apiToken = Constants.GetApiToken(serviceKey);

            // The API token from the given key is joined with the separately given name. The name
            // is then re-read from the rebuilt key, so ServiceName and ServiceKey always agree.
            _serviceKey = Constants.BuildServiceKey(apiToken, serviceName);
            _serviceName = Constants.GetServiceName( _serviceKey);
        }

        public string ServiceName
        {
            get { return _serviceName; }
        }

        public string ServiceKey
        {
            get { return _serviceKey; }
        }
    }
}

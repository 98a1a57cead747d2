/*
 * Opens the IIS applicationHost configuration through ServerManager and selects one section under
 * system.applicationHost. Set finds the add element whose name attribute matches the constructor's
 * name and writes one attribute on its processModel child. ServerManager holds the change in
 * memory until CommitSettings writes it back, so callers run Set and then CommitSettings on the
 * same instance. FindElement does the lookup by walking the collection and comparing the tag and
 * attribute pairs without regard to case.
 */
using System;
using Microsoft.Web.Administration;

namespace instrumentation_setup
{
    class ApplicationHostConfiguration
    {
        /// <summary>
        /// CommitSettings commits through this instance, so it must stay the ServerManager that
        /// produced config and configSection.
        /// </summary>
        private ServerManager serverManager;
        private Configuration config;
        private ConfigurationSection configSection;
        private string section;
        private string name;
        private string key;


        public ApplicationHostConfiguration(string section, string name, string key)
        {
            this.section = section;
            this.name = name;
            this.key = key;

            this.serverManager = new ServerManager();
            config = serverManager.GetApplicationHostConfiguration();
            // Section names are relative, e.g. "applicationPools" becomes
            // "system.applicationHost/applicationPools".
            configSection = config.GetSection("system.applicationHost/" + section);
        }

        /// <summary>
        /// Returns false when any step throws; for example, when no element matches, FindElement
        /// returns null and GetChildElement then throws.
        /// </summary>
        public bool Set(string k, String value)
        {
            try
            {
                ConfigurationElementCollection collection = configSection.GetCollection();
                ConfigurationElement targetElement = FindElement(collection, "add", "name", name);
                ConfigurationElement childElement = targetElement.GetChildElement("processModel");
                childElement[k] = value;

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public string Get(string key, string value)
        {
            return "";
        }

        public void CommitSettings()
        {
            serverManager.CommitChanges();
        }

        /// <summary>
        /// keyValues alternates attribute name and expected value, so it needs an even length. An
        /// element matches when its tag and every pair compare equal ignoring case, and the first
        /// match wins; otherwise the result is null.
        /// </summary>
        static ConfigurationElement FindElement(ConfigurationElementCollection collection, string elementTagName, params string[] keyValues)
        {
            foreach (ConfigurationElement element in collection)
            {
                if (String.Equals(element.ElementTagName, elementTagName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    bool matches = true;

                    for (int i = 0; i < keyValues.Length; i += 2)
                    {
                        object o = element.GetAttributeValue(keyValues[i]);
                        // A missing attribute stays null and fails every non-null expected value.
                        string value = null;
                        if (o != null)
                        {
                            value = o.ToString();
                        }
                        if (!String.Equals(value, keyValues[i + 1], StringComparison.OrdinalIgnoreCase))
                        {
                            matches = false;
                            break;
                        }
                    }
                    if (matches)
                    {
                        return element;
                    }
                }
            }
            return null;
        }
    }
}

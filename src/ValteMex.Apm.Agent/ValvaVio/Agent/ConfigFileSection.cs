namespace ValvaVio.Agent
{
    using System.Xml;
    using System.Collections.Generic;

    /// <summary>
    /// Loads connfig values from a specific section in the app.config file
    /// </summary>
    internal static class ConfigFileSection {
        /// <summary>
        /// Probes the XML nodes on an .config file and loads a configuration section
        /// of interest assuming it has a well-defined structure
        /// </summary>
        internal static void LoadSettingsElement(
            XmlReader xmlReader,
            string settingsName,
            string settingsElement,
            List<Dictionary<string, string>> configValues) {

            if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == settingsName)) {

                while (xmlReader.Read()) {
                    if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == settingsElement)) {
                        if (xmlReader.AttributeCount > 0) {
                            var values = new Dictionary<string, string>();

                            while (xmlReader.MoveToNextAttribute()) {
                                string name = xmlReader.Name;
                                string value = null;

                                // Read attribute value
                                if (xmlReader.ReadAttributeValue()) {
                                    value = xmlReader.Value;
                                }

                                values.Add(name, value);
                            }

                            configValues.Add(values);
                        }
                    } else if ((xmlReader.NodeType == XmlNodeType.EndElement) && (xmlReader.Name == settingsName)) {
                        break;
                    }
                }
            }
        }
    }
}

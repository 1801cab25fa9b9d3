using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using System.Resources;

namespace ace.Tracer
{
    /// <summary>
    /// Provides a configuration handler for managing trace listeners.
    /// </summary>
    [System.Obsolete]
    public class ConfigurationHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ConfigurationHandler"/> class.
        /// </summary>
        public ConfigurationHandler()
        {
        }

        /// <summary>
        /// Creates a listeners collection based on the XML content in the configuration file.
        /// </summary>
        /// <param name="parent">The parent of the listeners collection.</param>
        /// <param name="configContext">The context information for the configuration.</param>
        /// <param name="section">The XML content of the configuration file.</param>
        /// <returns>An initialised listeners collection.</returns>
        public object Create(object parent, object configContext, XmlNode section)
        {
            // Stays null when the section has no listeners child, so the caller gets null rather
            // than an empty collection.
            Object result = null;

            // The path is relative to the section node, so only a direct listeners child is found;
            // deeper ones are ignored.
            XmlNode listenersNode = section.SelectSingleNode("./listeners");
            if (listenersNode != null)
            {
                XmlSerializer serialiser = new XmlSerializer(typeof(ListenersCollection));
                XmlNodeReader reader = new XmlNodeReader(listenersNode);
                // Deserialisation goes through ListenersCollection.ReadXml, which expects the
                // reader to be positioned on the listeners element.
                result = serialiser.Deserialize(reader);
            }

            return result;
        }
    }
}

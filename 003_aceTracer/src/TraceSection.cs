using System;
using System.Configuration;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Xml.XPath;

namespace ace.Tracer
{
    /// <summary>
    /// Provides the configuration section for traceing.
    /// </summary>
#pragma warning disable 612, 618
    public sealed class TraceSection : ConfigurationSection
#pragma warning restore 612, 618
    {
        /// <summary>
        /// Holds the collection of listeners
        /// </summary>
        static private ListenersCollection _listeners;

        public TraceSection()
	        : base()
        {
	    
        }

        /// <summary>
        /// Gettings the collection of listeners
        /// </summary>
        public ListenersCollection Listeners
        {
	        // The field is static, so every TraceSection instance returns the last collection any
	        // of them read.
	        get { return _listeners; }
        }

        /// <summary>
        /// Reads XML from the configuration file.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="serializeCollectionKey"></param>
        protected override void DeserializeElement(System.Xml.XmlReader reader, Boolean serializeCollectionKey)
        {
	        XmlSerializer deserializer = null;

	        // An empty section element leaves the previously loaded listeners in place.
	        if (!reader.IsEmptyElement)
	        {
		        // Steps past the section's start tag so the serializer starts on the listeners
		        // child.
		        reader.ReadStartElement();
		        deserializer = new XmlSerializer(typeof(ListenersCollection));
		        _listeners = deserializer.Deserialize(reader) as ListenersCollection;
	        }
        }

        /// <summary>
        /// Returns whether the section has been modified and needs to be
        /// serialized to a file.
        /// </summary>
        /// <returns>True if the section is to be saved, otherwise False.</returns>
        protected override Boolean IsModified()
        {
	        // Always true, so the section is written whenever the configuration is saved.
	        return true;
        }

        /// <summary>
        /// Serializes the section to a configuration file.
        /// </summary>
        /// <param name="writer">The XmlWriter to output too.</param>
        /// <param name="serializeCollectionKey">True to serialize the collection key itself.</param>
        /// <returns>True if successful, otherwise False.</returns>
        protected override Boolean SerializeElement(System.Xml.XmlWriter writer, Boolean serializeCollectionKey)
        {
	        if (writer != null)
	        {
		        XmlSerializer serializer = new XmlSerializer(typeof(ListenersCollection));
		        // Writes the shared static collection, which can be null if no section has been
		        // read.
		        serializer.Serialize(writer, _listeners);
	        }
	        return true;
        }
    }
}

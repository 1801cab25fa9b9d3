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
        private ListenersCollection _listeners;

        public TraceSection()
	        : base()
        {
	    
        }

        /// <summary>
        /// Gettings the collection of listeners
        /// </summary>
        public ListenersCollection Listeners
        {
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

	        // An empty section element leaves the listeners taken from the parent configuration.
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
        /// Takes the listeners of the parent configuration, which the own section can replace.
        /// </summary>
        protected override void Reset(ConfigurationElement parentElement)
        {
	        base.Reset(parentElement);
	        _listeners = (parentElement as TraceSection)?._listeners;
        }

        /// <summary>
        /// Hands the listeners on to the copy of the section that is written on save.
        /// </summary>
        protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode)
        {
	        base.Unmerge(sourceElement, parentElement, saveMode);
	        _listeners = ((TraceSection)sourceElement)._listeners;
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
		        // Writes this section's collection, which can be null if none has been read.
		        serializer.Serialize(writer, _listeners);
	        }
	        return true;
        }
    }
}

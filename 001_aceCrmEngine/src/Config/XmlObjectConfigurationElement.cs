using System.Collections.Concurrent;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Base object for configuration elements with xml serialization and deserialization
	/// </summary>
	/// <typeparam name="T">The type of the xml serializable/deserializable object</typeparam>
	/// <exclude />
	public abstract class XmlObjectConfigurationElement<T> : ConfigurationElement
		where T : class, new()
	{
		private static T _config;
		// A serializer built with a root attribute is not cached by the framework, and each one adds
		// an assembly that is never unloaded, so one is kept per root element name.
		private static readonly ConcurrentDictionary<string, XmlSerializer> _serializers = new ConcurrentDictionary<string, XmlSerializer>();

		/// <summary>gets or sets the <typeparamref name="T"/> object in this configuration section</summary>
		protected static T ConfigObject
		{
			// Static per closed generic type, so all elements with the same T share one object.
			get { return _config; }
			set { _config = value; }
		}

		/// <summary>
		/// Deserializes the provided XML to T with an XML serializer with the name of the root element
		/// </summary>
		/// <param name="reader">The reader to xml</param>
		/// <param name="serializeCollectionKey">not used</param>
		protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
		{
			// The root element name is taken from the reader, so the element name in the
			// configuration file decides which root the serializer expects.
			var xmlRoot = new XmlRootAttribute(reader.Name);
			var ser = _serializers.GetOrAdd(reader.Name, name => new XmlSerializer(typeof(T), xmlRoot));
			// Replaces the shared value for every element of this T.
			_config = (T)ser.Deserialize(reader);
		}

		/// <summary>Tells configuration system that the values have been modified</summary>
		protected override bool IsModified()
		{
			// Always true, so the element is written on every save.
			return true;
		}

		/// <summary>
		/// Serializes this configuration element to XML using an xml serializer:
		/// 'serialized object'.Serialize(writer)
		/// </summary>
		/// <param name="writer">The writer to the xml.</param>
		/// <param name="elementName">Name of the root element.</param>
		protected override bool SerializeToXmlElement(XmlWriter writer, string elementName)
		{
			if (writer != null)
			{
				// Uses the name the configuration system gives, so saving writes back under the
				// same element name it was read from.
				var xmlRoot = new XmlRootAttribute(elementName);
				var ser = _serializers.GetOrAdd(elementName, name => new XmlSerializer(typeof(T), xmlRoot));
				ser.Serialize(writer, _config);
			}

			// Reports content as written even when writer is null.
			return true;
		}
	}
}

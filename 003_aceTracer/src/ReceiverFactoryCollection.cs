using System;
using System.Xml.Serialization;

namespace ace.Tracer {
    /// <summary>
    /// The named receiver factories of a <see cref="ReceiverConfiguration"/>, read from the
    /// add elements (name, type) of the receivers element.
    /// </summary>
    [XmlRoot("receivers")]
    [Serializable]
    public class ReceiverFactoryCollection : NamedCollectionBase<IReceiverFactory> {
        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="ReceiverFactoryCollection"/> Klasse.
        /// </summary>
        public ReceiverFactoryCollection() {
        }
    }
}

using System;
using System.Xml.Serialization;

namespace ace.Tracer {
    /// <summary>
    /// Content of the <see cref="TraceReceiverSection"/>: the receiver factories to create.
    /// </summary>
    [Serializable]
    public class ReceiverConfiguration {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ReceiverFactoryCollection _receivers;

        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="ReceiverConfiguration"/> Klasse.
        /// </summary>
        public ReceiverConfiguration() {
        }

        /// <summary>
        /// Ruft die Receiver-Factories ab oder legt sie fest.
        /// </summary>
        [XmlElement("receivers")]
        public ReceiverFactoryCollection Receivers {
            get { return _receivers; }
            set { _receivers = value; }
        }
    }
}

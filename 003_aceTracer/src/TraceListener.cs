using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace ace.Tracer {
    /// <summary>
    /// Base class for listeners that serialize themselves: the XmlSerializer writes the name and
    /// type attributes of their add element, so <see cref="ListenersCollection"/> can read them
    /// back.
    /// </summary>
    public abstract class TraceListener : ITraceListener {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _name;

        /// <summary>
        /// Ruft den Namen des Listeners ab oder legt ihn fest.
        /// </summary>
        [XmlAttribute("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The assembly-qualified type name written as the type attribute; setting it does nothing.
        /// </summary>
        [XmlAttribute("type")]
        public string TypeName {
            get { return GetType().AssemblyQualifiedName; }
            set { }
        }

        /// <summary>
        /// Gibt an, ob auch die inneren Exceptions übergeben werden; the base says false.
        /// </summary>
        [XmlIgnore]
        public virtual bool CallRecursiveOnExceptions {
            get { return false; }
        }

        public abstract void OnTraceException(int level, int stackLevel, int indent, Exception ex);

        public abstract void OnTraceMessage(MessageType type, int level, int indent, string text);
    }
}

using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace ace.Tracer {
    [Serializable]
    public sealed class TraceReceiverSection : ConfigurationSection {
        private ReceiverConfiguration _config;

        #region Constructor

        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="TraceReceiverSection"/> Klasse.
        /// </summary>
        public TraceReceiverSection() {
        }

        #endregion
        #region Properties
        public ReceiverConfiguration Config {
            get { return _config; }
        }

        public ReceiverFactoryCollection Receivers {
            get { return _config == null? null : _config.Receivers; }
        }
        #endregion
        /// <summary>
        /// Liest die Konfiguration aus der XML Datei.
        /// </summary>
        /// <param name="reader">Der XmlReader.</param>
        /// <param name="serializeCollectionKey">Varriable.</param>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey) {
            // An empty element leaves the configuration taken from the parent configuration.
            if (!reader.IsEmptyElement) {
                // The root name is taken from the reader, so the section can be declared under any
                // element name.
                XmlRootAttribute rootAtt = new XmlRootAttribute(reader.Name);
                XmlSerializer serializer = new XmlSerializer(typeof(ReceiverConfiguration), rootAtt);
                _config = (ReceiverConfiguration)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Übernimmt die Konfiguration der übergeordneten Konfiguration.
        /// </summary>
        protected override void Reset(ConfigurationElement parentElement) {
            base.Reset(parentElement);
            _config = (parentElement as TraceReceiverSection)?._config;
        }

        /// <summary>
        /// Gibt die Konfiguration an die Kopie weiter, die beim Speichern geschrieben wird.
        /// </summary>
        protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode) {
            base.Unmerge(sourceElement, parentElement, saveMode);
            _config = ((TraceReceiverSection)sourceElement)._config;
        }

        /// <summary>
        /// Gibt an ob irgendwas geändert ist.
        /// </summary>
        /// <returns>true wenn geändert wurde.</returns>
        protected override bool IsModified() {
            // Always reports a change, so saving writes this section every time.
            return true;
        }

        /// <summary>
        /// Schreibt die Konfiguration zurück.
        /// </summary>
        /// <param name="writer">Der XmlWriter.</param>
        /// <param name="serializeCollectionKey">Varriable</param>
        /// <returns></returns>
        protected override bool SerializeElement(XmlWriter writer, bool serializeCollectionKey) {
            if (writer != null) {
                // The section element is already written, so only its receivers element goes
                // inside it, as DeserializeElement reads it.
                new XmlSerializer(typeof(ReceiverFactoryCollection)).Serialize(writer, Receivers);
            }
            return true;
        }
    }
}

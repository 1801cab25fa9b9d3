using System;
using ace.Tracer.Resources;

namespace ace.Tracer {
    [Serializable]
    public class GlobalObjectExistsException : ApplicationException {
        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="GlobalObjectExistsException"/> Klasse.
        /// </summary>
        /// <param name="name">Name.</param>
        public GlobalObjectExistsException(string name):base(string.Format(Strings.ERR_OBJECT_EXISTS, name)) {
            // The name also goes into the message taken from the ERR_OBJECT_EXISTS resource.
            this.ObjectName = name;
        }

        /// <summary>
        /// Ruft den Namen des Objektes ab.
        /// </summary>
        public string ObjectName { get; private set; }
    }
}

using System.Diagnostics;

namespace ace.Tracer {
    /// <summary>
    /// Schalter, der angibt, bis zu welchem Level Nachrichten an den Tracer gesendet werden.
    /// A message passes when its level is less than or equal to the configured value; an unset
    /// or zero value means <see cref="TraceDefaultLevel.dl_default"/>, a negative value sends
    /// nothing.
    /// </summary>
    public class TraceSwitch : Switch {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _traceLevel;

        /// <summary>
        /// Erzeugt eine neue Instanze der <see cref="TraceSwitch"/> Klasse.
        /// </summary>
        public TraceSwitch() : base("ace.Tracer.TraceLevel", "ace Tracer TraceLevel Switch") {
            _traceLevel = (SwitchSetting == 0) ? (int)TraceDefaultLevel.dl_default : SwitchSetting;
        }

        /// <summary>
        /// Gibt an, ob eine Nachricht mit dem Level gesendet wird.
        /// </summary>
        /// <param name="level">Das Level der Nachricht.</param>
        /// <returns>true, wenn die Nachricht gesendet wird.</returns>
        public bool TraceMessage(byte level) {
            return level <= _traceLevel;
        }
    }
}

using System.Diagnostics;
using System.Xml.Serialization;

namespace ace.Tracer {
    /// <summary>
    /// Schalter, der angibt, ob Datei- und Zeileninformationen mitgesendet werden.
    /// </summary>
    public class SendDebugInfoSwitch : Switch {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _sendDebugInfo;

        /// <summary>
        /// Erzeugt eine neue Instanze der <see cref="SendDebugInfoSwitch"/> Klasse.
        /// </summary>
        public SendDebugInfoSwitch() : base("ace.Tracer.SendDebugInfo", "ace Tracer DebugInfo Switch") {
            // SwitchSetting is read once here; any positive value turns on file and line details.
            _sendDebugInfo = (SwitchSetting > 0);
        }

        public bool SendDebugInfo {
            get { return _sendDebugInfo; }
        }

        #region Switch Members

        /// <summary>
        /// Keeps the cached flag in step with SwitchSetting when the configured value changes at
        /// run time.
        /// </summary>
        protected override void OnSwitchSettingChanged() {
            _sendDebugInfo = (SwitchSetting > 0);
        }
        #endregion
    }
}

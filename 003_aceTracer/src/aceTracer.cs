using System;
using System.Diagnostics;
using System.Threading;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Security.Permissions;
using System.Web.Configuration;
using System.Web;
using System.Security;

namespace ace.Tracer
{
    /// <summary>
    /// Class to send Tracer message to the Tracer application.
    /// </summary>
    public class aceTracer
    {
        #region member
        private const string NULL_TEXT = "<NULL>";
        private const string NO_FILE   = "no file specified";

        #region private fiels
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string _appName;

        /// <summary>
        /// Speichert das globale indetLevel
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static int _indentLevel;

        /// <summary>
        /// Speichert die Listener
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static ListenersCollection _listeners;

        /// <summary>
        /// Speichert den DebugInfo Switch
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static SendDebugInfoSwitch _sendDebugInfoSwitch;

        /// <summary>
        /// Speichert den Tracing Switch
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static TraceSwitch _traceSwitch;
        #endregion
        #endregion

        /// <summary>
        /// A failure to build the switches or load listeners is swallowed, so the type initializer
        /// never throws; the fields may stay null and are created lazily later.
        /// </summary>
        static aceTracer() {
            try {
                _traceSwitch = new TraceSwitch();
                _sendDebugInfoSwitch = new SendDebugInfoSwitch();
            }
            catch (Exception) {
            }

            try {
                LoadListeners(false);
            }
            catch (Exception) {
            }
        }

        #region Constructors
        /// <summary>
        /// Prevents a default instance of the <see cref="aceTracer"/> class from being created.
        /// </summary>
        private aceTracer() { 
        }

        #endregion

        #region properties
        /// <summary>
        /// Each read loads the listeners first if none are loaded yet, so the result is never null
        /// after a successful load.
        /// </summary>
        public static ListenersCollection Listeners {
            get {
                LoadListeners(false);
                return _listeners;
            }
        }

        /// <summary>
        /// Double-checked creation under the type lock, so concurrent callers build only one
        /// switch.
        /// </summary>
        public static bool SendDebugStackInfo {
            get {
                if (_sendDebugInfoSwitch == null) {
                    lock (typeof (aceTracer)) {
                        if (_sendDebugInfoSwitch == null) {
                            _sendDebugInfoSwitch = new SendDebugInfoSwitch();
                        }
                    }
                }

                return _sendDebugInfoSwitch.SendDebugInfo;
            }
        }

        /// <summary>
        /// Gets the name of the app.
        /// </summary>
        /// <value>The name of the app.</value>
        private static string AppName {
            // Resolved once: a name from SetAppID wins, then the entry assembly's title, then a
            // stack-walk guess, and finally the process name when the result is null or empty.
            get {
                if (_appName == null) {
                    lock (typeof(aceTracer)) {
                        if (_appName == null) {
                            try {
                                // Gibt es den Name der verwendeten Assembly?
                                Assembly entryAss = Assembly.GetEntryAssembly();
                                if (entryAss != null) {
                                    _appName = GetTitleFromAssembly(entryAss);
                                }
                                else {
                                    #region The Exe-Base-Class is not accessible - no Entry-Assembly will be found
                                    // SO wäre es schön, quasi an der Obfuscation vorbei, den Namen einer Klasse aus der Ausführenden
                                    // Assembly zu bekommen.
                                    // Tracer wird aber an vielen Stellen verwendet, an denen es so etwas wie eine ExeBaseClass gar 
                                    // nicht gibt.
                                    // Bspw. in der Windows Shell oder in einem Webservice.
                                    // Wir gehen folglich genau die "falsche" Seite des Stacks entlang, bis wir auf bekannte
                                    // Assemblynamen treffen, die nicht von uns sind.

                                    // Hole den aktuellen StackTrace                                 
                                    StackTrace st = new StackTrace(4, false);
                                    StackFrame frame = null;
                                    // Walks from the outermost frame inwards and takes the first
                                    // frame whose module name does not begin with one of the
                                    // listed prefixes.
                                    for (int i = st.FrameCount - 1; i >= 0; i--) {
                                        StackFrame sf = st.GetFrame(i);
                                        string moduleName = sf.GetMethod().Module.Name;
                                        if (!(
                                            moduleName.StartsWith("System") ||
                                            moduleName.StartsWith("App_") ||
                                            moduleName.StartsWith("mscorlib") ||
                                            moduleName.StartsWith("Microsoft") ||
                                            moduleName.StartsWith("WebDev"))) {
                                            // Diesen StackFrame nehmen wir als Ersatz-Entry-Assembly
                                            frame = sf;
                                            // i = -1 zum Abbruch der Schleife
                                            i     =-1;
                                        }
                                    }

                                    if (frame != null) {
                                        _appName = GetTitleFromAssembly(frame.GetMethod().ReflectedType.Assembly);
                                    }

                                    #endregion
                                }
                            }
                            catch { }
                            // Also covers an assembly with no title attribute and an exception
                            // during the stack walk.
                            if (_appName == null || _appName.Length == 0) {
                                _appName = Process.GetCurrentProcess().ProcessName;
                            }
                        }
                    }
                }

                return _appName;
            }
        }
        #endregion properties

        #region methods
        /// <summary>
        /// Sends the trace message.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="level">The level.</param>
        /// <param name="text">The text.</param>
        public static void SendTraceMessage(MessageType type, int level, string text) {
            // The int level is cast to byte, so values above 255 wrap around; for example 300
            // becomes 44.
            SendTraceMessageInternal(type, (byte)level, text);
        }

        /// <summary>
        /// Sends the trace message.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="level">The level.</param>
        /// <param name="text">The text.</param>
        /// <param name="args">The args.</param>
        public static void SendTraceMessage(MessageType type, int level, string text, params object[] args) {
            SendTraceMessageInternal(type, (byte)level, text, args);
        }

        /// <summary>
        /// Error
        /// </summary>
        /// <param name="text"></param>
        public static void TME(string text) {
            // Default levels by type: Nuke 10, Error 20, Party 30, Success and Warning 40,
            // Question 50, Info 70, Scope 80, Value 90.
            SendTraceMessageInternal(MessageType.Error, (byte)TraceDefaultLevel.dl_error, text);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="text"></param>
        /// <param name="args"></param>
        public static void TME(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Error, (byte)TraceDefaultLevel.dl_error, text, args);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="text"></param>
        /// <param name="level"></param>
        public static void TME(byte level, string text) {
            SendTraceMessageInternal(MessageType.Error, level, text);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="text"></param>
        /// <param name="args"></param>
        /// <param name="level"></param>
        public static void TME(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Error, level, text, args);
        }

        /// <summary>
        /// Info.
        /// </summary>
        /// <param name="text">The text.</param>
        public static void TMI(string text) {
            SendTraceMessageInternal(MessageType.Info, (byte)TraceDefaultLevel.dl_info, text);
        }

        /// <summary>
        /// Info.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="args">The args.</param>
        public static void TMI(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Info, (byte)TraceDefaultLevel.dl_info, text, args);
        }

        /// <summary>
        /// Info.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="level">The level.</param>
        public static void TMI(byte level, string text) {
            SendTraceMessageInternal(MessageType.Info, level, text);
        }

        /// <summary>
        /// Info.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="args">The args.</param>
        /// <param name="level">The level.</param>
        public static void TMI(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Info, level, text, args);
        }

        /// <summary>
        /// Tracing Nuke
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMN(string text) {
            SendTraceMessageInternal(MessageType.Nuke, (byte)TraceDefaultLevel.dl_nuke, text);
        }
        /// <summary>
        /// Tracing Nuke
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMN(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Nuke, (byte)TraceDefaultLevel.dl_nuke, text, args);
        }
        /// <summary>
        /// Tracing Nuke
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMN(byte level, string text) {
            SendTraceMessageInternal(MessageType.Nuke, level, text);
        }
        /// <summary>
        /// Tracing Nuke
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMN(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Nuke, level, text, args);
        }

        /// <summary>
        /// Tracing Party
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMP(string text) {
            SendTraceMessageInternal(MessageType.Party, (byte)TraceDefaultLevel.dl_party, text);
        }
        /// <summary>
        /// Tracing Party
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMP(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Party, (byte)TraceDefaultLevel.dl_party, text, args);
        }
        /// <summary>
        /// Tracing Party
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMP(byte level, string text) {
            SendTraceMessageInternal(MessageType.Party, level, text);
        }
        /// <summary>
        /// Tracing Party
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMP(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Party, level, text, args);
        }

        /// <summary>
        /// Tracing Question
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMQ(string text) {
            SendTraceMessageInternal(MessageType.Question, (byte)TraceDefaultLevel.dl_question, text);
        }
        /// <summary>
        /// Tracing Question
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMQ(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Question, (byte)TraceDefaultLevel.dl_question, text, args);
        }
        /// <summary>
        /// Tracing Question
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMQ(byte level, string text) {
            SendTraceMessageInternal(MessageType.Question, level, text);
        }
        /// <summary>
        /// Tracing Question
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMQ(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Question, level, text, args);
        }

        /// <summary>
        /// Tracing Success
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMS(string text) {
            SendTraceMessageInternal(MessageType.Success, (byte)TraceDefaultLevel.dl_success, text);
        }
        /// <summary>
        /// Tracing Success
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMS(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Success, (byte)TraceDefaultLevel.dl_success, text, args);
        }
        /// <summary>
        /// Tracing Success
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMS(byte level, string text) {
            SendTraceMessageInternal(MessageType.Success, level, text);
        }
        /// <summary>
        /// Tracing Success
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMS(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Success, level, text, args);
        }

        /// <summary>
        /// Tracing Scope. Methodenname wird als Message gesendet
        /// </summary>
        public static void TMSC() {
            // Skipping one frame makes frame 0 the caller of TMSC, so the message reads like
            // "Namespace.Type.Method()".
            StackTrace st = new StackTrace(1);
            StackFrame sf = st.GetFrame(0);
            var mb = sf.GetMethod();
            string text = string.Format("{0}.{1}()", mb.DeclaringType.FullName, mb.Name);

            SendTraceMessageInternal(MessageType.Scope, (byte)TraceDefaultLevel.dl_scope, text);
        }

        /// <summary>
        /// Tracing Scope
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMSC(string text) {
            SendTraceMessageInternal(MessageType.Scope, (byte)TraceDefaultLevel.dl_scope, text);
        }
        /// <summary>
        /// Tracing Scope
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMSC(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Scope, (byte)TraceDefaultLevel.dl_scope, text, args);
        }
        /// <summary>
        /// Tracing Scope
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMSC(byte level, string text) {
            SendTraceMessageInternal(MessageType.Scope, level, text);
        }
        /// <summary>
        /// Tracing Scope
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMSC(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Scope, level, text, args);
        }

        /// <summary>
        /// Tracing Value
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMV(string text) {
            SendTraceMessageInternal(MessageType.Value, (byte)TraceDefaultLevel.dl_value, text);
        }
        /// <summary>
        /// Tracing Value
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMV(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Value, (byte)TraceDefaultLevel.dl_value, text, args);
        }
        /// <summary>
        /// Tracing Value
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMV(byte level, string text) {
            SendTraceMessageInternal(MessageType.Value, level, text);
        }
        /// <summary>
        /// Tracing Value
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMV(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Value, level, text, args);
        }

        /// <summary>
        /// Tracing Warning
        /// </summary>
        /// <param name="text">String text</param>
        public static void TMW(string text) {
            SendTraceMessageInternal(MessageType.Warning, (byte)TraceDefaultLevel.dl_warning, text);
        }
        /// <summary>
        /// Tracing Warning
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        public static void TMW(string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Warning, (byte)TraceDefaultLevel.dl_warning, text, args);
        }
        /// <summary>
        /// Tracing Warning
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="level">Tracing Level</param>
        public static void TMW(byte level, string text) {
            SendTraceMessageInternal(MessageType.Warning, level, text);
        }
        /// <summary>
        /// Tracing Warning
        /// </summary>
        /// <param name="text">String text</param>
        /// <param name="args">Arguments</param>
        /// <param name="level">Tracing Level</param>
        public static void TMW(byte level, string text, params object[] args) {
            SendTraceMessageInternal(MessageType.Warning, level, text, args);
        }

        /// <summary>
        /// Tracing Exception
        /// </summary>
        /// <param name="ex">Exception to trace</param>
        public static void TMX(Exception ex) {
            // An exception and its stack trace both use level 10 by default.
            SendTraceExceptionInternal((byte)TraceDefaultLevel.dl_nuke, (byte)TraceDefaultLevel.dl_stack, ex);
        }
        /// <summary>
        /// Tracing Exception
        /// </summary>
        /// <param name="ex">Exception to trace</param>
        /// <param name="levelException">Level of the Exception</param>
        /// <param name="levelStack">Level of the StackTrace</param>
        public static void TMX(byte levelException, byte levelStack, Exception ex) {
            SendTraceExceptionInternal(levelException, levelStack, ex);
        }

        /// <summary>
        /// Dekrementiert den indentLevel.
        /// </summary>
        public static void DecrementIndent() {
            lock (typeof(aceTracer)) {
                // Clamped at zero, so an extra decrement cannot make the indent negative.
                if (_indentLevel > 0) {
                    _indentLevel--;
                }
            }
        }

        /// <summary>
        /// Dekrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Text der als Scope ausgegeben wird.</param>
        public static void DecrementIndent(string text) {
            // The decrement comes before the scope message, so a closing scope lines up with its
            // opening one.
            lock (typeof(aceTracer)) {
                if (_indentLevel > 0) {
                    _indentLevel--;
                }
                TMSC(text);
            }
        }

        /// <summary>
        /// Dekrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Text der als Scope ausgegeben wird.</param>
        /// <param name="args">Parameter.</param>
        public static void DecrementIndent(string text, params object[] args) {
            lock (typeof(aceTracer)) {
                if (_indentLevel > 0) {
                    _indentLevel--;
                }
                TMSC(text, args);
            }
        }

        /// <summary>
        /// Dekrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Text der als Scope ausgegeben wird.</param>
        /// <param name="level">Der LogLevel des Scope.</param>
        public static void DecrementIndent(byte level, string text) {
            lock (typeof(aceTracer)) {
                if (_indentLevel > 0) {
                    _indentLevel--;
                }
                TMSC(level, text);
            }
        }

        /// <summary>
        /// Dekrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Text der als Scope ausgegeben wird.</param>
        /// <param name="args">Parameter.</param>
        /// <param name="level">Der LogLevel des Scope.</param>
        public static void DecrementIndent(byte level, string text, params object[] args) {
            lock (typeof(aceTracer)) {
                if (_indentLevel > 0) {
                    _indentLevel--;
                }
                TMSC(level, text, args);
            }
        }

        /// <summary>
        /// Inkrementiert den indentLevel
        /// </summary>
        public static void IncrementIndent() {
            lock (typeof(aceTracer)) {
                _indentLevel++;
            }
        }

        /// <summary>
        /// Inkrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Der Text der als Scope ausgegeben wird.</param>
        public static void IncrementIndent(string text) {
            // The scope message goes out before the increment, so the opening line stays at the
            // outer indent.
            lock (typeof(aceTracer)) {
                TMSC(text);
                _indentLevel++;
            }
        }

        /// <summary>
        /// Inkrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Der Text der als Scope ausgegeben wird.</param>
        /// <param name="args">Parameter.</param>
        public static void IncrementIndent(string text, params object[] args) {
            lock (typeof(aceTracer)) {
                TMSC(text, args);
                _indentLevel++;
            }
        }

        /// <summary>
        /// Inkrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Der Text der als Scope ausgegeben wird.</param>
        /// <param name="level">Der LogLevel des Scope.</param>
        public static void IncrementIndent(byte level, string text) {
            lock (typeof(aceTracer)) {
                TMSC(level, text);
                _indentLevel++;
            }
        }

        /// <summary>
        /// Inkrementiert den indentLevel. Der text wird über Scope ausgegeben.
        /// </summary>
        /// <param name="text">Der Text der als Scope ausgegeben wird.</param>
        /// <param name="args">Parameter.</param>
        /// <param name="level">Der LogLevel des Scope.</param>
        public static void IncrementIndent(byte level, string text, params object[] args) {
            lock (typeof(aceTracer)) {
                TMSC(level, text, args);
                _indentLevel++;
            }
        }

        /// <summary>
        /// Resets the listeners.
        /// </summary>
        public static void ResetListeners() {
            LoadListeners(true);
        }

        /// <summary>
        /// Setzt den frei definierbaren Namen der Applikation.
        /// </summary>
        /// <param name="appName">Der Name der Applikation.</param>
        public static void SetAppID(string appName) {
            lock (typeof(aceTracer)) {
                _appName = appName;
            }
        }
        /// <summary>
        /// Setzt das globale indetLevel
        /// </summary>
        /// <param name="level">Das neue indetLevel</param>
        public static void SetIndent(uint level) {
            lock (typeof(aceTracer)) {
                // A uint above int.MaxValue turns negative after the cast.
                _indentLevel = (int)level;
            }
        }
        #endregion methods

        #region Obsolete stuff
        /// <summary>
        /// Verbindet mit dem Tracer.
        /// </summary>
        [Obsolete]
        public static void Connect() {
        }

        /// <summary>
        /// Trennt die Verbindung zum Tracer.
        /// </summary>
        [Obsolete]
        public static void Disconnect() {
        }

        /// <summary>
        /// (Wieder) Verbindet mit dem Tracer.
        /// </summary>
        [Obsolete]
        public static void Reconnect() {

        }
        #endregion


        #region internal methods
        private static string BuildMessageText(string text, params object[] args) {
            string ret = null;
            // A null text is sent as "<NULL>" and args are ignored.
            if (text == null) {
                ret = NULL_TEXT;
            }
            else {
                // With no args, string.Format is skipped, so braces in the text do not have to be
                // escaped.
                if (args.Length == 0) {
                    // Der text sollte nicht wegen signier-zeichen zerstört werden
                    ret = text;
                }
                else {
                    ret = string.Format(text, args);
                }
            }
            return ret;
        }

        /// <summary>
        /// Erzeugt ein TraceData Struct um alle dafür benötigten Informationen
        /// an den Receiver zu schicken
        /// </summary>
        /// <param name="type">Art der Nachricht</param>
        /// <param name="level">Ausgabelevel</param>
        /// <returns></returns>
        private static TraceData BuildTraceData(MessageType type, byte level) {
            // Hole die StackInfo (skip 4 frames => FindAppStackFrame, SendTraceMessageInternal, SendTraceMessage, TMeth)
            StackFrame frame = FindAppStackFrame(4, true); 
            TraceData data = new TraceData();
            // Version 5 has to match what the receiver expects from a TraceData record.
            data.Version = 5;
            data.MessageLevel = level;
            data.ProcessId = NativeMethods.GetCurrentProcessId();
            data.ThreadId = NativeMethods.GetCurrentThreadId();
            data.MsgType = type;
            data.AppName = AppName;
            data.Line = (uint) frame.GetFileLineNumber();
            data.File = frame.GetFileName();
            if (string.IsNullOrEmpty(data.File)) {
                data.File = NO_FILE;
            }
            data.User = Environment.UserDomainName + "\\" + Environment.UserName;

            return data;
        }

        /// <summary>
        /// Sucht den ersten StackFrame der außerhalb des Tracer Codes liegt.
        /// </summary>
        /// <param name="skipFrames">Anzahl der StackFrames die zu Beginn übersprungen werden.</param>
        /// <param name="includeFileInfo">Gibt an, ob Informationen der Datei enthalten sein sollen.</param>
        /// <returns></returns>
        private static StackFrame FindAppStackFrame(int skipFrames, bool includeFileInfo) {
            int currSkipFrame = skipFrames;
            // Skips frames from this module one by one, so the frame returned is the first one in
            // caller code; a null method ends the walk.
            StackFrame frame = new StackFrame(currSkipFrame, includeFileInfo);

            // Gehe Stackframe für Stackframe durch
            while (frame.GetMethod() != null && frame.GetMethod().Module == typeof(aceTracer).Module) {
                currSkipFrame++;
                frame = new StackFrame(currSkipFrame, includeFileInfo);
            }

            return frame;
        }

        /// <summary>
        /// Extracts the title information from an assembly. If this information is not available
        /// the return value is null.
        /// </summary>
        /// <param name="ass">The assembly.</param>
        /// <returns></returns>
        private static string GetTitleFromAssembly(Assembly ass) {
            string title = null;
            if (ass != null) {
                // Returns only a non-empty title from the first AssemblyTitleAttribute; otherwise
                // the result is null.
                AssemblyTitleAttribute[] atts = (AssemblyTitleAttribute[])ass.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (atts != null && atts.Length > 0 && !string.IsNullOrEmpty(atts[0].Title)) {
                    title = atts[0].Title;
                }
            }
            return title;
        }

        /// <summary>
        /// Lädt die Konfiguration für ace.Tracer aus der Konfigurationts-Datei.
        /// </summary>
        /// <param name="forceReloading">if set to <c>true</c> [force reloading].</param>
        private static void LoadListeners(bool forceReloading) {
            if (_listeners == null || forceReloading) {
                lock (typeof (aceTracer)) {
                    if (_listeners == null || forceReloading) {
                        try {
                            Configuration conf = null;
                            // A config file ending in \web.config means the code runs under
                            // ASP.NET, so the web configuration is opened instead of the exe
                            // configuration.
                            if (AppDomain.CurrentDomain.SetupInformation.ConfigurationFile.EndsWith(@"\web.config", StringComparison.OrdinalIgnoreCase)) {
                                conf = WebConfigurationManager.OpenWebConfiguration("~/web.config");
                            }
                            else {
                                conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                            }

                            if (conf != null) {
                                // Scans sections from last to first and stops at the first
                                // TraceSection, or at the first handler section that yields a
                                // ListenersCollection.
                                for (int i = conf.Sections.Count - 1; i >= 0; i--) {
                                    try {
                                        if (conf.Sections[i].GetType() == typeof(TraceSection)) {
                                            TraceSection sec = (TraceSection)conf.Sections[i];
                                            _listeners = sec.Listeners;
                                            i = -1;
                                        }
                                        else if (conf.Sections[i].SectionInformation.Type.StartsWith(@"ace.Tracer.ConfigurationHandler")) {
                                            object section = ConfigurationManager.GetSection(conf.Sections[i].SectionInformation.Name);
                                            if (section != null) {
                                                _listeners = section as ListenersCollection;
                                                if (_listeners != null) {
                                                    i = -1;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) {
                                    }
                                }
                            }
                        }
                        catch (Exception) {
                        }

                        // After any failure an empty collection is stored, so loading does not run
                        // again unless it is forced.
                        if (_listeners == null) {
                            _listeners = new ListenersCollection();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sendet eine Trace-Nachricht von Typ "type" zusammen mit dem Text "text" an den Tracer
        /// </summary>
        /// <param name="type">Typ der Trace-Nachricht</param>
        /// <param name="text">Die Nachricht</param>
        private static void SendTraceData(SharedMemory mem, byte level, MessageType type, string text) {            
            TraceData data = new TraceData();
            data.Version = 5;
            data.MessageLevel = level;
            data.ProcessId = NativeMethods.GetCurrentProcessId();
            data.ThreadId = NativeMethods.GetCurrentThreadId();
            data.MsgType = type;
            data.AppName = AppName;

            // Diese Berechnung darf wegen StackOverflow nicht innherhalb SendDebugStackInfo passieren
            if (SendDebugStackInfo) { 
                // Hole die StackInfo
                StackFrame frame = FindAppStackFrame(3, true); // skip 3 frames => FindAppStackFrame, SendTraceMessageInternal, SendTraceMessage
                data.Line = (uint)frame.GetFileLineNumber();
                data.File = frame.GetFileName();
                if (string.IsNullOrEmpty(data.File)) {
                    data.File = NO_FILE;
                }
            }
            else {
                // Never set File to null, otherwise the TraceData won't be send
                data.File = NO_FILE;
            }
            data.User = Environment.UserDomainName + "\\" + Environment.UserName;

            // The indent is sent as leading spaces, one per level.
            string textToSend = new String(' ', _indentLevel);
            textToSend += text;
            // At most 7743 characters fit in one record; longer text goes out in chunks flagged
            // HasMoreData=1 and ends with a record flagged 0. For example, 16000 characters give
            // two chunks of 7743 and a final 514.
            if (textToSend.Length <= 7743) {
                data.TextBuffer = textToSend;
                data.HasMoreData = 0;
                mem.WriteTraceData(data);
            }
            else {
                int index = 0;
                int last = (textToSend.Length - 7743);
                while (index < last) {
                    data.TextBuffer = textToSend.Substring(index, 7743);
                    data.HasMoreData = 1;
                    mem.WriteTraceData(data);
                    index += 7743;
                }
                data.TextBuffer = textToSend.Substring(index);
                data.HasMoreData = 0;
                mem.WriteTraceData(data);
            }
        }

        /// <summary>
        /// Schickt den Exception-String an den Tracer.
        /// </summary>
        /// <param name="ex">Die zu tracende Exception.</param>
        private static void SendTraceExceptionInternal(byte levelException, byte levelStack, Exception ex) {
            if (ex != null) {
                // The exception line and the stack lines are checked against separate levels; the
                // shared memory is opened only if at least one of them passes.
                bool traceException = TraceMessage(levelException);
                bool traceStack     = TraceMessage(levelStack);
                if (traceException || traceStack) {
                    Exception curEx = ex;
                    using (SharedMemory mem = SharedMemory.OpenExistingForWriting()) {
                        if (mem != null) {
                            // Walks the InnerException chain, sending the type and message for
                            // each exception and then its stack trace one line per record.
                            while (curEx != null) {
                                if (traceException) {
                                    string text = string.Format("{0}: {1}", curEx.GetType().Name, curEx.Message);
                                    SendTraceData(mem, levelException, MessageType.Nuke, text);
                                }
                                if (curEx.StackTrace != null) {
                                    if (traceStack) {
                                        try {
                                            // Stack lines go one level deeper than the exception
                                            // line; the finally block restores the level even when
                                            // sending throws. Locked like the other indent
                                            // changes.
                                            lock (typeof(aceTracer)) {
                                                _indentLevel++;
                                            }
                                            string stackTrace = curEx.StackTrace;
                                            int last = 0;
                                            int i = 0;
                                            while (i < stackTrace.Length) {
                                                if (stackTrace[i] == '\n') {
                                                    SendTraceData(mem, levelStack, MessageType.Info, stackTrace.Substring(last, i - last));
                                                    last = i + 1;
                                                }
                                                i++;
                                            }
                                            // Sends the text after the last newline, which may be
                                            // empty.
                                            SendTraceData(mem, levelStack, MessageType.Info, stackTrace.Substring(last, i - last));
                                        }
                                        finally {
                                            lock (typeof(aceTracer)) {
                                                _indentLevel--;
                                            }
                                        }
                                    }
                                }
                                curEx = curEx.InnerException;
                            }
                        }
                    }
                }
                // Listeners get every exception in the chain whatever the level checks say; only
                // the first one is flagged as primary.
                if (_listeners != null && _listeners.Count > 0) {
                    bool isPrimaryEx = true;
                    Exception curEx = ex;
                    while (curEx != null) {
                        _listeners.CallOnTraceException(levelException, levelStack, _indentLevel, curEx, isPrimaryEx);
                        curEx = curEx.InnerException;
                        isPrimaryEx = false;
                    }
                }
            }
        }

        /// <summary>
        /// Sendet die Trace-Nachricht.
        /// </summary>
        /// <param name="type">Typ der Trace-Nachricht</param>
        /// <param name="level">Level-Check</param>
        /// <param name="text">Die Nachricht</param>
        private static void SendTraceMessageInternal(MessageType type, byte level, string text, params object[] args) {
            string composedMessage = null;

            // Formatting happens only when the level passes or listeners exist, and the result is
            // reused for both.
            if (TraceMessage(level)) {
                composedMessage = BuildMessageText(text, args);
                try {
                    using (SharedMemory mem = SharedMemory.OpenExistingForWriting()) {
                        if (mem != null) {
                            SendTraceData(mem, level, type, composedMessage);
                        }
                    }
                }
                catch (WaitHandleCannotBeOpenedException) {
                    // Man kann den Tracer beim Schreiben natürlich auch löschen. Dann gibts hier natürlich nen Fehler.
                }
            }

            // Listeners are called even when the switch filters the message out.
            if (_listeners != null && _listeners.Count > 0) {
                if (composedMessage == null) {
                    composedMessage = BuildMessageText(text, args);
                }
                _listeners.CallOnTraceMessage(type, level, _indentLevel, composedMessage);
            }
        }

        private static bool TraceMessage(byte level) {
            // With no switch available every level is traced.
            bool traceMessage = true;
            if (_traceSwitch == null) {
                lock (typeof(aceTracer)) {
                    if (_traceSwitch == null) {
                        try {
                            _traceSwitch = new TraceSwitch();
                        }
                        catch {
                        }
                    }
                }
            }
            if (_traceSwitch != null) {
                traceMessage = _traceSwitch.TraceMessage(level);
            }

            return traceMessage;
        }
        #endregion  // helper
    }
}

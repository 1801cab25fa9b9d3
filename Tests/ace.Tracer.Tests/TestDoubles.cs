/*
 * Supplies test doubles for the tracer. There is a listener that records each call as a formatted
 * string, plus listeners and receivers that XmlSerializer either can or cannot handle. A receiver
 * factory and its receiver let the tests trigger events and start failures by hand.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ace.Tracer.Tests
{
    /// <summary>Test listener derived from the tracer's TraceListener; records every call.</summary>
    public class MemoryListener : TraceListener
    {
        /// <summary>
        /// XmlIgnore keeps the serializer from mapping the recorded calls. The list is the
        /// listener's only state, and the tests clear it before use.
        /// </summary>
        [XmlIgnore]
        public readonly List<string> Calls = new List<string>();

        public override void OnTraceException(int level, int stackLevel, int indent, Exception ex)
        {
            // Gives, for example, X 70/70 0 outer for level 70, stack level 70, indent 0 and an
            // exception whose message is outer.
            Calls.Add(string.Format("X {0}/{1} {2} {3}", level, stackLevel, indent, ex.Message));
        }

        public override void OnTraceMessage(MessageType type, int level, int indent, string text)
        {
            Calls.Add(string.Format("{0} {1} {2} {3}", type, level, indent, text));
        }
    }

    /// <summary>Test listener that XmlSerializer reads without mapping the name attribute.</summary>
    public class PlainListener : ITraceListener
    {
        public string Name { get; set; }
        public bool CallRecursiveOnExceptions { get { return false; } }
        public void OnTraceException(int level, int stackLevel, int indent, Exception ex) { }
        public void OnTraceMessage(MessageType type, int level, int indent, string text) { }
    }

    /// <summary>Test listener that XmlSerializer rejects (interface-typed member).</summary>
    public class RejectedListener : PlainListener
    {
        /// <summary>
        /// XmlSerializer cannot build a mapping for a member of interface type, so this type is
        /// rejected while its base type is read.
        /// </summary>
        public IDisposable Resource { get; set; }
    }

    /// <summary>Test receiver factory named in App.config; each receiver raises its events on demand.</summary>
    public class TestReceiverFactory : IReceiverFactory
    {
        public IReceiver CreateReceiverInstance() { return new TestReceiver(); }
        /// <summary>
        /// Returns true for ITraceReceiver, IExceptionReceiver and any other type that a
        /// TestReceiver can be assigned to.
        /// </summary>
        public bool SupportsInterface(Type interfaceType) { return interfaceType.IsAssignableFrom(typeof(TestReceiver)); }
    }

    public class TestReceiver : ITraceReceiver, IExceptionReceiver
    {
        public event EventHandler<TraceReceivedEventArgs> TraceReceived;
        public event EventHandler<ExceptionReceivedEventArgs> ExceptionReceived;
        public bool Listening;
        public bool FailOnStart;

        public void Raise(TraceData data) { if (TraceReceived != null) TraceReceived(this, new TraceReceivedEventArgs(data)); }
        public void Raise(Exception ex) { if (ExceptionReceived != null) ExceptionReceived(this, new ExceptionReceivedEventArgs(ex)); }
        /// <summary>
        /// Throws before Listening is set, so a receiver that fails to start stays not listening.
        /// </summary>
        public void StartListening() { if (FailOnStart) throw new InvalidOperationException("start failed"); Listening = true; }
        public void StopListening() { Listening = false; }
        public void SuspendListening() { }
        public void ResumeListening() { }
        public void Dispose() { }
    }

    /// <summary>Test receiver that XmlSerializer rejects (interface-typed member).</summary>
    public class RejectedReceiver : TestReceiver
    {
        public IDisposable Resource { get; set; }
    }
}

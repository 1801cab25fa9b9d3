using System;

namespace ace.Crm.Engine
{
	/// <summary>
	/// Tracing function for Crm Trace messages
	/// </summary>
	public delegate void __FastTraceException(Exception ex);

	/// <summary>
	/// Tracing function for Crm Trace messages
	/// </summary>
	public delegate void __FastTraceMessage(string text, object[] args);

	/// <summary>
	/// Defines tracing for crm tracing events
	/// </summary>
	public interface ICrmTracingService
	{
		/// <summary>Flags as an "Error" message in the trace instance</summary>
		void TME(string text);

		/// <summary>Flags as an "Error" message in the trace instance</summary>
		void TME(string format, params object[] args);

		/// <summary>Flags as an "Info" message in the trace instance</summary>
		void TMI(string text);

		/// <summary>Flags as an "Info" message in the trace instance</summary>
		void TMI(string format, params object[] args);

		/// <summary>Flags as a "Nuke" message in the trace instance</summary>
		void TMN(string text);

		/// <summary>Flags as a "Nuke" message in the trace instance</summary>
		void TMN(string format, params object[] args);

		/// <summary>Flags as a "Party" message in the trace instance</summary>
		void TMP(string text);

		/// <summary>Flags as a "Party" message in the trace instance</summary>
		void TMP(string format, params object[] args);

		/// <summary>Flags as a "Question" message in the trace instance</summary>
		void TMQ(string text);

		/// <summary>Flags as a "Question" message in the trace instance</summary>
		void TMQ(string format, params object[] args);

		/// <summary>Flags as a "Success" message in the trace instance</summary>
		void TMS(string text);

		/// <summary>Flags as a "Success" message in the trace instance</summary>
		void TMS(string format, params object[] args);

		/// <summary>Flags as a "Scope" message in the trace instance</summary>
		void TMSC(string text);

		/// <summary>Flags as a "Scope" message in the trace instance</summary>
		void TMSC(string format, params object[] args);

		/// <summary>Flags as a "Value" message in the trace instance</summary>
		void TMV(string text);

		/// <summary>Flags as a "Value" message in the trace instance</summary>
		void TMV(string format, params object[] args);

		/// <summary>Flags as a "Warning" message in the trace instance</summary>
		void TMW(string text);

		/// <summary>Flags as a "Warning" message in the trace instance</summary>
		void TMW(string format, params object[] args);

		/// <summary>Flags a fatal in the trace instance</summary>
		void TMX(Exception ex);

		/// <summary>Flags as a fatal in the trace instance</summary>
		void TMX(string errorName, Exception ex);

		/// <summary>Opens a new indent scope</summary>
		IDisposable OpenScope(string format, params object[] args);
	}
}

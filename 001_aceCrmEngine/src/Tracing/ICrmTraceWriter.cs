using System;

namespace ace.Crm.Engine.Tracing
{
	/// <summary>
	/// Defines a crm trace writer to write data to crm's trace log
	/// </summary>
	public interface ICrmTraceWriter
	{
		/// <summary>Writes the given trace message using the text with an icon of <see cref="MessageType"/></summary>
		void Write(MessageType messageType, string text);

		/// <summary>Writes the given trace message after formatting with <see cref="String.Format(string,object[])"/>method.</summary>
		void Write(MessageType messageType, string format, params object[] args);

		/// <summary>Writes the given exception's type, message and stack trace with error message type <see cref="MessageType.Error"/>)</summary>
		void WriteException(string errorName, Exception ex);

		/// <summary>Breaks the whole trace up into its lines, and returns them in an array.</summary>
		string[] GetAllTraceMessages();

		/// <summary>Gets the whole trace content.</summary>
		string GetTraceContent();

		/// <summary>Gets the last exception string from trace log.</summary>
		string GetLastExceptionMessage();
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ace.Crm.Engine.Tracing
{
	/// <summary>
	/// ace.Crm Trace writer abstract base class
	/// </summary>
	[Serializable]
	internal abstract class CrmTraceWriterBase : ICrmTraceWriter
	{
		#region Fields

		/// <summary>
		/// Static and shared by every writer. It is filled only in the static constructor and read
		/// afterwards.
		/// </summary>
		private static Dictionary<MessageType, string> _typeNames = new Dictionary<MessageType, string>();
		private string _lastExceptionMessage;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		protected CrmTraceWriterBase()
		{
			_lastExceptionMessage = null;
		}

		/// <summary>
		/// Static constructor
		/// </summary>
		static CrmTraceWriterBase()
		{
			// Fill dictionary
			_typeNames[MessageType.Error] = "Error:";
			// Several types share a label, for example Nuke maps to "Error:" and Question to
			// "Info:", so the written text cannot tell them apart.
			_typeNames[MessageType.Info] = "Info:";
			_typeNames[MessageType.Nuke] = "Error:";
			_typeNames[MessageType.Party] = "Success:";
			_typeNames[MessageType.Question] = "Info:";
			_typeNames[MessageType.Scope] = "-->";
			_typeNames[MessageType.Success] = "Success:";
			_typeNames[MessageType.Value] = "Value:";
			_typeNames[MessageType.Warning] = "Warning:";
		}

		#endregion

		/// <summary>
		/// Gets the name for the message type
		/// </summary>
		/// <param name="messageType"></param>
		/// <returns></returns>
		protected string GetMessageTypeName(MessageType messageType)
		{
			// A type missing from the map yields null, which formats as an empty prefix, giving "
			// text".
			string result = null;
			_typeNames.TryGetValue(messageType, out result);
			return result;
		}

		/// <summary>
		/// Returns the last exception message
		/// </summary>
		/// <returns></returns>
		public string GetLastExceptionMessage()
		{
			return _lastExceptionMessage;
		}

		#region Abstract Methods

		/// <summary>
		/// Write message implementation
		/// </summary>
		/// <param name="message"></param>
		protected abstract void WriteMessage(string message);

		/// <summary>
		/// Returns all trace messages buffered in the tracer.
		/// </summary>
		/// <returns></returns>
		public abstract string[] GetAllTraceMessages();

		/// <summary>
		/// Gets the contents
		/// </summary>
		/// <returns></returns>
		public abstract string GetTraceContent();

		#endregion

		#region ICrmTraceWriter Members

		public void Write(MessageType messageType, string text)
		{
			// Example: Warning with "x" gives "Warning: x".
			WriteMessage(String.Format("{0} {1}", GetMessageTypeName(messageType), text));
		}

		public void Write(MessageType messageType, string format, params object[] args)
		{
			// Args are applied here, so a text with stray braces and no args must go through the
			// other overload to avoid a FormatException.
			Write(messageType, String.Format(format, args));
		}

		public void WriteException(string errorName, Exception ex)
		{
			// A null exception writes nothing and leaves the last exception message unchanged.
			if (ex != null)
			{
				// Build up the exception message
				StringBuilder sb = new StringBuilder(16384);

				// Put self defined error name at first line
				if (!String.IsNullOrEmpty(errorName))
				{
					sb.AppendLine(errorName);
				}

				// Iterate through all inner exceptions
				var inner = ex;
				// Writes the outer exception first, then each inner one, each as "Type: Message"
				// followed by its stack trace.
				while (inner != null)
				{
					sb.AppendFormat("{0}: {1}", inner.GetType().Name, inner.Message);
					sb.AppendLine();
					sb.AppendLine(inner.StackTrace);

					inner = inner.InnerException;
				}

				// Kept so a caller can read the most recent failure text after the exception has
				// been handled.
				_lastExceptionMessage = sb.ToString();

				WriteMessage(_lastExceptionMessage);
			}
		}
		#endregion
	}
}

using System;

namespace ace.Crm.Engine.Tracing
{
	/// <summary>
	/// Convenience methods that provided to help in execution tracing -
	/// more convenient than doing an if...then each time.
	/// 
	/// Object and String overload versions are provided for each method
	/// to avoid performance hits from string concatenation and boxing of value types
	/// </summary>
	public interface IaceTraceWriter
	{
		/// <summary>
		/// Adds trace message with "Error" type in CRM trace log
		/// </summary>
		/// <param name="text">The text message with embedded format data {i} - not an exception</param>
		/// <param name="args">The arguments for insertion into the text field  {1}, {2} etc.</param>
		/// <remarks>We assume if a user calls this method they specifically WANT to log this information.</remarks>
		void TME(string text, params object[] args);

        /// <summary>
        /// Flags an Info message in the trace instance
        /// </summary>
        /// <param name="text">The text to log.</param>
		/// <param name="args">List of parameters to replace in the text as specified.</param>
        void TMI(string text, params object[] args);

		/// <summary>
		/// Adds trace message with "Nuke" type in CRM trace log
		/// </summary>
		/// <param name="text">The text message with embedded format data {i} - not an exception</param>
		/// <param name="args">The arguments for insertion into the text field  {1}, {2} etc.</param>
		/// <remarks>We assume if a user calls this method they specifically WANT to log this information.</remarks>
		void TMN(string text, params object[] args);

        /// <summary>
        /// Flags a Party message in the trace instance
        /// </summary>
        /// <param name="text">The text to log.</param>
        /// <param name="args">List of parameters to replace in the text as specified.</param>
        void TMP(string text, params object[] args);

		/// <summary>
		/// Adds trace message with "Question" type in CRM trace log
		/// </summary>
		/// <param name="text">The text message with embedded format data {i} - not an exception</param>
		/// <param name="args">The arguments for insertion into the text field  {1}, {2} etc.</param>
		/// <remarks>We assume if a user calls this method they specifically WANT to log this information.</remarks>
		void TMQ(string text, params object[] args);

        /// <summary>
        /// Flags a Success message in the trace instance
        /// </summary>
        /// <param name="text">The text to log.</param>
        /// <param name="args">List of parameters to replace in the text as specified.</param>
        void TMS(string text, params object[] args);

		/// <summary>
		/// Adds trace message with "Scope" type in CRM trace log
		/// </summary>
		/// <param name="text">The text message with embedded format data {i} - not an exception</param>
		/// <param name="args">The arguments for insertion into the text field  {1}, {2} etc.</param>
		/// <remarks>We assume if a user calls this method they specifically WANT to log this information.</remarks>
		void TMSC(string text, params object[] args);

		/// <summary>
		/// Adds trace message with "Value" type in CRM trace log
		/// </summary>
		/// <param name="text">The text message with embedded format data {i} - not an exception</param>
		/// <param name="args">The arguments for insertion into the text field  {1}, {2} etc.</param>
		/// <remarks>We assume if a user calls this method they specifically WANT to log this information.</remarks>
		void TMV(string text, params object[] args);

		/// <summary>
		/// Adds trace message with "Warning" type in CRM trace log
		/// </summary>
		/// <param name="text">The text message with embedded format data {i} - not an exception</param>
		/// <param name="args">The arguments for insertion into the text field  {1}, {2} etc.</param>
		/// <remarks>We assume if a user calls this method they specifically WANT to log this information.</remarks>
		void TMW(string text, params object[] args);

        /// <summary>
        /// Flags a fatal in the trace instance
        /// </summary>
        /// <param name="ex">The exception.</param>
        void TMX(Exception ex);

		/// <summary>
		/// Closes a indent stream (moves back left)
		/// </summary>
		/// <param name="text">The text.</param>
		void DecrementIndent(string text);
		
		/// <summary>
		/// Moves one indent to the right (indicates to the caller that this section is nested one level)
		/// </summary>
		/// <param name="text">The text.</param>
		void IncrementIndent(string text);
	}
}

/*
 * Adapts the IaceTraceWriter interface to the static CrmTracer class and forwards each call with
 * its arguments unchanged. The calls reach the external tracer when CrmTracer loaded it and are
 * dropped by its empty handlers otherwise.
 */
using System;

namespace ace.Crm.Engine.Tracing
{
	/// <summary>
	/// ace.Crm Tracer
	/// </summary>
	internal sealed class aceCrmTracer : IaceTraceWriter
	{
		/// <summary>
		/// Indent calls carry only text; CrmTracer adds the empty argument array its delegates
		/// need.
		/// </summary>
		public void DecrementIndent(string text)
		{
			CrmTracer.DecrementIndent(text);
		}

		public void IncrementIndent(string text)
		{
			CrmTracer.IncrementIndent(text);
		}

		public void TME(string text, params object[] args)
		{
			CrmTracer.TME(text, args);
		}

		public void TMI(string text, params object[] args)
		{
			CrmTracer.TMI(text, args);
		}

		public void TMN(string text, params object[] args)
		{
			CrmTracer.TMN(text, args);
		}

		public void TMP(string text, params object[] args)
		{
			CrmTracer.TMP(text, args);
		}

		public void TMQ(string text, params object[] args)
		{
			CrmTracer.TMQ(text, args);
		}

		public void TMS(string text, params object[] args)
		{
			CrmTracer.TMS(text, args);
		}

		public void TMSC(string text, params object[] args)
		{
			CrmTracer.TMSC(text, args);
		}

		public void TMV(string text, params object[] args)
		{
			CrmTracer.TMV(text, args);
		}

		public void TMW(string text, params object[] args)
		{
			CrmTracer.TMW(text, args);
		}

		public void TMX(Exception ex)
		{
			CrmTracer.TMX(ex);
		}
	}
}

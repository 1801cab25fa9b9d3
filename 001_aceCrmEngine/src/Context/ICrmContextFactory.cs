namespace ace.Crm.Engine.Context
{
	/// <summary>
	/// Defines a factory for crm contexts
	/// </summary>
	public interface ICrmContextFactory
	{
		/// <summary>Creates a new crm context</summary>
		ICrmContext CreateContext();
	}
}

/*
 * Supplies a new ExternalWebContext on every CreateContext call.
 */
namespace ace.Crm.Engine.Context
{
    internal sealed class ExternalWebContextFactory : ICrmContextFactory
    {
        public ICrmContext CreateContext()
        {
            return new ExternalWebContext();
        }
    }
}

/*
 * Supplies a new ExternalServiceContext on every CreateContext call.
 */
namespace ace.Crm.Engine.Context
{
    internal sealed class ExternalServiceContextFactory : ICrmContextFactory
    {
        public ICrmContext CreateContext()
        {
            return new ExternalServiceContext();
        }
    }
}

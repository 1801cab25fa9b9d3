/*
 * Supplies ICrmContext objects through one lazily created shared factory. That factory picks its
 * inner factory once, based on whether the code runs inside an ASP.NET hosting environment, and
 * CreateContext only forwards to it. Instance uses the same double-checked locking as the
 * organization service factory.
 */
using System.Web.Hosting;
using ace.Crm.Engine.Context;
using ace.Crm.Engine.Config;
using System;

namespace ace.Crm.Engine
{
    public class CrmContextFactory : ICrmContextFactory
    {
        #region Singleton
        private static readonly object _syncObj = new object();
        private static CrmContextFactory _instance;

        private ICrmContextFactory _innerFactory;

        public CrmContextFactory()
        {
            // IsHosted is true only inside an ASP.NET application domain, so console or Windows
            // service hosts get the service context factory.
            if (HostingEnvironment.IsHosted)
            {
                _innerFactory = new ExternalWebContextFactory();
            }
            else
            {
                _innerFactory = new ExternalServiceContextFactory();
            }
        }

        public static ICrmContextFactory Instance
        {
            get 
            {
                if (_instance == null)
                {
                    lock (_syncObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new CrmContextFactory();
                        }
                    }
                }
                return _instance;
            }
        }
        #endregion

        public ICrmContext CreateContext()
        {
            if (_innerFactory == null) throw new NotSupportedException();

            return _innerFactory.CreateContext();
        }
    }
}

/*
 * Context base for code running inside the platform with an execution context: it builds the
 * user-level and system-level organization services lazily from the supplied factory and fills the
 * trace record from that execution context. The user-level service runs as the execution context's
 * user; the system-level one comes from CreateSystemService, which subclasses can replace. Trace
 * content and the last error come from abstract members, and the record's result depends on
 * whether an error message exists.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ace.Crm.Engine.Context
{
    internal abstract class CrmInternalContextBase : ContextBase, ICrmContext
    {
        /// <summary>
        /// Separate from the base class's lock; it guards only the creation of the two services.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly object _syncObj;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private IExecutionContext _crmExecutionContext;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private IOrganizationServiceFactory _serviceFactory;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private IOrganizationService _serviceUser;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private IOrganizationService _serviceSystem;

        private string _name;

        public CrmInternalContextBase(IExecutionContext executionContext, IOrganizationServiceFactory serviceFactory, string name)
        {
            _syncObj = new object();
            _crmExecutionContext = executionContext;
            _serviceFactory = serviceFactory;
            _name = name;
        }

        public override IOrganizationService CrmService
        {
            get
            {
                // Double-checked: after the first call the service is returned without locking,
                // and the lock keeps two threads from creating two services.
                if (_serviceUser == null)
                {
                    lock (_syncObj)
                    {
                        if (_serviceUser == null)
                        {
                            // Created for the user id of the execution context, so calls made
                            // through CrmService run as that user.
                            _serviceUser = ServiceFactory.CreateOrganizationService(_crmExecutionContext.UserId);
                        }
                    }
                }
                return _serviceUser;
            }
        }

        public override IOrganizationService SystemService
        {
            get
            {
                if (_serviceSystem == null)
                {
                    lock (_syncObj)
                    {
                        if (_serviceSystem == null)
                        {
                            _serviceSystem = CreateSystemService();
                        }
                    }
                }
                return _serviceSystem;
            }
        }

        public override IOrganizationServiceFactory ServiceFactory
        {
            get
            {
                return _serviceFactory;
            }
        }

        public IExecutionContext CrmExecutionContext
        {
            get
            {
                return _crmExecutionContext;
            }
        }

        protected string Name
        {
            get
            {
                return _name;
            }
        }

        protected abstract string GetLastExceptionMessage();

        protected abstract string GetTraceContent();

        protected virtual IOrganizationService CreateSystemService()
        {
            // Passes a null user id rather than the caller's; subclasses override this to build
            // the service another way.
            return ServiceFactory.CreateOrganizationService(null);
        }

        /// <summary>
        /// Returns the stored execution context only when TContext is an execution context type
        /// that the instance implements; asking for IPluginExecutionContext when that is what was
        /// passed returns it, while any other type gives default, null for reference types.
        /// </summary>
        public virtual TContext GetOriginalContext<TContext>()
        {
            if (typeof(IExecutionContext).IsAssignableFrom(typeof(TContext)))
            {
                if (_crmExecutionContext is TContext)
                {
                    return (TContext)_crmExecutionContext;
                }
            }

            return default(TContext);
        }

        protected override string GetContextName()
        {
            return _name;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override Entity CreateTraceEntity()
        {
            Entity traceEntity = null;

            // No record is built when the operation itself targets ace_contextlog, so writing a
            // log record never produces another log record and the base Dispose sends nothing.
            if (_crmExecutionContext.PrimaryEntityName != "ace_contextlog")
            {
                traceEntity = new Entity("ace_contextlog");

                traceEntity["ace_messagename"] = _crmExecutionContext.MessageName;
                traceEntity["ace_primaryentity"] = _crmExecutionContext.PrimaryEntityName;
                traceEntity["ace_depth"] = _crmExecutionContext.Depth;
                // The platform mode is shifted into the option set range: mode 0 becomes
                // 100000000, mode 1 becomes 100000001.
                traceEntity["ace_mode"] = new OptionSetValue(_crmExecutionContext.Mode + 100000000);
                traceEntity["ace_operationtype"] = new OptionSetValue(100000001);

                // Ids are stored as hyphenated 36-character text, e.g.
                // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
                traceEntity["ace_persistencekey"] = _crmExecutionContext.PrimaryEntityId.ToString("D");
                traceEntity["ace_correlationid"] = _crmExecutionContext.CorrelationId.ToString("D");

                // Set only when the context carries a request id; otherwise the field is left out
                // of the record.
                if (_crmExecutionContext.RequestId.HasValue)
                {
                    traceEntity["ace_requestid"] = _crmExecutionContext.RequestId.Value.ToString("D");
                }

                traceEntity["ace_messageblock"] = GetTraceContent();

                var errorMessage = GetLastExceptionMessage();

                // A null message marks success; any other string, empty included, records the
                // message and result 100000002.
                if (errorMessage != null)
                {
                    traceEntity["ace_exceptiondetails"] = errorMessage;
                    traceEntity["ace_result"] = new OptionSetValue(100000002);
                }
                else
                {
                    traceEntity["ace_result"] = new OptionSetValue(100000001);
                }
            }

            return traceEntity;
        }
    }
}

/*
 * Base for contexts that run outside the plugin pipeline. Each instance takes the shared
 * CRMOrganizationServiceFactory instance, a fresh correlation id, and a tracer that writes through
 * ExternalTraceWriter. Subclasses decide how the user and system services are built, and each
 * service is created on first use under one lock. CreateTraceEntity packs the trace into an
 * ace_contextlog record, and disposal disposes the created services before the base class runs its
 * own disposal.
 */
using System;
using System.Diagnostics;

using Microsoft.Xrm.Sdk;

using ace.Crm.Engine.Tracing;
using static ace.Crm.Engine.Helper.Types;

namespace ace.Crm.Engine.Context
{
    internal abstract class ExternalContextBase : ContextBase
    {
        #region Class Members

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _syncObj;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IOrganizationServiceFactory _crmServiceFactory;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IOrganizationService _crmService;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IOrganizationService _systemService;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CrmTracingService _tracingService;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Guid _correlationId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Guid? _requestId;
        #endregion Class Members

        #region Constructors

        public ExternalContextBase()
        {
            _syncObj = new object();
            _crmServiceFactory = CRMOrganizationServiceFactory.Instance;
            _tracingService = new CrmTracingService(new ExternalTraceWriter(), new aceCrmTracer());
            // One correlation id per context, written into every trace record it builds.
            _correlationId = Guid.NewGuid();
        }
        #endregion Constructors

        protected abstract IOrganizationService CreateCrmService();

        protected abstract IOrganizationService CreateSystemService();

        public override IOrganizationServiceFactory ServiceFactory
        {
            get
            {
                return _crmServiceFactory;
            }
        }

        /// <summary>
        /// Double-checked lock: CreateCrmService runs at most once until disposal clears the field.
        /// SystemService uses the same _syncObj.
        /// </summary>
        public override IOrganizationService CrmService
        {
            get
            {
                if (_crmService == null)
                {
                    lock (_syncObj)
                    {
                        if (_crmService == null)
                        {
                            _crmService = CreateCrmService();
                        }
                    }
                }
                return _crmService;
            }
        }

        public override IOrganizationService SystemService
        {
            get
            {
                if (_systemService == null)
                {
                    lock (_syncObj)
                    {
                        if (_systemService == null)
                        {
                            _systemService = CreateSystemService();
                        }
                    }
                }
                return _systemService;
            }
        }

        public override ICrmTracingService Tracer
        {
            get
            {
                return _tracingService;
            }
        }

        /// <summary>
        /// Both ids use the hyphenated "D" format, and the request id is written only when it has a
        /// value. The result depends only on whether the tracer holds an exception message. The
        /// record is only built here, not created in the organization.
        /// </summary>
        protected override Entity CreateTraceEntity()
        {
            Entity trace = new Entity("ace_contextlog");
            trace["ace_correlationid"] = _correlationId.ToString("D");
            if (_requestId.HasValue)
                trace["ace_requestid"] = _requestId.Value.ToString("D");
            trace["ace_messageblock"] = _tracingService.GetTraceContent();
            var exceptionDetails = _tracingService.GetLastExceptionMessage();
            if (exceptionDetails != null)
            {
                trace["ace_exceptiondetails"] = exceptionDetails;
                trace["ace_result"] = new OptionSetValue(100000002); // failed
            }
            else
            {
                trace["ace_result"] = new OptionSetValue(100000001); // succeeded
            }
            return trace;
        }

        /// <summary>
        /// Each created service is disposed when its runtime type passes the IDisposableType check,
        /// and its field is cleared, so reading the property again would create a new service.
        /// </summary>
        protected override void OnDisposed()
        {
            if (_crmService != null)
            {
                if (IDisposableType.IsAssignableFrom(_crmService.GetType()))
                    ((IDisposable)_crmService).Dispose();
                _crmService = null;
            }
            if (_systemService != null)
            {
                if (IDisposableType.IsAssignableFrom(_systemService.GetType()))
                    ((IDisposable)_systemService).Dispose();
                _systemService = null;
            }

            base.OnDisposed();
        }
    }
}

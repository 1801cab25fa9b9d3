/*
 * Context for a custom workflow activity. It takes the workflow context, service factory and
 * tracing service from the activity's extensions. When not sandboxed, it seeds tracing from a
 * TraceMessages string array left in the shared variables. The isolation mode decides how the
 * system service is built, and GetOriginalContext can hand back the activity context itself.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Workflow;

using ace.Crm.Engine.Tracing;
using ace.Crm.Engine.Config;

namespace ace.Crm.Engine.Context
{
    internal class WorkflowContext : CrmInternalContextBase, IContext
    {
        #region Class Members

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IWorkflowContext _executionContext;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CrmTracingService _tracingService;

        private ParameterCollection _sharedVariables;

        /// <summary>
        /// Kept so that GetOriginalContext can return it as an ActivityContext.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ActivityContext _workflowActivityContext;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Func<IOrganizationService> _systemServiceFactoryFunc;
        #endregion Class Members

        #region Constructors

        public WorkflowContext(CodeActivityContext executionContext, string name)
            : base(executionContext.GetExtension<IWorkflowContext>(), executionContext.GetExtension<IOrganizationServiceFactory>(), name)
        {
            _workflowActivityContext = executionContext;
            _executionContext = executionContext.GetExtension<IWorkflowContext>();
#pragma warning disable CS0618 // Type or member is obsolete
            bool isSandbox = _executionContext.IsolationMode == (int)PluginAssemblyIsolationMode.Sandbox;
#pragma warning restore CS0618 // Type or member is obsolete
            // Shared variables are taken directly from this context, with no switch to a parent
            // context.
            _sharedVariables = _executionContext.SharedVariables;

            ITracingService innerService = executionContext.GetExtension<ITracingService>();

            // Outside the sandbox the earlier messages are passed on and the full tracer is used;
            // in the sandbox tracing starts empty with a dummy tracer. The isolation mode also
            // fixes which system service builder CreateSystemService will call.
            if (!isSandbox)
            {
                object traceMessages = null;
                string[] previousTraceMessages = null;
                if (_sharedVariables.TryGetValue("TraceMessages", out traceMessages) && traceMessages is string[])
                {
                    previousTraceMessages = (string[])traceMessages;
                }
                _tracingService = new CrmTracingService(new PluginTraceWriter(innerService, previousTraceMessages), new aceCrmTracer());
                _systemServiceFactoryFunc = CreateSystemServiceNone;
            }
            else
            {
               _tracingService = new CrmTracingService(new PluginTraceWriter(innerService), new aceDummyTracer());
               _systemServiceFactoryFunc = CreateSystemServiceSandbox;
            }
        }
        #endregion Constructors

        #region Properties

        public IWorkflowContext ExecutionContext
        {
            get
            {
                return _executionContext;
            }
        }

        [Obsolete("Use CrmService")]
        public IOrganizationService ServiceUser
        {
            get
            {
                return CrmService;
            }
        }

        [Obsolete("Use SystemService")]
        public IOrganizationService ServiceSystem
        {
            get
            {
                return SystemService;
            }
        }

        public ParameterCollection SharedVariables
        {
            get
            {
                return _sharedVariables;
            }
        }

        public override ICrmTracingService Tracer
        {
            get { return _tracingService; }
        }

        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Matches ActivityContext by exact type, so asking for a derived type such as
        /// CodeActivityContext falls through to the base class.
        /// </summary>
        public override TContext GetOriginalContext<TContext>()
        {
            if (typeof(TContext) == typeof(ActivityContext))
            {
                return (TContext)(object)_workflowActivityContext;
            }
            else
            {
                return base.GetOriginalContext<TContext>();
            }
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Sandboxed code uses whatever the factory returns for a null user, unchanged.
        /// </summary>
        private IOrganizationService CreateSystemServiceSandbox()
        {
            return ServiceFactory.CreateOrganizationService(null);
        }

        /// <summary>
        /// Clears CallerId of an OrganizationServiceProxy so calls run as the service identity; any
        /// other service the factory returns for the null user already runs as the system user.
        /// </summary>
        private IOrganizationService CreateSystemServiceNone()
        {
            var service = ServiceFactory.CreateOrganizationService(null);
            var proxy = service as OrganizationServiceProxy;
            if (proxy != null) proxy.CallerId = Guid.Empty;
            return service;
        }

        /// <summary>
        /// Dispatches to the builder chosen in the constructor; the field is set nowhere else, so
        /// the choice holds for the context's lifetime.
        /// </summary>
        protected override IOrganizationService CreateSystemService()
        {
            return _systemServiceFactoryFunc();
        }

        /// <summary>
        /// Both trace overrides answer from this context's tracing service.
        /// </summary>
        protected override string GetLastExceptionMessage()
        {
            return _tracingService.GetLastExceptionMessage();
        }

        protected override string GetTraceContent()
        {
            return _tracingService.GetTraceContent();
        }


        #endregion Private Methods
    }
}

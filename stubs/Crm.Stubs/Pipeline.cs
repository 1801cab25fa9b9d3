// Stand-in for the objects the CRM server's event pipeline hands a plug-in or a custom workflow
// activity: the execution contexts (IPluginExecutionContext, IWorkflowContext), the tracing service
// and the IServiceProvider, plus the host's call of IPlugin.Execute and of a workflow activity.
using System;
using System.Activities;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace ace.Stubs.Crm
{
    /// <summary>
    /// The values of one pipeline execution; ids and organization come from the server, the rest is
    /// set by the caller.
    /// </summary>
    public abstract class ExecutionContextBase : IExecutionContext
    {
        protected ExecutionContextBase(CrmServer server)
        {
            UserId = InitiatingUserId = server.CallingUserId;
            BusinessUnitId = server.BusinessUnitId;
            OrganizationId = server.OrganizationId;
            OrganizationName = server.OrganizationName;
            CorrelationId = Guid.NewGuid();
            OperationId = Guid.NewGuid();
            RequestId = Guid.NewGuid();
            OperationCreatedOn = DateTime.UtcNow;
            Depth = 1;
            IsolationMode = 2;
            InputParameters = new ParameterCollection();
            OutputParameters = new ParameterCollection();
            SharedVariables = new ParameterCollection();
            PreEntityImages = new EntityImageCollection();
            PostEntityImages = new EntityImageCollection();
        }

        /// <summary>0 synchronous, 1 asynchronous.</summary>
        public int Mode { get; set; }
        /// <summary>1 none, 2 sandbox (the default).</summary>
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; }
        public ParameterCollection OutputParameters { get; set; }
        public ParameterCollection SharedVariables { get; set; }
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; }
        public EntityImageCollection PostEntityImages { get; set; }
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
    }

    /// <summary>The context of a plug-in step.</summary>
    public class PluginExecutionContext : ExecutionContextBase, IPluginExecutionContext
    {
        public PluginExecutionContext(CrmServer server)
            : base(server)
        {
        }

        /// <summary>10 pre-validation, 20 pre-operation, 30 main operation, 40 post-operation.</summary>
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
    }

    /// <summary>The context of a custom workflow activity or custom action.</summary>
    public class WorkflowContext : ExecutionContextBase, IWorkflowContext
    {
        public WorkflowContext(CrmServer server)
            : base(server)
        {
        }

        public string StageName { get; set; }
        public int WorkflowCategory { get; set; }
        public int WorkflowMode { get; set; }
        public IWorkflowContext ParentContext { get; set; }
    }

    /// <summary>Collects the lines a plug-in traces.</summary>
    public class TracingService : ITracingService
    {
        public TracingService()
        {
            Lines = new List<string>();
        }

        public List<string> Lines { get; private set; }

        public void Trace(string format, params object[] args)
        {
            Lines.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>
    /// What the pipeline hands an extension: the context, an IOrganizationServiceFactory whose
    /// Guid.Empty user is the context's user, and a TracingService. As on the server, it answers
    /// IPluginExecutionContext, IOrganizationServiceFactory and ITracingService (and nothing for
    /// other types, IExecutionContext included).
    /// </summary>
    public class ServiceProvider : IServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public ServiceProvider(CrmServer server, ExecutionContextBase context)
        {
            Context = context;
            Factory = new OrganizationServiceFactory(server, context);
            Tracing = new TracingService();
            if (context is IPluginExecutionContext)
            {
                _services[typeof(IPluginExecutionContext)] = context;
            }
            _services[typeof(IOrganizationServiceFactory)] = Factory;
            _services[typeof(ITracingService)] = Tracing;
        }

        public ExecutionContextBase Context { get; private set; }
        public OrganizationServiceFactory Factory { get; private set; }
        public TracingService Tracing { get; private set; }

        public object GetService(Type serviceType)
        {
            object service;
            return _services.TryGetValue(serviceType, out service) ? service : null;
        }

        /// <summary>Runs a plug-in step as the pipeline does.</summary>
        public void Execute(IPlugin plugin)
        {
            plugin.Execute(this);
        }

        /// <summary>
        /// Runs a workflow activity as the workflow host does: the context (IWorkflowContext), the
        /// factory and the tracing service are its extensions.
        /// </summary>
        public void Invoke(Activity activity)
        {
            var invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(Context);
            invoker.Extensions.Add(Factory);
            invoker.Extensions.Add(Tracing);
            invoker.Invoke();
        }
    }
}

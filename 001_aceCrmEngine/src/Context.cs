/*
 * Wraps the service provider handed to a plugin. The constructor pulls out the execution context
 * and the organization service factory, and it builds one service for the calling user and one for
 * a null user id. It then reads the Target input parameter and fetches the tracing service. Every
 * construction also re-registers the static CRMLog factory and the configuration provider, so both
 * follow the factory of the most recently built context. Setting Target writes the entity back
 * into InputParameters. The image getters pick an image by name or, when no name is given, the
 * first one available.
 */
using System;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System.Security.Principal;


namespace ace.Crm.Engine
{
  internal class Context<EntityType> : IContext<EntityType> where EntityType : Entity
  {
    private EntityType _target;
    private IServiceProvider _serviceProvider;
    private IOrganizationServiceFactory _serviceFactory;
    private ITracingService _tracingService;
    private ILoggingService _loggingService;

    /// <summary>
    /// Static fields of a generic class exist once per closed type, so this lock is shared by every
    /// Context with the same EntityType, while _loggingService is per instance.
    /// </summary>
    private static readonly object _syncObject = new object();

    public Context(IServiceProvider provider)
    {
      this._serviceProvider = provider;
      // The as casts yield null for a missing service, but the lines below dereference both
      // ExecutionContext and _serviceFactory, so the provider must supply both.
      this.ExecutionContext = provider.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext;
      this._serviceFactory = provider.GetService(typeof(IOrganizationServiceFactory)) as IOrganizationServiceFactory;
      this.ServiceUser = _serviceFactory.CreateOrganizationService(ExecutionContext.UserId);
      this.ServiceSystem = _serviceFactory.CreateOrganizationService(null);
      // Must run after ExecutionContext is assigned, because it reads the context's
      // InputParameters; through the Target setter it also writes the converted entity back.
      SetTarget();
      // A missing tracing service leaves this field null, and Trace then returns without output.
      _tracingService = (ITracingService)provider.GetService(typeof(ITracingService));

      // Logging muss einmalig registriert werden
      CRMLog.RegisterLogServiceFactory(InternalLogServiceFactory.CreateServiceFactory(_serviceFactory));

      Config.ConfigManager.RegisterConfigurationProvider(
        Config.PluginConfigurationProvider.GetOrCreate(this._serviceFactory)
        );
    }

    /// <summary>
    /// Target Entity
    /// </summary>
    public EntityType Target
    {
      get
      {
        return this._target;
      }

      set
      {
        // Null is rejected here; SetTarget only calls this setter when an Entity target exists, so
        // Target stays null otherwise.
        if (value == null)
          throw new ArgumentNullException("value", Resources.Errors.TargetCannotBeNull);

        this._target = value;
        // Replaces the pipeline's Target input parameter with the new value converted back to a
        // plain Entity.
        UpdateTargetObject(value);
      }
    }

    public IPluginExecutionContext ExecutionContext { get; private set; }

    public IPluginExecutionContext ParentExecutionContext
    {
      get
      {
        return this.ExecutionContext.ParentContext;
      }
    }

    public IOrganizationService ServiceUser { get; private set; }

    public IOrganizationService ServiceSystem { get; private set; }

    public IOrganizationServiceFactory ServiceFactory
    {
      get
      {
        return this._serviceFactory;
      }
    }

    public ITracingService TracingService
    {
      get
      {
        return this._tracingService;
      }
    }

    /// <summary>
    /// Liefert den Logging Service
    /// </summary>
    public ILoggingService LoggingService
    {
      get
      {
        // Built lazily from this context's own factory, and independent of the static instance
        // behind CRMLog.LoggingService.
        if (_loggingService == null)
        {
          lock (_syncObject)
          {
            if (_loggingService == null)
              _loggingService = new CRMLogWriter(_serviceFactory);
          }
        }

        return _loggingService;
      }
    }

    /// <summary>
    /// Liefert das EntityObject mit den alten Werten/des unveränderten Objektes
    /// </summary>
    public EntityType GetPreImage()
    {
      return GetPreImage(String.Empty);
    }

    /// <summary>
    /// Liefert das EntityObject mit den alten Werten/des unveränderten Objektes
    /// </summary>
    public EntityType GetPreImage(string imageName)
    {
      EntityType rEntity = default(EntityType);
      Entity ent = null;

      if (String.IsNullOrWhiteSpace(imageName))
      {
        // An empty or whitespace name takes the first image in the collection's enumeration order;
        // with no images the result stays null.
        ent = ExecutionContext.PreEntityImages.Select(pie => pie.Value).FirstOrDefault();
      }
      else
      {
        // An unknown name leaves ent null, so the method returns default(EntityType), which is
        // null.
        ExecutionContext.PreEntityImages.TryGetValue(imageName, out ent);
      }

      if (ent != null)
      {
        rEntity = ent.ToEntity<EntityType>();
      }

      return rEntity;
    }

    /// <summary>
    /// Liefert das PostImage oder null
    /// </summary>
    public EntityType GetPostImage()
    {
      return GetPostImage(String.Empty);
    }

    /// <summary>
    /// Liefert das EntityObject mit den neuen Werten/des veränderten Objektes
    /// </summary>
    public EntityType GetPostImage(string imageName)
    {
      EntityType rEntity = default(EntityType);
      Entity ent = null;

      if (String.IsNullOrWhiteSpace(imageName))
      {
        // Same selection rules as GetPreImage, applied to the post images.
        ent = ExecutionContext.PostEntityImages.Select(pie => pie.Value).FirstOrDefault();
      }
      else
      {
        ExecutionContext.PostEntityImages.TryGetValue(imageName, out ent);
      }

      if (ent != null)
      {
        rEntity = ent.ToEntity<EntityType>();
      }

      return rEntity;
    }

    /// <summary>
    /// Aktualisiert das Target-Entity im PipelineContext.
    /// </summary>
    public void UpdateTargetObject(EntityType entity)
    {
      // A null entity is ignored silently here, whereas the Target setter throws for null.
      if (entity != null)
      {
        ExecutionContext.InputParameters["Target"] = entity.ToEntity<Entity>();
      }
    }

    private void SetTarget()
    {
      // A missing key or a non-Entity value, such as an EntityReference, becomes null through the
      // as cast, which leaves Target unset.
      Entity target = ExecutionContext.InputParameters.Where(de => de.Key.Equals("Target")).Select(de => de.Value).FirstOrDefault() as Entity;
      if (target != null)
      {
        Target = target.ToEntity<EntityType>();
      }
    }

    public void Trace(string message)
    {
      if (string.IsNullOrWhiteSpace(message) || TracingService == null)
        return;
      // Empty or whitespace messages are dropped earlier; with a context, the text becomes for
      // example "Start, Correlation Id: {guid}, Initiating User: {guid}".
      if (ExecutionContext == null)
        TracingService.Trace(message);
      else
      {
        message = string.Format(
             "{0}, Correlation Id: {1}, Initiating User: {2}",
             message,
             ExecutionContext.CorrelationId,
             ExecutionContext.InitiatingUserId
             );
        TracingService.Trace(message);
      }
    }
  }
}

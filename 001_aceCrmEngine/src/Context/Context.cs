/*
 * Wraps a plugin execution for one entity type: builds a typed Target from the Target input
 * parameter, exposes pre- and post-images, and answers change questions by comparing Target with a
 * pre-image. The constructor picks the shared variables and, outside the sandbox, seeds tracing
 * from a TraceMessages string array stored there. It also registers a plugin configuration
 * provider with ConfigManager, which clears that cache. On dispose the trace messages are written
 * back to the same shared variables so the next context continues the trace. Setting Target also
 * rewrites the Target input parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;

using ace.Crm.Engine;
using ace.Crm.Engine.Tracing;
using ace.Crm.Engine.Config;

namespace ace.Crm.Engine.Context
{
    internal class Context<EntityType> : CrmInternalContextBase, IContext<EntityType>
        where EntityType : Entity, new()
    {
        #region Class Members
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EntityType _target;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IPluginExecutionContext _executionContext;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CrmTracingService _tracingService;

        private ParameterCollection _sharedVariables;
        #endregion Class Members

        #region Constructors
        /// <summary>
        /// Pulls the execution context and service factory out of the provider and hands them to
        /// the full constructor.
        /// </summary>
        public Context(IServiceProvider provider, string name)
            : this(provider, provider.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext, provider.GetService(typeof(IOrganizationServiceFactory)) as IOrganizationServiceFactory, name)
        { }

        public Context(IServiceProvider provider, IPluginExecutionContext executionContext, IOrganizationServiceFactory serviceFactory, string name)
            : base(executionContext, serviceFactory, name)
        {
            _executionContext = executionContext;
            bool isSandbox = _executionContext.IsolationMode == (int)PluginAssemblyIsolationMode.Sandbox;
            SetTarget();

            var innerContext = _executionContext;
            // A step in the MainOperation stage uses its parent's shared variables, so trace messages
            // are passed through the parent rather than lost.
            if (innerContext.Stage == (int)PluginStepStage.MainOperation && innerContext.ParentContext != null)
                innerContext = innerContext.ParentContext;
            _sharedVariables = innerContext.SharedVariables;

            ITracingService innerService = (ITracingService)provider.GetService(typeof(ITracingService));

            // Outside the sandbox, earlier messages saved under TraceMessages are handed to the
            // new writer along with the full tracer; in the sandbox the writer starts empty and a
            // dummy tracer is used.
            if (!isSandbox)
            {
                object traceMessages = null;
                string[] previousTraceMessages = null;
                if (_sharedVariables.TryGetValue("TraceMessages", out traceMessages) && traceMessages is string[])
                {
                    previousTraceMessages = (string[])traceMessages;
                }
                _tracingService = new CrmTracingService(new PluginTraceWriter(innerService, previousTraceMessages), new aceCrmTracer());
            }
            else
            {
                _tracingService = new CrmTracingService(new PluginTraceWriter(innerService), new aceDummyTracer());
            }

            // Each new context registers a provider built on its own service factory; registering
            // clears ConfigManager's cached configuration and resets the service factory's inner
            // factory.
            ConfigManager.RegisterConfigurationProvider(PluginConfigurationProvider.GetOrCreate(ServiceFactory));
        }
        #endregion Constructors

        #region Properties
        public EntityType Target
        {
            get
            {
                return _target;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value), Resources.Errors.TargetCannotBeNull);
                }
                UpdateTargetObjectInternal(value);
            }
        }

        public IPluginExecutionContext ExecutionContext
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
        /// True as soon as one named attribute present in Target differs from the pre-image by
        /// object.Equals; names absent from Target are skipped. An attribute in Target but missing
        /// from the pre-image counts as changed only when its value is not null, and with no
        /// pre-image, presence in Target is enough. Example: Target {name: "B"} against pre-image
        /// {name: "A"} gives true; Target {name: null} against a pre-image without name gives
        /// false. A null target or an empty list gives false.
        /// </summary>
        public bool HasAttributeChanged(params string[] attributes)
        {
            var result = false;

            if (_target != null && attributes != null && attributes.Length > 0)
            {
                var preImage = GetPreImage();

                if (preImage != null)
                {
                    foreach (var att in attributes)
                    {
                        object value;
                        if (_target.Attributes.TryGetValue(att, out value))
                        {
                            object preValue;
                            if (preImage.Attributes.TryGetValue(att, out preValue))
                            {
                                // Equal values, null to null included, count as unchanged.
                                result = !object.Equals(value, preValue);
                                if (result)
                                    break;
                            }
                            else
                            {
                                if (value != null)
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var att in attributes)
                    {
                        if (_target.Attributes.ContainsKey(att))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// True only when every named attribute differs from the pre-image. A name missing from
        /// Target or from the pre-image reads as null, so a name missing from both counts as
        /// unchanged. With no pre-image, every name must be present in Target. The flag marks an
        /// unchanged attribute, so a null target or an empty or null list leaves it false and the
        /// method returns true. Example: Target {a: 1, b: 2} against pre-image {a: 0, b: 2} gives
        /// false, because b is equal.
        /// </summary>
        public bool HaveAllAttributesChanged(params string[] attributes)
        {
            var result = false;

            if (_target != null && attributes != null && attributes.Length > 0)
            {
                var preImage = GetPreImage();

                if (preImage != null)
                {
                    foreach (var att in attributes)
                    {
                        object value;
                        _target.Attributes.TryGetValue(att, out value);
                        object preValue;
                        preImage.Attributes.TryGetValue(att, out preValue);

                        if (object.Equals(value, preValue))
                        {
                            result = true;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var att in attributes)
                    {
                        if (!_target.Attributes.ContainsKey(att))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return !result;
        }

        /// <summary>
        /// Pre-image attributes are copied first, then each Target attribute overwrites or adds its
        /// key. Only attributes are set: Id and logical name stay as new EntityType() leaves them.
        /// Without a pre-image the result holds Target's attributes alone.
        /// </summary>
        public EntityType GetCalculatedPostImage()
        {
            EntityType calculatedEntity = new EntityType();

            var preImage = GetPreImage();
            if (preImage != null)
            {
                calculatedEntity.Attributes.AddRange(preImage.Attributes);
            }

            foreach (var attr in Target.Attributes)
            {
                calculatedEntity[attr.Key] = attr.Value;
            }
            return calculatedEntity;
        }

        public EntityType GetChangedTarget()
        {
            // GetChanges gives null when nothing differs: the result then holds the id alone.
            var changes = Target.GetChanges(GetPreImage()) ?? new EntityType();

            changes.Id = Target.Id;
            // The key attribute name is the logical name plus "id", so account gives accountid; it
            // is copied only when Target holds a Guid value under it.
            string attributeId = Target.LogicalName + "id";
            Guid? idValue = Target.GetAttributeValue<Guid?>(attributeId);
            if(idValue != null)
                changes[attributeId] = idValue;

            return changes;
        }

        public EntityType GetPreImage()
        {
            return GetPreImage(null);
        }

        /// <summary>
        /// A null or empty name takes the first image in the collection's enumeration order. A
        /// named lookup that misses, or an empty collection, leaves the result null.
        /// </summary>
        public EntityType GetPreImage(string imageName)
        {
            var result = default(EntityType);
            Entity entImage = null;
            if (string.IsNullOrEmpty(imageName))
            {
                entImage = _executionContext.PreEntityImages.Select(pie => pie.Value).FirstOrDefault();
            }
            else
            {
                _executionContext.PreEntityImages.TryGetValue(imageName, out entImage);
            }
            if (entImage != null)
            {
                result = entImage.ToEntity<EntityType>();
            }

            return result;
        }

        public EntityType GetPostImage()
        {
            return GetPostImage(null);
        }

        /// <summary>
        /// Uses the same selection rules as GetPreImage, against the post-image collection.
        /// </summary>
        public EntityType GetPostImage(string imageName)
        {
            var result = default(EntityType);
            Entity entImage = null;
            if (string.IsNullOrEmpty(imageName))
            {
                entImage = _executionContext.PostEntityImages.Select(pie => pie.Value).FirstOrDefault();
            }
            else
            {
                _executionContext.PostEntityImages.TryGetValue(imageName, out entImage);
            }
            if (entImage != null)
            {
                result = entImage.ToEntity<EntityType>();
            }

            return result;
        }

        /// <summary>
        /// Null is ignored here, while the Target setter throws for it.
        /// </summary>
        public void UpdateTargetObject(EntityType entity)
        {
            if (entity != null)
            {
                UpdateTargetObjectInternal(entity);
            }
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// _target stays null when there is no Target input parameter or it is not an Entity.
        /// </summary>
        private void SetTarget()
        {
            object targetEntity = null;
            if (_executionContext.InputParameters.TryGetValue("Target", out targetEntity) && targetEntity != null && targetEntity is Entity)
            {
                _target = ((Entity)targetEntity).ToEntity<EntityType>();
            }
        }

        private void UpdateTargetObjectInternal(EntityType entity)
        {
            // The input parameter is replaced with a plain Entity form, keeping the execution
            // context and Target in step.
            _executionContext.InputParameters["Target"] = entity.ToEntity<Entity>();
            _target = entity;
        }
        #endregion

        #region Overrides
        protected override string GetLastExceptionMessage()
        {
            return _tracingService.GetLastExceptionMessage();
        }

        protected override string GetTraceContent()
        {
            return _tracingService.GetTraceContent();
        }

        /// <summary>
        /// Stores every trace message under TraceMessages before base disposal, so a later
        /// non-sandbox context reading these shared variables starts from them.
        /// </summary>
        protected override void OnDisposed()
        {
            if (_sharedVariables != null)
            {
                _sharedVariables["TraceMessages"] = _tracingService.GetAllTraceMessages();
            }

            base.OnDisposed();
        }
        #endregion Overrides
    }
}

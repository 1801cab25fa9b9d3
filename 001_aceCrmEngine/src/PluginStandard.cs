/*
 * Abstract base classes for plugins: a derived class implements ExecuteAction, and Execute, the
 * IPlugin entry point, wraps it in a disposable context built from the service provider and a
 * tracer scope. After the handler returns, context.Target is written back through
 * UpdateTargetObject. Any exception is traced by its type and rethrown. The non-generic classes
 * fix the entity type to Entity.
 */
using ace.Crm.Engine.Context;
using Microsoft.Xrm.Sdk;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.ServiceModel;

namespace ace.Crm.Engine
{
    /// <summary>
    /// Plugin class, serves as base class for your plugin classes
    /// </summary>
    public abstract class Plugin : Plugin<Entity>
    {
        protected Plugin() : base() { }
    }

    /// <summary>
    /// Plugin class, serves as base class for your plugin classes
    /// </summary>
    /// <typeparam name="EntityType"></typeparam>
    public abstract class Plugin<EntityType> : PluginBase<EntityType>
        where EntityType : Entity, new()
    {
        protected Plugin() : base() { }

        /// <summary>
        /// The body is empty, so calls have no effect; the attribute only raises a compiler warning
        /// at each call site.
        /// </summary>
        [Obsolete("This method is not required any more")]
        public void RegisterEvent(String message, PluginStepStage stage, Action<IContext<EntityType>> handler)
        { }
    }

    /// <summary>
    /// Plugin class, serves as base class for your plugin classes
    /// </summary>
    public abstract class PluginBase : PluginBase<Entity>
    {
        protected PluginBase() : base() { }
    }

    /// <summary>
    /// Plugin class, serves as base class for your plugin classes
    /// </summary>
    /// <typeparam name="EntityType"></typeparam>
    public abstract class PluginBase<EntityType> : IPlugin
        where EntityType : Entity, new()
    {
        #region static fields

        /// <summary>
        /// Holds the simple name of EntityType, not of the derived plugin class; it begins the
        /// tracer scope text.
        /// </summary>
        private static readonly String _childClassName;
        /// <summary>
        /// Logical name taken from a fresh EntityType instance, or the type name if that fails;
        /// read through EntityLogicalName.
        /// </summary>
        private static readonly String _entityLogicalName;

        #endregion static fields

        #region Constructor

        /// <summary>
        /// Runs once per closed generic type, so all plugins sharing an EntityType share these two
        /// values.
        /// </summary>
        static PluginBase()
        {
            Type type = typeof(EntityType);
            _childClassName = type.Name;
            try
            {
                // The new() constraint gives Activator a parameterless constructor; any failure
                // here, such as a throwing constructor, falls back to the type name.
                _entityLogicalName = (Activator.CreateInstance(type) as EntityType).LogicalName;
            }
            catch (Exception)
            {
                _entityLogicalName = _childClassName;
            }
        }

        protected PluginBase() : base() { }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Called when plugin execution starts
        /// </summary>
        /// <param name="context">Execution context object</param>
        protected abstract void ExecuteAction(IContext<EntityType> context);

        #endregion

        #region public methods

        /// <summary>
        /// Gets entity logical name
        /// </summary>
        protected String EntityLogicalName
        {
            get { return _entityLogicalName; }
        }

        /// <summary>
        /// Standard implementation of IPlugin Execute
        /// </summary>
        /// <param name="serviceProvider"></param>
        public void Execute(IServiceProvider serviceProvider)
        {
            // GetType() yields the concrete plugin class, and the using block disposes the context
            // even when the handler throws.
            using (var context = new Context<EntityType>(serviceProvider, GetType().FullName))
            {
                using (context.Tracer.OpenScope(String.Format(CultureInfo.InvariantCulture, "{0} executes handler for Entity: {1}, Message: {2}, Stage: {3}", _childClassName, context.ExecutionContext.PrimaryEntityName, context.ExecutionContext.MessageName, context.ExecutionContext.Stage)))
                {
                    try
                    {
                        ExecuteAction(context);
                        // Runs only when ExecuteAction returns normally; an exception skips
                        // writing the target back.
                        context.UpdateTargetObject(context.Target);
                    }
                    catch (ApplicationException aex)
                    {
                        // Only the message of an ApplicationException reaches the tracer, through
                        // TMW; the other branches pass the exception object to TMX.
                        context.Tracer.TMW(aex.Message);
                        // Each branch rethrows with a bare throw, which keeps the original stack
                        // trace for the caller.
                        throw;
                    }
                    catch (InvalidPluginExecutionException crmCustomEx)
                    {
                        context.Tracer.TMX(crmCustomEx);
                        throw;
                    }
                    catch (FaultException<OrganizationServiceFault> orgex)
                    {
                        context.Tracer.TMX(String.Format(CultureInfo.InvariantCulture, "FaultException: {0}", orgex.Detail.Message), orgex);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        context.Tracer.TMX(String.Format("Error executing plugin for entity '{0}'; message '{1}'; stage '{2}'", context.ExecutionContext.PrimaryEntityName, context.ExecutionContext.MessageName, context.ExecutionContext.Stage), ex);
                        throw;
                    }
                }
            }
        }

        #endregion
    }
}

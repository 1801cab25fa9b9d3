/*
 * Base for the engine's contexts: it times a context from construction to Dispose, caches
 * configuration records per entity name, and on Dispose writes one trace record through the
 * user-level service. Subclasses supply the services, the tracer, the trace record and the context
 * name. Dispose runs in a fixed order: the Disposing event, the duration trace, the record write,
 * then the Disposed event. One static flag, shared by every context in the application domain,
 * switches the record write off after a service fault.
 */
using ace.Crm.Engine.Query;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;

namespace ace.Crm.Engine.Context
{
    internal abstract class ContextBase : ICrmContext, IDisposable
    {
        /// <summary>
        /// Static, so once one context's write fails with a service fault, every later context in
        /// the application domain skips its trace record; nothing here resets it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static bool _contextLogEntityNotFound;

        /// <summary>
        /// Taken in the constructor, so the reported duration covers the context's whole life up to
        /// Dispose.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime _startTime;
        /// <summary>
        /// Keys ignore case, so "Account" and "account" share one cached entry.
        /// </summary>
        private ConcurrentDictionary<string, Microsoft.Xrm.Sdk.Entity> _configEntities;
        /// <summary>
        /// Guards only the query-and-store step of the cache, so two threads that miss the same
        /// name do not both query it.
        /// </summary>
        private readonly object _syncObj;

        public abstract Microsoft.Xrm.Sdk.IOrganizationServiceFactory ServiceFactory { get; }
        public abstract Microsoft.Xrm.Sdk.IOrganizationService CrmService { get; }
        public abstract Microsoft.Xrm.Sdk.IOrganizationService SystemService { get; }
        public abstract ICrmTracingService Tracer { get; }
        protected abstract Microsoft.Xrm.Sdk.Entity CreateTraceEntity();
        protected abstract string GetContextName();

        static ContextBase()
        {
            _contextLogEntityNotFound = false;
        }

        public ContextBase()
        {
            _startTime = DateTime.UtcNow;
            _syncObj = new object();
            _configEntities = new ConcurrentDictionary<string, Microsoft.Xrm.Sdk.Entity>(StringComparer.OrdinalIgnoreCase);
        }

        protected virtual void OnDisposing()
        {
            if (Disposing != null)
            {
                Disposing(this, EventArgs.Empty);
            }
        }

        protected virtual void OnDisposed()
        {
            if (Disposed != null)
            {
                Disposed(this, EventArgs.Empty);
            }
        }

        public event EventHandler Disposing;
        public event EventHandler Disposed;

        /// <summary>
        /// The name comes from Query&lt;T&gt;; when that name is null or empty the call below
        /// throws ArgumentNullException, and otherwise the cached record is cast to T.
        /// </summary>
        public T GetConfigurationEntity<T>() where T : Microsoft.Xrm.Sdk.Entity, new()
        {
            return (T)GetConfigurationEntity(Query<T>.EntityLogicalName);
        }

        public Microsoft.Xrm.Sdk.Entity GetConfigurationEntity(string entityLogicalName)
        {
            if (string.IsNullOrEmpty(entityLogicalName))
            {
                throw new ArgumentNullException("entityLogicalName");
            }

            Microsoft.Xrm.Sdk.Entity configEntity = null;

            // The first lookup runs outside the lock while another thread may be writing the
            // dictionary under it, which the concurrent dictionary allows. Only the second lookup,
            // inside the lock, is serialized, so each entity is queried once.
            if (!_configEntities.TryGetValue(entityLogicalName, out configEntity))
            {
                lock (_syncObj)
                {
                    if (!_configEntities.TryGetValue(entityLogicalName, out configEntity))
                    {
                        // Reads go through the system-level service, not the user's, and take
                        // every column of the first record filtered by WhereState(0).
                        var query = new EntityQuery(SystemService, entityLogicalName);

                        configEntity = query
                            .SelectAll()
                            .WhereState(0)
                            .FirstOrDefault();

                        // Whatever the query returned is cached, null included, so a missing
                        // configuration record is not queried again for the life of this context.
                        _configEntities[entityLogicalName] = configEntity;
                    }
                }
            }

            return configEntity;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Dispose()
        {
            OnDisposing();

            // Measured before the record write, so the stored duration excludes the write itself.
            TimeSpan executionTime = DateTime.UtcNow.Subtract(_startTime);
            Tracer.TMI("Context Execution Time: {0:0.####}ms", executionTime.TotalMilliseconds);

            if (!_contextLogEntityNotFound)
            {
                // The subclass may return null, as the internal context does for its own log
                // entity, and then nothing is sent.
                var traceEntity = CreateTraceEntity();

                if (traceEntity != null)
                {
                    var typeName = GetContextName();

                    traceEntity.Attributes["ace_issystemcreated"] = true;
                    traceEntity.Attributes["ace_performanceexecutionstarttime"] = _startTime;
                    // Truncated to whole milliseconds: 12.9 ms is stored as 12.
                    traceEntity.Attributes["ace_performanceexecutionduration"] = (int)executionTime.TotalMilliseconds;
                    // The same context name fills both the name and the type name fields.
                    traceEntity.Attributes["ace_name"] = typeName;
                    traceEntity.Attributes["ace_typename"] = typeName;

                    try
                    {
                        // A failed create is read from the batch response's fault below; only
                        // exceptions from the Execute call itself reach the catch blocks.
                        var multipleRequest = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest
                        {
                            Settings = new Microsoft.Xrm.Sdk.ExecuteMultipleSettings
                            {
                                ContinueOnError = true,
                                ReturnResponses = true
                            },
                            Requests = new Microsoft.Xrm.Sdk.OrganizationRequestCollection()
                        };

                        multipleRequest.Requests.Add(new Microsoft.Xrm.Sdk.Messages.CreateRequest
                        {
                            Target = traceEntity
                        });

                        var response = (Microsoft.Xrm.Sdk.Messages.ExecuteMultipleResponse)CrmService.Execute(multipleRequest);

                        if (response != null && response.IsFaulted)
                        {
                            string message = "Unable to create ContextLog:\n";

                            // Only the first response is read, because the batch holds the single
                            // create request.
                            Microsoft.Xrm.Sdk.OrganizationServiceFault fault = response.Responses[0].Fault;
                            if (fault != null)
                            {
                                // For any other error code, each fault in the InnerFault chain
                                // adds a line, e.g. "Unable to create ContextLog:\n-123: Bad
                                // value\n"; for this one code the fault object itself is appended
                                // as text.
                                if (fault.ErrorCode != -2147217150)
                                {
                                    while (fault != null)
                                    {
                                        message += fault.ErrorCode + ": " + fault.Message + "\n";

                                        fault = fault.InnerFault;
                                    }
                                }
                                else
                                {
                                    message += fault;
                                }
                            }

                            Tracer.TMW(message);
                        }
                    }
                    catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> oex)
                    {
                        // Only a service fault turns the record write off for all later contexts;
                        // other exceptions are traced and the next context tries again.
                        _contextLogEntityNotFound = true;

                        Tracer.TMW("Unable to create ContextLog: {0} ({1})", oex.Message, (oex.Detail != null) ? oex.Detail.Message : "");
                        Tracer.TMX(oex);
                    }
                    catch (Exception ex)
                    {
                        Tracer.TMW("Unable to create ContextLog: {0}", ex.Message);
                        Tracer.TMX(ex);
                    }
                }
            }

            // Raised even when the record write failed, since every exception from the write is
            // caught above.
            OnDisposed();
        }
    }
}

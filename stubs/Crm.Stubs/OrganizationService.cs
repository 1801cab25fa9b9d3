// Stand-in for the Dynamics CRM organization web service (IOrganizationService): every call of one
// user runs against the in-memory CrmServer. Answers the messages ace.Crm.Engine and
// ace.DocumentList.Engine send; other messages go to the server's MessageHandlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.Stubs.Crm
{
    /// <summary>
    /// The organization service as one user calls it.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        private const int ObjectDoesNotExist = -2147220969;

        public OrganizationService(CrmServer server, Guid userId)
        {
            Server = server;
            UserId = userId;
        }

        public CrmServer Server { get; private set; }

        /// <summary>The user the calls run as.</summary>
        public Guid UserId { get; private set; }

        public Guid Create(Entity entity)
        {
            lock (Server.SyncRoot)
            {
                var id = entity.Id;
                object idValue;
                if (id == Guid.Empty && entity.Attributes.TryGetValue(entity.LogicalName + "id", out idValue) && idValue is Guid)
                {
                    id = (Guid)idValue;
                }
                if (id == Guid.Empty)
                {
                    id = Guid.NewGuid();
                }

                var table = Server.Table(entity.LogicalName);
                if (table.ContainsKey(id))
                {
                    throw CrmServer.Fault(-2147220937, "Cannot insert duplicate key.");
                }

                var record = Copy.Entity(entity);
                // The server keeps no empty values: an attribute set to null is simply not there.
                foreach (var empty in record.Attributes.Where(a => a.Value == null).Select(a => a.Key).ToList())
                {
                    record.Attributes.Remove(empty);
                }
                record.Id = id;
                record[entity.LogicalName + "id"] = id;
                var user = new EntityReference("systemuser", UserId);
                var now = DateTime.UtcNow;
                SetDefault(record, "statecode", new OptionSetValue(0));
                SetDefault(record, "statuscode", new OptionSetValue(1));
                SetDefault(record, "ownerid", user);
                SetDefault(record, "createdby", user);
                SetDefault(record, "modifiedby", user);
                SetDefault(record, "createdon", now);
                SetDefault(record, "modifiedon", now);
                table[id] = record;
                return id;
            }
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            lock (Server.SyncRoot)
            {
                var stored = Find(entityName, id);
                var result = new Entity(entityName) { Id = id };
                foreach (var attribute in stored.Attributes)
                {
                    if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == entityName + "id")
                    {
                        result[attribute.Key] = Copy.Value(attribute.Value);
                    }
                }
                return Server.Output(result);
            }
        }

        public void Update(Entity entity)
        {
            lock (Server.SyncRoot)
            {
                var id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid>(entity.LogicalName + "id");
                var record = Copy.Entity(Find(entity.LogicalName, id));
                foreach (var attribute in entity.Attributes)
                {
                    if (attribute.Value == null)
                    {
                        record.Attributes.Remove(attribute.Key);
                    }
                    else
                    {
                        record[attribute.Key] = Copy.Value(attribute.Value);
                    }
                }
                record["modifiedby"] = new EntityReference("systemuser", UserId);
                record["modifiedon"] = DateTime.UtcNow;
                // A new object is stored, so a transaction's snapshot keeps the old one.
                Server.Table(entity.LogicalName)[id] = record;
            }
        }

        public void Delete(string entityName, Guid id)
        {
            lock (Server.SyncRoot)
            {
                Find(entityName, id);
                Server.Table(entityName).Remove(id);
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            lock (Server.SyncRoot)
            {
                List<AggregateColumn> aggregates = null;
                var fetch = query as FetchExpression;
                var expression = fetch != null ? FetchXml.Parse(fetch.Query, out aggregates) : (QueryExpression)query;
                return new QueryEvaluator(Server, UserId).Evaluate(expression, aggregates);
            }
        }

        /// <summary>
        /// Associate always throws NotSupportedException in this stub, unlike the real organization
        /// service, which links the records through the named relationship.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not supported by the CRM stand-in");
        }

        /// <summary>
        /// Disassociate always throws NotSupportedException in this stub, unlike the real service,
        /// which removes the relationship between the records.
        /// </summary>
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not supported by the CRM stand-in");
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            lock (Server.SyncRoot)
            {
                Func<OrganizationRequest, IOrganizationService, OrganizationResponse> handler;
                if (Server.MessageHandlers.TryGetValue(request.RequestName, out handler))
                {
                    return Typed(request, handler(request, this));
                }

                switch (request.RequestName)
                {
                    case "Create":
                        return Response(new CreateResponse(), "id", Create((Entity)request["Target"]));
                    case "Retrieve":
                        var target = (EntityReference)request["Target"];
                        return Response(new RetrieveResponse(), "Entity", Retrieve(target.LogicalName, target.Id, (ColumnSet)request["ColumnSet"]));
                    case "Update":
                        Update((Entity)request["Target"]);
                        return new UpdateResponse();
                    case "Delete":
                        var deleted = (EntityReference)request["Target"];
                        Delete(deleted.LogicalName, deleted.Id);
                        return new DeleteResponse();
                    case "RetrieveMultiple":
                        return Response(new RetrieveMultipleResponse(), "EntityCollection", RetrieveMultiple((QueryBase)request["Query"]));
                    case "ExecuteMultiple":
                        return ExecuteMultiple((ExecuteMultipleRequest)request);
                    case "ExecuteTransaction":
                        return ExecuteTransaction((ExecuteTransactionRequest)request);
                    case "SetState":
                        var moniker = (EntityReference)request["EntityMoniker"];
                        Update(new Entity(moniker.LogicalName, moniker.Id) { ["statecode"] = request["State"], ["statuscode"] = request["Status"] });
                        return new SetStateResponse();
                    case "Assign":
                        var assigned = (EntityReference)request["Target"];
                        Update(new Entity(assigned.LogicalName, assigned.Id) { ["ownerid"] = request["Assignee"] });
                        return new AssignResponse();
                    case "ModifyAccess":
                        var record = (EntityReference)request["Target"];
                        var access = (PrincipalAccess)request["PrincipalAccess"];
                        Find(record.LogicalName, record.Id);
                        Server.Access[Tuple.Create(record.Id, access.Principal.Id)] = access.AccessMask;
                        return new ModifyAccessResponse();
                    case "RetrieveVersion":
                        return Response(new RetrieveVersionResponse(), "Version", Server.Version);
                    case "RetrieveEntity":
                        return Response(new RetrieveEntityResponse(), "EntityMetadata", Server.GetEntityMetadata((string)request["LogicalName"]));
                    case "RetrieveAttribute":
                        return Response(new RetrieveAttributeResponse(), "AttributeMetadata",
                            Server.GetAttributeMetadata((string)request["EntityLogicalName"], (string)request["LogicalName"]));
                    case "QueryExpressionToFetchXml":
                        return Response(new QueryExpressionToFetchXmlResponse(), "FetchXml", FetchXml.Write((QueryExpression)request["Query"]));
                    case "ExecuteQuickFind":
                        return Typed(request, QuickFind((string)request["SearchText"], (string[])request["EntityNames"]));
                    default:
                        // The real service handles many more messages than this switch. Here, a
                        // message that neither a registered handler nor a case above names always
                        // ends in a fault.
                        throw CrmServer.Fault(-2147220989, "The message " + request.RequestName + " is not handled by the CRM stand-in");
                }
            }
        }

        private ExecuteMultipleResponse ExecuteMultiple(ExecuteMultipleRequest request)
        {
            var items = new ExecuteMultipleResponseItemCollection();
            // The real service rejects an ExecuteMultiple batch of more than 1000 requests. This
            // stub runs a batch of any size.
            for (int i = 0; i < request.Requests.Count; i++)
            {
                var item = new ExecuteMultipleResponseItem { RequestIndex = i };
                try
                {
                    item.Response = Execute(request.Requests[i]);
                }
                catch (Exception ex)
                {
                    item.Fault = ToFault(ex);
                }
                if (item.Fault != null || request.Settings.ReturnResponses)
                {
                    items.Add(item);
                }
                if (item.Fault != null && !request.Settings.ContinueOnError)
                {
                    break;
                }
            }

            var response = new ExecuteMultipleResponse();
            response.Results["Responses"] = items;
            response.Results["IsFaulted"] = items.Any(i => i.Fault != null);
            return response;
        }

        /// <summary>Runs all requests or none: on a fault the records are put back as they were.</summary>
        private ExecuteTransactionResponse ExecuteTransaction(ExecuteTransactionRequest request)
        {
            var tables = Server.Tables.ToDictionary(t => t.Key, t => new Dictionary<Guid, Entity>(t.Value));
            var access = new Dictionary<Tuple<Guid, Guid>, AccessRights>(Server.Access);
            var responses = new OrganizationResponseCollection();
            for (int i = 0; i < request.Requests.Count; i++)
            {
                try
                {
                    responses.Add(Execute(request.Requests[i]));
                }
                catch (Exception ex)
                {
                    Server.Tables = tables;
                    Server.Access = access;
                    var inner = ToFault(ex);
                    var fault = new ExecuteTransactionFault { FaultedRequestIndex = i, ErrorCode = inner.ErrorCode, Message = inner.Message, InnerFault = inner };
                    throw new FaultException<OrganizationServiceFault>(fault, new FaultReason(inner.Message));
                }
            }

            var response = new ExecuteTransactionResponse();
            if (request.ReturnResponses == true)
            {
                response.Results["Responses"] = responses;
            }
            return response;
        }

        /// <summary>Quick find: active records of each entity with a text attribute that matches the search text.</summary>
        private OrganizationResponse QuickFind(string searchText, string[] entityNames)
        {
            var pattern = searchText.Replace('*', '%');
            if (!pattern.EndsWith("%", StringComparison.Ordinal))
            {
                pattern += "%";
            }

            var results = new QuickFindResultCollection();
            foreach (var entityName in entityNames)
            {
                var data = new EntityCollection { EntityName = entityName };
                // The real quick find searches only the find columns of the entity's quick find
                // view. This stub matches an active record when any of its text attributes
                // matches.
                foreach (var record in Server.Table(entityName).Values
                    .Where(e => e.GetAttributeValue<OptionSetValue>("statecode")?.Value == 0
                        && e.Attributes.Any(a => a.Value is string && QueryEvaluator.Like((string)a.Value, pattern))))
                {
                    data.Entities.Add(Server.Output(Copy.Entity(record)));
                }
                results.Add(new QuickFindResult(0, data));
            }

            var response = new OrganizationResponse { ResponseName = "ExecuteQuickFind" };
            response.Results["Result"] = results;
            return response;
        }

        /// <summary>Hands a plain response out as the response class the request's library declares for it.</summary>
        private OrganizationResponse Typed(OrganizationRequest request, OrganizationResponse response)
        {
            if (response == null || response.GetType() != typeof(OrganizationResponse))
            {
                return response;
            }
            var type = Server.FindProxyType(request.RequestName, true, request.GetType().Assembly);
            if (type == null)
            {
                return response;
            }
            var typed = (OrganizationResponse)Activator.CreateInstance(type);
            typed.ResponseName = request.RequestName;
            typed.Results = response.Results;
            return typed;
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity stored;
            if (!Server.Table(entityName).TryGetValue(id, out stored))
            {
                throw CrmServer.Fault(ObjectDoesNotExist, string.Format("{0} With Id = {1} Does Not Exist", entityName, id));
            }
            return stored;
        }

        private static T Response<T>(T response, string name, object value) where T : OrganizationResponse
        {
            response.Results[name] = value;
            return response;
        }

        private static void SetDefault(Entity record, string attribute, object value)
        {
            if (!record.Attributes.ContainsKey(attribute))
            {
                record[attribute] = value;
            }
        }

        private static OrganizationServiceFault ToFault(Exception ex)
        {
            var fault = ex as FaultException<OrganizationServiceFault>;
            return fault != null ? fault.Detail : new OrganizationServiceFault { ErrorCode = -2147220970, Message = ex.Message };
        }
    }
}

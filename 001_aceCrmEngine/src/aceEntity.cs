using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;


namespace ace.Crm.Engine
{
  [DataContract]
  public abstract class aceEntity : Entity
  {
    /// <summary>
    /// Holds only attributes reported through aceEntity_PropertyChanged, keyed by lower-case
    /// logical name; it is independent of Attributes.
    /// </summary>
    private Microsoft.Xrm.Sdk.AttributeCollection _changedAttributes;

    protected aceEntity()
      : base()
    {
      this._changedAttributes = new Microsoft.Xrm.Sdk.AttributeCollection();
    }

    protected aceEntity(string entityName)
      : base(entityName)
    {
      this._changedAttributes = new Microsoft.Xrm.Sdk.AttributeCollection();
    }

    /// <summary>
    /// Konvertiert eine Entity implizit in eine EntityReference
    /// </summary>
    public static implicit operator EntityReference(aceEntity entity)
    {
      // Throws NullReferenceException for a null entity, since no check precedes the call.
      return entity.ToEntityReference();
    }

    /// <summary>
    /// Bisherige Änderungs History löschen
    /// </summary>
    public void ResetChangeHistory()
    {
      _changedAttributes.Clear();
    }

    /// <summary>
    /// Exportiert nur die veränderten Attribute als neues Entity Objekt
    /// </summary>
    public Entity GetChangesEntity()
    {
      return GetChangesEntity<Entity>();
    }

    /// <summary>
    /// Exportiert nur die veränderten Attribute als neues Entity Objekt
    /// </summary>
    public EntityType GetChangesEntity<EntityType>() where EntityType : Entity
    {
      // Copies the entity first so Id and LogicalName carry over; then its attributes are replaced
      // by the change set only.
      EntityType entity = this.ToEntity<EntityType>();
      // ToEntity shares this entity's attribute collection: the copy gets a collection of its own.
      entity.Attributes = new Microsoft.Xrm.Sdk.AttributeCollection();
      entity.Attributes.AddRange(_changedAttributes);

      return entity;
    }

    /// <summary>
    /// Setzt State und Status
    /// </summary>
    public SetStateResponse SetState(aceDataContext dataContext, int stateCode, int statusCode)
    {
      if (dataContext == null)
        throw new ArgumentNullException("dataContext");

      // Delegates to the service overload so both paths build the same SetStateRequest from this
      // entity's LogicalName and Id.
      return SetState(dataContext.OrganizationService, stateCode, statusCode);
    }

    /// <summary>
    /// Setzt State und Status
    /// </summary>
    public SetStateResponse SetState(IOrganizationService service, int stateCode, int statusCode)
    {
      if (service == null)
        throw new ArgumentNullException("service");

      var setRequest = new SetStateRequest
      {
        EntityMoniker = new EntityReference(this.LogicalName, this.Id),
        State = new OptionSetValue(stateCode),
        Status = new OptionSetValue(statusCode)
      };

      return service.Execute(setRequest) as SetStateResponse;
    }

    /// <summary>
    /// Looks in this entity first, then in the given entity (typically an image), which may be
    /// null when there is none. A stored value of another type throws InvalidCastException.
    /// </summary>
    public AttrValueType GetAttrValue<AttrValueType>(aceEntity entity, string attrName)
    {
      AttrValueType rValue = default(AttrValueType);

      // Aktuelles Objekt
      if (this.Attributes.ContainsKey(attrName))
      {
        rValue = (AttrValueType)this.Attributes[attrName];
      }
      else if (entity != null && entity.Attributes.ContainsKey(attrName))
      {
        rValue = (AttrValueType)entity.Attributes[attrName];
      }

      return rValue;
    }

    public void Assign(aceDataContext dataCtx, EntityReference assignee)
    {
      AssignRequest request = new AssignRequest();
      request.Assignee = assignee;
      // Target takes this entity through the implicit EntityReference conversion.
      request.Target = this;

      dataCtx.Execute(request);
    }

    public void Share(aceDataContext dataCtx, PrincipalAccess principalAccess)
    {
      Microsoft.Crm.Sdk.Messages.ModifyAccessRequest request = new ModifyAccessRequest();
      request.Target = this;
      request.PrincipalAccess = principalAccess;

      dataCtx.Execute(request);
    }

    protected void aceEntity_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Property names are lower-cased to match CRM logical names, e.g. "Name" becomes "name"; the
      // attribute must already be in Attributes or the indexer throws.
      string attrName = e.PropertyName.ToLower();

      // Merken
      this._changedAttributes[attrName] = Attributes[attrName];
    }

  }
}

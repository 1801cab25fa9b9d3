using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Security;

namespace ace.Crm.Engine
{
  public static partial class MetadataHelper
  {
    /// <summary>
    /// Gets display name of the attribute (property name).
    /// </summary>
    /// <param name="entityName">Logical name of the entity containing the attribute.</param>
    /// <param name="propertyName">Logical name of the attribute.</param>
    /// <returns>Display name of the attribute.</returns>
    public static string GetAttributeDisplayName(IOrganizationService service, string entityName, string propertyName)
    {
      if (service == null)
        throw new ArgumentNullException("service");

      // Throws NullReferenceException when the attribute has no user-localized label.
      String result = String.Empty;

      RetrieveAttributeResponse attrResponse;
      AttributeMetadata attrMetadata;

      RetrieveAttributeRequest attrRequest = new RetrieveAttributeRequest
      {
        EntityLogicalName = entityName,
        LogicalName = propertyName,
        RetrieveAsIfPublished = true
      };

      // RetrieveAsIfPublished returns unpublished customizations too, so labels may differ from
      // what users see.
      attrResponse = (RetrieveAttributeResponse)service.Execute(attrRequest);
      attrMetadata = attrResponse.AttributeMetadata;
      result = attrMetadata.DisplayName.UserLocalizedLabel.Label;

      return result;
    }

    /// <summary>
    /// Gets display name of the entity (class name).
    /// </summary>
    /// <param name="entityName">Logical name of the entity.</param>
    /// <returns>Display name of the entity.</returns>
    public static string GetEntityDisplayName(IOrganizationService service, string entityName)
    {
      if (service == null)
        throw new ArgumentNullException("service");

      String result = String.Empty;

      RetrieveEntityResponse entResponse;
      EntityMetadata entMetadata;

      RetrieveEntityRequest entRequest = new RetrieveEntityRequest
      {
        LogicalName = entityName,
        RetrieveAsIfPublished = true
      };

      // Entity request follows the same rules as the attribute lookup, including unpublished
      // changes.
      entResponse = (RetrieveEntityResponse)service.Execute(entRequest);
      entMetadata = entResponse.EntityMetadata;
      result = entMetadata.DisplayName.UserLocalizedLabel.Label;

      return result;
    }

    /// <summary>
    /// Gets a dictionary containing the value and text of every option in an Optionset and/or Boolean Attribute
    /// </summary>
    public static Dictionary<int, string> GetAllOptions(string entName, string attributeName)
    {
      // Creates its own proxy with system credentials and disposes it after the call.
      using (OrganizationServiceProxy service = CRMOrganizationServiceFactory.Instance.CreateOrganizationServiceProxy(null))
      {
        return GetAllOptionsInternal(entName, attributeName, service);
      }
    }

    /// <summary>
    /// Gets a dictionary containing the value and text of every option in an Optionset and/or Boolean Attribute
    /// </summary>
    public static Dictionary<int, string> GetAllOptions(string entName, string attributeName, IOrganizationService adminService)
    {
      if (adminService == null)
        throw new ArgumentNullException("adminService");

      return GetAllOptionsInternal(entName, attributeName, adminService);
    }

    /// <summary>
    /// Gets the metadata for the entire attribute.
    /// </summary>
    public static AttributeMetadata GetAttributeMetadata(string entName, string attribute)
    {
      // The proxy is disposed when the using block ends, after the metadata is returned.
      using (OrganizationServiceProxy service = CRMOrganizationServiceFactory.Instance.CreateOrganizationServiceProxy(null))
      {
        return GetAttributeMetadataInternal(entName, attribute, service);
      }
    }

    /// <summary>
    /// Gets the metadata for the entire attribute.
    /// </summary>
    public static AttributeMetadata GetAttributeMetadata(string entName, string attribute, IOrganizationService adminService)
    {
      if (adminService == null)
        throw new ArgumentNullException("adminService");

      return GetAttributeMetadataInternal(entName, attribute, adminService);
    }

    /// <summary>
    /// Shared body for both GetAttributeMetadata overloads; callers guarantee adminService is not
    /// null.
    /// </summary>
    private static AttributeMetadata GetAttributeMetadataInternal(string entName, string attribute, IOrganizationService adminService)
    {
      RetrieveAttributeRequest retRequest = new RetrieveAttributeRequest
      {
        EntityLogicalName = entName,
        LogicalName = attribute,
        RetrieveAsIfPublished = true //Retrieve the latest committed version
      };

      //Execute the request
      RetrieveAttributeResponse retResponse = (RetrieveAttributeResponse)adminService.Execute(retRequest);

      return retResponse.AttributeMetadata;
    }

    /// <summary>
    /// Shared body for both GetAllOptions overloads: option value to user-localized label of a
    /// picklist (or state/status) attribute, or 0/1 to the labels of a boolean attribute. Other
    /// attribute types give an empty dictionary.
    /// </summary>
    private static Dictionary<int, string> GetAllOptionsInternal(string entName, string attributeName, IOrganizationService adminService)
    {
      var result = new Dictionary<int, string>();
      AttributeMetadata attrMetadata = GetAttributeMetadataInternal(entName, attributeName, adminService);

      if (attrMetadata is EnumAttributeMetadata enumMetadata && enumMetadata.OptionSet != null)
      {
        foreach (OptionMetadata option in enumMetadata.OptionSet.Options)
        {
          if (option.Value.HasValue)
            result[option.Value.Value] = option.Label.UserLocalizedLabel.Label;
        }
      }
      else if (attrMetadata is BooleanAttributeMetadata boolMetadata && boolMetadata.OptionSet != null)
      {
        result[0] = boolMetadata.OptionSet.FalseOption.Label.UserLocalizedLabel.Label;
        result[1] = boolMetadata.OptionSet.TrueOption.Label.UserLocalizedLabel.Label;
      }

      return result;
    }

    /// <summary>
    /// Gets the metadata for the entity.
    /// </summary>
    public static EntityMetadata GetEntityMetadata(string entName)
    {
      // Opens a fresh proxy for each call, so repeated lookups are not cached.
      using (OrganizationServiceProxy service = CRMOrganizationServiceFactory.Instance.CreateOrganizationServiceProxy(null))
      {
        return GetEntityMetadataInternal(entName, service);
      }
    }

    /// <summary>
    /// Gets the metadata for the entity.
    /// </summary>
    public static EntityMetadata GetEntityMetadata(string entName, IOrganizationService adminService)
    {
      if (adminService == null)
        throw new ArgumentNullException("adminService");

      return GetEntityMetadataInternal(entName, adminService);
    }

    /// <summary>
    /// Shared body for both GetEntityMetadata overloads; the request carries no EntityFilters, so
    /// only the default entity details come back.
    /// </summary>
    private static EntityMetadata GetEntityMetadataInternal(string entName, IOrganizationService adminService)
    {
      RetrieveEntityRequest retRequest = new RetrieveEntityRequest
      {
        LogicalName = entName,
        RetrieveAsIfPublished = true //Retrieve the latest committed version
      };

      //Execute the request
      RetrieveEntityResponse retResponse = (RetrieveEntityResponse)adminService.Execute(retRequest);

      return retResponse.EntityMetadata;
    }
  }
}

/*
 * Copies the fields of an ace_documentcontrolconfig record into read-only properties once, in the
 * constructor, so later changes to the entity do not show through.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine.Models
{
    /// <summary>
    /// The document control configuration of an entity (an ace_documentcontrolconfig record): how
    /// the folders of a record are found and loaded.
    /// </summary>
    public class ControlConfiguration : ILoadFolderConfiguration
    {
        public ControlConfiguration(Entity configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            EntityLogicalName = configuration.GetAttributeValue<string>(ace_documentcontrolconfig.AttrNames.ace_entitylogicalname);
            FolderLookupLogicalName = configuration.GetAttributeValue<string>(ace_documentcontrolconfig.AttrNames.ace_folderlookuplogicalname);
            FolderPath = configuration.GetAttributeValue<string>(ace_documentcontrolconfig.AttrNames.ace_folderpath);
            // Inverted: a missing or false ace_loadfirstsubfoldersonly reads as false, so by
            // default the full structure is loaded.
            LoadFullFolderStructure = !configuration.GetAttributeValue<bool>(ace_documentcontrolconfig.AttrNames.ace_loadfirstsubfoldersonly);
            // Only the id of the parent lookup is kept; it is null when the lookup is empty.
            ParentConfigurationId = configuration.GetAttributeValue<EntityReference>(ace_documentcontrolconfig.AttrNames.ace_parentcontrolconfigid)?.Id;
            ParentEntityLookupLogicalName = configuration.GetAttributeValue<string>(ace_documentcontrolconfig.AttrNames.ace_parententitylookuplogicalname);
            ReferencedEntityLogicalName = configuration.GetAttributeValue<string>(ace_documentcontrolconfig.AttrNames.ace_referencedentitylogicalname);
            RootFolderIdAttributeLogicalName = configuration.GetAttributeValue<string>(ace_documentcontrolconfig.AttrNames.ace_rootfolderidattributelogicalname);
            // The option set's number, or null when the field is unset.
            ShowFoldersFrom = configuration.GetAttributeValue<OptionSetValue>(ace_documentcontrolconfig.AttrNames.ace_showfoldersfrom)?.Value;
        }

        public string EntityLogicalName { get; private set; }
        public string FolderLookupLogicalName { get; private set; }
        public string FolderPath { get; private set; }
        public bool LoadFullFolderStructure { get; private set; }
        public Guid? ParentConfigurationId { get; private set; }
        public string ParentEntityLookupLogicalName { get; private set; }
        public string ReferencedEntityLogicalName { get; private set; }
        public string RootFolderIdAttributeLogicalName { get; private set; }
        public int? ShowFoldersFrom { get; private set; }
    }
}

/*
 * Describes plugin step registrations through a repeatable class attribute and three enums. The
 * constructor requires a name and a message name and defaults to a synchronous step of rank 1,
 * deployed server only. It takes an id only if the id parses as a Guid. GetDescription returns the
 * set description or builds one from stage, primary entity and message.
 */
using System;

namespace ace.Crm.Engine
{
    /// <summary>
    /// Values rise by ten in pipeline order, from before validation to after the main operation.
    /// </summary>
    public enum PluginStepStage
    {
        PreValidation = 10,
        PreOperation = 20,
        MainOperation = 30,
        PostOperation = 40
    }
    public enum PluginDeployment
    {
        ServerOnly,
        OfflineOnly,
        Both
    }

    /// <summary>
    /// Synchronous is zero, so it is also this enum's default value.
    /// </summary>
    public enum PluginMode
    {
        Asynchronous = 1,
        Synchronous = 0
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginStepAttribute : Attribute
    {
        public Guid? Id { get; private set; }
        public string Name { get; private set; }
        public string MessageName { get; private set; }
        public PluginStepStage Stage { get; private set; }
        public PluginMode Mode { get; private set; }
        public int Rank { get; private set; }
        public string Description { get; set; }
        public string PrimaryEntity { get; private set; }
        public string SecondaryEntity { get; set; }
        public PluginDeployment Deployment { get; set; }
        public string ImpersonatingUserDomainName { get; set; }
        public string[] FilteringAttributes { get; set; }

        public PluginStepAttribute(string id, string name, string messageName, PluginStepStage stage, string primaryEntityName = null, PluginMode mode = PluginMode.Synchronous, int rank = 1)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (string.IsNullOrEmpty(messageName))
                throw new ArgumentNullException("messageName");
            Name = name;
            MessageName = messageName;
            Stage = stage;
            PrimaryEntity = primaryEntityName;
            Mode = mode;
            Rank = rank;
            Deployment = PluginDeployment.ServerOnly;
            Guid pluginStepId;
            if (Guid.TryParse(id, out pluginStepId))
            {
                Id = pluginStepId;
            }
        }


        public string GetDescription()
        {
            if (!string.IsNullOrEmpty(Description))
                return Description;
            // With stage PostOperation, primary entity account and message Update this yields
            // "PostOperation of account Update"; a null primary entity leaves an empty slot
            // between two spaces.
            return string.Format("{0} of {1} {2}", Stage, PrimaryEntity, MessageName);
        }
    }
}

using System;

namespace ace.Crm.Engine
{
    /// <summary>
    /// The attribute should be set on interface which inherits IPlugin and the interface should be used in CrmManagedSolution for 
    /// registration of CustomActions.
    /// 
    /// e.g.: 
    /// [CustomAction("3b7a97bd-c1e4-48d8-bec7-d392f3d21e81", "kl_PerformTestCustomAction", "Performs a Test", BoundEntity = "incident")]
    /// public interface IPerformTestCustomAction : IPlugin
    /// {
    /// }
    /// 
    /// for CustomWorkflowActivities use the CrmSchema.CustomWorkflowActivity wordflow constant for the CustomActionAttribute-attribute 
    /// BoundEntity, FriendlyName and Description values are ignored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public class CustomActionAttribute : Attribute
    {
        /// <summary>
        /// Null when the id string does not parse as a Guid; the id is optional rather than
        /// validated.
        /// </summary>
        public Guid? Id { get; private set; }
        public string ProcessName { get; private set; }
        public string UniqueName { get; private set; }
        public string BoundEntity { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public bool EnableRollback { get; set; }

        /// <summary>
        /// uniqueName and processName must be non-empty; rollback is enabled unless the property is
        /// set to false afterwards.
        /// </summary>
        public CustomActionAttribute(string id, string uniqueName, string processName)
        {
            if (string.IsNullOrEmpty(uniqueName))
                throw new ArgumentNullException("uniqueName");
            if (string.IsNullOrEmpty(processName))
                throw new ArgumentNullException("processName");
            UniqueName = uniqueName;
            ProcessName = processName;
            Guid actionId;
            if (Guid.TryParse(id, out actionId))
            {
                Id = actionId;
            }
            EnableRollback = true;
        }
    }
}

// Stand-in for System.Activities.WorkflowInvoker and Hosting.WorkflowInstanceExtensionManager of the
// .NET Framework (Mono has none): the host's call of an activity with the extensions it provides,
// run synchronously on the calling thread as the real WorkflowInvoker does.
using System.Activities.Hosting;
using System.Collections.Generic;

namespace System.Activities
{
    /// <summary>
    /// Runs an activity synchronously.
    /// </summary>
    public sealed class WorkflowInvoker
    {
        private readonly Activity _workflow;

        public WorkflowInvoker(Activity workflow)
        {
            if (workflow == null)
            {
                throw new ArgumentNullException("workflow");
            }

            _workflow = workflow;
            Extensions = new WorkflowInstanceExtensionManager();
        }

        /// <summary>Gets the extensions the activity can reach through GetExtension.</summary>
        public WorkflowInstanceExtensionManager Extensions { get; private set; }

        /// <summary>Runs the activity; its exceptions reach the caller unchanged.</summary>
        public IDictionary<string, object> Invoke()
        {
            _workflow.InternalExecute(Extensions);
            return new Dictionary<string, object>();
        }

        public static IDictionary<string, object> Invoke(Activity workflow)
        {
            return new WorkflowInvoker(workflow).Invoke();
        }
    }
}

namespace System.Activities.Hosting
{
    /// <summary>
    /// The extensions a host hands to the activities it runs.
    /// </summary>
    public class WorkflowInstanceExtensionManager
    {
        private readonly List<object> _extensions = new List<object>();

        public virtual void Add(object singletonExtension)
        {
            if (singletonExtension == null)
            {
                throw new ArgumentNullException("singletonExtension");
            }

            _extensions.Add(singletonExtension);
        }

        internal T Find<T>() where T : class
        {
            foreach (var extension in _extensions)
            {
                if (extension is T)
                {
                    return (T)extension;
                }
            }

            return null;
        }
    }
}

// Stand-in for the activity model of the .NET Framework's System.Activities (Windows Workflow
// Foundation; Mono has none). Holds only what ace.Crm.Engine's custom activities use at run time:
// CodeActivity.Execute and ActivityContext.GetExtension<T>.
using System.Activities.Hosting;

namespace System.Activities
{
    /// <summary>
    /// Base class of every activity.
    /// </summary>
    public abstract class Activity
    {
        protected Activity()
        {
        }

        /// <summary>Gets or sets the name shown for the activity.</summary>
        public string DisplayName { get; set; }

        /// <summary>Runs the activity once in the given context (what the workflow runtime does).</summary>
        internal abstract void InternalExecute(WorkflowInstanceExtensionManager extensions);
    }

    /// <summary>
    /// An activity whose work is written as code in Execute.
    /// </summary>
    public abstract class CodeActivity : Activity
    {
        protected CodeActivity()
        {
        }

        /// <summary>Called by the workflow runtime to do the activity's work.</summary>
        protected abstract void Execute(CodeActivityContext context);

        internal override void InternalExecute(WorkflowInstanceExtensionManager extensions)
        {
            Execute(new CodeActivityContext(extensions));
        }
    }

    /// <summary>
    /// The environment of an executing activity: gives access to the host's extensions.
    /// </summary>
    public class ActivityContext
    {
        private readonly WorkflowInstanceExtensionManager _extensions;

        internal ActivityContext(WorkflowInstanceExtensionManager extensions)
        {
            _extensions = extensions;
        }

        /// <summary>Returns the first extension the host added that is a T, or null.</summary>
        public T GetExtension<T>() where T : class
        {
            return _extensions.Find<T>();
        }
    }

    /// <summary>
    /// The execution context of a CodeActivity.
    /// </summary>
    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(WorkflowInstanceExtensionManager extensions)
            : base(extensions)
        {
        }
    }
}

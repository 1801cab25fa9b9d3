/*
 * Treats a workflow context as a custom action and turns its input parameters into a typed
 * OrganizationRequest.
 */
using System.Activities;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Workflow;

using ace.Crm.Engine.Config;
using ace.Crm.Engine.Tracing;

namespace ace.Crm.Engine.Context
{
    internal class CustomActionContext : WorkflowContext, IActionContext
    {
        #region Class Members

        private OrganizationRequest _request;

        #endregion

        #region Constructors

        public CustomActionContext(CodeActivityContext executionContext, string name)
            : base(executionContext, name)
        { }
        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Copies every input parameter into the request under the same key.
        /// </summary>
        private TRequest CreateRequest<TRequest>() where TRequest : OrganizationRequest, new()
        {
            var request = new TRequest();
            foreach (var param in CrmExecutionContext.InputParameters)
            {
                request[param.Key] = param.Value;
            }
            return request;
        }
        #endregion

        #region IActionContext Members

        /// <summary>
        /// The first call fixes the request. Later calls return that same object cast to TRequest,
        /// so edits made to it persist and its type must match the first call's.
        /// </summary>
        public TRequest GetRequest<TRequest>() where TRequest : OrganizationRequest, new()
        {
            // request could be made only once
            if (_request == null)
            {
                _request = CreateRequest<TRequest>();
            }
            return (TRequest)_request;
        }
        #endregion
    }
}

namespace ace.DocumentList.Engine.Repositories
{
    using System;
    using ace.DocumentList.Engine.Helper;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;

    /// <summary>
    /// Base of the repositories: holds the organization service the queries run under.
    /// </summary>
    internal abstract class BaseRepository
    {
        protected BaseRepository(IOrganizationService crmService)
        {
            if (crmService == null)
            {
                throw new ArgumentNullException(nameof(crmService));
            }

            this.CrmService = crmService;
        }

        protected IOrganizationService CrmService { get; private set; }

        /// <summary>
        /// Runs the requests in one batch that continues after a failed request.
        /// </summary>
        protected ExecuteMultipleResponse ExecuteMultiple(params OrganizationRequest[] requests)
        {
            return this.CrmService.ExecuteMultiple(requests);
        }

        protected ExecuteMultipleResponse ExecuteMultiple(bool continueOnError, params OrganizationRequest[] requests)
        {
            return this.CrmService.ExecuteMultipleInternal(continueOnError, requests);
        }
    }
}

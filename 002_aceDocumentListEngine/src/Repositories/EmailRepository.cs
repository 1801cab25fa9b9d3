/*
 * Creates email activities through the organization service. CreateEmail builds an email with an
 * optional subject, regarding record and sending user. CreateReceivedEmail turns each address
 * string into an activity party through GetActivityparty and creates the email as incoming. It
 * then issues a separate SetState request, so each received email takes two server calls.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using ace.DocumentList.Engine.Helper;

namespace ace.DocumentList.Engine.Repositories
{
    internal sealed class EmailRepository : BaseRepository, IEmailRepository
    {
        public EmailRepository(IOrganizationService crmService) : base(crmService)
        {
        }

        /// <summary>
        /// A null subject or regarding record leaves those attributes unset, and a null or empty
        /// fromUserId adds no from party. The id returned by Create is passed back.
        /// </summary>
        public Guid CreateEmail(
            Guid? fromUserId,
            string subject,
            EntityReference regardingObject)
        {
            var emailId = Guid.Empty;

            var email = new Entity("email");
            if (regardingObject != null)
            {
                email["regardingobjectid"] = regardingObject;
            }

            if (subject != null)
            {
                email["subject"] = subject;
            }

            if (fromUserId != null && !Guid.Empty.Equals(fromUserId.Value))
            {
                var fromActivityParty = new Entity("activityparty");
                fromActivityParty["participationtypemask"] = new OptionSetValue((int)activityparty.activitypartyEnums.activityparty_participationtypemask.Sender);
                fromActivityParty["partyid"] = new EntityReference("systemuser", fromUserId.Value);
                // The from field takes an array of activityparty entities; here it holds one
                // system user marked as sender.
                email["from"] = new[] { fromActivityParty };
            }

            emailId = CrmService.Create(email);
            return emailId;
        }

        /// <summary>
        /// from is always resolved, while to and cc are skipped when null. Entries in attributes
        /// are copied last, so a key such as from or directioncode replaces the value set above.
        /// </summary>
        public Guid CreateReceivedEmail(string from, string[] to, string[] cc, AttributeCollection attributes = null)
        {
            var emailId = Guid.Empty;

            var email = new Entity("email");
            email["from"] = new[] { GetActivityparty(@from, activityparty.activitypartyEnums.activityparty_participationtypemask.Sender) };
            if (to != null)
            {
                email["to"] = to.Select(tos => GetActivityparty(tos, activityparty.activitypartyEnums.activityparty_participationtypemask.ToRecipient)).ToArray();
            }

            if (cc != null)
            {
                email["cc"] = cc.Select(ccs => GetActivityparty(ccs, activityparty.activitypartyEnums.activityparty_participationtypemask.CCRecipient)).ToArray();
            }

            // A directioncode of false marks the email as incoming.
            email["directioncode"] = false;

            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    email[attribute.Key] = attribute.Value;
                }
            }

            // SetState on received emails
            const int ORGANIZER_PROPERTIES_EMAIL_STATECODE_COMPLETED = 1;
            const int ORGANIZER_PROPERTIES_EMAIL_STATUSCODE_RECEIVED = 4;
            // Create and SetState are separate requests. If SetState throws, the created email
            // stays in its initial state and its id is not returned to the caller.
            emailId = CrmService.Create(email);
            var setStateRequest = new SetStateRequest
            {
                // EntityMoniker, identifies the entity whose state needs to be changed.
                EntityMoniker = new EntityReference("email", emailId),

                // Completed
                State = new OptionSetValue(ORGANIZER_PROPERTIES_EMAIL_STATECODE_COMPLETED),

                // Received
                Status = new OptionSetValue(ORGANIZER_PROPERTIES_EMAIL_STATUSCODE_RECEIVED)
            };
            this.CrmService.Execute(setStateRequest);

            return emailId;
        }

        /// <summary>
        /// Resolves an address in this order: an enabled system user by internalemailaddress, then
        /// an active contact, then an active account, both by emailaddress1. TopCount 2 is enough
        /// to tell a single match from several, and only exactly one match sets partyid.
        /// </summary>
        private Entity GetActivityparty(string email, activityparty.activitypartyEnums.activityparty_participationtypemask typemask)
        {
            var processedEmail = new Entity("activityparty");

            var queryEmail = new QueryExpression("systemuser");
            queryEmail.Criteria.AddCondition("internalemailaddress", ConditionOperator.Equal, email);
            queryEmail.Criteria.AddCondition("isdisabled", ConditionOperator.Equal, false);
            queryEmail.TopCount = 2;
            var foundItems = queryEmail.Execute(this.CrmService);

            if (foundItems.Entities.Count == 1)
            {
                processedEmail["partyid"] = new EntityReference("systemuser", (Guid)foundItems.Entities.First()["systemuserid"]);
                processedEmail["participationtypemask"] = new OptionSetValue((int)typemask);
                return processedEmail;
            }

            // Two matching users skip the contact and account searches and go straight to the
            // fallback. In the same way, two matching contacts skip the account search.
            if (foundItems.Entities.Count == 0)
            {
                queryEmail = new QueryExpression("contact");
                queryEmail.Criteria.AddCondition("emailaddress1", ConditionOperator.Equal, email);
                queryEmail.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)contact.contactEnums.contact_statecode.Active);
                queryEmail.TopCount = 2;
                var foundContacts = queryEmail.Execute(this.CrmService);
                if (foundContacts.Entities.Count == 1)
                {
                    processedEmail["partyid"] = new EntityReference("contact", (Guid)foundContacts.Entities.First()["contactid"]);
                    processedEmail["participationtypemask"] = new OptionSetValue((int)typemask);
                    return processedEmail;
                }

                if (foundContacts.Entities.Count == 0)
                {
                    queryEmail = new QueryExpression("account");
                    queryEmail.Criteria.AddCondition("emailaddress1", ConditionOperator.Equal, email);
                    queryEmail.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)account.accountEnums.account_statecode.Active);
                    queryEmail.TopCount = 2;
                    var foundAccounts = queryEmail.Execute(this.CrmService);
                    if (foundAccounts.Entities.Count == 1)
                    {
                        processedEmail["partyid"] = new EntityReference("account", (Guid)foundAccounts.Entities.First()["accountid"]);
                        processedEmail["participationtypemask"] = new OptionSetValue((int)typemask);
                        return processedEmail;
                    }
                }
            }

            // Unresolved or ambiguous addresses keep only the raw address in addressused, with no
            // partyid.
            processedEmail["addressused"] = email;
            processedEmail["participationtypemask"] = new OptionSetValue((int)typemask);

            return processedEmail;
        }
    }
}

using Microsoft.Xrm.Sdk;
using System;

namespace ace.DocumentList.Engine.Repositories
{
    /// <summary>
    /// The two methods differ in direction: CreateEmail sets the sender from a user,
    /// CreateReceivedEmail from a plain address string.
    /// </summary>
    public interface IEmailRepository
    {
        /// <summary>
        /// Creates an email.
        /// </summary>
        /// <param name="fromUserId"><see cref="Guid"/> of the user from which the email should be created. If null, the user will be read from the Request Context.</param>
        /// <param name="subject">The subject of the email</param>
        /// <param name="regardingObject">The <see cref="EntityReference"/> of the object, to which the email should be attached/regarding to.</param>
        /// <returns><see cref="Guid"/> of the new email</returns>
        Guid CreateEmail(Guid? fromUserId, string subject, EntityReference regardingObject);

        /// <summary>
        /// Creates an incoming email in status draft(!)
        /// </summary>
        /// <param name="from">The sender of the email</param>
        /// <param name="to">The recipients of the email</param>
        /// <param name="cc">The CC recipients of the email</param>
        /// <param name="attributes">Additional attributes to set</param>
        Guid CreateReceivedEmail(string from, string[] to, string[] cc, AttributeCollection attributes = null);
    }
}

/*
 * Exposes the current user both as an entity reference and as an entity.
 */
using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine.Repositories
{
    public interface IUserRepository
    {
        EntityReference CurrentUserId { get; }
        Entity CurrentUser { get; }
    }
}

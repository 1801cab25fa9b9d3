/*
 * Gives the email entity's logical name and the names of its regarding, sender and subject
 * attributes as string constants.
 */
namespace ace.DocumentList.Engine.EntityExtensions
{
    internal static class EmailHelper
    {
        public sealed class AttrNames
        {
            public const string Regardingobjectid = "regardingobjectid";
            public const string From = "from";
            public const string Subject = "subject";
        }

        public const string EntityLogicalName = "email";
    }
}

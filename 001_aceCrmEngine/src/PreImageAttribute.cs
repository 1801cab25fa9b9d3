/*
 * Repeatable pre-image attribute taking an id and an optional step name; name and entity alias are
 * both fixed to preImage.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PreImageAttribute : ImageAttribute
    {
        public PreImageAttribute(string id, string stepName = null)
            : base(ImageType.PreImage, id, stepName, "preImage", "preImage")
        {
        }
    }
}

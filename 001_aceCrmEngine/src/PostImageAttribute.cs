/*
 * Repeatable post-image attribute taking an id and an optional step name; its name and entity
 * alias are both fixed to postImage.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PostImageAttribute : ImageAttribute
    {
        public PostImageAttribute(string id, string stepName = null)
            : base(ImageType.PostImage, id, stepName, "postImage", "postImage")
        {
        }
    }
}

/*
 * Defines the shared base for pre- and post-image attributes and the two enums they use. The
 * protected constructor fixes image type, step name and an optional id. Attribute list, name,
 * entity alias and merge mode stay settable after construction.
 */
using System;

namespace ace.Crm.Engine
{
    public enum ImageMerge
    {
        None,
        Parent,
        Child
    }

    public enum ImageType
    {
        PreImage,
        PostImage
    }

    public abstract class ImageAttribute : Attribute
    {
        #region Private Fields

        private string[] _attributes;
        private ImageType _imageType;
        private string _stepName;
        private Guid? _id;

        #endregion

        #region Public Properties

        public Guid? Id
        {
            get { return _id; }
        }

        public ImageType ImageType
        {
            get { return _imageType; }
        }

        public string StepName
        {
            get { return _stepName; }
        }

        public string[] Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }

        public string Name { get; set; }

        public string EntityAlias { get; set; }

        public ImageMerge Merge { get; set; }

        #endregion

        protected ImageAttribute(ImageType imageType, string id, string stepName, string name, string entityAlias)
        {
            _imageType = imageType;
            Guid imageId;
            // An id that fails to parse, null included, leaves Id null rather than throwing.
            if (Guid.TryParse(id, out imageId))
                _id = imageId;
            _stepName = stepName;
            Name = name;
            EntityAlias = entityAlias;
        }
    }
}

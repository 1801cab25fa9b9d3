/*
 * Attribute holding a required Guid parsed from a string: null or empty input throws
 * ArgumentNullException, and any other unparsable text throws ArgumentException.
 */
using System;

namespace ace.Crm.Engine
{
    public sealed class IdAttribute : Attribute
    {
        #region Private Fields

        private Guid _id;

        #endregion

        #region Public Properties

        public Guid Id
        {
            get { return _id; }
        }

        #endregion

        #region Construction

        public IdAttribute(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            // TryParse writes straight into the backing field, so a constructed instance always
            // carries a parsed id.
            if (!Guid.TryParse(id, out _id))
                throw new ArgumentException("id is not a valid Guid", "id");
        }

        #endregion
    }
}

namespace ace.DocumentList.Engine
{
    using Microsoft.Xrm.Sdk;
    using ace.DocumentList.Engine.Resources;
    using System;

    /// <summary>
    /// an exception thrown if it's tried to lock a document which is already locked
    /// </summary>
    [Serializable]
    public class DocumentLockedException : Exception
    {
        public DocumentLockedException()
            : base(Strings.ErrorOneFileLocked)
        {}

        public DocumentLockedException(string message)
            : base(message)
        {}

        /// <summary>
        /// The message is built from the lock record, so a null entity gives a null message and a
        /// wrong entity type throws ArgumentException here.
        /// </summary>
        public DocumentLockedException(Entity lockInfoEntity)
            : base(LockInfo.GetLockInfoText(lockInfoEntity))
        {}
    }
}

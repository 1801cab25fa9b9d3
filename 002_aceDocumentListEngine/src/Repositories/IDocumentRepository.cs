/*
 * Reads document entities by id, through a caller-built query, by one or several folders, or by
 * exact or similar names in a folder, taking the attribute names to load as params.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace ace.DocumentList.Engine.Repositories
{
    public interface IDocumentRepository
    {
        Entity GetById(Guid id, params string[] attributes);
        IEnumerable<Entity> Iterate(Action<QueryExpression> filterCreator, params string[] attributes);
        IEnumerable<Entity> IterateByFolderId(Guid folderId, bool? stateEnum, params string[] attributes);
        IEnumerable<Entity> IterateByFolderIds(IEnumerable<Guid> folderIds, params string[] attributes);
        IEnumerable<Entity> IterateByNames(Guid folderId, IEnumerable<string> names, params string[] attributes);
        IEnumerable<Entity> IterateBySimilarNames(Guid folderId, IEnumerable<string> names, params string[] attributes);
        /// <summary>
        /// Here the params hold names to match, not attributes, so no extra attributes can be
        /// requested.
        /// </summary>
        IEnumerable<Entity> IterateByNames(Guid folderId, params string[] names);
    }
}

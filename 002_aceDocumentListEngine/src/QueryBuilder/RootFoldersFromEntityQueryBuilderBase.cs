/*
 * Abstract base for root-folder query builders that read folders through a related entity. It adds
 * three settable properties that derived builders can use; none are validated here.
 */
using ace.DocumentList.Engine.Helper;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ace.DocumentList.Engine.QueryBuilder {
	public abstract class RootFoldersFromEntityQueryBuilderBase : RootFoldersQueryBuilderBase {
		public RootFoldersFromEntityQueryBuilderBase(MetadataCache metadataCache)
			: base(metadataCache) { }

		[ExcludeFromCodeCoverage]
		public String FolderPath { get; set; }

		[ExcludeFromCodeCoverage]
		public Boolean HasParentFolder { get; set; }

		[ExcludeFromCodeCoverage]
		public String LookupLogicalName { get; set; }
	}
}

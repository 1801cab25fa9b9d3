namespace ace.DocumentList
{
    /// <summary>
    /// Class which holds the version information of this assembly.
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// Represents the version of this assembly.
        /// </summary>
        public const string STR_ASSEMBLYINFO = "2.11.1.0";

        /// <summary>
        /// Represents the copyright of this assembly
        /// </summary>
        public const string STR_COPYRIGHT = "Copyright Northwind © " + "2021";

        /// <summary>
        /// Represents the product of this assembly.
        /// </summary>
        public const string STR_PRODUCT = "Northwind DocumentControl";

        /// <summary>
        /// Represents the comapny of this assembly.
        /// </summary>
        public const string STR_COMPANY = "Northwind Systems GmbH";
    }
}

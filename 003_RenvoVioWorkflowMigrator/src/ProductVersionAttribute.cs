using System;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// A component that indicates the product name and version
    /// </summary>
    public class ProductVersionAttribute : Attribute
    {
        /// <summary>
        /// Creates ProductVersionAttribute
        /// </summary>
        /// <param name="productName">Name of the product on which the migration is applied</param>
        /// <param name="productVersion">Version of the product on which the migration is applied</param>
        public ProductVersionAttribute(string productName, string productVersion)
        {
            // Neither value is validated; both are copied unchanged into MigrationInfo by
            // GetMigrations.
            ProductName = productName;
            ProductVersion = productVersion;
        }

        /// <summary>
        /// Gets the name of the product on which the migration is applied
        /// </summary>
        public string ProductName { get; }
        /// <summary>
        /// Gets the version of the product on which the migration is applied
        /// </summary>
        public string ProductVersion { get; }
    }
}

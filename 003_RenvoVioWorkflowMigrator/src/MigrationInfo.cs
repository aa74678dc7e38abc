using System;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// Contains information of migration  
    /// </summary>
    public class MigrationInfo
    {
        /// <summary>
        /// Creates MigrationInfo
        /// </summary>
        /// <param name="name">Name of migration</param>
        /// <param name="migrationVersion">Version of migration</param>
        /// <param name="sqlScript">SQL script of migration</param>
        /// <param name="productName">Name of the product on which the migration is applied</param>
        /// <param name="productVersion">Version of the product on which the migration is applied</param>
        /// <exception cref="ArgumentNullException"></exception>
        public MigrationInfo(string name, long migrationVersion, string sqlScript, string productName = null, string productVersion = null)
        {
            // Whitespace-only names are rejected along with null and empty ones.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // Callers that pass an empty string when no embedded script is found will fail here,
            // so GetMigrations throws for any migration whose script resource is absent.
            if (string.IsNullOrWhiteSpace(sqlScript))
                throw new ArgumentNullException(nameof(sqlScript));

            Name = name;
            MigrationVersion = migrationVersion;
            SqlScript = sqlScript;
            // Product name and version stay null when the migration has no
            // ProductVersionAttribute.
            ProductName = productName;
            ProductVersion = productVersion;
        }

        /// <summary>
        /// Gets the name of migration
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the version of migration
        /// </summary>
        public long MigrationVersion { get; }

        /// <summary>
        /// Gets the name of the product on which the migration is applied
        /// </summary>
        public string? ProductName { get;  }

        /// <summary>
        /// Gets the version of the product on which the migration is applied
        /// </summary>
        public string? ProductVersion { get;  }

        /// <summary>
        /// Gets the SQL script of migration
        /// </summary>
        public string SqlScript { get; }
    }
}

using FluentMigrator.Runner.VersionTableInfo;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// FluentMigrator's version table kept in the provider's schema, so each schema records its own
    /// applied migrations. The engine migration reads the schema of its tables from here.
    /// Upper-case names: the Oracle generator quotes them, and unquoted SQL then finds them.
    /// </summary>
    public class OracleVersionTableMetaData : IVersionTableMetaData
    {
        public OracleVersionTableMetaData(string schemaName)
        {
            SchemaName = string.IsNullOrEmpty(schemaName) ? null : schemaName.ToUpperInvariant();
        }

        public bool OwnsSchema => false;
        public string SchemaName { get; }
        public string TableName => "VERSIONINFO";
        public string ColumnName => "VERSION";
        public string DescriptionColumnName => "DESCRIPTION";
        public string UniqueIndexName => "UC_VERSION";
        public string AppliedOnColumnName => "APPLIEDON";
        public bool CreateWithPrimaryKey => false;
    }
}

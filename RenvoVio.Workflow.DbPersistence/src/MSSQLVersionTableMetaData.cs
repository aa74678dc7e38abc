using FluentMigrator.Runner.VersionTableInfo;

namespace RenvoVio.Workflow.DbPersistence
{
    /// <summary>
    /// FluentMigrator's version table ("VersionInfo") kept in the provider's schema, so each schema
    /// records its own applied migrations. The engine migration reads the schema of its tables from here.
    /// </summary>
    public class MSSQLVersionTableMetaData : IVersionTableMetaData
    {
        public MSSQLVersionTableMetaData(string schemaName)
        {
            SchemaName = schemaName;
        }

        public bool OwnsSchema => false;
        public string SchemaName { get; }
        public string TableName => "VersionInfo";
        public string ColumnName => "Version";
        public string DescriptionColumnName => "Description";
        public string UniqueIndexName => "UC_Version";
        public string AppliedOnColumnName => "AppliedOn";
        public bool CreateWithPrimaryKey => false;
    }
}

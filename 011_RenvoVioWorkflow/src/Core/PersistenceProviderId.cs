/*
 * Fixed ids for database persistence providers; nameof makes each value its own member name, so
 * Mssql is "Mssql".
 */
namespace RenvoVio.Workflow.Core
{
    public static class PersistenceProviderId
    {
        public const string Mongo = nameof(Mongo);
        public const string Mssql = nameof(Mssql);
        public const string Mysql = nameof(Mysql);
        public const string Oracle = nameof(Oracle);
        public const string Postgres = nameof(Postgres);
        public const string Sqlite = nameof(Sqlite);
    }
}

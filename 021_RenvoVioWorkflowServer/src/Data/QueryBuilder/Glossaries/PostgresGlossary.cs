/*
 * Postgres override: column names are wrapped in double quotes, which keeps their case, and paging
 * uses LIMIT and OFFSET.
 */
namespace RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries
{
    internal class PostgresGlossary : Glossary
    {
        public override string Column(string column)
        {
            return @"""" + column + @"""";
        }

        public override string Skip(int value) => $"OFFSET {value}";
        public override string Take(int value) => $"LIMIT {value}";
    }
}

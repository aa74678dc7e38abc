/*
 * MySQL override that pages with LIMIT and a bare OFFSET instead of the OFFSET ROWS / FETCH NEXT
 * form.
 */
namespace RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries
{
    internal class MysqlGlossary : Glossary
    {
        public override string Skip(int value) => $"OFFSET {value}";
        public override string Take(int value) => $"LIMIT {value}";
    }
}

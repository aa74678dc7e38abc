/*
 * Oracle override: column names are upper-cased, parameters take a colon prefix, and neither an
 * ordering placeholder nor a trailing semicolon is emitted.
 */
namespace RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries
{
    internal class OracleGlossary : Glossary
    {
        public override string Column(string column)
        {
            // The invariant culture keeps the result independent of the current culture.
            return column.ToUpperInvariant();
        }

        public override string Parameter(string parameter)
        {
            return ":" + parameter;
        }
        
        public override string EmptyOrder()
        {
            return string.Empty;
        }
        
        public override string End()
        {
            return "";
        }
    }
}

/*
 * Holds a named query value whose placeholder text depends on the dialect: GetName passes the bare
 * name through the glossary, so "age" becomes "@age" with the base glossary and ":age" with
 * Oracle.
 */
using RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder
{
    internal class Parameter
    {
        private Parameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public static Parameter Create(string name, object value)
        {
            return new Parameter(name, value);
        }

        public string Name { get; }
        public object Value { get; }

        public string GetName(Glossary glossary)
        {
            return glossary.Parameter(Name);
        }
    }
}

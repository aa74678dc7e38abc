/*
 * Supplies the SQL fragments that vary by database dialect: column quoting, parameter prefix,
 * paging clauses, an ordering placeholder and the statement terminator. The base class emits SQL
 * Server syntax, which MssqlGlossary inherits unchanged, and Create picks the subclass for a
 * Dialect.
 */
using System;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries
{
    internal class Glossary
    {
        public virtual string Column(string column)
        {
            return column;
        }

        public virtual string Parameter(string parameter)
        {
            return "@" + parameter;
        }

        public virtual string Skip(int value)
        {
            return $"OFFSET {value} ROWS";
        }

        public virtual string Take(int value)
        {
            return $"FETCH NEXT {value} ROWS ONLY";
        }
        
        /// <summary>
        /// SQL Server requires ORDER BY for OFFSET/FETCH paging, so this placeholder satisfies it
        /// without imposing a real order.
        /// </summary>
        public virtual string EmptyOrder()
        {
            return "ORDER BY(SELECT NULL)";
        }

        public virtual string End()
        {
            return ";";
        }

        /// <summary>
        /// Any Dialect value outside the four listed throws ArgumentOutOfRangeException.
        /// </summary>
        public static Glossary Create(Dialect dialect)
        {
            return dialect switch
            {
                Dialect.Mssql => new MssqlGlossary(),
                Dialect.Postgres => new PostgresGlossary(),
                Dialect.Mysql => new MysqlGlossary(),
                Dialect.Oracle => new OracleGlossary(),
                _ => throw new ArgumentOutOfRangeException(nameof(dialect), dialect, "Unknown dialect")
            };
        }
    }

    internal class MssqlGlossary : Glossary
    {
    }
}

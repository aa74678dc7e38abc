using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder
{
    /// <summary>
    /// Builds SQL text in fixed clause order; unset clauses stay empty strings and end up as blank
    /// lines.
    /// </summary>
    internal class QueryBuilder<TColumn>
        where TColumn : Enum
    {
        private readonly Dialect _dialect;
        private readonly Glossary _glossary;
        /// <summary>
        /// Shared with every ClauseBuilder made through Clause, so parameters added while building
        /// WHERE accumulate here.
        /// </summary>
        private readonly List<Parameter> _parameters;
        
        /// <summary>
        /// Creates a <see cref="QueryBuilder{TColumn}"/> with selected <see cref="Dialect"/>.<br />
        /// Supports MSSQL, Postgres, MySQL, and Oracle SQL dialects.
        /// </summary>
        public static QueryBuilder<TColumn> WithDialect(Dialect dialect) => new QueryBuilder<TColumn>(dialect);

        private string _select = string.Empty;
        private string _from = string.Empty;
        private string _where = string.Empty;
        private string _orderBy = string.Empty;
        private string _skip = string.Empty;
        private string _take = string.Empty;

        /// <summary>
        /// Query parameters<br />
        /// Returns a new copy of Parameters List
        /// </summary>
        public IReadOnlyList<Parameter> Parameters => new List<Parameter>(_parameters);

        /// <summary>
        /// Appends SELECT clause to the final query.<br />
        /// Defaults to select all ('*')
        /// </summary>
        public QueryBuilder<TColumn> Select(string select = "*")
        {
            // The select text goes in as given, with no column quoting.
            _select = $"SELECT {@select}";

            return this;
        }

        /// <summary>
        /// Appends SELECT COUNT(*) clause to the final query.
        /// </summary>
        public QueryBuilder<TColumn> Count()
        {
            _select = "SELECT COUNT(*)";

            return this;
        }

        /// <summary>
        /// Appends FROM clause to the final query.
        /// </summary>
        public QueryBuilder<TColumn> From(string table)
        {
            _from = $"FROM {table}";

            return this;
        }

        /// <summary>
        /// Appends WHERE clause to the final query.<br />
        /// A lambda expression is expected to describe the clause rules:
        /// <code>
        /// builder.Where(clause => clause
        ///    .And(new IdEquals(1))
        ///    .Or(new Like("Given", "John")
        ///    .Or(new ComparisonToParameter(ComparisonOperator.Greater, nameof(SomeDatabaseColumnEnum.SomeColumn), @"someAge")));
        /// </code>
        /// </summary>
        public QueryBuilder<TColumn> Where(Func<ClauseBuilder<TColumn>, ClauseBuilder<TColumn>> build)
        {
            // An empty result leaves any earlier WHERE in place instead of clearing it.
            var clauseBuilder = build(Clause);

            if (string.IsNullOrEmpty(clauseBuilder.ToString()))
                return this;

            _where = $"WHERE {clauseBuilder}";

            return this;
        }

        /// <summary>
        /// Appends ORDER BY clause to the final query.<br />
        /// Does nothing when sorts list is null or empty.
        /// </summary>
        public QueryBuilder<TColumn> OrderBy(List<Sort<TColumn>> sorts)
        {
            if (sorts == null || sorts.Count == 0)
                return this;

            // Columns pass through the glossary, so they are quoted in Postgres and upper-cased in
            // Oracle.
            var query = string.Join(", ", sorts.Select(s => $"{_glossary.Column(s.Column.ToString())} {s.Direction.ToString().ToUpperInvariant()}"));

            _orderBy = $"ORDER BY {@query}";

            return this;
        }

        /// <summary>
        /// Appends OFFSET clause to the final query.<br />
        /// Nothing is appended when value is null or not a positive integer.<br />
        /// <br />
        /// Added ORDER_BY(SELECT NULL) clause for MS SQL when no order clause is specified.
        /// </summary>
        public QueryBuilder<TColumn> Skip(int? skip)
        {
            // Zero or negative offsets add nothing, so no OFFSET clause appears.
            if (skip == null || skip <= 0)
                return this;
            
            _skip = _glossary.Skip((int) skip);
            
            // MSSQL-style OFFSET needs an ORDER BY, so a placeholder order is added; Oracle's
            // placeholder is empty.
            if(string.IsNullOrEmpty(_orderBy))
                _orderBy = _glossary.EmptyOrder();

            // MySQL allows OFFSET only after LIMIT, so a limit of int.MaxValue stands in for "no
            // limit".
            if (_dialect == Dialect.Mysql && string.IsNullOrEmpty(_take))
                _take = _glossary.Take(int.MaxValue);

            return this;
        }

        /// <summary>
        /// Appends FETCH NEXT clause to the final query.<br />
        /// Nothing is appended when value is null or not a positive integer.<br />
        /// <br />
        /// Added ORDER_BY(SELECT NULL) clause for MS SQL when not orders clause is specified.
        /// </summary>
        public QueryBuilder<TColumn> Take(int? take)
        {
            if (take == null || take <= 0)
                return this;
            
            _take = _glossary.Take((int) take);
            
            if(string.IsNullOrEmpty(_orderBy))
                _orderBy = _glossary.EmptyOrder();

            // FETCH NEXT needs a preceding OFFSET, so OFFSET 0 is supplied; for MySQL and Postgres
            // this gives a harmless "OFFSET 0".
            if (string.IsNullOrEmpty(_skip))
                _skip = _glossary.Skip(0);

            return this;
        }
        
        public override string ToString()
        {
            var rawQuery = new StringBuilder()
                .AppendLine(_select)
                .AppendLine(_from)
                .AppendLine(_where)
                .AppendLine(_orderBy);
            
            // MySQL wants LIMIT before OFFSET; the other dialects put OFFSET before FETCH.
            if(_dialect == Dialect.Mysql)
                rawQuery.AppendLine(_take).Append(_skip);
            else
                rawQuery.AppendLine(_skip).Append(_take);

            // Oracle ends with no terminator, since its End returns an empty string.
            return rawQuery.Append(_glossary.End()).ToString();
        }
        
        private QueryBuilder(Dialect dialect)
        {
            _dialect = dialect;
            _glossary = Glossary.Create(dialect);
            _parameters = new List<Parameter>();
        }

        /// <summary>
        /// Uses the current <see cref="Parameters"/> list for parameter generation.
        /// </summary>
        private ClauseBuilder<TColumn> Clause => ClauseBuilder<TColumn>.Create(_dialect, _parameters);
    }
}

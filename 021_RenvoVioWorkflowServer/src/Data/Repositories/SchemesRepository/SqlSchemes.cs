/*
 * Serves the admin panel's scheme list, update and delete for SQL databases. ListAsync builds a
 * page query and a count query in the context's dialect and hands both to the SqlSchemeProvider
 * for that context, which runs them. Update and delete are forwarded as they are. Each call
 * obtains its provider afresh from SqlSchemeProvider.Create.
 */
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;
using RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository.SqlProviders;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository
{
    /// <summary>
    /// Builds the list queries in the database's dialect; the database's SqlSchemeProvider runs them.
    /// </summary>
    internal class SqlSchemes : Schemes
    {
        public SqlSchemes(DataContext context) : base(context)
        {
        }

        public override Task<Result<ListResult>> ListAsync(ListRequest request)
        {
            var provider = SqlSchemeProvider.Create(Context);

            // Sorts, skip and take come straight from the request. Only this query is paged, so
            // the count query sees every match.
            var query = QueryBuilder<Column>.WithDialect(Dialect)
                .Select()
                .From(provider.Table)
                .Where(clause => Filter(clause, request))
                .OrderBy(request.Sorts)
                .Skip(request.Skip)
                .Take(request.Take);

            // The same filter without paging counts all matches.
            var countQuery = QueryBuilder<Column>.WithDialect(Dialect)
                .Count()
                .From(provider.Table)
                .Where(clause => Filter(clause, request));

            return provider.ListAsync(query, countQuery);
        }

        public override Task<Result> UpdateAsync(WorkflowScheme scheme)
        {
            return SqlSchemeProvider.Create(Context).UpdateAsync(scheme);
        }

        public override Task<Result> DeleteAsync(CodeRequest request)
        {
            // Only the scheme code is passed; the provider identifies the scheme by it.
            return SqlSchemeProvider.Create(Context).DeleteAsync(request.SchemeCode);
        }

        /// <summary>
        /// Both queries use this one filter, so Count always agrees with the rows the list could
        /// return. The tag conditions are grouped so their OR stays inside the AND. For example,
        /// code x and tags a, b give Code LIKE x AND DefaultForm LIKE … AND (Tags LIKE a OR Tags
        /// LIKE b).
        /// </summary>
        private static ClauseBuilder<Column> Filter(ClauseBuilder<Column> clause, ListRequest request)
        {
            return clause.And(
                c => c.Like(Column.Code, request.Code),
                c => c.Like(Column.DefaultForm, request.DefaultForm),
                c => c.Group(g => g.Or(request.Tags, (tag, b) => b.Like(Column.Tags, tag))));
        }
    }
}

/*
 * Describes a query over the fields of an enum type: optional free-text search, filter and sort
 * arrays, and skip/take counts.
 */
namespace RenvoVio.Workflow.Api.Models;

internal class Query<TField>
    where TField : Enum
{
    public Query(string? search = default, Filter<TField>[]? filters = default, Sort<TField>[]? sorts = default, long skip = 0, long take = 0)
    {
        Search = search;
        // Null filters or sorts become empty arrays, so callers can iterate without null checks.
        // Search alone stays nullable.
        Filters = filters ?? Array.Empty<Filter<TField>>();
        Sorts = sorts ?? Array.Empty<Sort<TField>>();
        Skip = skip;
        Take = take;
    }

    public string? Search { get; }
    public Filter<TField>[] Filters { get; }
    public Sort<TField>[] Sorts { get; }
    public long Skip { get; }
    public long Take { get; }
}

/*
 * Turns a client-side query model (a search text, a tree of typed filters, sort orders, and skip
 * and take) into DataEngine select and delete constructors over an entity collection. Paging and
 * counting both build on SelectByQuerySelect, so a page and its total count are filtered the same
 * way. Deletes reuse the same filter translation. CreateFilter walks the filter tree recursively:
 * And, Or and Not nodes recurse into their children, and every other node becomes a
 * field-versus-value condition whose value is parsed by the caller's ValueConverter. An optional
 * base filter lets callers add a condition that the client-supplied filters sit alongside.
 */
namespace RenvoVio.Workflow.Api.Sql.Operations
{
  using RenvoVio.DataEngine;
  using RenvoVio.DataEngine.Queries;
  using RenvoVio.DataEngine.Queries.Filters;
  using RenvoVio.Workflow.Api.Models;

  using System.Linq.Expressions;

  using FilterType = RenvoVio.Workflow.Api.Models.FilterType;

  internal static class Extensions
  {
    /// <summary>
    /// Builds the filtered and sorted select, then applies Skip before Take, so a query with Skip
    /// 20 and Take 10 returns rows 21 to 30 of the sorted result.
    /// </summary>
    public static Task<List<TEntity>> GetByQueryAsync<TEntity, TField>(this ICollection<TEntity> dataSet, Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, Expression<Predicate<TEntity>>? baseFilter = null) where TEntity : class where TField : Enum
    {
      // Skip and Take go through their string form, so any value outside the int range fails to
      // parse and throws here; for example, a Skip of 3000000000 is rejected, while negative
      // values parse and pass through.
      if (!int.TryParse(query.Skip.ToString(), out var skip) || !int.TryParse(query.Take.ToString(), out var take))
      {
        throw new ArgumentOutOfRangeException(nameof(query), "Skip and Take must be integer less than or equal to 2,147,483,647");
      }

      return dataSet.SelectByQuerySelect(query, searchFields, valueConverter, baseFilter)
                    .Skip(skip)
                    .Take(take)
                    .GetAsync();
    }

    /// <summary>
    /// Uses the same select as GetByQueryAsync but without paging, so the count is the total number
    /// of matches, not the size of one page.
    /// </summary>
    public static Task<int> CountByQueryAsync<TEntity, TField>(this ICollection<TEntity> dataSet, Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, Expression<Predicate<TEntity>>? baseFilter = null) where TEntity : class where TField : Enum
    {
      return dataSet.SelectByQuerySelect(query, searchFields, valueConverter, baseFilter).CountAsync();
    }

    /// <summary>
    /// Returns the constructor unexecuted, so callers can still add paging or run a count on it.
    /// </summary>
    public static SelectConstructor<TEntity> SelectByQuerySelect<TEntity, TField>(this ICollection<TEntity> dataSet, Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, Expression<Predicate<TEntity>>? baseFilter = null) where TEntity : class where TField : Enum
    {
      var select = dataSet.Select();

      // Search runs only when both a search text and at least one search field exist. With fields
      // [Name, Code] and search "ab", the result is (Name LIKE full "ab") OR (Code LIKE full
      // "ab"), chained left to right.
      if (!string.IsNullOrEmpty(query.Search) && searchFields.Length != 0)
      {
        IFilter search = new LikeFilter(
          new PropertyFilter(searchFields[0].ToString()),
          new LikePatternFilter(new ConstantFilter(query.Search), LikePatternType.Full));
        foreach (var field in searchFields.Skip(1))
        {
          search = new OrFilter(search, new LikeFilter(
            new PropertyFilter(field.ToString()),
            new LikePatternFilter(new ConstantFilter(query.Search), LikePatternType.Full)));
        }

        select.Where(search);
      }

      // Each top-level filter gets its own Where call instead of being combined into one filter
      // here.
      foreach (var filter in query.Filters)
      {
        select.Where(CreateFilter(filter, valueConverter));
      }

      foreach (var sort in query.Sorts)
      {
        select.OrderBy(sort.Field.ToString(), sort.Direction == Models.Direction.Desc ? DataEngine.Queries.Direction.Descending : DataEngine.Queries.Direction.Ascending);
      }

      // The base filter is added after the client filters and sorts, as its own Where call.
      if (baseFilter != null)
      {
        select.Where(baseFilter);
      }

      return select;
    }

    public static Task<int> DeleteByFiltersAsync<TEntity, TField>(this ICollection<TEntity> dataSet, Filter<TField>[] filters, ValueConverter<TField> valueConverter, Expression<Predicate<TEntity>>? baseFilter = null) where TEntity : class where TField : Enum
    {
      var queryConstructor = dataSet.Delete();
      // A null filters array is treated as empty, so only the base filter, if one is given, goes
      // into the delete.
      foreach (var filter in filters ?? [])
      {
        queryConstructor.Where(CreateFilter(filter, valueConverter));
      }

      if (baseFilter != null)
      {
        queryConstructor.Where(baseFilter);
      }

      return queryConstructor.ExecuteAsync();
    }

    /// <summary>
    /// Dispatches on the node type. And and Or share one builder, Not wraps its single child, and
    /// every other type, including In, is treated as a leaf comparison.
    /// </summary>
    private static IFilter CreateFilter<TField>(Filter<TField> filter, ValueConverter<TField> valueConverter) where TField : Enum
    {
      return filter.Type switch
      {
        FilterType.And       => CreateAggregateFilter(filter, valueConverter),
        FilterType.Or        => CreateAggregateFilter(filter, valueConverter),
        FilterType.Not       => CreateNotFilter(filter, valueConverter),
        _                    => CreateValueFilter(filter, valueConverter)
      };
    }

    /// <summary>
    /// Folds the children from the left, so And over [a, b, c] becomes And(And(a, b), c). A single
    /// child is returned as it is, without any wrapper.
    /// </summary>
    private static IFilter CreateAggregateFilter<TField>(Filter<TField> filter, ValueConverter<TField> valueConverter) where TField : Enum
    {
      if (filter.Filters == null || filter.Filters.Length == 0)
      {
        throw new ArgumentException($"{filter.Type} filter must have at least one child filter", nameof(filter));
      }

      var f = CreateFilter(filter.Filters[0], valueConverter);
      foreach (var childFilter in filter.Filters.Skip(1))
      {
        f = filter.Type switch
        {
          FilterType.And => new AndFilter(f, CreateFilter(childFilter, valueConverter)),
          FilterType.Or  => new OrFilter(f, CreateFilter(childFilter, valueConverter)),
          _              => throw new ArgumentOutOfRangeException(nameof(filter.Type), filter.Type, $"Unsupported filter type: {filter.Type}")
        };
      }

      return f;
    }

    private static IFilter CreateNotFilter<TField>(Filter<TField> filter, ValueConverter<TField> valueConverter) where TField : Enum
    {
      // Not takes exactly one child. Zero children, more than one child, or a null list all throw.
      if (filter.Filters == null || filter.Filters.Length != 1)
      {
        throw new ArgumentException("Not filter must have exactly one child filter", nameof(filter));
      }

      return new NotFilter(CreateFilter(filter.Filters[0], valueConverter));
    }

    private static IFilter CreateValueFilter<TField>(Filter<TField> filter,
                                                     ValueConverter<TField> valueConverter) where TField : Enum
    {
      // Leaf filters name a column through the enum's ToString. Without a field there is no column
      // to compare, so this throws.
      if (filter.Field == null)
      {
        throw new ArgumentException($"{filter.Type} filter must have a field specified", nameof(filter));
      }

      if (filter.Type == FilterType.In)
      {
        var filterValue = filter.Value is string ? null : filter.Value as System.Collections.IEnumerable;
        // Each element is round-tripped through JSON so the converter always gets the same kind of
        // value it gets for a single filter value; a string or non-enumerable value becomes a
        // one-element list.
        object[] values = filterValue != null ? [.. filterValue.Cast<object>().Select(v => valueConverter.Parse(filter.Field, Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(v))))] : [valueConverter.Parse(filter.Field, filter.Value)];
        // The values are passed as an ArrayFilter, so the field is compared against the whole
        // parsed list at once.
        return new InFilter(new PropertyFilter(filter.Field.ToString()), new ArrayFilter(values));
      }

      // A null parsed value turns Equal into IS NULL and NotEqual into IS NOT NULL, since
      // comparing with null would never match.
      var value = valueConverter.Parse(filter.Field, filter.Value);
      // Greater, Less and the LIKE-based types pass the parsed value even when it is null.
      // Contains, StartsWith and EndsWith differ only in their pattern type: Full, Prefix or
      // Suffix. Any type not listed here throws.
      return filter.Type switch
      {
        FilterType.Equal                => value is not null ? new EqualFilter(new PropertyFilter(filter.Field.ToString()), new ConstantFilter(value)) : new IsNullFilter(new PropertyFilter(filter.Field.ToString())),
        FilterType.NotEqual             => value is not null ? new NotEqualFilter(new PropertyFilter(filter.Field.ToString()), new ConstantFilter(value)) : new IsNotNullFilter(new PropertyFilter(filter.Field.ToString())),
        FilterType.Greater              => new GreaterFilter(new PropertyFilter(filter.Field.ToString()), new ConstantFilter(value)),
        FilterType.GreaterEqual         => new GreaterEqualFilter(new PropertyFilter(filter.Field.ToString()), new ConstantFilter(value)),
        FilterType.Less                 => new LessFilter(new PropertyFilter(filter.Field.ToString()), new ConstantFilter(value)),
        FilterType.LessEqual            => new LessEqualFilter(new PropertyFilter(filter.Field.ToString()), new ConstantFilter(value)),
        FilterType.Contains             => new LikeFilter(new PropertyFilter(filter.Field.ToString()), new LikePatternFilter(new ConstantFilter(value), LikePatternType.Full)),
        FilterType.StartsWith           => new LikeFilter(new PropertyFilter(filter.Field.ToString()), new LikePatternFilter(new ConstantFilter(value), LikePatternType.Prefix)),
        FilterType.EndsWith             => new LikeFilter(new PropertyFilter(filter.Field.ToString()), new LikePatternFilter(new ConstantFilter(value), LikePatternType.Suffix)),
        _ => throw new ArgumentOutOfRangeException(nameof(filter.Type), filter.Type, $"Unsupported filter type: {filter.Type}")
      };
    }
  }
}

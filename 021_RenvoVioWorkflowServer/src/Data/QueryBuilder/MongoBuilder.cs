using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder
{
    /// <summary>
    /// Null-tolerant helpers over the driver's builders: null parts are dropped, and a call with
    /// nothing left returns null rather than an empty definition, so results can be nested and
    /// passed along freely.
    /// </summary>
    internal static class MongoBuilder
    {
        /// <summary>
        /// Object-level extension method for SortDefinitionBuilder.Combine().<br />
        /// Null-check shortcut for null filter sequences.
        /// </summary>
        public static SortDefinition<T> Combine<T>(
            this SortDefinitionBuilder<T> sort,
            params SortDefinition<T>[] sorts)
        {
            // The null-conditional only covers a null array; null entries inside it are filtered
            // by the Where.
            var definitions = sorts
                ?.Where(f => f != null)
                .Cast<SortDefinition<T>>()
                .ToList();

            // No usable sort yields null, so callers must accept a null sort definition.
            if (definitions == null || !definitions.Any())
                return null;

            return sort.Combine(definitions);
        }

        /// <summary>
        /// Object-level extension method for FilterDefinitionBuilder.And().<br />
        /// Null-check shortcut for null filter sequences.
        /// </summary>
        public static FilterDefinition<T> And<T>(
            this FilterDefinitionBuilder<T> filter,
            params FilterDefinition<T>[] filters)
        {
            // Null filters come from the Like and Eq helpers when their value is empty, and are
            // skipped here.
            var definitions = filters
                ?.Where(f => f != null)
                .Cast<FilterDefinition<T>>()
                .ToList();

            // Returning null rather than an empty And lets an outer And or Or drop this group as
            // well.
            if (definitions == null || !definitions.Any())
                return null;

            return filter.And(definitions);
        }

        /// <summary>
        /// Object-level extension method for FilterDefinitionBuilder.Or().<br />
        /// Null-check shortcut for null filter sequences.
        /// </summary>
        public static FilterDefinition<T> Or<T>(
            this FilterDefinitionBuilder<T> filter,
            params FilterDefinition<T>[] filters)
        {
            var definitions = filters
                ?.Where(f => f != null)
                .Cast<FilterDefinition<T>>()
                .ToList();

            // All-null input yields null, not a filter that matches nothing.
            if (definitions == null || !definitions.Any())
                return null;

            return filter.Or(definitions);
        }

        /// <summary>
        /// Object-level extension method for FilterDefinitionBuilder.Regex().<br />
        /// Escapes a string and makes it a bson regular expression for LIKE dialog in queries.
        /// </summary>
        /// <remarks>
        /// There is no MongoDB analog for LIKE '[abc]%' concept, therefore we will use standard Linq.<br/>
        /// See mongo .NET driver tutorial: http://mongodb.github.io/mongo-csharp-driver/2.0/linq/querying/<br/>
        /// See LikePattern restrictions.
        /// </remarks>
        public static FilterDefinition<T> Like<T, TColumn>(
            this FilterDefinitionBuilder<T> filter,
            TColumn column,
            string value,
            LikePattern pattern = LikePattern.Anywhere)
            where TColumn : Enum
        {
            // An empty search value adds no condition instead of a pattern that matches every
            // document.
            if (string.IsNullOrEmpty(value))
                return null;

            // Regex.Escape makes the value match literally, so "a.b" matches only "a.b" and not
            // "axb".
            var regexPattern = pattern switch
            {
                LikePattern.Start => $"/^{Regex.Escape(value)}/",
                LikePattern.End => $"/{Regex.Escape(value)}$/",
                LikePattern.Anywhere => $"/{Regex.Escape(value)}/",
                _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, null)
            };

            // The field name is the enum member name exactly as declared.
            return filter.Regex(column.ToString()!, regexPattern);
        }

        /// <summary>
        /// Object-level extension method for FilterDefinitionBuilder.Eq().<br />
        /// Null-check shortcut for null or empty string. Condition is always true.
        /// </summary>
        public static FilterDefinition<T> Eq<T, TColumn>(
            this FilterDefinitionBuilder<T> filter,
            TColumn column,
            string value)
            where TColumn : Enum
        {
            // An empty value returns null, so the And and Or helpers above drop the condition.
            if (string.IsNullOrEmpty(value))
                return null;

            return filter.Eq(column.ToString(), value);
        }
    }
}

/*
 * Keeps a set of protected global parameter types and enforces it in two ways. The
 * TryValidateTypeAccess overloads turn a protected type into a BadRequest error. The Restrict
 * overloads append a negated In filter on the Type field to the caller's filters. The constructor
 * builds the set and the filter once, and later calls only read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Api.Models;
using Filter = RenvoVio.Workflow.Api.Models.Filter<RenvoVio.Workflow.Api.Models.GlobalParameterField>;
using Query = RenvoVio.Workflow.Api.Models.Query<RenvoVio.Workflow.Api.Models.GlobalParameterField>;

namespace RenvoVio.Workflow.Api.Operations
{
    internal sealed class GlobalParameterAccessPolicy
    {
        /// <summary>
        /// Uses ordinal comparison, so matching is case-sensitive: with "Secret" protected,
        /// "secret" passes.
        /// </summary>
        private readonly HashSet<string> _protectedTypeSet;
        private readonly Filter[] _restrictionFilters;

        public GlobalParameterAccessPolicy(IEnumerable<string> protectedTypes)
        {
            // Blank entries are dropped and duplicates removed, so ["A", " ", "A"] yields ["A"].
            var normalizedTypes = protectedTypes
                .Where(type => !string.IsNullOrWhiteSpace(type))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            _protectedTypeSet = new HashSet<string>(normalizedTypes, StringComparer.Ordinal);
            _restrictionFilters = normalizedTypes.Length == 0
                ? Array.Empty<Filter>()
                : [CreateRestrictionFilter(normalizedTypes)];
        }

        public bool IsProtected(string type)
        {
            // Null or whitespace returns false before Contains is reached, so an absent type never
            // counts as protected.
            return !string.IsNullOrWhiteSpace(type) && _protectedTypeSet.Contains(type);
        }

        public bool TryValidateTypeAccess(string type, out Error error)
        {
            if (IsProtected(type))
            {
                error = Error.BadRequest($"Global parameter type '{type}' is protected and cannot be accessed through generic Global Parameters API.");
                return false;
            }

            error = null;
            return true;
        }

        public bool TryValidateTypeAccess(IEnumerable<string> types, out Error error)
        {
            foreach (var type in types)
            {
                // Stops at the first protected type and returns the inner error; an empty sequence
                // succeeds.
                if (!TryValidateTypeAccess(type, out error))
                {
                    return false;
                }
            }

            error = null;
            return true;
        }

        public Query Restrict(Query query)
        {
            // Only the filters change; search, sorts, skip and take are carried into the new
            // query.
            return new Query(query.Search, Restrict(query.Filters), query.Sorts, query.Skip, query.Take);
        }

        public Filter[] Restrict(Filter[] filters)
        {
            if (_restrictionFilters.Length == 0)
            {
                // With nothing protected, the caller's own array is returned, not a copy, and null
                // becomes an empty array.
                return filters ?? Array.Empty<Filter>();
            }

            var sourceFilters = filters ?? Array.Empty<Filter>();
            var restrictionFilters = _restrictionFilters;
            int sourceLength = sourceFilters.Length;
            int restrictionLength = restrictionFilters.Length;
            // Caller filters keep their positions and the restriction goes last, so two caller
            // filters give three entries with the restriction at index 2. The caller's array is
            // not modified.
            var result = new Filter[sourceLength + restrictionLength];

            var sourceSpan = new ReadOnlySpan<Filter>(sourceFilters);
            sourceSpan.CopyTo(new Span<Filter>(result).Slice(0, sourceSpan.Length));

            int offset = sourceSpan.Length;
            var restrictionSpan = new ReadOnlySpan<Filter>(restrictionFilters);
            restrictionSpan.CopyTo(new Span<Filter>(result).Slice(offset, restrictionSpan.Length));

            return result;
        }

        private static Filter CreateRestrictionFilter(string[] protectedTypes)
        {
            // A single In filter over the Type field, listing every protected type, wrapped in a
            // Not filter.
            return new Filter(
                FilterType.Not,
                [
                    new Filter(FilterType.In, null, GlobalParameterField.Type, protectedTypes)
                ],
                GlobalParameterField.Id);
        }
    }
}

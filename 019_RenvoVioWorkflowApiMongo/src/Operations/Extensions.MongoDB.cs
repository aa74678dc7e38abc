/*
 * Turns a generic Query (free-text search, a tree of filters, sorts, skip and take) into MongoDB
 * operations, either as raw aggregation pipeline stages or as driver Find, Count and Delete calls.
 * Both paths collect FilterDefinitions from an optional base filter, an OR of literal regex
 * matches across the search fields, and each query filter converted recursively through
 * CreateFilter, then AND them together. Enum field values become document field names through
 * GetFieldName. The aggregation helpers never pass a parent field, while the collection helpers
 * prefix every field with the caller's parentField.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Api.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace RenvoVio.Workflow.Api.Mongo.Operations
{
    internal static class Extensions
    { 
        /// <summary>
        /// Stages are concatenated as match, then sort, then skip/limit, so paging applies to the
        /// filtered and sorted set. Any helper may contribute nothing; for example, a query with no
        /// search or filters, one sort, Skip 20 and Take 10 yields [$sort, $skip 20, $limit 10].
        /// </summary>
        public static BsonDocument[] AggregateGet<TEntity, TField>(this Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, FilterDefinition<TEntity> baseFilter = null)
            where TEntity : class
            where TField : Enum
        {
            var filters = AggregateFilters(query, searchFields, valueConverter, baseFilter);
            var sorts = AggregateSort<TEntity,TField>(query);
            var paging = AggregatePaging(query);

            
            var offset = 0;
            // The array is sized to the exact total of the three parts, so the three span copies
            // fill it back to back with no gaps.
            var result = new BsonDocument[filters.Length + sorts.Length + paging.Length];
            filters.AsSpan().CopyTo(result.AsSpan(offset, filters.Length));
            offset += filters.Length;
            sorts.AsSpan().CopyTo(result.AsSpan(offset, sorts.Length));
            offset += sorts.Length;
            paging.AsSpan().CopyTo(result.AsSpan(offset, paging.Length));
            offset += paging.Length;
            
            return result;
        }

        /// <summary>
        /// Uses the same $match stage as AggregateGet but drops sorting and paging, then appends a
        /// $count stage that writes the number of matching documents into a field named "Total".
        /// </summary>
        public static BsonDocument[] AggregateTotal<TEntity, TField>(this Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, FilterDefinition<TEntity> baseFilter = null) 
            where TEntity : class
            where TField : Enum
        {
            var filters = AggregateFilters(query, searchFields, valueConverter, baseFilter);
            
            var offset = 0;
            var result = new BsonDocument[1 + filters.Length];
            filters.AsSpan().CopyTo(result.AsSpan(offset, filters.Length));
            offset += filters.Length;
            result[offset] = new BsonDocument("$count", "Total");
            
            return result;
        }
        
        /// <summary>
        /// Returns either no stage or exactly one $match stage. The combined filter is rendered to
        /// a BsonDocument with the registry's serializer for TEntity, so it can be placed into a
        /// hand-built pipeline.
        /// </summary>
        public static BsonDocument[] AggregateFilters<TEntity, TField>(this Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, FilterDefinition<TEntity> baseFilter = null)
            where TEntity : class
            where TField : Enum
        {
            var filters = new System.Collections.Generic.List<FilterDefinition<TEntity>>();
            
            if(baseFilter != null)
                filters.Add(baseFilter);
            
            // The search text is passed through Regex.Escape so it matches literally anywhere in
            // the field; for example, Search "a.b" becomes ".*a\.b.*". A document matches if any
            // one search field matches.
            if(!string.IsNullOrEmpty(query.Search) && searchFields.Length > 0)
            {
                filters.Add(Builders<TEntity>.Filter
                    .Or(searchFields.Select((field) => Builders<TEntity>.Filter
                        .Regex(field.ToString(), BsonRegularExpression.Create(".*" + System.Text.RegularExpressions.Regex.Escape(query.Search) + ".*")))));
            }
            
            foreach (var filter in query.Filters)
            {
                filters.Add(CreateFilter<TEntity, TField>(filter, valueConverter, null));
            }

            // With no base filter, no search and no filters, no $match stage is emitted, so the
            // pipeline keeps every document.
            if (filters.Count == 0)
                return Array.Empty<BsonDocument>();
            
            var result = Builders<TEntity>.Filter.And(filters);
            var args = new RenderArgs<TEntity>
            {
                DocumentSerializer = BsonSerializer.SerializerRegistry.GetSerializer<TEntity>(),
                SerializerRegistry = BsonSerializer.SerializerRegistry
            };
            
            var matchFilter = result.Render(args);
            
            return [new BsonDocument("$match", matchFilter)];
        }
        
        /// <summary>
        /// All sorts are combined into one $sort stage in query order, so earlier entries take
        /// precedence and later ones only break ties.
        /// </summary>
        public static BsonDocument[] AggregateSort<TEntity, TField>(this Query<TField> query)
            where TEntity : class
            where TField : Enum
        {
            if(query.Sorts.Length == 0)
                return Array.Empty<BsonDocument>();
            
            var sorts = new System.Collections.Generic.List<SortDefinition<TEntity>>();

            foreach (var sort in query.Sorts)
            {
                sorts.Add(sort.Direction == Direction.Desc
                    ? Builders<TEntity>.Sort.Descending(GetFieldName(sort.Field, null))
                    : Builders<TEntity>.Sort.Ascending(GetFieldName(sort.Field, null)));
            }

            var result = Builders<TEntity>.Sort.Combine(sorts);
            var args = new RenderArgs<TEntity>()
            {
                DocumentSerializer = BsonSerializer.SerializerRegistry.GetSerializer<TEntity>(),
                SerializerRegistry = BsonSerializer.SerializerRegistry
            };
            
            var sortDefinition = result.Render(args);
            return [new BsonDocument("$sort", sortDefinition)];
        }

        /// <summary>
        /// A non-positive Skip or Take is left out, so Skip 0 with Take 0 produces an empty array
        /// and no paging at all.
        /// </summary>
        public static BsonDocument[] AggregatePaging<TField>(this Query<TField> query) where TField : Enum
        {
            var paging = new System.Collections.Generic.List<BsonDocument>();

            if (query.Skip > 0)
                paging.Add(new BsonDocument("$skip", query.Skip));
            
            if(query.Take > 0)
                paging.Add(new BsonDocument("$limit", query.Take));
            
            return paging.ToArray();
        }
        
        /// <summary>
        /// Builds the query through SelectByQuerySelect and applies skip and limit only at this
        /// point. A Take of 0 reaches Limit(0), which MongoDB treats as no limit.
        /// </summary>
        public static Task<System.Collections.Generic.List<TEntity>> GetByQueryAsync<TEntity, TField>(this IMongoCollection<TEntity> collection,
            Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter, 
            FilterDefinition<TEntity> baseFilter = null, string parentField = null) 
            where TEntity : class
            where TField : Enum
        {
            // Skip and Take are round-tripped through their string form because the driver's Skip
            // and Limit accept int. A value above int.MaxValue, such as 3000000000, fails the
            // parse and raises ArgumentOutOfRangeException.
            if (!int.TryParse(query.Skip.ToString(), out var skip) || !int.TryParse(query.Take.ToString(), out var take))
                throw new ArgumentOutOfRangeException(nameof(query), "Skip and Take must be integer less than or equal to 2,147,483,647");

            return collection.SelectByQuerySelect(query, searchFields, valueConverter, baseFilter, parentField)
                .Skip(skip)
                .Limit(take)
                .ToListAsync();
        }

        /// <summary>
        /// Counts every document that matches the search and filters. Skip and Take are not applied
        /// here, so the result is the full total rather than the size of a page.
        /// </summary>
        public static Task<long> CountByQueryAsync<TEntity, TField>(this IMongoCollection<TEntity> collection,
            Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter,
            FilterDefinition<TEntity> baseFilter = null, string parentField = null)
            where TEntity : class
            where TField : Enum
        {
            return collection.SelectByQuerySelect(query, searchFields, valueConverter, baseFilter, parentField)
                .CountDocumentsAsync();
        }
        
        /// <summary>
        /// Composes the filter the same way as AggregateFilters, but applies parentField to the
        /// search fields, filters and sorts. It returns an IFindFluent that has not been executed,
        /// so callers can still add paging or a count.
        /// </summary>
        public static IFindFluent<TEntity, TEntity> SelectByQuerySelect<TEntity, TField>(this IMongoCollection<TEntity> collection, 
            Query<TField> query, TField[] searchFields, ValueConverter<TField> valueConverter,
            FilterDefinition<TEntity> baseFilter = null, string parentField = null) 
            where TEntity : class
            where TField : Enum
        {
            var filters = new System.Collections.Generic.List<FilterDefinition<TEntity>>();
            
            if(baseFilter != null)
                filters.Add(baseFilter);
            
            if(!string.IsNullOrEmpty(query.Search) && searchFields.Length > 0)
            {
                filters.Add(Builders<TEntity>.Filter
                    .Or(searchFields.Select((field) => Builders<TEntity>.Filter
                        .Regex(GetFieldName(field, parentField),
                            BsonRegularExpression.Create(".*" + System.Text.RegularExpressions.Regex.Escape(query.Search) + ".*")))));
            }
            
            foreach (var filter in query.Filters)
            {
                filters.Add(CreateFilter<TEntity, TField>(filter, valueConverter, parentField));
            }

            var sorts = new System.Collections.Generic.List<SortDefinition<TEntity>>();

            foreach (var sort in query.Sorts)
            {
                sorts.Add(sort.Direction == Direction.Desc
                    ? Builders<TEntity>.Sort.Descending(GetFieldName(sort.Field, parentField))
                    : Builders<TEntity>.Sort.Ascending(GetFieldName(sort.Field, parentField)));
            }
            
            // Filter.Empty is used when nothing was collected, so the find then matches all
            // documents.
            var combinedFilter = filters.Count > 0 ? Builders<TEntity>.Filter.And(filters) : Builders<TEntity>.Filter.Empty;
            // A null sort leaves the documents in whatever order the server returns them.
            var combinedSort = sorts.Count > 0 ? Builders<TEntity>.Sort.Combine(sorts) : null;
            
            return collection
                .Find(combinedFilter)
                .Sort(combinedSort);
        }

        /// <summary>
        /// A null filters array is treated as empty. If there is also no base filter, the delete
        /// uses Filter.Empty, which matches and removes every document in the collection. The
        /// method returns the number of documents the server reports as deleted.
        /// </summary>
        public static async Task<long> DeleteByFiltersAsync<TEntity, TField>(this IMongoCollection<TEntity> collection,
            Filter<TField>[] filters, ValueConverter<TField> valueConverter,
            FilterDefinition<TEntity> baseFilter = null, string parentField = null)
            where TEntity : class
            where TField : Enum
        {
            var filtersList = new System.Collections.Generic.List<FilterDefinition<TEntity>>();
            if (baseFilter != null)
                filtersList.Add(baseFilter);
            
            foreach (var f in filters ?? [])
            {
                filtersList.Add(CreateFilter<TEntity, TField>(f, valueConverter, parentField));
            }
            
            var result = filtersList.Count > 0 ? Builders<TEntity>.Filter.And(filtersList) : Builders<TEntity>.Filter.Empty;
            
            return (await collection.DeleteManyAsync(result)).DeletedCount;
        }
        
        /// <summary>
        /// And and Or nodes recurse through their children, Not wraps its single child, and every
        /// other type is treated as a leaf comparison. CreateValueFilter throws for any type it
        /// does not recognise.
        /// </summary>
        private static FilterDefinition<TEntity> CreateFilter<TEntity, TField>(Filter<TField> filter, ValueConverter<TField> valueConverter, string parentField) where TField : Enum
        {
            return filter.Type switch
            {
                FilterType.And => CreateAggregateFilter<TEntity, TField>(filter, valueConverter, parentField),
                FilterType.Or => CreateAggregateFilter<TEntity, TField>(filter, valueConverter, parentField),
                FilterType.Not => CreateNotFilter<TEntity, TField>(filter, valueConverter, parentField),
                _ => CreateValueFilter<TEntity, TField>(filter, valueConverter, parentField)
            };
        }
        
        private static FilterDefinition<TEntity> CreateAggregateFilter<TEntity, TField>(Filter<TField> filter, ValueConverter<TField> valueConverter, string parentField) where TField : Enum
        {
            // An And or Or group with no children is rejected rather than turned into an empty
            // group.
            if (filter.Filters == null || filter.Filters.Length == 0)
                throw new ArgumentException($"{filter.Type} filter must have at least one child filter", nameof(filter));

            // Each child is built with the same parentField, so nested groups keep the same field
            // prefix. The recursion depth equals the nesting depth of the filter tree.
            var filters = filter.Filters.Select((f) => CreateFilter<TEntity, TField>(f, valueConverter, parentField)).ToList();
            return filter.Type switch
            {
                FilterType.And => Builders<TEntity>.Filter.And(filters),
                FilterType.Or => Builders<TEntity>.Filter.Or(filters),
                _ => throw new ArgumentOutOfRangeException(nameof(filter.Type), filter.Type, $"Unsupported filter type: {filter.Type}")
            };
        }
        
        private static FilterDefinition<TEntity> CreateNotFilter<TEntity, TField>(Filter<TField> filter, ValueConverter<TField> valueConverter, string parentField) where TField : Enum
        {
            // Not requires exactly one child, because it negates a single filter.
            if (filter.Filters == null || filter.Filters.Length != 1)
                throw new ArgumentException("Not filter must have exactly one child filter", nameof(filter));

            return Builders<TEntity>.Filter.Not(CreateFilter<TEntity, TField>(filter.Filters[0], valueConverter, parentField));
        }
        
        private static FilterDefinition<TEntity> CreateValueFilter<TEntity, TField>(Filter<TField> filter, ValueConverter<TField> valueConverter, string parentField) where TField : Enum
        {
            // Every leaf comparison needs a field to compare against, so a leaf without one is
            // rejected.
            if (filter.Field == null)
                throw new ArgumentException($"{filter.Type} filter must have a field specified", nameof(filter));
            
            if (filter.Type == FilterType.In)
            {
                // A string is excluded even though it is IEnumerable, so it is treated as a single
                // value. Each element of any other collection is serialized and deserialized with
                // Json.NET before Parse, so it arrives in the shape Json.NET gives a freshly
                // parsed value. A scalar becomes a one-element array.
                var values = filter.Value is IEnumerable enumerable and not string
                    ? enumerable.Cast<object>().Select((v) => valueConverter.Parse(filter.Field, JsonConvert.DeserializeObject(JsonConvert.SerializeObject(v)))).ToArray()
                    : [valueConverter.Parse(filter.Field, filter.Value)];
                
                return Builders<TEntity>.Filter.In(GetFieldName(filter.Field, parentField), values);
            }
            
            // For all remaining types the value is parsed once, and the parsed value is shared by
            // whichever comparison is chosen below.
            var value = valueConverter.Parse(filter.Field, filter.Value);
            // The three text matches format the parsed value as a string and escape it. For
            // example, StartsWith with "x+y" becomes "^x\+y.*" and EndsWith with "x+y" becomes
            // ".*x\+y$". A null value formats as an empty string, so Contains with null matches
            // any string value.
            return filter.Type switch
            {
                FilterType.Equal => Builders<TEntity>.Filter.Eq(GetFieldName(filter.Field, parentField), value),
                FilterType.NotEqual => Builders<TEntity>.Filter.Ne(GetFieldName(filter.Field, parentField), value),
                FilterType.Greater => Builders<TEntity>.Filter.Gt(GetFieldName(filter.Field, parentField), value),
                FilterType.GreaterEqual => Builders<TEntity>.Filter.Gte(GetFieldName(filter.Field, parentField), value),
                FilterType.Less => Builders<TEntity>.Filter.Lt(GetFieldName(filter.Field, parentField), value),
                FilterType.LessEqual => Builders<TEntity>.Filter.Lte(GetFieldName(filter.Field, parentField), value),
                FilterType.Contains => Builders<TEntity>.Filter.Regex(GetFieldName(filter.Field, parentField), BsonRegularExpression.Create($".*{System.Text.RegularExpressions.Regex.Escape($"{value}")}.*")),
                FilterType.StartsWith => Builders<TEntity>.Filter.Regex(GetFieldName(filter.Field, parentField), BsonRegularExpression.Create($"^{System.Text.RegularExpressions.Regex.Escape($"{value}")}.*")),
                FilterType.EndsWith => Builders<TEntity>.Filter.Regex(GetFieldName(filter.Field, parentField), BsonRegularExpression.Create($".*{System.Text.RegularExpressions.Regex.Escape($"{value}")}$")),
                _ => throw new ArgumentOutOfRangeException(nameof(filter.Type), filter.Type, $"Unsupported filter type: {filter.Type}")
            };
        }
        
        /// <summary>
        /// Produces dot notation for embedded documents; for example, a field Name with parent
        /// "items" gives "items.Name". Without a parent it gives just "Name".
        /// </summary>
        private static string GetFieldName<TField>(TField field, string parentField) where TField : Enum
        {
            return parentField == null ? field.ToString() : $"{parentField}.{field.ToString()}";
        }
    }
}

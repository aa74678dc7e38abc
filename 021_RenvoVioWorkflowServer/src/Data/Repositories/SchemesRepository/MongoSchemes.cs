/*
 * Serves workflow schemes from a MongoDB store: listing them with filters, sorting and paging,
 * updating their flags and tags, and deleting them by code. Each call gets the collection afresh
 * from the runtime's persistence provider, so no state is kept between calls. Listing runs the
 * same filter twice, once for the page and once for the total count.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;
using RenvoVio.WorkflowServer.Model.MongoDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository
{
    internal class MongoSchemes : Schemes
    {
        public MongoSchemes(DataContext context) : base(context)
        {
        }

        public async override Task<Result<ListResult>> ListAsync(ListRequest request)
        {
            // The parts are joined with AND, and the tag patterns are joined with OR among
            // themselves. If the combined result comes back null, an empty filter is used, which
            // matches every scheme.
            var filter = MongoBuilder.And<WorkflowSchemeEx>(Filter,
                MongoBuilder.Like<WorkflowSchemeEx, Column>(Filter, Column.Code, request.Code, LikePattern.Anywhere),
                MongoBuilder.Like<WorkflowSchemeEx, Column>(Filter, Column.DefaultForm, request.DefaultForm, LikePattern.Anywhere),
                MongoBuilder.Or<WorkflowSchemeEx>(Filter, request.Tags?.Select(t => MongoBuilder.Like<WorkflowSchemeEx, Column>(Filter, Column.Tags, t, LikePattern.Anywhere)).ToArray())
                ) ?? Filter.Empty;

            // Only the listed fields are projected into each returned item.
            var list = await SchemeCollection
                .Find(filter)
                .Sort(MongoBuilder.Combine(Sort, request.Sorts?.Select(s => s.Direction == Direction.Desc ? Sort.Descending(s.Column.ToString()) : Sort.Ascending(s.Column.ToString())).ToArray()))
                .Skip(request.Skip)
                .Limit(request.Take)
                .Project(s => new WorkflowScheme
                {
                    Code = s.Code,
                    Tags = s.Tags,
                    AutoStart = s.AutoStart,
                    DefaultForm = s.DefaultForm,
                    DeleteFinalized = s.DeleteFinalized,
                    DontFillIndox = s.DontFillIndox,
                    DontPreExecute = s.DontPreExecute
                }).ToListAsync();

            // The count uses the filter without Skip or Limit, so it is the total number of
            // matches. For example, 25 matches with Skip 10 and Take 5 give 5 items and a count of
            // 25. Convert.ToInt32 throws OverflowException if the count exceeds int range.
            var count = Convert.ToInt32(await SchemeCollection.CountDocumentsAsync(filter));

            return Result.Success(new ListResult(list, count), "List of workflow schemes");
        }

        public async override Task<Result> UpdateAsync(Schemes.WorkflowScheme scheme)
        {
            var s = (await SchemeCollection.Find(MongoBuilder.Eq<WorkflowSchemeEx, Column>(Filter, Column.Code, scheme.Code)).ToListAsync()).FirstOrDefault();

            if (s == null)
                return Result.Fail("Scheme with code '" + scheme.Code + "' wasn't found");

            // The update below writes the values from updatedScheme, not from the request.
            var updatedScheme = s.Update(scheme);

            await SchemeCollection.UpdateOneAsync(
                MongoBuilder.Eq<WorkflowSchemeEx, Column>(Filter, Column.Code, scheme.Code),
                Update.Combine(
                    Update.Set(s => s.AutoStart, updatedScheme.AutoStart),
                    Update.Set(s => s.DeleteFinalized, updatedScheme.DeleteFinalized),
                    Update.Set(s => s.DontFillIndox, updatedScheme.DontFillIndox),
                    Update.Set(s => s.DontPreExecute, updatedScheme.DontPreExecute),
                    Update.Set(s => s.DefaultForm, updatedScheme.DefaultForm)
                ));

            // Tags are saved through the provider rather than by the Set calls above. They are
            // deduplicated, sorted and stripped of empty entries, so ["b","a","b",""] becomes
            // ["a","b"].
            await Provider.SetSchemeTagsAsync(scheme.Code,
                scheme.Tags
                    .Distinct()
                    .OrderBy(tag => tag)
                    .Where(tag => !string.IsNullOrEmpty(tag)));

            return Result.Empty("Scheme '" + scheme.Code + "' updated");
        }

        public async override Task<Result> DeleteAsync(CodeRequest request)
        {
            // The result carries the same message whether or not a document matched.
            await SchemeCollection.DeleteOneAsync(MongoBuilder.Eq<WorkflowSchemeEx, Column>(Filter, Column.Code, request.SchemeCode));

            return Result.Empty("Scheme '" + request.SchemeCode + "' deleted");
        }
        /// <summary>
        /// The cast throws InvalidCastException unless the runtime's persistence provider is a
        /// MongoDBProvider.
        /// </summary>
        private MongoDBProvider Provider => (MongoDBProvider)Context.Runtime.PersistenceProvider;
        private IMongoCollection<WorkflowSchemeEx> SchemeCollection => Provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme");
        private static FilterDefinitionBuilder<WorkflowSchemeEx> Filter => Builders<WorkflowSchemeEx>.Filter;
        private static SortDefinitionBuilder<WorkflowSchemeEx> Sort => Builders<WorkflowSchemeEx>.Sort;
        private static UpdateDefinitionBuilder<WorkflowSchemeEx> Update => Builders<WorkflowSchemeEx>.Update;
    }
}

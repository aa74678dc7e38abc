using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository
{
    /// <summary>
    /// The admin panel's scheme list: paged search, settings update and delete. MongoDB has its own
    /// store; the SQL databases share SqlSchemes.
    /// </summary>
    internal abstract class Schemes : Repository
    {
        protected Schemes(DataContext context) : base(context)
        {
        }

        public static Schemes Create(DataContext context)
        {
            return context.ProviderType == ProviderType.Mongo
                ? new MongoSchemes(context)
                : new SqlSchemes(context);
        }

        public abstract Task<Result<ListResult>> ListAsync(ListRequest request);

        public abstract Task<Result> UpdateAsync(WorkflowScheme scheme);

        public abstract Task<Result> DeleteAsync(CodeRequest request);

        /// <summary>
        /// The searchable and sortable columns; the names are the column names.
        /// </summary>
        public enum Column
        {
            Code,
            DefaultForm,
            Tags
        }

        public class WorkflowScheme
        {
            public string Code { get; set; }

            public List<string> Tags { get; set; }

            public bool AutoStart { get; set; }

            public string DefaultForm { get; set; }

            public bool DeleteFinalized { get; set; }

            public bool DontFillIndox { get; set; }

            public bool DontPreExecute { get; set; }
        }

        /// <summary>
        /// Code and DefaultForm match anywhere in the value, and a scheme with any one of Tags
        /// matches. Skip and Take page the result; null takes all.
        /// </summary>
        public class ListRequest
        {
            public string Code { get; set; }

            public string DefaultForm { get; set; }

            public List<string> Tags { get; set; }

            public List<Sort<Column>> Sorts { get; set; }

            public int? Skip { get; set; }

            public int? Take { get; set; }
        }

        /// <summary>
        /// One page of schemes and the number of all schemes that match.
        /// </summary>
        public class ListResult
        {
            public ListResult(List<WorkflowScheme> list, int count)
            {
                List = list;
                Count = count;
            }

            public List<WorkflowScheme> List { get; }

            public int Count { get; }
        }

        public class CodeRequest
        {
            public string SchemeCode { get; set; }
        }
    }
}

using RenvoVio.Workflow.Core.Cache;

namespace RenvoVio.Workflow.Core.Builder
{
    public static class WorkflowBuilderExtensions
    {
        /// <summary>
        /// Gives the builder a new in-memory cache of parsed schemes and returns the builder.
        /// </summary>
        public static TBuilder WithDefaultCache<TBuilder>(this TBuilder builder) where TBuilder : IWorkflowBuilder
        {
            builder.SetCache(new DefaultParsedProcessCache());
            return builder;
        }
    }
}

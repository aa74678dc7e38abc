/*
 * Builds Oracle-backed data and workflow providers for the workflow API, keyed by the "Oracle"
 * provider id. Each time a data provider is created, Guid and bool parameter handlers are
 * registered under that id and entity table and column names are overridden in the metadata pool.
 * Only then are the caller's options copied into SQL options and a SqlDataProvider returned.
 */
using System;
using System.Linq;
using Dapper;
using RenvoVio.DataEngine;
using RenvoVio.DataEngine.Metadata;
using RenvoVio.DataEngine.Oracle;
using RenvoVio.DataEngine.Sql.TypeHandlers;
using RenvoVio.Workflow.Api.Oracle.TypeHandlers;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Sql;
using RenvoVio.Workflow.Api.Sql.Entities;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Oracle;

namespace RenvoVio.Workflow.Api.Oracle
{
    internal class OracleProviderFactory : IProviderFactory
    {
        /// <summary>
        /// This one value keys both the type handler registry and the metadata pool, so the
        /// handlers and the name overrides apply to the same provider.
        /// </summary>
        private const string ProviderId = "Oracle";

        public string PersistenceProviderId => ProviderId;

        public IDataProvider CreateDataProvider(string connectionString, DataProviderCreationOptions options)
        {
            // Handlers are registered again on every call, before the provider is returned, so
            // Guid and bool parameters it binds go through the Oracle-specific handlers.
            TypeHandlerRegistry.Register<Guid>(new WorkflowGuidHandler(), PersistenceProviderId);
            TypeHandlerRegistry.Register<bool>(new WorkflowBooleanHandler(), PersistenceProviderId);

            ConfigureMetadata();

            var sqlOptions = new RenvoVio.DataEngine.Sql.SqlOptions() {
                DatabaseSchema = options.DatabaseSchema,
                CommandTimeout = options.CommandTimeout,
                ExceptionHandler = options.ExceptionHandler,
                LogQueryAction = options.LogQueryAction
            };

            return new SqlDataProvider(new SqlConfiguration(new OracleProviderBuilder(connectionString, false), sqlOptions));
        }

        public IWorkflowProvider CreateWorkflowProvider(PersistenceProviderOptions options)
        {
            return new OracleProvider(options);
        }

        /// <summary>
        /// Maps three entities to fixed Oracle table names and renames the "Lock" column of the
        /// runtime and status entities to LOCKFLAG. First throws InvalidOperationException if an
        /// entity has no column whose OriginalName is "Lock".
        /// </summary>
        static void ConfigureMetadata()
        {
            MetadataPool<ParameterEntity>.GetMetadata(ProviderId).GetNameFn = _ => "WORKFLOWPROCESSINSTANCEP";

            var runtimeMetadata = MetadataPool<RuntimeEntity>.GetMetadata(ProviderId);
            runtimeMetadata.Columns
                .First(c => c.OriginalName == "Lock")
                .GetNameFn = _ => "LOCKFLAG";

            var statusMetadata = MetadataPool<StatusEntity>.GetMetadata(ProviderId);
            statusMetadata.GetNameFn = _ => "WORKFLOWPROCESSINSTANCES";
            statusMetadata.Columns
                .First(c => c.OriginalName == "Lock")
                .GetNameFn = _ => "LOCKFLAG";

            MetadataPool<TransitionEntity>.GetMetadata(ProviderId).GetNameFn = _ => "WORKFLOWPROCESSTRANSITIONH";
        }
    }
}

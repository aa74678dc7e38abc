/*
 * Wraps a workflow runtime and records which persistence backend it uses, found by the exact
 * runtime type of its persistence provider, and rejects any type outside the fixed map.
 * Repositories read ProviderType from it to choose their behaviour.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository;

namespace RenvoVio.WorkflowServer.Data
{
    internal sealed class DataContext
    {
        /// <summary>
        /// Lookup is by the exact type returned from GetType, so a subclass of one of these
        /// providers is not found and is rejected.
        /// </summary>
        private static readonly Dictionary<Type, ProviderType> _providerTypes = new Dictionary<Type, ProviderType>
        {
            { typeof(MSSQLProvider), ProviderType.Mssql },
            { typeof(PostgreSQLProvider), ProviderType.Postgres },
            { typeof(MySQLProvider), ProviderType.Mysql },
            { typeof(OracleProvider), ProviderType.Oracle },
            { typeof(MongoDBProvider), ProviderType.Mongo }
        };

        public DataContext(WorkflowRuntime runtime)
        {
            Runtime = runtime;
            var pt = runtime.PersistenceProvider.GetType();
            if (!_providerTypes.TryGetValue(pt, out var providerType))
                throw new NotSupportedException("Provider type " + pt.Name + " is unsupported!");
            ProviderType = providerType;
        }

        public WorkflowRuntime Runtime { get; }
        public ProviderType ProviderType { get; }
        /// <summary>
        /// Each read calls Schemes.Create(this) anew; no repository instance is cached here.
        /// </summary>
        public Schemes Schemes => Schemes.Create(this);
    }
}

/*
 * Builds the MySQL data provider and workflow provider behind IProviderFactory. CreateDataProvider
 * first registers the Guid type handler under this factory's provider id. It then copies four
 * creation options into SqlOptions and pairs them with a MySQL builder in a SqlConfiguration for
 * SqlDataProvider. CreateWorkflowProvider hands its options straight to MySQLProvider and shares
 * no state with CreateDataProvider.
 */
using System;
using RenvoVio.DataEngine;
using RenvoVio.DataEngine.Mysql;
using RenvoVio.DataEngine.Sql;
using RenvoVio.DataEngine.Sql.TypeHandlers;
using RenvoVio.Workflow.Api.Mysql.TypeHandlers;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Sql;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.MySQL;

namespace RenvoVio.Workflow.Api.Mysql
{
    internal class MysqlProviderFactory : IProviderFactory
    {
        public string PersistenceProviderId => "Mysql";
    
        public IDataProvider CreateDataProvider(string connectionString, DataProviderCreationOptions options)
        {            
            // Registration runs on every call, keyed by PersistenceProviderId, and before any
            // SqlDataProvider is built, so the handler is already in the registry when the
            // provider runs.
            TypeHandlerRegistry.Register<Guid>(new WorkflowGuidHandler(), PersistenceProviderId);
            
            IProviderBuilder providerBuilder = new MysqlProviderBuilder(connectionString, false);
            SqlOptions sqlOptions = new SqlOptions()
            {
                DatabaseSchema = options.DatabaseSchema,
                CommandTimeout = options.CommandTimeout,
                ExceptionHandler = options.ExceptionHandler,
                LogQueryAction = options.LogQueryAction
            };
            
            var configuration  = new SqlConfiguration(providerBuilder, sqlOptions);
            return new SqlDataProvider(configuration);
        }

        public IWorkflowProvider CreateWorkflowProvider(PersistenceProviderOptions options)
        {
            return new MySQLProvider(options);
        }
    }
}

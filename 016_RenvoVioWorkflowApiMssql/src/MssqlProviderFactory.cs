/*
 * Supplies SQL Server implementations through IProviderFactory. CreateDataProvider copies schema,
 * command timeout, exception handler and query logging from the creation options into SqlOptions,
 * then pairs them with an MssqlProviderBuilder for the connection string. CreateWorkflowProvider
 * passes its options straight to MSSQLProvider.
 */
using RenvoVio.DataEngine;
using RenvoVio.DataEngine.Mssql;
using RenvoVio.DataEngine.Sql;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Sql;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.DbPersistence;

namespace RenvoVio.Workflow.Api.Mssql
{
    internal class MssqlProviderFactory : IProviderFactory
    {
        /// <summary>
        /// Fixed identifier "Mssql" that this factory reports as its persistence provider.
        /// </summary>
        public string PersistenceProviderId { get => "Mssql"; }
        public IDataProvider CreateDataProvider(string connectionString, DataProviderCreationOptions options)
        {
            var sqlOptions = new SqlOptions
            {
                DatabaseSchema = options.DatabaseSchema,
                CommandTimeout = options.CommandTimeout,
                ExceptionHandler = options.ExceptionHandler,
                LogQueryAction = options.LogQueryAction,
            };

            // Each call builds a new provider chain from the given connection string.
            return new SqlDataProvider(new SqlConfiguration(new MssqlProviderBuilder(connectionString, false), sqlOptions));
        }

        public IWorkflowProvider CreateWorkflowProvider(PersistenceProviderOptions options)
            => new MSSQLProvider(options);
    }
}

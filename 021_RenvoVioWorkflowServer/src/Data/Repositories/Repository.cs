/*
 * Base for repositories that share a DataContext; the Dialect property maps the context's
 * relational provider type to the matching SQL dialect on every read.
 */
using System;
using RenvoVio.WorkflowServer.Data.QueryBuilder;

namespace RenvoVio.WorkflowServer.Data.Repositories
{
    internal abstract class Repository
    {
        protected Repository(DataContext context)
        {
            Context = context;
        }

        protected DataContext Context { get; }

        protected Dialect Dialect
        {
            get
            {
                switch (Context.ProviderType)
                {
                    case ProviderType.Mssql:
                        return Dialect.Mssql;

                    case ProviderType.Postgres:
                        return Dialect.Postgres;

                    case ProviderType.Mysql:
                        return Dialect.Mysql;

                    case ProviderType.Oracle:
                        return Dialect.Oracle;
                }

                // Reached for ProviderType.Mongo and any other value without a case, so reading
                // Dialect on a MongoDB-backed context throws.
                throw new ArgumentOutOfRangeException(nameof(ProviderType), Context.ProviderType,
                    "There is no SQL dialect for this provider.");
            }
        }
    }
}

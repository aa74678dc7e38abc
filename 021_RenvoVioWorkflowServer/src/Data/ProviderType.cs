/*
 * Lists the database providers the data layer tells apart: four SQL providers plus Mongo.
 */
namespace RenvoVio.WorkflowServer.Data;

internal enum ProviderType
{
    Mssql,
    Postgres,
    Mysql,
    Oracle,
    Mongo,
}

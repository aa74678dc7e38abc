/*
 * Query-builder enums for where a LIKE match may sit, the sort direction, and the four SQL
 * dialects.
 */
namespace RenvoVio.WorkflowServer.Data.QueryBuilder;

internal enum LikePattern
{
    Anywhere,
    End,
    Start
}

internal enum Direction
{
    Asc,
    Desc
}

internal enum Dialect
{
    Mssql,
    Postgres,
    Mysql,
    Oracle,
}

/*
 * Turns the builder's collected parameters into the parameter type of each database client,
 * copying name and value one to one and keeping their order. Each scheme provider calls the
 * converter that matches its own connection type, so the names given here must match the markers
 * rendered into the query text.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder;

internal static class Extensions
{
    public static SqlParameter[] ToSqlParameters(this IEnumerable<Parameter> parameters) => parameters
        .Select(parameter => new SqlParameter(parameter.Name, parameter.Value)).ToArray();

    public static NpgsqlParameter[] ToNpgsqlParameter(this IEnumerable<Parameter> parameters) => parameters
        .Select(parameter => new NpgsqlParameter(parameter.Name, parameter.Value)).ToArray();

    public static MySqlParameter[] ToMySqlParameter(this IEnumerable<Parameter> parameters) => parameters
        .Select(parameter => new MySqlParameter(parameter.Name, parameter.Value)).ToArray();

    public static OracleParameter[] ToOracleParameter(this IEnumerable<Parameter> parameters) => parameters
        .Select(parameter => new OracleParameter(parameter.Name, parameter.Value)).ToArray();
}

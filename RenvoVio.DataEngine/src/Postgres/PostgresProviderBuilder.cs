using System.Data.Common;
using Npgsql;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Postgres;

/// <summary>
/// PostgreSQL: quoted mixed-case names, LIMIT/OFFSET, timestamps without time zone.
/// </summary>
public class PostgresProviderBuilder(string connectionString, bool readOnly) : SqlProviderBuilder(connectionString, readOnly)
{
    public override string Name => "Postgres";

    public override DbConnection CreateConnection() => new NpgsqlConnection(ConnectionString);

    /// <summary>
    /// The engine's columns are "timestamp" (without time zone), which Npgsql refuses a UTC or local
    /// DateTime for; the clock value is stored as it is, as the engine's own provider does.
    /// </summary>
    public override object ToDbValue(object value)
    {
        return value is DateTime { Kind: not DateTimeKind.Unspecified } dateTime
            ? DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)
            : value;
    }
}

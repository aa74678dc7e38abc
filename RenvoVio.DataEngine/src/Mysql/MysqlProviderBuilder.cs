using System.Data.Common;
using MySqlConnector;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Mysql;

/// <summary>
/// MySQL/MariaDB: back-quoted names, lower-case table names in the connection's database (as the
/// engine creates them, and as a case-sensitive server needs them), LIMIT/OFFSET.
/// </summary>
public class MysqlProviderBuilder(string connectionString, bool readOnly) : SqlProviderBuilder(connectionString, readOnly)
{
    public override string Name => "Mysql";

    public override DbConnection CreateConnection() => new MySqlConnection(ConnectionString);

    public override string QuoteIdentifier(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// The schema is not used: the engine's MySQL provider keeps its tables in the connection's
    /// database, and the API must read the same ones.
    /// </summary>
    public override string TableName(string? schema, string table) => QuoteIdentifier(table.ToLowerInvariant());

    /// <summary>
    /// MySQL has no OFFSET without LIMIT; the largest LIMIT stands for "no limit".
    /// </summary>
    public override string Page(int skip, int take, bool ordered)
    {
        var page = " LIMIT " + (take > 0 ? take.ToString() : "18446744073709551615");
        return skip > 0 ? page + " OFFSET " + skip : page;
    }
}

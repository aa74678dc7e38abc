using System.Data.Common;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Oracle;

/// <summary>
/// Oracle: names in upper case (what unquoted names become), quoted so reserved words still work;
/// :name parameters; OFFSET/FETCH paging.
/// </summary>
public class OracleProviderBuilder(string connectionString, bool readOnly) : SqlProviderBuilder(connectionString, readOnly)
{
    public override string Name => "Oracle";

    public override DbConnection CreateConnection() => new OracleConnection(ConnectionString);

    public override string QuoteIdentifier(string name) => base.QuoteIdentifier(name.ToUpperInvariant());

    public override string ParameterName(int index) => ":p" + index;

    public override string Page(int skip, int take, bool ordered)
    {
        var page = " OFFSET " + skip + " ROWS";
        return take > 0 ? page + " FETCH NEXT " + take + " ROWS ONLY" : page;
    }
}

using System.Data;
using Dapper;

namespace RenvoVio.DataEngine.Sql.TypeHandlers;

/// <summary>
/// Writes a bool as the provider's own boolean type and reads it from a bool, a number (non-zero is
/// true) or the text '1'/'0'. Providers that store flags otherwise override SetValue.
/// </summary>
public class BooleanHandler : SqlMapper.TypeHandler<bool>
{
    public override void SetValue(IDbDataParameter parameter, bool value)
    {
        parameter.DbType = DbType.Boolean;
        parameter.Value = value;
    }

    public override bool Parse(object value)
    {
        return value switch
        {
            bool flag => flag,
            string text => text.Trim() == "1" || bool.TryParse(text, out var parsed) && parsed,
            _ => Convert.ToDecimal(value) != 0
        };
    }
}

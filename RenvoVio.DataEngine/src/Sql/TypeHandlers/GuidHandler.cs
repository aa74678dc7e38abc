using System.Data;
using Dapper;

namespace RenvoVio.DataEngine.Sql.TypeHandlers;

/// <summary>
/// Writes a Guid as the provider's own Guid type and reads it from a Guid, a 16-byte array in
/// Guid.ToByteArray order, or text. Providers that store Guids otherwise override SetValue.
/// </summary>
public class GuidHandler : SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        parameter.DbType = DbType.Guid;
        parameter.Value = value;
    }

    public override Guid Parse(object value)
    {
        return value switch
        {
            Guid guid => guid,
            byte[] bytes => new Guid(bytes),
            string text => Guid.Parse(text),
            _ => throw new InvalidCastException($"Cannot read a Guid from {value.GetType().Name}.")
        };
    }
}

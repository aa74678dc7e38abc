/*
 * Converts loosely typed values, such as database column values, into Guid, bool, long and int.
 * Each converter accepts a few boxed types and throws on anything else.
 */
using System;

namespace RenvoVio.WorkflowServer.Model
{
    public static class DataModelUtils
    {
        public static Guid GetGuid(object value)
        {
            switch (value)
            {
                case Guid guid:
                    return guid;
                case byte[] bytes:
                    // The byte array must be exactly 16 bytes for the Guid constructor.
                    return new Guid(bytes);
                default:
                    throw new Exception($"Unexpected Id value type, expected {typeof(byte[])} or {typeof(Guid)} \n                    real {value?.GetType()}");
            }
        }

        public static bool GetBool(object value)
        {
            switch (value)
            {
                case bool b:
                    return b;
                default:
                    throw new Exception($"Unexpected boolean type {value?.GetType()}");
            }
        }

        public static long CastToLong(object value)
        {
            switch (value)
            {
                case ulong num:
                    return (long) num;
                case decimal dec:
                    return (long) dec;
                default:
                    // Any other boxed type must be exactly long here, because unboxing to long
                    // fails for an int or other numeric type.
                    return (long) value;
            }
        }

        public static int CastToInt(object value)
        {
            // Decimals are converted numerically; anything else must be a boxed int.
            return value is decimal val 
                ? (int)val
                : (int) value;
        }
    }
}

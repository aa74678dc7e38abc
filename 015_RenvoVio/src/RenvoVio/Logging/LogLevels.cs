/*
 * Log severity levels as byte values, each using its own single bit.
 */
namespace RenvoVio.Logging
{
    public enum LogLevels : byte
    {
        Debug = 0x01,
        Info = 0x02,
        Error = 0x04,
        Warn = 0x08,
        Exception = 0x10
    }
}

/*
 * Enums for the license check mode, the license kind and the license format version, plus a fixed
 * long CompileTime constant.
 */
using Microsoft.Extensions.Logging;

namespace RenvoVio.WorkflowServer.License;

public enum LicenseCheckType : byte
{
    Offline = 0,
    Online = 1
}

public enum LicenseType : byte
{
    Common = 0,
    Trial = 1
}

internal enum LicenseVersion
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 is not a named version.
    /// </summary>
    V1 = 1,
    V2 = 2
}

public static class TimeHelper
{
    public const long CompileTime = 639264513396261330L;
}

/*
 * Works out once whether the event log target can be used and caches the answer in a nullable
 * field for later reads.
 */
using System.Diagnostics;
using System.IO;
using System.Security;

namespace RenvoVio.Logging
{
    public static class EventLogChecker
    {
        private static bool? _canUseEventLog;

        public static bool CanUseEventLog
        {
            get
            {
                if (!_canUseEventLog.HasValue)
                {
                    // Only a backslash directory separator, as on Windows, allows the probe at
                    // all. A SecurityException from SourceExists, raised when the process may not
                    // search the logs, also turns the answer to false.
                    var canUse = Path.DirectorySeparatorChar == '\\';

                    if (canUse)
                    {
                        try
                        {
                            EventLog.SourceExists(SerilogInitializer.EventSourceName);
                        }
                        catch (SecurityException)
                        {
                            canUse = false;
                        }
                    }

                    _canUseEventLog = canUse;
                }

                return _canUseEventLog.Value;
            }
        }
    }
}

/*
 * Full runtime logger settings, with one LogTargetSettings per target. It is built either empty or
 * from a DefaultLoggerConfig, and stored as a global parameter under GlobalParameterName.
 */
using Newtonsoft.Json;
using Serilog.Events;

namespace RenvoVio.Logging
{
    public partial class LoggerConfig
    {
        /// <summary>
        /// Every target starts disabled, with Debug, Information and Error all false. File and
        /// database properties keep their defaults.
        /// </summary>
        public LoggerConfig()
        {
            ConsoleTarget = new LogTargetSettings();
            DebugTarget = new LogTargetSettings();
            FileTarget = new FileTargetSettings();
            EventLogTarget = new LogTargetSettings();
            DatabaseTarget = new DatabaseTargetSettings();
        }

        /// <summary>
        /// A target is enabled exactly when its level array is non-null, so an empty array enables
        /// it while letting no level through. The file and database property objects are assigned
        /// by reference from config. A null config throws NullReferenceException.
        /// </summary>
        public LoggerConfig(DefaultLoggerConfig config)
        {
            ConsoleTarget = new LogTargetSettings(config.ConsoleTarget) { IsEnabled = config.ConsoleTarget != null };
            DebugTarget = new LogTargetSettings(config.DebugTarget) { IsEnabled = config.DebugTarget != null };
            FileTarget = new FileTargetSettings(config.FileTarget) { IsEnabled = config.FileTarget != null, Properties = config.FileSettings};
            EventLogTarget = new LogTargetSettings(config.EventLogTarget) { IsEnabled = config.EventLogTarget != null };
            DatabaseTarget = new DatabaseTargetSettings(config.DatabaseTarget) { IsEnabled = config.DatabaseTarget != null, Properties = config.DatabaseSettings };
        }
        
        public LogTargetSettings ConsoleTarget { get; set; }

        public LogTargetSettings DebugTarget { get; set; }

        public LogTargetSettings EventLogTarget { get; set; }

        public FileTargetSettings FileTarget { get; set; }

        public DatabaseTargetSettings DatabaseTarget { get; set; }

        public const string GlobalParameterName = "LoggerSettings";
    }
}

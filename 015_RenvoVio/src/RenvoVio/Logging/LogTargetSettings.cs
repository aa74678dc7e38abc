/*
 * Settings for each log target: an on/off flag and a map from level to enabled. File and database
 * subclasses add their own properties. The JSON constructors let Newtonsoft.Json rebuild the map
 * from persisted config.
 */
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Logging
{
    public class LogTargetSettings
    {
        [JsonConstructor]
        public LogTargetSettings(Dictionary<LogEventLevel, bool> events)
        {
            Events = events;
        }

        /// <summary>
        /// Fills exactly three keys, Debug, Information and Error, each true only if it appears in
        /// levels. Other levels passed in are ignored, and a null array gives all false. For
        /// example, (Information, Warning) yields Debug false, Information true, Error false.
        /// </summary>
        public LogTargetSettings(params LogEventLevel[] levels)
        {
            Events = new Dictionary<LogEventLevel, bool>(3);
            AddLogLevel(levels, LogEventLevel.Debug);
            AddLogLevel(levels, LogEventLevel.Information);
            AddLogLevel(levels, LogEventLevel.Error);
        }

        private void AddLogLevel(IEnumerable<LogEventLevel> levels, LogEventLevel level)
        {
            Events[level] = levels?.Contains(level) ?? false;
        }

        /// <summary>
        /// False unless set, either by LoggerConfig from a non-null level array or by
        /// LoggerFactory.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// AddFilters lets an event through only when its level is a key here with the value true.
        /// A level missing from the map, such as Warning after the params constructor, never
        /// passes.
        /// </summary>
        public Dictionary<LogEventLevel, bool> Events { get; private set; }
    }

    public class FileTargetSettings : LogTargetSettings
    {
        [JsonConstructor]
        public FileTargetSettings(Dictionary<LogEventLevel, bool> events) : base(events) { }

        public FileTargetSettings(params LogEventLevel[] levels) : base(levels) { }

        public FileTargetProperties Properties { get; set; } = new FileTargetProperties();
    }

    public class DatabaseTargetSettings : LogTargetSettings
    {
        [JsonConstructor]
        public DatabaseTargetSettings(Dictionary<LogEventLevel, bool> events) : base(events) { }

        public DatabaseTargetSettings(params LogEventLevel[] levels) : base(levels) { }

        public DatabaseTargetProperties Properties { get; set; } = new DatabaseTargetProperties();
    }

    public class FileTargetProperties
    {
        /// <summary>
        /// Relative default path. It is handed to the file sink and also serves FileDownloader as
        /// the base name of the log files.
        /// </summary>
        public string FileName { get; set; } = "log.txt";
        public long? MaxFileSize { get; set; }
        public RollingInterval RollingInterval { get; set; }
        public int? RetainedFileCountLimit { get; set; }
    }

    public class DatabaseTargetProperties
    {
        /// <summary>
        /// Period is in milliseconds; SerilogInitializer converts it with
        /// TimeSpan.FromMilliseconds, so 2000 becomes two seconds.
        /// </summary>
        public int BatchSizeLimit { get; set; } = 100;
        public int Period { get; set; } = 2000;
    }
}

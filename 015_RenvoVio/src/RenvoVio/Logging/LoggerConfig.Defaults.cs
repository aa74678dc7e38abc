namespace RenvoVio.Logging
{
    public partial class LoggerConfig
    {
        /// <summary>
        /// Seeds a config from the given defaults; without them every target starts disabled, as
        /// the parameterless constructor builds it.
        /// </summary>
        public static LoggerConfig ThisOrDefault(DefaultLoggerConfig config)
        {
            return config != null ? new LoggerConfig(config) : new LoggerConfig();
        }
    }
}

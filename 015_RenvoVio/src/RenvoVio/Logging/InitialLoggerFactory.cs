/*
 * Builds a logger only from a fixed DefaultLoggerConfig passed through LoggerConfig.ThisOrDefault.
 * Nothing is read from persisted settings, and no database target is added.
 */
using RenvoVio.Workflow.Core.Logging;

namespace RenvoVio.Logging
{
    public class InitialLoggerFactory
    {
        private readonly DefaultLoggerConfig _config;
        
        public InitialLoggerFactory(DefaultLoggerConfig config)
        {
            _config = config;
        }

        public ILogger Create()
        {
            return SerilogInitializer.Create(LoggerConfig.ThisOrDefault(_config));
        }
    }
}

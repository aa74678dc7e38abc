/*
 * Sets Serilog's static Log.Logger from a DefaultLoggerConfig and registers Serilog in the host's
 * services. A null config leaves the builder untouched.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Extensions.Logging;

namespace RenvoVio.Logging
{
    public static class LogExtensions
    {
        public static IWebHostBuilder ConfigureLogging(this IWebHostBuilder builder,
            DefaultLoggerConfig externalEventLoggerConfig)
        {
            if (externalEventLoggerConfig == null)
                return builder;

            // Only targets whose level array is non-null end up enabled, because this goes through
            // the LoggerConfig constructor.
            Log.Logger = SerilogInitializer.GetLoggerConfiguration(new LoggerConfig(externalEventLoggerConfig))
                .CreateLogger();

            builder.ConfigureServices(services => services.AddSerilog());

            return builder;
        }
    }
}

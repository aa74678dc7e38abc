/*
 * Contract for storing a batch of Serilog events, which DatabaseSink calls once per batch.
 */
namespace RenvoVio.Logging.Database
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Serilog.Events;

    public interface ILogPersistenceProvider
    {
        Task SaveMessagesAsync(IEnumerable<LogEvent> messages);
    }
}

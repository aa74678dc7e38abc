/*
 * Writes through a logger built from a DefaultLoggerConfig into a per-instance temporary folder,
 * then reads the file back with FileDownloader. Dispose removes the folder and everything in it
 * afterwards.
 */
using RenvoVio.Logging;
using RenvoVio.Logging.Filesystem;
using Serilog.Events;
using Xunit;

namespace RenvoVio.Tests;

public class FileLoggingTests : IDisposable
{
    /// <summary>
    /// A fresh Guid per test-class instance keeps runs from sharing, or deleting, each other's log
    /// files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "renvovio-logs-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void LoggerFromTheDefaultConfigWritesAFileTheDownloaderReadsBack()
    {
        var fileName = Path.Combine(_folder, "log.txt");
        var config = new DefaultLoggerConfig
        {
            FileTarget = new[] { LogEventLevel.Information, LogEventLevel.Error },
            FileSettings = { FileName = fileName }
        };

        // The using block closes the logger before FileDownloader opens the file.
        using (var logger = new InitialLoggerFactory(config).Create())
        {
            // Debug is not among the file target's levels.
            logger.Debug("Loading schemes");
            logger.Info("Runtime {RuntimeId} started", "node-1");
        }

        var downloader = new FileDownloader(fileName);
        Assert.Equal(new[] { "Runtime \"node-1\" started" }, downloader.GetEntries(10).Select(e => e.RenderedMessage));
        // The file list is asked for a window from one hour before now to one hour after, so the
        // file just written falls inside it.
        Assert.Equal(new[] { "log.txt" }, downloader.GetFilesList(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1)));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}

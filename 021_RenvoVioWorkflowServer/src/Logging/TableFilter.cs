/*
 * Optional filters for a log table: runtime, time range, per-level switches, and message or
 * exception text.
 */
namespace RenvoVio.WorkflowServer.Logging;

public class TableFilter
{
    public string? RuntimeId { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }

    public Dictionary<RenvoVio.Logging.LogLevels, bool> Levels { get; set; } = new();

    public string? MessageText { get; set; }

    public string? ExceptionText { get; set; }
};

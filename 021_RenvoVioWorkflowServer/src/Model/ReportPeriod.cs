/*
 * Start and end dates bounding a report.
 */
namespace RenvoVio.WorkflowServer.Model;

public record ReportPeriod(DateTime DateFrom, DateTime DateTo);

/*
 * Rows for workflow reports: totals per scheme, transition counts per date, and success, count and
 * duration statistics per date and type.
 */
namespace RenvoVio.WorkflowServer.Model;

public class WorkflowReportBySchemes
{
    public string Code;
    public long ProcessCount;
    public long TransitionCount;
}

public class WorkflowReportByTransitions
{
    public DateTime Date;
    public string SchemeCode;
    public long? Count;
}

public class WorkflowReportByStats
{
    public DateTime Date;
    public string SchemeCode;
    public string Type;
    public bool? IsSuccess;
    public long? Count;
    public long? DurationAVG;
    public long? DurationMIN;
    public long? DurationMAX;
}

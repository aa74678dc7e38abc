/*
 * Per-process summary record: first and last approval times, approval count and the last approval
 * as text.
 */
using System;

namespace RenvoVio.Workflow.Core.Persistence;

public class OutboxItem
{
    public Guid ProcessId { get; set; }
    
    public DateTime? FirstApprovalTime { get; set; }
    
    public DateTime? LastApprovalTime { get; set; }
    
    public int ApprovalCount { get; set; }
    
    public string LastApproval { get; set; }
}

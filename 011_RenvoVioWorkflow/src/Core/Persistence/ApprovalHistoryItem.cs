/*
 * Plain data record for one approval history entry of a process: who acted, which identities were
 * allowed, the state change with its trigger and comment, the transition time and a sort value.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Persistence;

public class ApprovalHistoryItem
{
    public Guid Id { get; set; }
    
    public Guid ProcessId { get; set; }
    
    public string TenantId { get; set; }
    
    public string IdentityId { get; set; }
    
    public List<string> AllowedTo { get; set; }
    
    public DateTime? TransitionTime { get; set; }
    
    public long Sort { get; set; }
    
    public string InitialState { get; set; }
    
    public string DestinationState { get; set; }
    
    public string TriggerName { get; set; }
    
    public string Commentary { get; set; }
}

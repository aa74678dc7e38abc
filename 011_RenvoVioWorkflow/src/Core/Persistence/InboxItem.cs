/*
 * Data record of one inbox entry: a process, tenant and identity, when it was added, and its
 * available commands.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Persistence;

public class InboxItem
{
    public Guid Id { get; set; }
    
    public Guid ProcessId { get; set; }
    
    public string TenantId { get; set; }
    
    public string IdentityId { get; set; }

    public DateTime AddingDate { get; set; }
    
    public List<CommandName> AvailableCommands { get; set; }
}

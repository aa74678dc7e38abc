using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Represents inbox entry
    /// </summary>
    /// <param name="Id">Inbox entry identifier</param>
    /// <param name="ProcessId">Process instance identifier</param>
    /// <param name="IdentityId">Performer identity identifier</param>
    /// <param name="AddingDate">Entry adding date</param>
    /// <param name="AvailableCommands">Commands could be performed on instance by current user</param>
    internal record InboxEntryModel(Guid Id, Guid ProcessId, string IdentityId, DateTime AddingDate, List<string> AvailableCommands);
}

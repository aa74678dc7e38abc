/*
 * Maps a WorkflowInbox row to InboxEntryModel; rows are filled only through the setters, and
 * ToModel splits AvailableCommands back into a collection with Converter.FromCommaSeparatedString.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;


[TableName("WorkflowInbox")]
internal class InboxEntryEntity
{
    public InboxEntryEntity()
    {
    }

    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProcessId { get; set; }

    [DataRequired]
    [DataLength(256)]
    public string IdentityId { get; set; } = null!;

    public DateTime AddingDate { get; set; }

    /// <summary>
    /// Held as one comma-separated string; ValueConverters.InboxEntry turns filter values for this
    /// field into the same form.
    /// </summary>
    [DataRequired]
    public string AvailableCommands { get; set; } = null!;

    [DataLength(128)]
    public string? TenantId { get; set; }

    public InboxEntryModel ToModel()
        => new(
            Id,
            ProcessId,
            IdentityId,
            AddingDate,
            Converter.FromCommaSeparatedString(AvailableCommands));
}

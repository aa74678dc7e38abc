/*
 * Maps a stored inbox entry to its model, turning the comma-separated AvailableCommands string
 * back into a command collection.
 */
using System;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

internal class InboxEntryEntity
{
    public InboxEntryEntity() { }

    public Guid Id { get; set; }
    public Guid ProcessId { get; set; }
    public string IdentityId { get; set; }
    public DateTime AddingDate { get; set; }
    /// <summary>
    /// Kept as one comma-separated string; ValueConverters.InboxEntry converts search values for
    /// this field to the same form.
    /// </summary>
    public string? AvailableCommands { get; set; }
    public string? TenantId { get; set; }

    public InboxEntryModel ToModel()
        => new(Id, ProcessId, IdentityId, AddingDate, Converter.FromCommaSeparatedString(AvailableCommands));
}

/*
 * Describes one statistics record stored in the MongoDB collection named by CollectionName, with
 * the same seven fields the relational stats entity carries.
 */
using System;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB;

public class WorkflowServerStats : DynamicEntity
{
    public const string CollectionName = "WorkflowServerStats";
    public Guid Id { get; set; }
    public string Type { get; set; }
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public int Duration { get; set; }
    public bool IsSuccess { get; set; }
    public Guid? ProcessId { get; set; }
}

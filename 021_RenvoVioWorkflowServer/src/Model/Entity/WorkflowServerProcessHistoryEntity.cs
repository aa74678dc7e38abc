/*
 * Carries one step of a process's transition history as named columns for the generic row
 * accessors. The static GetItem converts a loaded row into a WorkflowServerProcessHistoryItem.
 * GetValue and SetValue share nine column names and throw ColumnIsNotExistsException on any other.
 * TransitionTime is the only nullable value-type column, so a step without a recorded time
 * survives loading. Equality and hashing cover all nine properties.
 */
using System;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowServerProcessHistoryEntity : IEntity
{
    public Guid Id { get; set; }
    
    public Guid ProcessId { get; set; }
    
    public string IdentityId { get; set; }
    
    public string AllowedToEmployeeNames { get; set; }
    
    public DateTime? TransitionTime { get; set; }
    
    public long Order { get; set; }
    
    public string InitialState { get; set; }
    
    public string DestinationState { get; set; }
    
    public string Command { get; set; }
    
    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "ProcessId" => ProcessId,
            "IdentityId" => IdentityId,
            "AllowedToEmployeeNames" => AllowedToEmployeeNames,
            "TransitionTime" => TransitionTime,
            "Order" => Order,
            "InitialState" => InitialState,
            "DestinationState" => DestinationState,
            "Command" => Command,
            _ => throw new ColumnIsNotExistsException(key)
        };
    }

    public void SetValue(string key, object value)
    {
        switch (key)
        {
            case "Id":
                Id = DataModelUtils.GetGuid(value);
                break;
            case "ProcessId":
                ProcessId = DataModelUtils.GetGuid(value);
                break;
            case "IdentityId":
                IdentityId = value as string;
                break;
            case "AllowedToEmployeeNames":
                AllowedToEmployeeNames = value as string;
                break;
            case "TransitionTime":
                // The as-cast yields null for DBNull or for any value that is not a boxed
                // DateTime, so a missing time never throws here.
                TransitionTime = value as DateTime?;
                break;
            case "Order":
                // Order is converted by DataModelUtils.CastToLong rather than unboxed, which
                // leaves the conversion from the column's stored type to that helper.
                Order = DataModelUtils.CastToLong(value);
                break;
            case "InitialState":
                InitialState = value as string;
                break;
            case "DestinationState":
                DestinationState = value as string;
                break;
            case "Command":
                Command = value as string;
                break;
            default:
                throw new ColumnIsNotExistsException(key);
        }
    }
    
    /// <summary>
    /// Copies each of the nine properties one to one into a new item. entity must not be null,
    /// because its members are read without a check.
    /// </summary>
    public static WorkflowServerProcessHistoryItem GetItem(WorkflowServerProcessHistoryEntity entity)
    {
        return new WorkflowServerProcessHistoryItem
        {
            Id = entity.Id,
            ProcessId = entity.ProcessId,
            IdentityId = entity.IdentityId,
            AllowedToEmployeeNames = entity.AllowedToEmployeeNames,
            TransitionTime = entity.TransitionTime,
            Order = entity.Order,
            InitialState = entity.InitialState,
            DestinationState = entity.DestinationState,
            Command = entity.Command
        };
    }
    
    private bool Equals(WorkflowServerProcessHistoryEntity other)
    {
        // Compares all nine properties. TransitionTime uses lifted ==, so two nulls are equal and
        // a null never equals a value.
        return Id.Equals(other.Id) && ProcessId.Equals(other.ProcessId) && IdentityId == other.IdentityId &&
               AllowedToEmployeeNames == other.AllowedToEmployeeNames && TransitionTime == other.TransitionTime && Order == other.Order &&
               InitialState == other.InitialState && DestinationState == other.DestinationState && Command == other.Command;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((WorkflowServerProcessHistoryEntity)obj);
    }

    public override int GetHashCode()
    {
        // Adds the properties one at a time because nine values exceed the eight-value limit of
        // HashCode.Combine.
        var hashCode = new HashCode();
        hashCode.Add(Id);
        hashCode.Add(ProcessId);
        hashCode.Add(IdentityId);
        hashCode.Add(AllowedToEmployeeNames);
        hashCode.Add(TransitionTime);
        hashCode.Add(Order);
        hashCode.Add(InitialState);
        hashCode.Add(DestinationState);
        hashCode.Add(Command);
        return hashCode.ToHashCode();
    }
}

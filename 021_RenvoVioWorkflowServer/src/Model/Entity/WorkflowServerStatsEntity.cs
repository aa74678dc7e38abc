/*
 * Stores one statistics record as named columns for the generic row accessors: a Type, a span from
 * DateFrom to DateTo with its Duration, a success flag and an optional process. GetValue and
 * SetValue share seven column names and throw ColumnIsNotExistsException on others. Equality and
 * hashing cover all seven.
 */
using System;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowServerStatsEntity : IEntity
{
    public Guid Id { get; set; }
    
    public string Type { get; set; }
    
    public DateTime DateFrom { get; set; }
    
    public DateTime DateTo { get; set; }
    
    public int Duration { get; set; }
    
    public bool IsSuccess { get; set; }
    
    public Guid? ProcessId { get; set; }

    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "Type" => Type,
            "DateFrom" => DateFrom,
            "DateTo" => DateTo,
            "Duration" => Duration,
            "IsSuccess" => IsSuccess,
            "ProcessId" => ProcessId,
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
            case "Type":
                Type = value as string;
                break;
            case "DateFrom":
                // Unboxing casts: both dates must be stored as DateTime, and a DBNull throws
                // InvalidCastException.
                DateFrom = (DateTime)value;
                break;
            case "DateTo":
                DateTo = (DateTime)value;
                break;
            case "Duration":
                // Duration goes through DataModelUtils.CastToInt rather than an unboxing cast.
                Duration = DataModelUtils.CastToInt(value);
                break;
            case "IsSuccess":
                IsSuccess = DataModelUtils.GetBool(value);
                break;
            case "ProcessId":
                // Only a null reference maps to null. Any other value, DBNull included, is passed
                // to DataModelUtils.GetGuid, and the result is wrapped as a Guid?.
                ProcessId = value == null ? null : DataModelUtils.GetGuid(value);
                break;
            default:
                throw new ColumnIsNotExistsException(key);
        }
    }
    
    private bool Equals(WorkflowServerStatsEntity other)
    {
        // ProcessId uses lifted ==, so two records without a process compare equal.
        return Id.Equals(other.Id) && Type == other.Type && DateFrom.Equals(other.DateFrom) && DateTo.Equals(other.DateTo) && Duration == other.Duration && IsSuccess == other.IsSuccess && ProcessId == other.ProcessId;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((WorkflowServerStatsEntity)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, Type, DateFrom, DateTo, Duration, IsSuccess, ProcessId);
    }
}

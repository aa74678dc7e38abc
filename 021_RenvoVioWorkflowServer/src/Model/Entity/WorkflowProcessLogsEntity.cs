/*
 * Holds one process log record as a row whose columns are read and written by name through
 * GetValue and SetValue, so a caller that knows only a column name can move a row in and out. Both
 * accessors accept the same nine column names and throw ColumnIsNotExistsException for any other
 * key. Equality and hashing use every column, so two instances with identical values match in sets
 * and dictionaries.
 */
using System;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowProcessLogsEntity : IEntity
{
    public Guid Id { get; set; }
    
    public Guid ProcessId { get; set; }
    
    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedOn { get; set; }
    
    public DateTime Timestamp { get; set; }
    
    public string SchemeCode { get; set; }
    
    public string Message { get; set; } 
    
    public string Properties { get; set; }
    
    public string Exception { get; set; }
    
    public string TenantId { get; set; }

    /// <summary>
    /// Returns the column's value boxed as object. Key matching is exact, so a key in different
    /// letter case throws just like an unknown one.
    /// </summary>
    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "ProcessId" => ProcessId,
            "CreatedOn" => CreatedOn,
            "Timestamp" => Timestamp,
            "SchemeCode" => SchemeCode,
            "Message" => Message,
            "Properties" => Properties,
            "Exception" => Exception,
            "TenantId" => TenantId,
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
            case "CreatedOn":
                // The unboxing cast needs a boxed DateTime. A DBNull or any other type throws
                // InvalidCastException, so these two columns cannot be loaded empty.
                CreatedOn = (DateTime)value;
                break;
            case "Timestamp":
                Timestamp = (DateTime)value;
                break;
            case "SchemeCode":
                // The as-cast turns DBNull or any non-string value into null instead of throwing,
                // so the text columns accept empty database values.
                SchemeCode = value as string;
                break;
            case "Message":
                Message = value as string;
                break;
            case "Properties":
                Properties = value as string;
                break;
            case "Exception":
                Exception = value as string;
                break;
           case "TenantId":
                TenantId = value as string;
                break;
            default:
                throw new ColumnIsNotExistsException(key);
        }
    }
    
    private bool Equals(WorkflowProcessLogsEntity other)
    {
        // Compares every column. The string == comparisons are ordinal and treat two nulls as
        // equal.
        return Id.Equals(other.Id) && ProcessId.Equals(other.ProcessId) && CreatedOn.Equals(other.CreatedOn) &&
               Timestamp.Equals(other.Timestamp) && SchemeCode == other.SchemeCode && Properties == other.Properties && Message == other.Message && Exception == other.Exception && TenantId == other.TenantId;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((WorkflowProcessLogsEntity)obj);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(Id);
        hashCode.Add(ProcessId);
        hashCode.Add(CreatedOn);
        hashCode.Add(Timestamp);
        hashCode.Add(SchemeCode);
        hashCode.Add(Message);
        hashCode.Add(Properties);
        hashCode.Add(Exception);
        hashCode.Add(TenantId);
        return hashCode.ToHashCode();
    }
}

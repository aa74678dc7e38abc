/*
 * Represents one server log record as named columns for the generic row accessors. GetValue and
 * SetValue work over the same keys and throw ColumnIsNotExistsException on any other. The level is
 * exposed under two spellings, LOGLEVEL and Level, both bound to the same property, and it crosses
 * this boundary as a number rather than as the LogLevels enum. Equality and hashing cover all
 * eight properties.
 */
using System;
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowServerLogsEntity : IEntity
{
    public Guid Id { get; set; }
    
    public DateTime Timestamp { get; set; }
    
    public string Exception { get; set; }
    
    public string Message { get; set; } 
        
    public string MessageTemplate { get; set; }
        
    public string PropertiesJson { get; set; } = null;

    public LogLevels Level { get; set; }
    
    public string RuntimeId { get; set; }
    
    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "Timestamp" => Timestamp,
            "Exception" => Exception,
            "Message" => Message,
            "MessageTemplate" => MessageTemplate,
            "PropertiesJson" => PropertiesJson,
            "LOGLEVEL" => (short)Level,
            "Level" => (short)Level,
            "RuntimeId"=> RuntimeId,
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
            case "Timestamp":
                Timestamp = (DateTime)value;
                break;
            case "Exception":
                Exception = value as string;
                break;
            case "Message":
                Message = value as string;
                break;
            case "MessageTemplate":
                MessageTemplate = value as string;
                break;
            case "PropertiesJson":
                PropertiesJson = value as string;
                break;
            case "LOGLEVEL":
            case "Level":
                // PostgreSQL reads the column as a short, MySQL as a byte.
                Level = (LogLevels)Convert.ToByte(value);
                break;
            case "RuntimeId" :
                RuntimeId = value as string;
                break;
            default:
                throw new ColumnIsNotExistsException(key);
        }
    }
    
    private bool Equals(WorkflowServerLogsEntity other)
    {
        return Id.Equals(other.Id) && Timestamp.Equals(other.Timestamp) && Exception == other.Exception && Message == other.Message && MessageTemplate == other.MessageTemplate && PropertiesJson == other.PropertiesJson && Level == other.Level && RuntimeId == other.RuntimeId;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((WorkflowServerLogsEntity)obj);
    }

    public override int GetHashCode()
    {
        // Level is cast to int before hashing. With eight values this call uses the largest
        // HashCode.Combine overload.
        return HashCode.Combine(Id, Timestamp, Exception, Message, MessageTemplate, PropertiesJson, (int)Level, RuntimeId);
    }
}

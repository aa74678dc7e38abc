/*
 * Maps one workflow scheme row to named columns and back. GetValue and SetValue share the same
 * column names and reject unknown ones with ColumnIsNotExistsException. SetValue also accepts two
 * extra column names and drops their values, so a row read with those columns still loads.
 * Equality and the hash cover all ten properties, which keeps the two consistent.
 */
using System;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowSchemeExEntity : IEntity
{
    public Guid Id { get; set; }
    
    public string Code { get; set; }
    
    public string TenantId { get; set; }
    
    public string Scheme { get; set; }
    
    public bool DeleteFinalized { get; set; }
    
    public bool DontFillIndox { get; set; }
    
    public bool DontPreExecute { get; set; }
    
    public string Tags { get; set; }
    
    public bool AutoStart { get; set; }
    
    public string DefaultForm { get; set; }
    

    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "Code" => Code,
            "TenantId" => TenantId,
            "Scheme" => Scheme,
            "DeleteFinalized" => DeleteFinalized,
            "DontFillIndox" => DontFillIndox,
            "DontPreExecute" => DontPreExecute,
            "Tags" => Tags,
            "DefaultForm" => DefaultForm,
            "AutoStart" => AutoStart,
            _ => throw new ColumnIsNotExistsException(key)
        };
    }

    public void SetValue(string key, object value)
    {
        switch (key)
        {
            case "Id":
                // Unboxing cast: the value must already be a boxed Guid. This differs from the
                // other entities, whose Id goes through DataModelUtils.GetGuid.
                Id = (Guid)value;
                break;
            case "Code":
                // Direct string cast: a DBNull here throws InvalidCastException, and the same
                // holds for Scheme, Tags and DefaultForm. A null reference is accepted and stored
                // as null.
                Code = (string)value;
                break;
            case "TenantId":
                // TenantId is the one text column in this entity that maps DBNull to null instead
                // of throwing.
                TenantId = value == DBNull.Value ? null : (string)value;
                break;
            case "Scheme":
                Scheme = (string)value;
                break;
            case "DeleteFinalized":
                // The flag columns go through DataModelUtils.GetBool instead of a cast. That
                // helper handles the conversion from whatever the row holds.
                DeleteFinalized = DataModelUtils.GetBool(value);
                break;
            case "DontFillIndox":
                DontFillIndox = DataModelUtils.GetBool(value);
                break;
            case "DontPreExecute":
                DontPreExecute = DataModelUtils.GetBool(value);
                break;
            case "Tags":
                Tags = (string)value;
                break;
            case "DefaultForm":
                DefaultForm = (string)value;
                break;
            case "AutoStart":
                AutoStart = DataModelUtils.GetBool(value);
                break;
            case "CanBeInlined":
            case "InlinedSchemes":
                // Columns of the engine's table that the server's view of a scheme does not keep.
                break;
            default:
                throw new ColumnIsNotExistsException(key);
        }
    }
    
    private bool Equals(WorkflowSchemeExEntity other)
    {
        return Id == other.Id && 
               Code == other.Code && 
               TenantId == other.TenantId && 
               Scheme == other.Scheme && 
               DeleteFinalized == other.DeleteFinalized && 
               DontFillIndox == other.DontFillIndox && 
               DontPreExecute == other.DontPreExecute && 
               Tags == other.Tags &&
               AutoStart == other.AutoStart &&
               DefaultForm == other.DefaultForm;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((WorkflowSchemeExEntity)obj);
    }

    public override int GetHashCode()
    {
        // HashCode.Combine takes at most eight values, so the ten properties are folded in nested
        // groups. Every property still contributes to the result.
        return HashCode.Combine(Id, Code, TenantId, HashCode.Combine(Scheme, DeleteFinalized, DontFillIndox, DontPreExecute, Tags,
            HashCode.Combine(AutoStart, DefaultForm)));
    }
}

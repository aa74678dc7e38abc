/*
 * Database entity for a workflow server user, mapping column names to properties through GetValue
 * and SetValue and converting to the User and UserEditModel views. Roles is stored as a JSON
 * string array and parsed into a list by both conversions. Equality and hashing compare all ten
 * columns.
 */
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.WorkflowServer.Model.Users;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowServerUserEntity : IEntity
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? Email { get; set; }

    public string? Phone { get; set; }

    public string? TenantId { get; set; }

    public string? Extensions { get; set; }

    public string? Roles { get; set; }

    public Guid Lock { get; set; }

    public string? ExternalId { get; set; }

    public bool IsLocked { get; set; }

    /// <summary>
    /// Each known column returns its property, with Guid and bool values boxed; any other key
    /// throws ColumnIsNotExistsException.
    /// </summary>
    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "Name" => Name,
            "Email" => Email,
            "Phone" => Phone,
            "TenantId" => TenantId,
            "Extensions" => Extensions,
            "Roles" => Roles,
            "Lock" => Lock,
            "ExternalId" => ExternalId,
            "IsLocked" => IsLocked,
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
            case "Name":
                // Values that are not strings, including database nulls, become null through the
                // as cast.
                Name = value as string;

                break;
            case "Email":
                Email = value as string;

                break;
            case "Phone":
                Phone = value as string;

                break;
            case "TenantId":
                TenantId = value as string;

                break;
            case "Extensions":
                Extensions = value as string;

                break;
            case "Roles":
                Roles = value as string;

                break;
            case "ExternalId":
                ExternalId = value as string;

                break;
            case "Lock":
                Lock = DataModelUtils.GetGuid(value);

                break;
            case "IsLocked":
                // DataModelUtils.GetBool turns the raw column value into the bool flag.
                IsLocked = DataModelUtils.GetBool(value);

                break;

            default:
                throw new ColumnIsNotExistsException(key);
        }
    }

    public static User GetModel(WorkflowServerUserEntity user)
    {
        // Roles must hold a JSON string array such as ["Admin","User"]; a null Roles column makes
        // DeserializeObject throw, and the text "null" yields a null list despite the ! operator.
        return new User
        {
            Id = user.Id,
            Email = user.Email,
            Phone = user.Phone,
            Name = user.Name,
            ExternalId = user.ExternalId,
            Extensions = user.Extensions,
            TenantId = user.TenantId,
            IsLocked = user.IsLocked,
            Roles = JsonConvert.DeserializeObject<List<string>>(user.Roles)!,
            Lock = user.Lock
        };
    }

    /// <summary>
    /// Same fields as GetModel but in the edit model. Login, DomainLogin and external logins stay
    /// unset until WorkflowServerUserCredentialEntity.AddCredentials fills them.
    /// </summary>
    public static UserEditModel GetEditModel(WorkflowServerUserEntity user)
    {
        return new UserEditModel
        {
            Email = user.Email,
            Phone = user.Phone,
            Id = user.Id,
            Name = user.Name,
            TenantId = user.TenantId,
            Extensions = user.Extensions,
            IsLocked = user.IsLocked,
            ExternalId = user.ExternalId,
            Lock = user.Lock,
            Roles = JsonConvert.DeserializeObject<List<string>>(user.Roles)!
        };
    }

    private bool Equals(WorkflowServerUserEntity other)
    {
        // Roles is compared as raw JSON text, so ["a","b"] and [ "a", "b" ] count as different.
        return Id.Equals(other.Id) && Name == other.Name && Email == other.Email && Phone == other.Phone &&
               TenantId == other.TenantId && Extensions == other.Extensions && Roles == other.Roles &&
               Lock.Equals(other.Lock) && ExternalId == other.ExternalId && IsLocked == other.IsLocked;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact runtime type, so a derived entity never equals a base one.
        return obj.GetType() == this.GetType() && Equals((WorkflowServerUserEntity)obj);
    }

    public override int GetHashCode()
    {
        // Adds the same ten fields Equals compares, so equal entities get equal hash codes.
        var hashCode = new HashCode();
        hashCode.Add(Id);
        hashCode.Add(Name);
        hashCode.Add(Email);
        hashCode.Add(Phone);
        hashCode.Add(TenantId);
        hashCode.Add(Extensions);
        hashCode.Add(Roles);
        hashCode.Add(Lock);
        hashCode.Add(ExternalId);
        hashCode.Add(IsLocked);
        return hashCode.ToHashCode();
    }
}

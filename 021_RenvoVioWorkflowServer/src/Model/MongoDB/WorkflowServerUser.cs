/*
 * Stores a server user as a MongoDB document and turns it into the User and UserEditModel shapes.
 * GetModelExpression and GetModel perform the same mapping: one is an expression tree that can be
 * handed to a query as a projection, the other is plain code for an already loaded document.
 * BuildSort and BuildFilter produce driver definitions for listing users. The sort is optional and
 * caller-chosen with a fixed fallback, and the filter narrows by each non-blank field of a
 * UserFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MongoDB.Driver;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.WorkflowServer.Model.Users;

namespace RenvoVio.WorkflowServer.Model.MongoDB;

public class WorkflowServerUser : DynamicEntity
{
    public const string CollectionName = "WorkflowServerUser";
    public static readonly Expression<Func<WorkflowServerUser, User>> GetModelExpression = x => new User
    {
        Id = x.Id,
        Email = x.Email,
        Phone = x.Phone,
        Name = x.Name,
        ExternalId = x.ExternalId,
        Extensions = x.Extensions,
        TenantId = x.TenantId,
        IsLocked = x.IsLocked,
        Roles = x.Roles,
        Lock = x.Lock
    };

    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string TenantId { get; set; }
    public string Extensions { get; set; }
    public Guid Lock { get; set; }
    public string ExternalId { get; set; }
    public bool IsLocked { get; set; }

    /// <summary>
    /// Starts as an empty list, so a newly created user has no null Roles. The mappers pass this
    /// same list instance to the model, so a change made through one shows in the other.
    /// </summary>
    public List<string> Roles { get; set; } = [];

    public static User GetModel(WorkflowServerUser user)
    {
        return new User
        {
            Id = user.Id,
            Phone = user.Phone,
            Email = user.Email,
            Name = user.Name,
            ExternalId = user.ExternalId,
            Extensions = user.Extensions,
            TenantId = user.TenantId,
            IsLocked = user.IsLocked,
            Roles = user.Roles,
            Lock = user.Lock
        };
    }

    public static UserEditModel GetEditModel(WorkflowServerUser user)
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
            Roles = user.Roles
        };
    }

    internal static SortDefinition<WorkflowServerUser> BuildSort(ColumnSort sort)
    {
        if (sort != null)
        {
            // The column name is used as the document field name after CapitalizeFirst. It is not
            // checked against the class's properties.
            var field = sort.Column.CapitalizeFirst();
            var sortFunc = sort.Direction == RenvoVio.Workflow.Core.Persistence.SortDirection.Asc
                ? Builders<WorkflowServerUser>.Sort.Ascending(field)
                : Builders<WorkflowServerUser>.Sort.Descending(field);
            return sortFunc;
        }

        // With no sort given, users are ordered by TenantId and then by Name within each tenant,
        // both ascending.
        return Builders<WorkflowServerUser>.Sort
            .Ascending(x => x.TenantId)
            .Ascending(x => x.Name);
    }


    internal static FilterDefinition<WorkflowServerUser> BuildFilter(UserFilter filter)
    {
        var filterBuilder = Builders<WorkflowServerUser>.Filter;
        // filter must not be null. Criteria are combined with AND starting from the
        // match-everything filter, so an empty UserFilter returns every user.
        var result = filterBuilder.Empty;

        if (!string.IsNullOrWhiteSpace(filter.Name))
        {
            // Both sides are lowered, which makes the check a case-insensitive substring test: a
            // filter Name of MIN matches a stored Admin.
            var nameToLower = filter.Name.ToLower();
            result &= filterBuilder.Where(x => x.Name.ToLower().Contains(nameToLower));
        }

        if (!string.IsNullOrWhiteSpace(filter.Role))
        {
            // The role check is an exact, case-sensitive membership test, unlike the text fields.
            result &= filterBuilder.Where(x => x.Roles.Contains(filter.Role));
        }

        if (!string.IsNullOrWhiteSpace(filter.Email))
        {
            var emailToLower = filter.Email.ToLower();
            result &= filterBuilder.Where(x => x.Email.ToLower().Contains(emailToLower));
        }

        if (!string.IsNullOrWhiteSpace(filter.Phone))
        {
            var phoneToLower = filter.Phone.ToLower();
            result &= filterBuilder.Where(x => x.Phone.ToLower().Contains(phoneToLower));
        }

        if (!string.IsNullOrWhiteSpace(filter.TenantId))
        {
            var tenantIdToLower = filter.TenantId.ToLower();
            result &= filterBuilder.Where(x => x.TenantId.ToLower().Contains(tenantIdToLower));
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // A search that parses as a Guid matches only by Id. Any other text is matched as a
            // lowered substring against name, email, phone and tenant, or exactly against one
            // role, and a hit in any one of them is enough.
            if (Guid.TryParse(filter.Search, out var userId))
            {
                result &= filterBuilder.Where(x => x.Id.Equals(userId));
            }
            else
            {
                var searchToLower = filter.Search.ToLower();
                result &= filterBuilder.Where(x =>
                    x.Name.ToLower().Contains(searchToLower) ||
                    x.Roles.Contains(filter.Search) ||
                    x.Email.ToLower().Contains(searchToLower) ||
                    x.Phone.ToLower().Contains(searchToLower) ||
                    x.TenantId.ToLower().Contains(searchToLower)
                );
            }
        }

        return result;
    }
}

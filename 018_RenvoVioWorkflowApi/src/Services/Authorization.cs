/*
 * Defines two enums: what a permission rule applies to, an operation or a tenant, and the rule's
 * effect, where Allow is explicitly 0 and so is the default value.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace RenvoVio.Workflow.Api.Services;

internal enum PermissionRuleType
{
    Operation,
    Tenant
}

internal enum Effect
{
    Allow = 0,
    Deny = 1
}

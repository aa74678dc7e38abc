/*
 * Mutable authorization settings that Operation.Map passes to RequireAuthorization to pin the
 * authentication scheme.
 */
using Microsoft.AspNetCore.Authorization;

namespace RenvoVio.Workflow.Api.Builder;

#nullable disable
internal class AuthorizeData : IAuthorizeData
{
    public string Policy { get; set; }
    
    public string Roles { get; set; }
    
    public string AuthenticationSchemes { get; set; }
}

/*
 * Admin credentials and authentication switches; the OpenIddict server is disabled by default.
 */
namespace RenvoVio.WorkflowServer.Model;

public class Security
{
    public string AdminLogin { get; set; }
    public string AdminPassword { get; set; }
    public bool AuthEnabled { get; set; }
    public bool DisableOpenIddictServer { get; set; } = true;
}

/*
 * Role name constants, each prefixed "WFS.", for anonymous, authorized and owner.
 */
namespace RenvoVio.WorkflowServer.Forms
{
    public static class Roles
    {
        public const string Anonymous = "WFS.Anonymous";
        public const string Authorized = "WFS.Authorized";
        public const string Owner = "WFS.Owner";
    }
}

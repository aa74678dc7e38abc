/*
 * Numbered access levels, with anonymous as 0 and authorized as 1.
 */
namespace RenvoVio.WorkflowServer.Forms
{
    public enum AccessType
    {
        Anonymous = 0,
        Authorized = 1,
    }
}

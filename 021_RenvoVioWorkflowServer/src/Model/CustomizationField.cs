/*
 * Customization fields: primary 0, background 1, logo 2.
 */
namespace RenvoVio.WorkflowServer.Model
{
    public enum CustomizationField
    {
        Primary = 0,
        Background = 1,
        Logo = 2
    }
}

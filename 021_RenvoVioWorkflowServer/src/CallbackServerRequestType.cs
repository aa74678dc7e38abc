/*
 * Names two callback server request kinds, Json and Legacy.
 */
namespace RenvoVio.WorkflowServer
{
    public enum CallbackServerRequestType
    {
        Json,
        Legacy
    }
}

namespace RenvoVio.WorkflowServer.Services.Oracle
{
    /// <summary>
    /// Used for priority loading of Oracle DLLs
    /// </summary>
    internal class Fake
    {
    }
}

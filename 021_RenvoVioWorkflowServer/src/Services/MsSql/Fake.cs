namespace RenvoVio.WorkflowServer.Services.MsSql
{
    /// <summary>
    /// Used for priority loading of Microsoft.Data.SqlClient DLL
    /// </summary>
    internal class Fake
    {
    }
}

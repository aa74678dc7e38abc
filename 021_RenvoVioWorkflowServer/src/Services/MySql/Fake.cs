namespace RenvoVio.WorkflowServer.Services.MySql;

/// <summary>
/// Used for priority loading of MySQL DLLs
/// </summary>
internal class Fake
{

}

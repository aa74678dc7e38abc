namespace RenvoVio.WorkflowServer.Model.DataEntities
{
    /// <summary>
    /// Namespace anchor: files import this namespace, which holds no other type yet.
    /// </summary>
    internal class Fake
    {
    }
}

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Type is unknown because type was load to non-original process scheme
    /// </summary>
    public class UnknownParameterType
    {
    }
}

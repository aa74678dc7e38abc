namespace RenvoVio.WorkflowServer.Integration.Base.Interfaces
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        /// <summary>
        /// Empty placeholder type.
        /// </summary>
        public Fake()
        {
            
        }
    }
}

namespace RenvoVio.WorkflowServer.Integration.Base.Classes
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

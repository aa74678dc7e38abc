namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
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

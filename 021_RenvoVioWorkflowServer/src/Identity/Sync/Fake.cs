namespace RenvoVio.WorkflowServer.Identity.Sync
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

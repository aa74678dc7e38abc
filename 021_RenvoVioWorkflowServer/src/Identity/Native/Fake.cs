namespace RenvoVio.WorkflowServer.Identity.Native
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

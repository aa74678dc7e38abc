namespace RenvoVio.Workflow.MSSQL
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        /// <summary>
        /// Empty placeholder type: the server imports this namespace, the SQL Server provider
        /// itself lives in RenvoVio.Workflow.DbPersistence.
        /// </summary>
        public Fake()
        {
            
        }
    }
}

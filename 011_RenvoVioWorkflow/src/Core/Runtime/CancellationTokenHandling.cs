namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Ignore is declared first, so default(CancellationTokenHandling) is Ignore.
    /// </summary>
    public enum CancellationTokenHandling
    {
        /// <summary>
        /// Execution will be finished as if the process was completed normally
        /// </summary>
        Ignore, 
        
        /// <summary>
        /// Execution will be finalized as if an error occurred. The exception will be thrown as ProcessCancellationException
        /// </summary>
        Throw
    }
}

using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    ///     Class for exceptions of process alredy exists in database.
    /// </summary>
    public class ProcessAlredyExistsException:Exception
    {
        /// <summary>
        /// Constructor for ProcessAlredyExistsException.
        /// </summary>
        public ProcessAlredyExistsException() 
        {
        }
    }
}

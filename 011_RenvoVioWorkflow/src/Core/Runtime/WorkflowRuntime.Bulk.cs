using System.Threading;
using RenvoVio.Workflow.Core.Runtime.Bulk;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        private IBulkApi _bulk;

        /// <summary>
        /// Runtime operations over many processes at once; created on first use.
        /// </summary>
        public IBulkApi Bulk
        {
            get
            {
                if (_bulk == null)
                {
                    Interlocked.CompareExchange(ref _bulk, new BulkApi(this), null);
                }

                return _bulk;
            }
        }
    }
}

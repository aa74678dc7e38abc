/*
 * Carries one page of results: the items in Data plus a separate integer Count that callers fill
 * in.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Async;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Model
{
    public class PagedResponse<T>
    {
        public List<T> Data { get; set; }

        public int Count { get; set; }
    }
}

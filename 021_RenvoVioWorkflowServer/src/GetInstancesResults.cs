/*
 * Wraps one page of result rows, each a column-to-value dictionary, together with a total count;
 * Empty returns a new empty list and zero.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer
{
    public class GetInstancesResults
    {
        public List<Dictionary<string, object>> items;

        public long count;

        public GetInstancesResults(List<Dictionary<string, object>> _items, long _count)
        {
            items = _items;

            count = _count;
        }

        public static GetInstancesResults Empty()
        {
            return new GetInstancesResults(new List<Dictionary<string, object>>(), 0);
        }
    }
}

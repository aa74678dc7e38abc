/*
 * A concurrent queue that drops its oldest items whenever Count exceeds Size.
 */
using System.Collections.Concurrent;

namespace RenvoVio.Workflow.Core.Utils
{
    public class FixedSizedQueue<T> : ConcurrentQueue<T>
    {
        private readonly object _syncObject = new object();

        public int Size { get; }
        
        public FixedSizedQueue(int size)
        {
            Size = size;
        }

        /// <summary>
        /// Hides Enqueue rather than overriding it, so calls made through a
        /// ConcurrentQueue&lt;T&gt; reference skip trimming. With Size 3, adding a fourth item
        /// dequeues the first.
        /// </summary>
        public new void Enqueue(T obj)
        {
            base.Enqueue(obj);
            lock (_syncObject)
            {
                while (Count > Size)
                {
                    if (!TryDequeue(out var _)) break;
                }
            }
        }
    }
}

/*
 * Counts the occurrences of each value in a dictionary, keeping only the values whose count is
 * above zero.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Utils
{
    /// <summary>
    /// Multiset
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    internal sealed class MultiSet<T> where T : notnull
    {
        private readonly Dictionary<T, int> _counts = new Dictionary<T, int>();

        /// <summary>
        /// Returns the count after the add: adding "a" twice returns 1, then 2.
        /// </summary>
        public int Add(T value)
        {
            if (_counts.TryGetValue(value, out var count))
            {
                count++;
                _counts[value] = count;
                return count;
            }
            _counts[value] = 1;
            return 1;
        }

        /// <summary>
        /// Returns the remaining count. At zero the key is removed, so Contains turns false, and
        /// removing an absent value returns 0 and changes nothing.
        /// </summary>
        public int Remove(T value)
        {
            if (!_counts.TryGetValue(value, out var count))
            {
                return 0;
            }

            count--;

            if (count <= 0)
            {
                _counts.Remove(value);
                return 0;
            }
            _counts[value] = count;
            return count;
        }

        public int GetCount(T value)
        {
            if (!_counts.TryGetValue(value, out var count))
            {
                return 0;
            }

            return count;
        }

        /// <summary>
        /// Sums all the counts, visiting each distinct value once.
        /// </summary>
        public int GetTotalCount()
        {
            int total = 0;
            foreach (var count in _counts.Values)
            {
                total += count;
            }

            return total;
        }

        public bool Contains(T value)
        {
            return _counts.ContainsKey(value);
        }
    }
}

/*
 * Keeps providers of type T grouped by scheme code, with "*" holding those registered for every
 * scheme, and gives derived classes the providers that apply to a scheme. Each registration takes
 * the next counter number, and that number orders providers across groups. A ReaderWriterLockSlim
 * lets lookups run together while registration and Clear run alone. Lookups return a collection
 * built under the lock, so later registrations do not change one already returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace RenvoVio.Workflow.Core.Runtime
{
    public abstract class BaseAggregatingProvider<T>
    {
        private const string UniversalName = "*";
        private ReaderWriterLockSlim _readerWriterLock = new ReaderWriterLockSlim();
        private Dictionary<string, SortedDictionary<int, T>> _providers = new Dictionary<string, SortedDictionary<int, T>>() { { UniversalName, new SortedDictionary<int, T>() } };
        private int _cnt;
        
        protected IEnumerable<T> GetOrderedProviders(string schemeCode)
        {
            // Reversing the registration order puts the newest provider first: A universal (1), B
            // for S (2) and C universal (3) give C, B, A for S, and C, A for any other scheme.
            return GetProviders(schemeCode).Reverse();
        }
        
        protected IEnumerable<T> GetProviders(string schemeCode)
        {
            _readerWriterLock.EnterReadLock();
            try
            {
                // A null or empty code, or one with no scheme-specific providers, yields only the
                // universal group. The emptiness test also keeps a null key away from ContainsKey.
                if (!String.IsNullOrEmpty(schemeCode) && _providers.ContainsKey(schemeCode))
                {
                    var customList = _providers[schemeCode];
                    var universalList = _providers[UniversalName];
                    var resultList = new SortedDictionary<int, T>();
                    foreach (var v in customList)
                        resultList.Add(v.Key, v.Value);

                    foreach (var v in universalList)
                        resultList.Add(v.Key, v.Value);

                    return resultList.Values;
                }
                else
                {
                    return _providers[UniversalName].Values.ToList();
                }
            }
            finally
            {
                _readerWriterLock.ExitReadLock();
            }
        }
        
        public void RegisterProvider(T provider, List<string> schemes = null)
        {
            _readerWriterLock.EnterWriteLock();
            try
            {
                // One number per call is shared by every listed scheme, so keys never collide when
                // groups merge. A scheme named twice in the list makes Add throw, and Clear leaves
                // the counter as it is.
                _cnt++;
                var current = _cnt;
                if (schemes == null || schemes.Count == 0)
                {
                    _providers[UniversalName].Add(current, provider);
                }
                else
                {
                    foreach (var schemeCode in schemes)
                    {
                        if (_providers.ContainsKey(schemeCode))
                        {
                            _providers[schemeCode].Add(current, provider);
                        }
                        else
                        {
                            _providers.Add(schemeCode, new SortedDictionary<int, T>() { { current, provider } });
                        }
                    }
                }
            }
            finally
            {
                _readerWriterLock.ExitWriteLock();
            }
        }
        
        public void Clear()
        {
            _readerWriterLock.EnterWriteLock();
            try
            {
                _providers = new Dictionary<string, SortedDictionary<int, T>>() { { UniversalName, new SortedDictionary<int, T>() } };
            }
            finally
            {
                _readerWriterLock.ExitWriteLock();
            }
        }
    }
}

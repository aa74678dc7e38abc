/*
 * Caches the result of an async data source for a lifetime in milliseconds that is read again on
 * every call. A lifetime of 0 bypasses the cache and fetches each time, and -1 keeps cached data
 * until ResetAsync. Other values expire the data after that many milliseconds. Readers check
 * freshness under a shared lock, and only one caller at a time refreshes under the exclusive lock.
 * Each fetch can be retried according to settings that are also read per fetch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using RenvoVio.Workflow.Core;

namespace RenvoVio.WorkflowServer.Utils;

/// <summary>
/// The parameterless constructor disables retry, and the default count and delay then go unused.
/// </summary>
public class LifetimeCacheRetrySettings
{
    public LifetimeCacheRetrySettings()
    {
        IsRetryAllowed = false;
    }

    public LifetimeCacheRetrySettings(int retries, int retryDelay)
    {
        IsRetryAllowed = true;
        Retries = retries;
        RetryDelay = retryDelay;
    }

    public bool IsRetryAllowed { get; private set; }

    public int Retries { get; } = 5;

    public int RetryDelay { get; } = 100;

    /// <summary>
    /// Retries above 0 enable retry, and a RetryDelay of 0 or less falls back to the delay of a new
    /// CacheSettings instance. Zero or negative retries disable retry.
    /// </summary>
    public static LifetimeCacheRetrySettings FromCacheSetting(CacheSettings cacheSettings)
    {
        if (cacheSettings.Retries > 0)
        {
            var retryDelay = cacheSettings.RetryDelay > 0
                ? cacheSettings.RetryDelay
                : new CacheSettings().RetryDelay;

            return new LifetimeCacheRetrySettings(cacheSettings.Retries, retryDelay);
        }

        return new LifetimeCacheRetrySettings();
    }
}

public sealed class LifetimeCache<T>
{
    private readonly Func<Task<T>> _getDataAsync;

    private readonly Func<Task<int>> _getLifetimeAsync;
    private readonly Func<Task<LifetimeCacheRetrySettings>> _getRetrySettingsAsync;

    private readonly AsyncReaderWriterLock _lock = new AsyncReaderWriterLock();

    private T _cachedData;

    /// <summary>
    /// Time of the last stored fetch. Null means nothing is cached, either before the first fetch
    /// or after ResetAsync.
    /// </summary>
    private DateTime? RequestDate { get; set; }

    /// <summary>
    /// Creates cache instance
    /// </summary>
    /// <param name="getDataAsync">Method to get target data</param>
    /// <param name="getLifetimeAsync">Method to get cache lifetime in mileseconds, 0 - lifetime disabled</param>
    public LifetimeCache(Func<Task<T>> getDataAsync, Func<Task<int>> getLifetimeAsync, Func<Task<LifetimeCacheRetrySettings>> getRetrySettingsAsync) : this(getDataAsync, getLifetimeAsync)
    {
        _getRetrySettingsAsync = getRetrySettingsAsync;
    }

    /// <summary>
    /// Creates cache instance
    /// </summary>
    /// <param name="getDataAsync">Method to get target data</param>
    /// <param name="getLifetimeAsync">Method to get cache lifetime in mileseconds, 0 - lifetime disabled</param>
    public LifetimeCache(Func<Task<T>> getDataAsync, Func<Task<int>> getLifetimeAsync)
    {
        _getDataAsync = getDataAsync;
        _getLifetimeAsync = getLifetimeAsync;
        _getRetrySettingsAsync = () =>
        {
            return Task.FromResult(new LifetimeCacheRetrySettings());
        };
    }

    /// <summary>
    /// Return target data
    /// </summary>
    /// <returns>Value: T - target data, Value2: bool - refreshed or received form cache</returns>
    public async Task<(T, bool)> GetDataAsync()
    {
        var timeout = await _getLifetimeAsync.Invoke().ConfigureAwait(false);

        // With lifetime 0 the result is reported as refreshed and is neither stored nor
        // timestamped.
        if (timeout == 0)
        {
            var data = await GetDataWithRetryAsync().ConfigureAwait(false);
            return (data, true);
        }

        using (await _lock.ReaderLockAsync().ConfigureAwait(false))
        {
            if (IsDataCachedAndInvalidate(timeout))
            {
                return (_cachedData, false);
            }
        }

        using (await _lock.WriterLockAsync().ConfigureAwait(false))
        {
            // Checked again because another caller may have refreshed the data between releasing
            // the reader lock and getting the writer lock.
            if (IsDataCachedAndInvalidate(timeout))
            {
                return (_cachedData, false);
            }

            _cachedData = await GetDataWithRetryAsync().ConfigureAwait(false);
            // Set only after a fetch succeeds. If the fetch throws, the previous data and
            // timestamp stay as they were.
            RequestDate = DateTime.Now;

            return (_cachedData, true);
        }
    }

    /// <summary>
    /// True when data was stored and is still fresh. Example: data stored at 10:00:00.000 with
    /// timeout 5000 stays valid through 10:00:05.000 inclusive. With -1 it never expires.
    /// </summary>
    bool IsDataCachedAndInvalidate(int timeout)
    {
        if (RequestDate.HasValue)
        {
            if (timeout != -1)
            {
                return RequestDate.Value.AddMilliseconds(timeout) >= DateTime.Now;
            }
            return true;
        }
        return false;
    }

    private async Task<T> GetDataWithRetryAsync()
    {
        var retrySettings = await _getRetrySettingsAsync.Invoke().ConfigureAwait(false);
        if (retrySettings.IsRetryAllowed)
        {
            return await _getDataAsync
                         .RetryAsync(retrySettings.Retries, TimeSpan.FromMilliseconds(retrySettings.RetryDelay), CancellationToken.None, _ => true, true)
                         .ConfigureAwait(false);
        }

        return await _getDataAsync.Invoke().ConfigureAwait(false);
    }

    public async Task ResetAsync()
    {
        using (await _lock.WriterLockAsync())
        {
            _cachedData = default(T);
            RequestDate = default(DateTime?);
        }
    }
}

/*
 * Caches callback-server endpoints grouped by callback method. Every public lookup first calls
 * FillAsync, which asks a LifetimeCache for the settings list. Only when the cache reports fresh
 * data does FillAsync rebuild the index, under a writer lock. The lookups then read the index
 * under a reader lock and return new lists. ResetAsync resets the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Utils;

namespace RenvoVio.WorkflowServer.Callback;

public sealed class CallbackServerConfiguration
{
    /// <summary>
    /// The cache lifetime and retry settings come from the ServerSettings read once in the
    /// constructor.
    /// </summary>
    private readonly LifetimeCache<List<Settings>> _cache;

    private readonly AsyncReaderWriterLock _lock = new();

    /// <summary>
    /// Maps each callback method to a dictionary from endpoint name to endpoint.
    /// </summary>
    private readonly Dictionary<CallbackMethod, Dictionary<string, CallbackEndpoint>> _searchByMethod = new();

    public CallbackServerConfiguration(Func<Task<ServerSettings>> getSettingsAsync,
        Func<Task<List<Settings>>> getCallbackServersSettingsAsync)
    {
        // The settings are fetched once, synchronously. Later changes to the cache settings do not
        // reach this cache.
        var settings = getSettingsAsync().Result;
        _cache = new LifetimeCache<List<Settings>>(getCallbackServersSettingsAsync,
            () => Task.FromResult(settings.SettingsCache.Lifetime),
            () => Task.FromResult(LifetimeCacheRetrySettings.FromCacheSetting(settings.SettingsCache)));
    }

    public async Task<List<(string name, CallbackEndpoint endpoint)>> GetAllEndpointsByMethodAsync(
        CallbackMethod method)
    {
        await FillAsync().ConfigureAwait(false);
        using var _ = await _lock.ReaderLockAsync().ConfigureAwait(false);
        // A method with no endpoints yields an empty list, not null.
        return _searchByMethod.ContainsKey(method)
            ? _searchByMethod[method].Select(kvp => (kvp.Key, kvp.Value)).ToList()
            : new List<(string name, CallbackEndpoint endpoint)>();
    }

    public async Task<Dictionary<CallbackMethod, List<(string name, CallbackEndpoint endpoint)>>>
        GetAllEndpointsByMethodsAsync(List<CallbackMethod> methods)
    {
        await FillAsync().ConfigureAwait(false);
        using var _ = await _lock.ReaderLockAsync().ConfigureAwait(false);
        var dict = new Dictionary<CallbackMethod, List<(string name, CallbackEndpoint endpoint)>>();
        // Every requested method gets a key, with an empty list if it has no endpoints. A method
        // listed twice just writes the same key again.
        foreach (var method in methods)
        {
            dict[method] = _searchByMethod.ContainsKey(method)
                ? _searchByMethod[method].Select(kvp => (kvp.Key, kvp.Value)).ToList()
                : new List<(string name, CallbackEndpoint endpoint)>();
        }

        return dict;
    }

    private async Task FillAsync()
    {
        var (settings, updated) = await _cache.GetDataAsync();

        if (!updated)
        {
            return;
        }

        using var _ = await _lock.WriterLockAsync().ConfigureAwait(false);

        // Clearing first drops any method that is no longer in the settings.
        _searchByMethod.Clear();
        foreach (var setting in settings)
        {
            // A setting whose Name does not parse as a CallbackMethod is skipped.
            if (CallbackMethodExtensions.TryParseCallbackMethod(setting.Name, out var method))
            {
                // Endpoints with a null or empty Url are dropped. If two settings parse to the
                // same method, the later one replaces the earlier.
                _searchByMethod[method] = setting.Value.Where(kvp => !string.IsNullOrEmpty(kvp.Value.Url))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }
    }

    public async Task ResetAsync()
    {
        await _cache.ResetAsync().ConfigureAwait(false);
    }
}

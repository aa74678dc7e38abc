/*
 * Resolves which callback server endpoint handles a named rule, action, condition or parameter for
 * a workflow scheme, and lists the endpoints that receive workflow events. For each scheme and
 * each kind of name it keeps a LifetimeCache whose loader asks every configured server's
 * name-listing endpoint for that scheme. The loader then maps each returned name to the same
 * server's execution endpoints, and the cache lifetime comes from the CallBackCacheTimeout
 * setting. LocateMethodAsync and GetAllMethodsAsync read these caches, while LocateEventAsync goes
 * straight to the server configuration. ResetAsync resets every cache created so far and then the
 * server configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Utils;

// ReSharper disable once CheckNamespace
namespace RenvoVio.WorkflowServer.Callback
{
    public sealed class CallbackLocator
    {
        /// <summary>
        /// Settings getter shared with the server configuration; it is called again every time a
        /// cache asks for its timeout, so changed settings take effect there.
        /// </summary>
        private readonly Func<Task<ServerSettings>> _getSettingsAsync;
        private readonly ICallbackCommunication _callbackCommunication;
        private readonly CallbackServerConfiguration _callbackServerConfiguration;

        public CallbackLocator(Func<Task<ServerSettings>> getSettingsAsync, ICallbackCommunication callbackCommunication, Func<Task<List<Settings>>> getCallbackServersSettingsAsync)
        {
            _getSettingsAsync = getSettingsAsync;
            _callbackCommunication = callbackCommunication;
            // The server configuration is built from the same settings getter plus the per-server
            // settings list, and it owns the lookup of endpoints by CallbackMethod.
            _callbackServerConfiguration = new CallbackServerConfiguration(getSettingsAsync, getCallbackServersSettingsAsync);
        }

        /// <summary>
        /// Keyed by scheme code; each cached map goes from rule name to the pair (CheckRule
        /// endpoint, GetIdentities endpoint) of the server that reported the rule.
        /// </summary>
        private readonly ConcurrentDictionary<string, LifetimeCache<Dictionary<string, (CallbackEndpoint execute, CallbackEndpoint get)>>> _ruleCaches =
            new ConcurrentDictionary<string, LifetimeCache<Dictionary<string, (CallbackEndpoint execute, CallbackEndpoint get)>>>();

        private readonly ConcurrentDictionary<string, LifetimeCache<Dictionary<string, CallbackEndpoint>>> _actionCaches = new ConcurrentDictionary<string, LifetimeCache<Dictionary<string, CallbackEndpoint>>>();
        private readonly ConcurrentDictionary<string, LifetimeCache<Dictionary<string, CallbackEndpoint>>> _conditionCaches = new ConcurrentDictionary<string, LifetimeCache<Dictionary<string, CallbackEndpoint>>>();
        /// <summary>
        /// Keyed by scheme code; each cached map goes from parameter name to the GetParameter and
        /// SetParameter endpoints of the server that reported it.
        /// </summary>
        private readonly ConcurrentDictionary<string, LifetimeCache<Dictionary<string, (CallbackEndpoint getter, CallbackEndpoint setter)>>> _parameterCaches = new ConcurrentDictionary<string, LifetimeCache<Dictionary<string, (CallbackEndpoint getter, CallbackEndpoint setter)>>>();

        /// <summary>
        /// GetOrAdd may run the factory more than once under contention, but only one cache per
        /// scheme is stored and returned. The loader closes over schemeCode, so each scheme's names
        /// are fetched separately.
        /// </summary>
        private LifetimeCache<Dictionary<string, (CallbackEndpoint execute, CallbackEndpoint get)>> GetRulesCache(string schemeCode) =>
            _ruleCaches.GetOrAdd(schemeCode, _ =>
                new LifetimeCache<Dictionary<string, (CallbackEndpoint execute, CallbackEndpoint get)>>(() => TwoEndpointsGetAsync(schemeCode, CallbackMethod.GetRules, CallbackMethod.CheckRule, CallbackMethod.GetIdentities), GetTimeout));

        private LifetimeCache<Dictionary<string, CallbackEndpoint>> GetActionsCache(string schemeCode) =>
            _actionCaches.GetOrAdd(schemeCode, _ =>
                new LifetimeCache<Dictionary<string, CallbackEndpoint>>(() => OneEndpointGetAsync(schemeCode, CallbackMethod.GetActions, CallbackMethod.ExecuteAction), GetTimeout));

        private LifetimeCache<Dictionary<string, CallbackEndpoint>> GetConditionsCache(string schemeCode) =>
            _conditionCaches.GetOrAdd(schemeCode, _ =>
                new LifetimeCache<Dictionary<string, CallbackEndpoint>>(() => OneEndpointGetAsync(schemeCode, CallbackMethod.GetConditions, CallbackMethod.ExecuteCondition), GetTimeout));

        private LifetimeCache<Dictionary<string, (CallbackEndpoint getter, CallbackEndpoint setter)>> GetParametersCache(string schemeCode) =>
            _parameterCaches.GetOrAdd(schemeCode, _ =>
                new LifetimeCache<Dictionary<string, (CallbackEndpoint getter, CallbackEndpoint setter)>>(() => TwoEndpointsGetAsync(schemeCode, CallbackMethod.GetParameterNames, CallbackMethod.GetParameter, CallbackMethod.SetParameter), GetTimeout));

        /// <summary>
        /// Passed to each LifetimeCache as its lifetime source, reading CallBackCacheTimeout fresh
        /// from settings on each call.
        /// </summary>
        private async Task<int> GetTimeout()
        {
            return (await _getSettingsAsync().ConfigureAwait(false)).CallBackCacheTimeout;
        }

        /// <summary>
        /// Builds a name-to-endpoint-pair map for one scheme from all servers. Example: server A
        /// lists ["r1","r2"] and server B lists ["r2"]; r1 maps to A's first and second endpoints,
        /// and r2 maps to whichever server's reply is handled first.
        /// </summary>
        private async Task<Dictionary<string, (CallbackEndpoint firstEndpoint, CallbackEndpoint secondEndpoint)>> TwoEndpointsGetAsync(string schemeCode,
            CallbackMethod getNamesMethod,
            CallbackMethod firstMethod,
            CallbackMethod secondMethod)
        {
            // One configuration query covers all three methods; each entry lists (server name,
            // endpoint) pairs, and the name is what ties a server's listing endpoint to its
            // execution endpoints.
            var callbackMethods = await _callbackServerConfiguration.GetAllEndpointsByMethodsAsync(
                new List<CallbackMethod>() {
                    getNamesMethod,
                    firstMethod,
                    secondMethod
                });

            var names = callbackMethods[getNamesMethod];

            var result = new ConcurrentDictionary<string, (CallbackEndpoint defEndpoint, CallbackEndpoint getter)>();

            // Servers are queried in parallel, which is why results go into a
            // ConcurrentDictionary.
            await names.ParallelForEachAsync(async ep =>
            {
                // The listing URL is built for this scheme and is expected to return the list of
                // names that server handles.
                var resultCallbackServer = await _callbackCommunication.SendGetAsync<List<string>>(ep.endpoint.GetUrl(schemeCode)).ConfigureAwait(false);
                // A failed reply throws CallbackException with the server's error and message, so
                // none of that server's names are added.
                if (!resultCallbackServer.Success)
                    throw new CallbackException(resultCallbackServer.Error, resultCallbackServer.Message);

                // If the same server has no endpoint for a method, FirstOrDefault yields the
                // default tuple, and the stored endpoint is that tuple's default Item2.
                var firstEndpoint = callbackMethods[firstMethod].FirstOrDefault(m => m.name.Equals(ep.name, StringComparison.Ordinal)).Item2;
                var secondEndpoint = callbackMethods[secondMethod].FirstOrDefault(m => m.name.Equals(ep.name, StringComparison.Ordinal)).Item2;

                foreach (var methodName in resultCallbackServer.Data)
                    result.AddOrUpdate(methodName, _ => (firstEndpoint, secondEndpoint), (_, existingValue) => existingValue);

            }).ConfigureAwait(false);

            // Copied into a plain Dictionary so the cache holds a snapshot that later parallel
            // writes cannot change.
            return result.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Same as TwoEndpointsGetAsync, but each name maps to a single execution endpoint
        /// (ExecuteAction or ExecuteCondition).
        /// </summary>
        private async Task<Dictionary<string, CallbackEndpoint>> OneEndpointGetAsync(string schemeCode, CallbackMethod getNamesMethod,  CallbackMethod firstMethod)
        {
            var callbackMethods = await _callbackServerConfiguration.GetAllEndpointsByMethodsAsync(
                new List<CallbackMethod>() {
                    getNamesMethod,
                    firstMethod
                });

            var names = callbackMethods[getNamesMethod];

            var result = new ConcurrentDictionary<string, CallbackEndpoint>();

            await names.ParallelForEachAsync(async ep =>
            {
                var resultCallbackServer = await _callbackCommunication.SendGetAsync<List<string>>(ep.endpoint.GetUrl(schemeCode)).ConfigureAwait(false);
                if (!resultCallbackServer.Success)
                    throw new CallbackException(resultCallbackServer.Error, resultCallbackServer.Message);

                var firstEndpoint = callbackMethods[firstMethod].FirstOrDefault(m => m.name.Equals(ep.name, StringComparison.Ordinal)).Item2;

                foreach (var methodName in resultCallbackServer.Data)
                    result.AddOrUpdate(methodName, _ => firstEndpoint, (_, existingValue) => existingValue);

            }).ConfigureAwait(false);

            return result.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Returns the endpoint that handles methodName for the given kind, or null when no server
        /// reported that name for the scheme; a stale or empty cache is refreshed by GetDataAsync.
        /// </summary>
        public async Task<CallbackEndpoint> LocateMethodAsync(string methodName, string schemeCode, CallbackMethodType type)
        {
            // The switch picks a loader first, so an unknown type throws before any cache is
            // created or read.
            Func<Task<CallbackEndpoint>> locate = type switch
            {
                CallbackMethodType.RuleCheck => async () =>
                {
                    var ruleCache = await GetRulesCache(schemeCode).GetDataAsync().ConfigureAwait(false);
                    // RuleCheck takes the CheckRule endpoint, stored as the pair's first item;
                    // RuleGet below takes the GetIdentities endpoint.
                    return ruleCache.Item1.TryGetValue(methodName, out var ruleCallbacks) ? ruleCallbacks.execute : null;
                },
                CallbackMethodType.RuleGet => async () =>
                {
                    var ruleCache = await GetRulesCache(schemeCode).GetDataAsync().ConfigureAwait(false);
                    return ruleCache.Item1.TryGetValue(methodName, out var ruleCallbacks) ? ruleCallbacks.get : null;
                },
                CallbackMethodType.Action => async () =>
                {
                    var actionCache = await GetActionsCache(schemeCode).GetDataAsync().ConfigureAwait(false);
                    return actionCache.Item1.TryGetValue(methodName, out var funcEndpoint) ? funcEndpoint : null;
                }
                ,
                CallbackMethodType.Condition => async () =>
                {
                    var conditionCache = await GetConditionsCache(schemeCode).GetDataAsync().ConfigureAwait(false);
                    return conditionCache.Item1.TryGetValue(methodName, out var funcEndpoint) ? funcEndpoint : null;
                },
                CallbackMethodType.ParameterGet => async () =>
                {
                    var parameterCache = await GetParametersCache(schemeCode).GetDataAsync().ConfigureAwait(false);
                    // ParameterGet and ParameterSet share one cache per scheme and differ only in
                    // which half of the pair they return.
                    return parameterCache.Item1.TryGetValue(methodName, out var parameter) ? parameter.getter : null;
                },

                CallbackMethodType.ParameterSet => async () =>
                {
                    var parameterCache = await GetParametersCache(schemeCode).GetDataAsync().ConfigureAwait(false);
                    return parameterCache.Item1.TryGetValue(methodName, out var parameter) ? parameter.setter : null;
                }
                ,
                _ => throw new Exception("Unknown callback method type")
            };
            return await locate().ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the names the servers reported for a scheme, taken from the same caches that
        /// LocateMethodAsync uses.
        /// </summary>
        public async Task<List<string>> GetAllMethodsAsync(string schemeCode, CallbackNameType type)
        {
            // A null or empty scheme code returns an empty list without creating a cache or
            // calling any server.
            if (string.IsNullOrEmpty(schemeCode))
                return new List<string>();

            Func<Task<List<string>>> getNames = type switch
            {
                CallbackNameType.Action => async () => ((await GetActionsCache(schemeCode).GetDataAsync().ConfigureAwait(false)).Item1.Keys.ToList()),
                CallbackNameType.Condition => async () => ((await GetConditionsCache(schemeCode).GetDataAsync().ConfigureAwait(false)).Item1.Keys.ToList()),
                CallbackNameType.Rule => async () => ((await GetRulesCache(schemeCode).GetDataAsync().ConfigureAwait(false)).Item1.Keys.ToList()),
                CallbackNameType.Parameter => async () => ((await GetParametersCache(schemeCode).GetDataAsync().ConfigureAwait(false)).Item1.Keys.ToList()),
                _ => throw new Exception("Unknown callback name getter type")
            };
            // Key order follows the dictionary snapshot, so no particular order is guaranteed.
            return await getNames().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns every configured endpoint for an event method across all servers; this path does
        /// not depend on a scheme and does not use the per-scheme caches.
        /// </summary>
        public async Task<List<CallbackEndpoint>> LocateEventAsync(CallbackEventType eventType)
        {
            Func<Task<List<CallbackEndpoint>>> locate = eventType switch
            {
                CallbackEventType.Generate => async () => (await _callbackServerConfiguration.GetAllEndpointsByMethodAsync(CallbackMethod.Generate)
                    .ConfigureAwait(false)).Select(r => r.endpoint).ToList(),
                CallbackEventType.ProcessLog => async () => (await _callbackServerConfiguration.GetAllEndpointsByMethodAsync(CallbackMethod.ProcessLog).ConfigureAwait(false)).Select(r => r.endpoint).ToList(),
                CallbackEventType.ProcessActivityChanged => async () => (await _callbackServerConfiguration.GetAllEndpointsByMethodAsync(CallbackMethod.ProcessActivityChanged)
                    .ConfigureAwait(false)).Select(r => r.endpoint).ToList(),
                CallbackEventType.ProcessStatusChanged => async () => (await _callbackServerConfiguration.GetAllEndpointsByMethodAsync(CallbackMethod.ProcessStatusChanged)
                    .ConfigureAwait(false)).Select(r => r.endpoint).ToList(),
                _ => throw new Exception("Unknown callback event type")
            };
            return await locate().ConfigureAwait(false);
        }

        /// <summary>
        /// Resets caches one after another in enumeration order; shared by all four cache
        /// dictionaries.
        /// </summary>
        internal static async Task ResetAsync<T>(ICollection<LifetimeCache<T>> caches)
        {
            foreach (var cache in caches)
            {
                await cache.ResetAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resets only cache objects that already exist; the per-scheme entries stay in their
        /// dictionaries.
        /// </summary>
        public async Task ResetAsync()
        {
            await ResetAsync(_actionCaches.Values).ConfigureAwait(false);
            await ResetAsync(_conditionCaches.Values).ConfigureAwait(false);
            await ResetAsync(_ruleCaches.Values).ConfigureAwait(false);
            await ResetAsync(_parameterCaches.Values).ConfigureAwait(false);
            // The server configuration is reset after the name caches.
            await _callbackServerConfiguration.ResetAsync().ConfigureAwait(false);
        }
    }
}

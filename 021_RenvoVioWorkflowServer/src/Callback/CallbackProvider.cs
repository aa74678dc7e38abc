/*
 * Serves the workflow runtime's rule, action, condition, scheme generation and external-parameter
 * requests by forwarding them to remote callback endpoints. For each call, CallbackLocator picks
 * an endpoint by name, scheme code and method or event type, and CallbackCommunication posts a
 * JSON payload to it. Any unsuccessful response becomes a CallbackException. A cached Enabled
 * flag, read from a global parameter, gates name listing, generation, HasExternalParameter and the
 * notifications, while the async execute, check and parameter methods contact endpoints regardless
 * of it. Most synchronous interface members throw NotSupportedException, and every Is...Async
 * query returns true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Generator;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Services;
using RenvoVio.WorkflowServer.Utils;

namespace RenvoVio.WorkflowServer.Callback
{
    public class CallbackProvider: IWorkflowRuleProvider, IWorkflowActionProvider, IWorkflowGenerator<XElement>, IWorkflowExternalParametersProvider
    {
        /// <summary>
        /// Resolves endpoints for named methods and for events. It is built from the same settings
        /// and communication object as this provider, plus a factory for the runtime's settings
        /// parameters.
        /// </summary>
        private readonly CallbackLocator _callbackLocator;
        private readonly CallbackCommunication _callbackCommunication;
        /// <summary>
        /// Keeps the Enabled flag between reloads. ChangeEnabledAsync and ResetAsync clear it, so
        /// the next read goes back to persistence.
        /// </summary>
        private readonly LifetimeCache<bool> _enabledCache;
        
        private WorkflowRuntime Runtime { get; }
        private ServerSettings ServerSettings { get; }

        /// <summary>
        /// Blocks the caller until the cached value is available; Item1 of the returned tuple is
        /// the flag itself.
        /// </summary>
        public bool Enabled => _enabledCache.GetDataAsync().Result.Item1;

        /// <summary>
        /// Needs WorkflowServerRuntime.Instance to have its WorkflowRuntime set, because a null
        /// runtime throws ArgumentNullException here. ServerSettings is read once, and every
        /// settings factory below wraps that same captured object in a completed task.
        /// </summary>
        public CallbackProvider()
        {
            Runtime = WorkflowServerRuntime.Instance.WorkflowRuntime ?? throw new ArgumentNullException();
            ServerSettings = WorkflowServerRuntime.Instance.ServerSettings;
            _callbackCommunication = new CallbackCommunication(() => Task.FromResult(ServerSettings));

            _callbackLocator = new CallbackLocator(
                () => Task.FromResult(ServerSettings), 
                _callbackCommunication, 
                async () => await Settings.GetParametersAsync(Runtime, true).ConfigureAwait(false));
            
            // If no Enabled parameter has ever been saved, the load yields null and the ?? turns
            // callbacks on by default. The cache lifetime and the retry behaviour both come from
            // ServerSettings.SettingsCache.
            _enabledCache = new LifetimeCache<bool>(
                    async () => (await Runtime.PersistenceProvider.LoadGlobalParameterAsync<bool?>(nameof(CallbackProvider), "Enabled").ConfigureAwait(false))
                        ?? true,
                    () => Task.FromResult(ServerSettings.SettingsCache.Lifetime),
                    () => Task.FromResult(LifetimeCacheRetrySettings.FromCacheSetting(ServerSettings.SettingsCache))
                );
        }
        
        public async Task<bool> ChangeEnabledAsync(bool value)
        {
            await Runtime.PersistenceProvider.SaveGlobalParameterAsync(nameof(CallbackProvider), "Enabled", value).ConfigureAwait(false);
            // Resetting after the save means the next Enabled read loads the new value instead of
            // serving the cached one.
            await _enabledCache.ResetAsync();
            
            return value;
        }
        
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
        {
            // When disabled, an empty list is returned, so no callback rule names are offered for
            // the scheme.
            if (!Enabled)
            {
                return new List<string>();
            }
            
            return _callbackLocator.GetAllMethodsAsync(schemeCode, CallbackNameType.Rule).Result;
        }

        public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter)
        {
            // There is no synchronous rule check. IsCheckAsync reports every rule as async, so
            // CheckAsync carries the work.
            throw new NotSupportedException();
        }

        public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter)
        {
            throw new NotSupportedException();
        }

        public async Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            // Posts identityId and parameter to the RuleCheck endpoint found for ruleName and
            // returns the endpoint's boolean data.
            return await GetResponseDataAsync<bool>(ruleName, CallbackMethodType.RuleCheck, processInstance, identityId, parameter).ConfigureAwait(false);
        }

        public async Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            // Takes the same route as CheckAsync with RuleGet, but sends no identity and reads the
            // response as a list of identity strings.
            return await GetResponseDataAsync<List<string>>(ruleName, CallbackMethodType.RuleGet, processInstance, null, parameter).ConfigureAwait(false);
        }

        public bool IsCheckAsync(string ruleName, string schemeCode)
        {
            return true;
        }

        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            return true;
        }

        #region Action
        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            // These two names are always offered, even with callbacks disabled, because
            // ExecuteActionAsync runs them locally against the database.
            var dbActions = new[]
            {
                "WriteProcessHistory", "UpdateProcessHistory"
            };

            var actions = Enabled
                ? _callbackLocator.GetAllMethodsAsync(schemeCode, CallbackNameType.Action).Result
                : new List<string>();
            
            // The database names are appended after the callback names. For example, callback
            // names ["SendMail"] give ["SendMail", "WriteProcessHistory", "UpdateProcessHistory"].
            // Duplicates are not removed if an endpoint also reports one of these names.
            actions.AddRange(dbActions);
            
            return actions;
        }

        public bool IsActionAsync(string name, string schemeCode)
        {
            return true;
        }

        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            // Waits synchronously on the callback path. Because Task.Wait is used, failures
            // surface wrapped in an AggregateException.
            ExecuteActionInternalAsync(name, processInstance, actionParameter).Wait();
        }

        public async Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            // The string match is exact and case-sensitive. Only the two database names run
            // locally, using the runtime argument passed in, and every other name goes to a
            // callback endpoint.
            switch (name)
            {
                case "WriteProcessHistory":
                    await DatabaseOperations.WriteProcessHistoryAsync(runtime, processInstance).ConfigureAwait(false);
                    break;
                case "UpdateProcessHistory":
                    await DatabaseOperations.UpdateProcessHistoryAsync(runtime, processInstance).ConfigureAwait(false);
                    break;
                default:
                    await ExecuteActionInternalAsync(name, processInstance, actionParameter).ConfigureAwait(false);
                    break;
            }
        }
        #endregion
        
        #region Condition
        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            if (!Enabled)
            {
                return new List<string>();
            }
            
            return _callbackLocator.GetAllMethodsAsync(schemeCode, CallbackNameType.Condition).Result;
        }

        public bool IsConditionAsync(string name, string schemeCode)
        {
            return true;
        }
        
        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            throw new NotSupportedException();
        }

        public async Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            // Conditions reuse the generic helper with CallbackMethodType.Condition, sending
            // actionParameter as the parameter and no identity.
            return await GetResponseDataAsync<bool>(name, CallbackMethodType.Condition, processInstance, null, actionParameter).ConfigureAwait(false);
        }
        #endregion
        
        #region Generate
        /// <summary>
        /// First asks persistence for the stored scheme, then, when enabled, lets Generate
        /// endpoints replace it. A missing stored scheme is not fatal at first: an empty Process
        /// element becomes the starting document, and the SchemeNotFoundException is kept for
        /// later.
        /// </summary>
        public async Task<XElement> GenerateAsync(string schemeCode, string tenantId)
        {
            // The cast requires the runtime's persistence provider to implement
            // IWorkflowGenerator<XElement>; otherwise it throws InvalidCastException.
            var persistenceProvider = (IWorkflowGenerator<XElement>)Runtime.PersistenceProvider;
            SchemeNotFoundException schemeNotFoundException = null;
            XElement scheme;
            var schemeWasGenerated = false;
            
            try
            {
                scheme = await persistenceProvider.GenerateAsync(schemeCode, tenantId).ConfigureAwait(false);
            }
            catch (SchemeNotFoundException e)
            {
                schemeNotFoundException = e;
                scheme = new XElement("Process");
            }
            
            // When disabled, the result is exactly what persistence produced, including its
            // not-found failure.
            if (!Enabled)
            {
                if (schemeNotFoundException != null)
                {
                    throw schemeNotFoundException;
                }

                return scheme;
            }
            
            var servers = await _callbackLocator.LocateEventAsync(CallbackEventType.Generate).ConfigureAwait(false);
            
            foreach (var server in servers)
            {
                // Each endpoint receives the current scheme as XML text with its own token. The
                // scheme changes only on the success that ends the loop, so every endpoint
                // contacted sees the same starting scheme.
                var p = new {schemeCode, tenantId, data = scheme.ToString(), token = server.Token};
                
                var response = await _callbackCommunication.SendPostAsync<string>(server.Url, p).ConfigureAwait(false);

                // A failed response aborts generation with a CallbackException, even if later
                // endpoints could have answered.
                if (!response.Success)
                {
                    throw new CallbackException(response.Error, response.Message);
                }

                // A blank answer or XML that fails to parse moves on to the next endpoint. For
                // example, if endpoint one returns blank and endpoint two returns a valid Process
                // element, that element is the result and endpoint three is never called.
                if (string.IsNullOrWhiteSpace(response.Data))
                {
                    continue;
                }

                try
                {
                    scheme = XElement.Parse(response.Data);
                    schemeWasGenerated = true;
                    break;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            
            // Rethrows only when there was no stored scheme and no endpoint produced one, so a
            // generated scheme covers a missing stored one.
            if (schemeNotFoundException != null && !schemeWasGenerated)
            {
                throw schemeNotFoundException;
            }

            return scheme;
        }
        
        [Obsolete("Use GenerateAsync(string schemeCode, string tenantId) instead.")]
        public Task<XElement> GenerateAsync(string schemeCode) => GenerateAsync(schemeCode, "");
        #endregion
        
        #region Parameters
        public async Task<object> GetExternalParameterAsync(string parameterName, ProcessInstance processInstance)
        {
            // No Enabled check is made here. A missing endpoint is reported as a CallbackException
            // whose error and message carry the same text.
            var server = await _callbackLocator.LocateMethodAsync(parameterName, processInstance.GetSchemeCodeForActionCall(), CallbackMethodType.ParameterGet).ConfigureAwait(false);
            
            if (server == null)
            {
                var error = $"Parameter {parameterName} Get endpoint is not found.";
                throw new CallbackException(error, error);
            }

            var p = new
            {
                processInstance = WorkflowProcessInstance.Create(processInstance),
                processId = processInstance.ProcessId,
                schemeCode = processInstance.GetSchemeCodeForActionCall(),
                parameterName,
                token = server.Token
            };
            
            // Reading the data as JRaw keeps the returned JSON as raw text, which
            // DynamicParameter.ParseJson then turns into the parameter value.
            var response = await _callbackCommunication.SendPostAsync<JRaw>(server.Url, p).ConfigureAwait(false);
            
            if (!response.Success)
            {
                throw new CallbackException(response.Error, response.Message);
            }

            return DynamicParameter.ParseJson(response.Data.ToString());
        }

        public async Task SetExternalParameterAsync(string parameterName, object parameterValue, ProcessInstance processInstance)
        {
            var server = await _callbackLocator.LocateMethodAsync(parameterName, processInstance.GetSchemeCodeForActionCall(), CallbackMethodType.ParameterSet).ConfigureAwait(false);
            
            if (server == null)
            {
                var error = $"Parameter {parameterName} Set endpoint is not found.";
                throw new CallbackException(error, error);
            }

            var p = new {
                processInstance = WorkflowProcessInstance.Create(processInstance),
                processId = processInstance.ProcessId,
                schemeCode = processInstance.GetSchemeCodeForActionCall(),
                parameterName,
                parameterValue,
                token = server.Token
            };
            
            // Only success is checked; the response body is discarded.
            var response = await _callbackCommunication.SendPostAsync<object>(server.Url, p).ConfigureAwait(false);
            
            if (!response.Success)
            {
                throw new CallbackException(response.Error, response.Message);
            }
        }

        public bool HasExternalParameter(string parameterName, string schemeCode, ProcessInstance processInstance)
        {
            // Disabled means false for every name. Otherwise the answer is an exact,
            // case-sensitive match against the parameter names the locator lists for schemeCode.
            if (!Enabled)
            {
                return false;
            }
            
            var types = _callbackLocator.GetAllMethodsAsync(schemeCode, CallbackNameType.Parameter).Result;
            
            return types.Contains(parameterName);
        }

        public object GetExternalParameter(string parameterName, ProcessInstance processInstance)
        {
            throw new NotSupportedException();
        }

        public void SetExternalParameter(string parameterName, object parameterValue, ProcessInstance processInstance)
        {
            throw new NotSupportedException();
        }

        public bool IsGetExternalParameterAsync(string parameterName, string schemeCode, ProcessInstance processInstance)
        {
            return true;
        }

        public bool IsSetExternalParameterAsync(string parameterName, string schemeCode, ProcessInstance processInstance)
        {
            return true;
        }
        #endregion
        
        #region Notifications
        /// <summary>
        /// Does nothing when disabled. Otherwise it builds one process instance snapshot carrying
        /// the new status and shares it across every endpoint's payload, with the old and new
        /// statuses sent as their names.
        /// </summary>
        public async Task NotifyProcessStatusChangedAsync(ProcessStatusChangedEventArgs e)
        {
            if (!Enabled)
            {
                return;
            }
            
            var servers = await _callbackLocator.LocateEventAsync(CallbackEventType.ProcessStatusChanged).ConfigureAwait(false);
            
            var pi = WorkflowProcessInstance.Create(e.ProcessInstance, null, null, e.NewStatus);
            
            var actions = new List<Func<Task>>();
            
            // Each iteration declares a fresh local function that captures its own endpoint, so
            // every queued call posts to its own URL with its own token. None of them runs until
            // ParallelAsync is awaited below.
            foreach (var endpoint in servers)
            {
                async Task GetResponseDataAsync()
                {
                    var p = new
                    {
                        processInstance = pi, 
                        processId = e.ProcessId,
                        schemeCode = e.SchemeCode,
                        oldStatus = e.OldStatus.Name,
                        newStatus = e.NewStatus.Name,
                        token = endpoint.Token
                    };
                
                    var response = await _callbackCommunication.SendPostAsync<string>(endpoint.Url, p).ConfigureAwait(false);
            
                    if (!response.Success)
                    {
                        throw new CallbackException(response.Error, response.Message);
                    }
                }
                
                actions.Add(GetResponseDataAsync);
            }
 
            // With no subscribed endpoints the list is empty, and ParallelAsync receives nothing
            // to run.
            await actions.ParallelAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the same pattern as the status notification. Here the snapshot uses the instance
        /// as it is, and the payload carries the previous and current activity names and whether
        /// the transitional process completed.
        /// </summary>
        public async Task NotifyProcessActivityChangedAsync(ProcessActivityChangedEventArgs e)
        {
            if (!Enabled)
            {
                return;
            }
            
            var servers = await _callbackLocator.LocateEventAsync(CallbackEventType.ProcessActivityChanged).ConfigureAwait(false);
            
            var pi = WorkflowProcessInstance.Create(e.ProcessInstance);
            
            var actions = new List<Func<Task>>();
            
            foreach (var endpoint in servers)
            {
                async Task GetResponseDataAsync()
                {
                    var p = new
                    {
                        processInstance = pi,
                        processId = e.ProcessId,
                        schemeCode = e.SchemeCode,
                        previousActivityName = e.PreviousActivityName,
                        currentActivityName = e.CurrentActivityName,
                        transitionalProcessWasCompleted = e.TransitionalProcessWasCompleted,
                        token = endpoint.Token
                    };
                
                    var response = await _callbackCommunication.SendPostAsync<string>(endpoint.Url, p).ConfigureAwait(false);
            
                    if (!response.Success)
                    {
                        throw new CallbackException(response.Error, response.Message);
                    }
                }
                
                actions.Add(GetResponseDataAsync);
            }
 
            await actions.ParallelAsync().ConfigureAwait(false);
        }

        public async Task SendProcessLogAsync(ProcessLog[] processLogs)
        {
            if (!Enabled)
            {
                return;
            }
            
            // Null or empty batches return before any endpoint lookup, so no request is sent.
            if (processLogs == null || processLogs.Length == 0)
            {
                return;
            }
            
            var servers = await _callbackLocator.LocateEventAsync(CallbackEventType.ProcessLog).ConfigureAwait(false);
            var actions = new List<Func<Task>>();
            
            foreach (var endpoint in servers)
            {
                // Every ProcessLog endpoint receives the whole array in one request, paired with
                // its own token.
                var parameters = new {array = processLogs, endpoint.Token};
                
                async Task GetResponseDataAsync()
                {
                    var response = await _callbackCommunication.SendPostAsync<string>(endpoint.Url, parameters).ConfigureAwait(false);
                    
                    if (!response.Success)
                    {
                        throw new CallbackException(response.Error, response.Message);
                    }
                }
                
                actions.Add(GetResponseDataAsync);
            }
            
            await actions.ParallelAsync().ConfigureAwait(false);
        }
        #endregion
        
        #region Implementation
        /// <summary>
        /// Shared by rule checks, identity lookups and conditions. It locates the endpoint for the
        /// name and type, posts through the overload that builds the payload from name, instance,
        /// identity and parameter, and returns the typed data.
        /// </summary>
        private async Task<T> GetResponseDataAsync<T>(string name, CallbackMethodType callbackMethodType, ProcessInstance instance, string identityId, string parameter)
        {
            var server = await _callbackLocator.LocateMethodAsync(name, instance.GetSchemeCodeForActionCall(), callbackMethodType).ConfigureAwait(false);
            
            if (server == null)
            {
                // The type is formatted by its enum name, for example "Endpoint type: RuleCheck
                // for IsManager is not found."
                var error = $"Endpoint type: {callbackMethodType:G} for {name} is not found.";
                throw new CallbackException(error, error);
            }
            
            var response = await _callbackCommunication.SendPostAsync<T>(server, name, instance, identityId, parameter).ConfigureAwait(false);
            
            if (!response.Success)
            {
                throw new CallbackException(response.Error, response.Message);
            }

            return response.Data;
        }

        private async Task ExecuteActionInternalAsync(string name, ProcessInstance processInstance, string actionParameter)
        {
            var server = await _callbackLocator.LocateMethodAsync(name, processInstance.GetSchemeCodeForActionCall(), CallbackMethodType.Action).ConfigureAwait(false);
            
            if (server == null)
            {
                var error = $"Action {name} Execute endpoint is not found.";
                throw new CallbackException(error, error);
            }
            
            // The endpoint's data is read as a map from names to JSON values.
            var response = await _callbackCommunication.SendPostAsync<Dictionary<string, JToken>>(server, name, processInstance, null, actionParameter).ConfigureAwait(false);
            
            if (!response.Success)
            {
                throw new CallbackException(response.Error, response.Message);
            }
            
            // Runs only after a successful response, handing the map, the instance and the
            // settings to SetNewProcessParameters.
            WorkflowProcessParametersProcessor.SetNewProcessParameters(processInstance, response.Data, ServerSettings);
        }
        #endregion
        
        /// <summary>
        /// Clears both the Enabled flag cache and the locator's state, so the next flag read and
        /// endpoint lookup reload from their sources.
        /// </summary>
        public async Task ResetAsync()
        {
            await _enabledCache.ResetAsync();
            await _callbackLocator.ResetAsync();
        }
    }
}

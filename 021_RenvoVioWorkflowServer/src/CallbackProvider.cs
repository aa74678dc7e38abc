/*
 * Connects the workflow runtime to external HTTP callback servers that supply rules, actions,
 * conditions, scheme generation and process notifications. RefreshRuntimeParametersAsync loads a
 * table of servers from the runtime settings, keyed first by callback method name and then by
 * server name, and every later lookup reads that table. Rule, action and condition names are
 * fetched by GET from each listed server and kept in one cache per kind, which maps each server's
 * name list to that server's name. Execute and check calls use this map to find the server that
 * listed a name, then POST to that server's entry for the execute method, with either a
 * form-encoded (legacy) body or a JSON body. The table is empty until SetRuntime has run, and the
 * synchronous interface members block on their async counterparts.
 */
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Nito.AsyncEx;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Generator;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// This provider is a type of provider to call your platform methods (CallbackServer).
    /// Your methods must return data in the format defined by the API and all parameters should be sent back to you.
    /// This provider supports caching methods in which you can find names of actions, conditions and rules.
    /// In the settingsPage, you can configure the list of CallbackServers for each supported method, parameters for sent requests.
    /// Interface defines the most extensive set of methods that should be supported by your server. If some method is not needed to be supported by your server, you should leave its URL value empty in service settingsPage.
    /// </summary>
    public class CallbackProvider : IWorkflowRuleProvider, IWorkflowActionProvider, IWorkflowGenerator<XElement>
    {
        /// <summary>
        /// Set by SetRuntime. While it is null, RefreshRuntimeParametersAsync returns early and
        /// Servers stays empty.
        /// </summary>
        private WorkflowRuntime _runtime;
        /// <summary>
        /// Name of the form field, JSON property and query parameter under which each server's own
        /// token is sent.
        /// </summary>
        private const string TokenName = "token";
        /// <summary>
        /// Supplies the cache timeout in milliseconds, the legacy or JSON request type, and the
        /// JSON property naming that the helpers below use.
        /// </summary>
        private readonly ServerSettings _serverSettings;
        /// <summary>
        /// Builds the base scheme. GenerateAsync then offers that scheme to the generate servers.
        /// </summary>
        private readonly IWorkflowGenerator<XElement> _parentGenerator;

        /// <summary>
        /// Each constant serves both as a settings name, filtered in RefreshRuntimeParametersAsync,
        /// and as an outer key of Servers.
        /// </summary>
        public const string GetActionMethod = "getactions";
        public const string ExecuteActionMethod = "executeaction";
        public const string GetConditionsMethod = "getconditions";
        public const string ExecuteConditionMethod = "executecondition";
        public const string GetRulesMethod = "getrules";
        public const string CheckRuleMethod = "checkrule";
        public const string GetIdentitiesMethod = "getidentities";
        public const string GenerateMethod = "generate";
        public const string ProcessStatusChangedMethod = "processstatuschanged";
        public const string ProcessActivityChangedMethod = "processactivitychanged";

        /// <summary>
        /// A timeout of -1 turns caching off, so GetNameListAsync queries the servers on every
        /// call. Any other value is the cache lifetime in milliseconds, checked in IsActualCache.
        /// </summary>
        private bool IsWithoutCache => _serverSettings.CallBackCacheTimeout == -1;
        /// <summary>
        /// Legacy mode sends form-encoded POST bodies with the field names listed in each Send
        /// method. In every other mode the body is a JSON object.
        /// </summary>
        private bool IsLegacyRequestType => _serverSettings.CallbackServerRequestType ==
                                            CallbackServerRequestType.Legacy;

        /// <summary>
        /// The outer key is the callback method name and the inner key is the server name. Each
        /// value holds the Url and Token. The whole table is cleared and refilled on each refresh.
        /// </summary>
        private Dictionary<string, Dictionary<string, Server>> Servers { get; } =
            new Dictionary<string, Dictionary<string, Server>>();

        /// <summary>
        /// There is one cache per name-list kind. GetterMethodName is the GET method used to refill
        /// the cache. Data maps each server's returned list to that server's name, and RequestDate
        /// records when the cache was filled.
        /// </summary>
        private CallbackCache CacheRules { get; } = new CallbackCache(GetRulesMethod);
        private CallbackCache CacheActions { get; } = new CallbackCache(GetActionMethod);
        private CallbackCache CacheConditions { get; } = new CallbackCache(GetConditionsMethod);

        /// <summary>
        /// Only stores its arguments. No servers are known until SetRuntime loads them.
        /// </summary>
        public CallbackProvider(ServerSettings serverSettings, IWorkflowGenerator<XElement> generator)
        {
            _serverSettings = serverSettings;
            _parentGenerator = generator;
        }

        #region Realizations of interfaces

        #region Common

        /// <summary>
        /// Blocks until the server table is loaded, so the providers can be used as soon as this
        /// returns.
        /// </summary>
        public void SetRuntime(WorkflowRuntime runtime)
        {
            _runtime = runtime;
            RefreshRuntimeParametersAsync().Wait();
        }

        public async Task RefreshRuntimeParametersAsync()
        {
            if (_runtime == null)
            {
                return;
            }

            // Reads the settings (passing true) and keeps only the entries whose Name is one of
            // the ten callback method names. Any other setting is ignored.
            var callbackServerSettings =
                (await Settings.GetParametersAsync(_runtime, true).ConfigureAwait(false)).Where(c =>
                    new[]
                    {
                        GetActionMethod,
                        ExecuteActionMethod,
                        GetConditionsMethod,
                        ExecuteConditionMethod,
                        GetRulesMethod,
                        CheckRuleMethod,
                        GetIdentitiesMethod,
                        GenerateMethod,
                        ProcessStatusChangedMethod,
                        ProcessActivityChangedMethod
                    }.Contains(c.Name)).ToList();
            
            // Clearing before refilling means a method removed from the settings loses all its
            // servers. If two entries share a Name, the later one overwrites the earlier.
            Servers.Clear();
            callbackServerSettings.ForEach(c => Servers[c.Name] = c.Value);
        }
        #endregion

        #region IWorkflowRuleProvider

        /// <summary>
        /// This method should return a list of rules with the corresponding identifiers if they are supported by your platform in the transferred mode (CodeActivities / XOML / NoCode / byCurrentProcessScheme) and if you do not have a cached list of rules.
        /// </summary>        
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
        {
            // namesSearchType is not used. The result is the combined list of rule names from all
            // rule servers, taken from the cache unless the timeout is -1.
            return GetNameListAsync(schemeCode, CacheRules).Result;
        }

        /// <summary>
        /// Synchronous wrapper of CheckAsync.
        /// </summary>
        public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter)
        {
            // Blocks on CheckAsync and returns its bool.
            return CheckAsync(processInstance, runtime, identityId, ruleName, parameter, CancellationToken.None).Result;
        }

        /// <summary>
        /// Synchronous wrapper of GetIdentitiesAsync.
        /// </summary>
        public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter)
        {
            // Blocks on GetIdentitiesAsync and returns its sequence.
            return GetIdentitiesAsync(processInstance, runtime, ruleName, parameter, CancellationToken.None).Result;
        }

        /// <summary>
        /// Calls your implementation checkrule method. It should return the bool result. Only use Post method.
        /// </summary>
        public async Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId,
            string ruleName, string parameter, CancellationToken token)
        {
            // The rule name is looked up in the rules cache to find the owning server name, and
            // the POST goes to that name in the checkrule table. For example, if the cache maps
            // the list ["IsManager"] to "hr", the request goes to Servers["checkrule"]["hr"]. A
            // server with a blank Url yields false.
            return await GetResponseDataAsync<bool>(ruleName, CacheRules, CheckRuleMethod, processInstance,
                identityId, parameter).ConfigureAwait(false);
        }

        /// <summary>
        /// Calls your implementation GetIdentities method. It should return a list of strings which are the valid identiifers (IdentitiyIds for users or Groups) for the rule. Only use Post method.
        /// </summary>
        public async Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            // Uses the same lookup through the rules cache, but reads the getidentities table and
            // sends identityId as null. A blank Url yields a null list.
            return await GetResponseDataAsync<List<string>>(ruleName, CacheRules, GetIdentitiesMethod, processInstance,
                null, parameter).ConfigureAwait(false);
            
        }

        /// <summary>
        /// Always return true.
        /// </summary>
        public bool IsCheckAsync(string ruleName, string schemeCode)
        {
            //There is no way to check if Rule is supported by CallbackServer
            return true;
        }

        /// <summary>
        /// Always return true.
        /// </summary>
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            //There is no way to check if Rule is supported by CallbackServer
            return true;
        }
        #endregion

        #region IWorkflowActionProvider

        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            //Keep in mind that implicit (hidden) Actions WriteProcessHistory and UpdateProcessHistory are added to Scheme by the Runtime automatically

            var implicitActionsList = new[]
            {
                "WriteProcessHistory",
                "UpdateProcessHistory"
            };

            // GetDataFromCache builds a new list on every call, so appending the two implicit
            // names does not alter the cached data.
            var resultList = GetNameListAsync(schemeCode, CacheActions).Result;
            resultList.AddRange(implicitActionsList);
            return resultList;
        }

        /// <summary>
        /// Always true, so the runtime is directed to ExecuteActionAsync for every action name.
        /// </summary>
        public bool IsActionAsync(string name, string schemeCode)
        {
            return true;
        }

        /// <summary>
        /// Blocks on ExecuteActionInternalAsync, which resolves the server through the actions
        /// cache.
        /// </summary>
        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime,
            string actionParameter)
        {
            ExecuteActionInternalAsync(name, processInstance, actionParameter).Wait();
        }

        public async Task ExecuteActionAsync(string name, ProcessInstance processInstance,
            WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            // The two implicit history actions run locally through DatabaseOperations with the
            // given runtime and are never sent to a callback server. Every other name goes to the
            // server that listed it.
            switch (name)
            {
                case "WriteProcessHistory":
                    await DatabaseOperations.WriteProcessHistoryAsync(runtime, processInstance)
                        .ConfigureAwait(false);
                    break;
                case "UpdateProcessHistory":
                    await DatabaseOperations.UpdateProcessHistoryAsync(runtime, processInstance)
                        .ConfigureAwait(false);
                    break;
                default:
                    await ExecuteActionInternalAsync(name, processInstance, actionParameter).ConfigureAwait(false);
                    break;
            }
        }

        #endregion

        #region IWorkflowConditionProvider

        /// <summary>
        /// Like GetRules, this ignores namesSearchType and returns the combined condition names
        /// from all condition servers.
        /// </summary>
        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            return GetNameListAsync(schemeCode, CacheConditions).Result;
        }

        /// <summary>
        /// Always true, so the runtime is directed to ExecuteConditionAsync.
        /// </summary>
        public bool IsConditionAsync(string name, string schemeCode)
        {
            return true;
        }

        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            
            // Blocks while the owning server is found through the conditions cache and the
            // executecondition table. A blank Url yields false.
            return GetResponseDataAsync<bool>(name, CacheConditions, ExecuteConditionMethod, processInstance,
                null, actionParameter).Result;
        }

        public async Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            // Uses the same resolution as ExecuteCondition, awaited instead of blocked. A failed
            // response throws CallbackException.
            return await GetResponseDataAsync<bool>(name, CacheConditions, ExecuteConditionMethod, processInstance,
                null, actionParameter).ConfigureAwait(false);
        }

        #endregion

        #region IWorkflowGenerator<XElement>

        /// <summary>
        /// The parent generator always runs first. Its scheme is returned unchanged when no
        /// generate server is configured.
        /// </summary>
        public async Task<XElement> GenerateAsync(string schemeCode, Guid schemeId, IDictionary<string, object> parameters)
        {
            var xe = await _parentGenerator.GenerateAsync(schemeCode, schemeId, parameters).ConfigureAwait(false);

            if (!IsContainsServer(GenerateMethod))
            {
                return xe;
            }

            // Servers are tried in dictionary order. Each one receives the current scheme XML and
            // the parameters as JSON.
            foreach (var server in Servers[GenerateMethod].Values)
            {
                var response = await SendGenerateRequestAsync(server.Url,
                schemeCode,
                schemeId,
                xe.ToString(),
                JsonConvert.SerializeObject(parameters),
                server.Token).ConfigureAwait(false);

                // A server that reports failure stops generation at once with a CallbackException
                // carrying its Error and Message.
                if (!response.Success)
                {
                    throw new CallbackException(response.Error, response.Message);
                }

                // Blank data leaves the scheme as it is and passes it on to the next server.
                if (!string.IsNullOrWhiteSpace(response?.Data))
                {
                    try
                    {
                        // The first response that parses as XML replaces the scheme and ends the
                        // loop. Data that does not parse as XML is passed over, and the next
                        // server is tried.
                        xe = XElement.Parse(response.Data);
                        break;
                    }
                    catch (Exception _)
                    {

                    }
                }
            }

            return xe;
        }

        #endregion

        #region INotificationProvider
        /// <summary>
        /// Returns without sending anything when no processstatuschanged server is configured.
        /// </summary>
        public async Task NotifyProcessStatusChangedAsync(ProcessStatusChangedEventArgs e)
        {
            if (!IsContainsServer(ProcessStatusChangedMethod))
            {
                return;
            }

            // A single snapshot of the instance, stamped with the new status, is shared by the
            // requests to every server.
            var pi = WorkflowProcessInstance.Create(e.ProcessInstance, status: e.NewStatus);
            var requests = new List<Func<Task>>();

            // One delegate is built per server, and all of them are handed to ParallelAsync
            // together.
            foreach (var server in Servers[ProcessStatusChangedMethod].Values)
            {
                requests.Add(async () =>
                {
                    var response = await SendProcessStatusChangedRequestAsync(server, pi, e).ConfigureAwait(false);

                    // Each delegate throws CallbackException when its server reports failure.
                    if (!response.Success)
                    {
                        throw new CallbackException(response.Error, response.Message);
                    }
                });
            }

            await requests.ParallelAsync().ConfigureAwait(false);
        }

        public async Task NotifyProcessActivityChangedAsync(ProcessActivityChangedEventArgs e)
        {
            // Returns without sending anything when no processactivitychanged server is
            // configured.
            if (!IsContainsServer(ProcessActivityChangedMethod))
            {
                return;
            }

            // The activity event carries no status, so the snapshot is built with
            // ProcessStatus.Unknown.
            var pi = WorkflowProcessInstance.Create(e.ProcessInstance, status: ProcessStatus.Unknown);
            var requests = new List<Func<Task>>();

            foreach (var server in Servers[ProcessActivityChangedMethod].Values)
            {
                requests.Add(async () =>
                {
                    var response = await SendProcessActivityChangedRequestAsync(server, pi, e).ConfigureAwait(false);

                    if (!response.Success)
                    {
                        throw new CallbackException(response.Error, response.Message);
                    }
                });
            }

            // The delegates run through ParallelAsync. A failure reported by any server surfaces
            // as CallbackException from its delegate.
            await requests.ParallelAsync().ConfigureAwait(false);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// A null server or blank Url short-circuits to a successful response with default data,
        /// such as false for bool or null for a list, and no request is sent.
        /// </summary>
        private async Task<CallbackServerResponse<T>> SendPostRequestAsync<T>(Server server, string name = null, ProcessInstance processInstance = null,
            string identityId = null, string parameter = null)
        {
            if (string.IsNullOrWhiteSpace(server?.Url))
            {
                return new CallbackServerResponse<T>() { Success = true, Data = default(T) };
            }

            WorkflowProcessInstance pi = null;

            if (processInstance != null)
            {
                // The instance is converted with status Unknown, because requests built here carry
                // no status change.
                pi = WorkflowProcessInstance.Create(processInstance, status: ProcessStatus.Unknown);
            }

            // Legacy or JSON formatting is chosen inside SendPostRequestInternalAsync.
            return await SendPostRequestInternalAsync<T>(server, pi, identityId, name, parameter).ConfigureAwait(false);
        }

        /// <summary>
        /// With no servers for the method, this returns one entry with an empty server name and
        /// null data. GetCacheDataAsync treats that null as an empty list and skips it, so the
        /// resulting map is empty.
        /// </summary>
        private async Task<List<(string nameServer, CallbackServerResponse<T>)>> SendGetRequestsAsync<T>(string method, string schemeCode)
        {
            if (!IsContainsServer(method))
            {
                return new List<(string, CallbackServerResponse<T>)>
                    {(string.Empty, new CallbackServerResponse<T>() {Success = true, Data = default(T)})};
            }

            var responseList = new List<(string, CallbackServerResponse<T>)>();

            // Each server's Url gets schemeCode and then the token appended as query parameters,
            // each only when its value is not blank. For example, U with scheme "Doc" and token
            // "t" becomes U?schemeCode=Doc&token=t.
            foreach (var server in Servers[method])
            {
                var response =
                    await SendGetAsync<T>(
                        TryAddParameterToUrl(
                            TryAddParameterToUrl(server.Value.Url, "schemeCode", schemeCode), TokenName,
                            server.Value.Token), _serverSettings.CallbackServerJsonSerialization).ConfigureAwait(false);

                responseList.Add((server.Key, response));
            }

            return responseList;
        }

        /// <summary>
        /// A blank url returns a successful default response. Otherwise the body is read,
        /// URL-decoded and deserialized as a CallbackServerResponse using the given naming option.
        /// </summary>
        public static async Task<CallbackServerResponse<T>> SendGetAsync<T>(string url,
            CallbackServerJsonSerialization callbackServerJsonSerialization = CallbackServerJsonSerialization.Default)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return new CallbackServerResponse<T>() { Success = true, Data = default(T) };
            }

            HttpWebRequest request;

            try
            {
                // A malformed url is rethrown as CallbackException with the UriFormatException as
                // its inner exception.
                request = (HttpWebRequest)WebRequest.Create(url);
            }
            catch (UriFormatException ex)
            {
                throw new CallbackException("Communication with CallbackServer failed. Wrong URI format", ex);
            }

            request.Method = "GET";

            HttpWebResponse response;

            try
            {
                // Any failure while getting the response, including the WebException that
                // HttpWebRequest raises for error status codes, is wrapped in CallbackException.
                response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new CallbackException("Communication with CallbackServer failed", ex);
            }

            var responseContent = await new StreamReader(response.GetResponseStream()).ReadToEndAsync().ConfigureAwait(false);
            // The body is URL-decoded as a whole before JSON parsing. A body that is not valid
            // JSON becomes a failed response with the raw text as Error.
            responseContent = HttpUtility.UrlDecode(responseContent);

            return CreateResponse<T>(responseContent, callbackServerJsonSerialization);
        }

        /// <summary>
        /// Sends a form-encoded POST. Values are URL-encoded and keys are written as given. For
        /// example, name "A B" and token "t" give the body name=A+B&amp;token=t.
        /// </summary>
        public static async Task<CallbackServerResponse<T>> SendLegacyPostAsync<T>(string url, NameValueCollection parameters)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return new CallbackServerResponse<T>() { Success = true, Data = default(T) };
            }

            var body = new StringBuilder();

            foreach (var key in parameters.AllKeys)
            {
                // An ampersand goes in front of every pair except the first.
                if (body.Length > 0)
                {
                    body.Append("&");
                }

                // A null value, such as an absent identityid, is written as an empty value after
                // the equals sign.
                body.AppendFormat("{0}={1}", key, HttpUtility.UrlEncode(parameters[key]));
            }

            HttpWebRequest request;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
            }
            catch (UriFormatException ex)
            {
                throw new CallbackException("Communication with CallbackServer failed. Wrong URI format", ex);
            }

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // The body must be fully written and the stream closed before GetResponseAsync is
            // called.
            using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                // The body text is turned into bytes with Encoding.Default.
                var bytes = Encoding.Default.GetBytes(body.ToString());
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }

            HttpWebResponse response;

            try
            {
                response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new CallbackException("Communication with CallbackServer failed", ex);
            }

            var responseContent = await new StreamReader(response.GetResponseStream()).ReadToEndAsync().ConfigureAwait(false);
            responseContent = HttpUtility.UrlDecode(responseContent);

            // Legacy responses are always parsed with camel-case naming, whatever the configured
            // option is.
            return CreateResponse<T>(responseContent, CallbackServerJsonSerialization.CamelCase);
        }

        /// <summary>
        /// Posts parameters as JSON, serialized with the given naming option, through a new
        /// HttpClient that is disposed after each call.
        /// </summary>
        public static async Task<CallbackServerResponse<T>> SendJsonPostAsync<T>(string url, object parameters,
            CallbackServerJsonSerialization callbackServerJsonSerialization = CallbackServerJsonSerialization.Default)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return new CallbackServerResponse<T>() { Success = true, Data = default(T) };
            }

            var json = SerializeObjectForCallbackServer(parameters, callbackServerJsonSerialization);

            using (var httpClient = new HttpClient())
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse;

                try
                {
                    // Only transport failures throw here, wrapped in CallbackException. HTTP error
                    // statuses are turned into failed responses below.
                    httpResponse = await httpClient.PostAsync(url, content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new CallbackException("Communication with CallbackServer failed", ex);
                }

                // Only status 200 is parsed, and it is always parsed with camel-case naming. For
                // any other status the result has Error set to the status, for example "Code:
                // InternalServerError" for 500, and Message set to the body.
                if (httpResponse.Content != null && httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    var responseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return CreateResponse<T>(responseContent, CallbackServerJsonSerialization.CamelCase);
                }

                if (httpResponse.Content != null)
                {
                    var errorContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new CallbackServerResponse<T>()
                    {
                        Success = false,
                        Data = default(T),
                        Error = $"Code: {httpResponse.StatusCode}",
                        Message = errorContent
                    };
                }

                // Reached only when the response has no content.
                return new CallbackServerResponse<T>() { Success = false, Data = default(T), Error = "Empty response content" };
            }
        }

        public static string SerializeObjectForCallbackServer(object obj, CallbackServerJsonSerialization callbackServerJsonSerialization)
        {
            // The naming option decides the JSON property names. For example, the property
            // SchemeCode is written as schemeCode under CamelCase.
            return JsonConvert.SerializeObject(obj, CreateSerializerSettings(callbackServerJsonSerialization));
        }

        /// <summary>
        /// Any exception during deserialization is caught, so malformed input gives false with a
        /// default result.
        /// </summary>
        public static bool TryDeserializeObjectForCallbackServer<T>(string value, CallbackServerJsonSerialization callbackServerJsonSerialization, out T result)
        {
            var settings = CreateSerializerSettings(callbackServerJsonSerialization);

            try
            {
                result = JsonConvert.DeserializeObject<T>(value, settings);
                return true;
            }
            catch (Exception)
            {
                result = default(T);
                return false;
            }
        }

        public static string TryAddParameterToUrl(string url, string name, string value)
        {
            // A blank value leaves the url unchanged. Otherwise QueryHelpers adds the pair with ?
            // or &, whichever fits, and encodes it.
            if (string.IsNullOrWhiteSpace(value))
            {
                return url;
            }

            return QueryHelpers.AddQueryString(url, name, value);
        }

        /// <summary>
        /// Only CamelCase selects the camel-case resolver. Every other option uses the default
        /// resolver, which keeps property names as declared.
        /// </summary>
        private static JsonSerializerSettings CreateSerializerSettings(CallbackServerJsonSerialization callbackServerJsonSerialization)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = callbackServerJsonSerialization == CallbackServerJsonSerialization.CamelCase
                    ? new CamelCasePropertyNamesContractResolver()
                    : new DefaultContractResolver()
            };
        }

        /// <summary>
        /// Text that deserializes successfully is returned as the server sent it, including its own
        /// Success flag. Any other text becomes a failed response with that text as Error.
        /// </summary>
        private static CallbackServerResponse<T> CreateResponse<T>(string responseContent, CallbackServerJsonSerialization callbackServerJsonSerialization)
        {
            if (TryDeserializeObjectForCallbackServer(responseContent, callbackServerJsonSerialization, out CallbackServerResponse<T> result))
            {
                return result;
            }

            return new CallbackServerResponse<T>() { Success = false, Data = default(T), Error = responseContent };
        }

        /// <summary>
        /// Calls your implementation of GenerateAsync.
        /// It should return XElement.Only use Post method.
        /// </summary>
        private async Task<CallbackServerResponse<string>> SendGenerateRequestAsync(string url, string schemeCode, Guid schemeId, string schemeContent, string parametersContent, string token)
        {
            // In the legacy form, the scheme id is written with format "N", which is 32 hex digits
            // without hyphens.
            if (IsLegacyRequestType)
            {
                var parameters = new NameValueCollection
                {
                    {"parameters", parametersContent},
                    {"schemecode", schemeCode},
                    {"schemeid", schemeId.ToString("N")},
                    {"scheme", schemeContent},
                    {TokenName, token}
                };
                return await SendLegacyPostAsync<string>(url, parameters).ConfigureAwait(false);
            }

            // The JSON form sends the parameters under GenerateParameters, and SchemeId stays a
            // Guid for Json.NET to serialize.
            var parameterList = new
            {
                GenerateParameters = parametersContent,
                SchemeCode = schemeCode,
                SchemeId = schemeId,
                Scheme = schemeContent,
                Token = token
            };

            return await SendJsonPostAsync<string>(url, parameterList, _serverSettings.CallbackServerJsonSerialization).ConfigureAwait(false);
        }

        private async Task<CallbackServerResponse<string>> SendProcessStatusChangedRequestAsync(Server server, WorkflowProcessInstance pi, ProcessStatusChangedEventArgs e)
        {
            // The legacy form carries no old or new status field. The new status travels only
            // inside the serialized instance.
            if (IsLegacyRequestType)
            {
                // In the legacy form, the instance is serialized with Json.NET defaults,
                // regardless of the configured naming option.
                var parameters = new NameValueCollection
                {
                    {"processId", e.ProcessId.ToString()},
                    {"schemeCode", e.SchemeCode},
                    {"processInstance", pi != null ? JsonConvert.SerializeObject(pi) : null},
                    {TokenName, server.Token}
                };
                return await SendLegacyPostAsync<string>(server.Url, parameters).ConfigureAwait(false);
            }

            // The statuses are sent by their Name only.
            var parameterList = new
            {
                ProcessInstance = pi,
                ProcessId = e.ProcessId,
                SchemeCode = e.SchemeCode,
                OldStatus = e.OldStatus.Name,
                NewStatus = e.NewStatus.Name,
                Token = server.Token
            };

            return await SendJsonPostAsync<string>(server.Url, parameterList, _serverSettings.CallbackServerJsonSerialization).ConfigureAwait(false);
        }

        private async Task<CallbackServerResponse<string>> SendProcessActivityChangedRequestAsync(Server server, WorkflowProcessInstance pi, ProcessActivityChangedEventArgs e)
        {
            if (IsLegacyRequestType)
            {
                var parameters = new NameValueCollection
                {
                    {"processId", e.ProcessId.ToString()},
                    {"schemeCode", e.SchemeCode},
                    {"processInstance", pi != null ? JsonConvert.SerializeObject(pi) : null},
                    {TokenName, server.Token}
                };
                return await SendLegacyPostAsync<string>(server.Url, parameters).ConfigureAwait(false);
            }

            // TransitionalProcessWasCompleted is sent only in the JSON form.
            var parameterList = new
            {
                ProcessInstance = pi,
                ProcessId = e.ProcessId,
                SchemeCode = e.SchemeCode,
                TransitionalProcessWasCompleted = e.TransitionalProcessWasCompleted,
                Token = server.Token
            };

            return await SendJsonPostAsync<string>(server.Url, parameterList, _serverSettings.CallbackServerJsonSerialization).ConfigureAwait(false);
        }

        /// <summary>
        /// The cache is fresh when it has been filled and less than the timeout in milliseconds has
        /// passed since then. For example, with a timeout of 60000 a fill 30 s ago counts as fresh
        /// and one 90 s ago as stale. A cache that was never filled is always stale.
        /// </summary>
        private bool IsActualCache(CallbackCache cache)
        {
            return cache.RequestDate != null &&
                   (DateTime.Now - cache.RequestDate)?.TotalMilliseconds < _serverSettings.CallBackCacheTimeout;
        }

        private bool IsNotActualCache(CallbackCache cache)
        {
            return !IsActualCache(cache);
        }

        /// <summary>
        /// True only when the method has at least one configured server.
        /// </summary>
        private bool IsContainsServer(string methodName)
            => Servers.ContainsKey(methodName) && Servers[methodName].Count != 0;

        #region General methods

        private async Task<List<string>> GetNameListAsync(string schemeCode, CallbackCache cache)
        {
            // A timeout of -1 skips the cache and its lock entirely, so every call fetches from
            // the servers again.
            var nameList = IsWithoutCache ? await GetNameListInternalAsync(schemeCode, cache.GetterMethodName).ConfigureAwait(false) : await GetNameListInternalAsync(schemeCode, cache.GetterMethodName, cache).ConfigureAwait(false);
            return nameList;
        }

        /// <summary>
        /// Queries every server for the method. The map is keyed by list instance, so each server's
        /// list is its own key, with that server's name as the value.
        /// </summary>
        private async Task<Dictionary<List<string>, string>> GetCacheDataAsync(string schemeCode, string methodName)
        {
            var responses = await SendGetRequestsAsync<List<string>>(methodName, schemeCode).ConfigureAwait(false);

            var cacheData = new Dictionary<List<string>, string>();

            responses.ForEach(response =>
            {
                var (key, value) = response;
                if (!value.Success)
                {
                    // A single failed server aborts the whole fetch, so neither a partial map nor
                    // a cache update is produced.
                    throw new CallbackException(value.Error, value.Message);
                }

                // A null or empty list is skipped, so a server that returns no names can never be
                // found as the owner of a name.
                var list = (value.Data ?? new List<string>());
                if (list.Count == 0)
                {
                    return;
                }

                cacheData[list] = key;
            });

            return cacheData;
        }

        /// <summary>
        /// Concatenates the lists in dictionary order. A name listed by two servers appears twice.
        /// </summary>
        private static List<string> GetDataFromCache(Dictionary<List<string>, string> cacheData)
        {
            var listResult = new List<string>();

            foreach (var listOfStringsInCache in cacheData.Keys)
            {
                listResult.AddRange(listOfStringsInCache);
            }

            return listResult;
        }

        /// <summary>
        /// If no server listed the name, serverName is null and the dictionary indexer throws
        /// ArgumentNullException. If the server is missing from this method's table, it throws
        /// KeyNotFoundException.
        /// </summary>
        private Server GetServer(string name, string schemeCode, CallbackCache cache, string methodName)
        {
            var serverName = GetServerName(name, schemeCode, cache);
            return Servers[methodName][serverName];
        }

        private string GetServerName(string name, string schemeCode, CallbackCache cache)
        {
            // When the cache is stale, the servers are queried again for this one lookup. The
            // result is not stored, so the cache stays stale until a name-list call refills it.
            if (!IsActualCache(cache))
            {
                return FindServerName(name, GetCacheDataAsync(schemeCode, cache.GetterMethodName).Result);
            }
            // When the cache is fresh, the lookup runs under the cache's reader lock and blocks on
            // it.
            return FindServerNameAsync(name, cache).Result;
        }

        private async Task<T> GetResponseDataAsync<T>(string name, CallbackCache cache, string methodName, ProcessInstance instance, string identityId, string parameter)
        {
            // The server name is resolved from the cache using the scheme code that
            // GetSchemeCodeForActionCall returns for the instance.
            var server = GetServer(name, instance.GetSchemeCodeForActionCall(), cache, methodName);

            var response = await SendPostRequestAsync<T>(server, name, instance, identityId, parameter).ConfigureAwait(false);

            // A failed response is turned into CallbackException carrying the server's Error and
            // Message.
            if (!response.Success)
            {
                throw new CallbackException(response.Error, response.Message);
            }

            return response.Data;
        }

        // can throw exceptions
        private static async Task<string> FindServerNameAsync(string name, CallbackCache cache)
        {
            string serverName;
            // Concurrent lookups can share the reader lock, but they wait while a refill holds the
            // upgraded lock.
            using (await cache.Lock.ReaderLockAsync())
            {
                // The first list that contains the name decides the server. If none contains it,
                // the result is null.
                serverName = FindServerName(name, cache.Data);
            }

            return serverName;
        }

        // can throw exceptions
        private static string FindServerName(string name, Dictionary<List<string>, string> cacheData) =>
            cacheData.Keys
                .Where(listOfAction => listOfAction.Contains(name))
                .Select(list => cacheData[list])
                .FirstOrDefault();

        #endregion

        #region GetList Methods

        private async Task<List<string>> GetNameListInternalAsync(string schemeCode, string methodName)
        {
            // This uncached path is used when the timeout is -1. It fetches from every server and
            // returns the combined list.
            return GetDataFromCache(await GetCacheDataAsync(schemeCode, methodName).ConfigureAwait(false));
        }

        /// <summary>
        /// Returns a list of strings from calling CallbackServers GetList method.
        /// </summary>
        private async Task<List<string>> GetNameListInternalAsync(string schemeCode, string methodName,
            CallbackCache cache)
        {
            // Freshness is checked while the upgradeable lock is held, so a caller that waits
            // behind a refill sees fresh data and does not fetch again.
            using (var cacheLock = await cache.Lock.UpgradeableReaderLockAsync())
            {
                if (IsNotActualCache(cache))
                {
                    using (await cacheLock.UpgradeAsync())
                    {
                        // Data and RequestDate change together while the writer lock is held. If
                        // the fetch throws, both keep their previous values.
                        cache.Data = await GetCacheDataAsync(schemeCode, methodName).ConfigureAwait(false);
                        cache.RequestDate = DateTime.Now;
                    }
                }

                // Returns a new combined list, so callers can change it without affecting the
                // cache.
                return GetDataFromCache(cache.Data);
            }
        }

        #endregion

        #region Execute action

        /// <summary>
        /// Convenience helper method. Note that it response should return the JSON serialized list of dynamic workflow parameters which will be added to the current process in WorkflowRuntime.
        /// </summary>
        private async Task ExecuteActionInternalAsync(string name, ProcessInstance processInstance, string actionParameter)
        {
            // The owning server is resolved from the actions cache using the instance's SchemeCode
            // and then read from the executeaction table.
            var server = GetServer(name, processInstance.SchemeCode, CacheActions, ExecuteActionMethod);

            // The server is expected to return a map from parameter name to a JSON value.
            var response = await SendPostRequestAsync<Dictionary<string, JToken>>(server, name, processInstance, null, actionParameter).ConfigureAwait(false);

            if (!response.Success)
            {
                throw new CallbackException(response.Error, response.Message);
            }

            // The returned map and the settings are handed to SetNewProcessParameters for this
            // instance.
            WorkflowProcessParametersProcessor.SetNewProcessParameters(processInstance, response.Data, _serverSettings);
        }

        #endregion

        #region Generator

        private async Task<CallbackServerResponse<T>> SendPostRequestInternalAsync<T>(Server server, WorkflowProcessInstance pi, string identityId, string name, string parameter)
        {
            CallbackServerResponse<T> response;

            // The legacy form sends lowercase field names. Its instance JSON uses Json.NET
            // defaults, and a null instance or identity becomes an empty field.
            if (IsLegacyRequestType)
            {
                var parameters = new NameValueCollection
                {
                    {"processInstance", pi != null ? JsonConvert.SerializeObject(pi) : null},
                    {"identityid", identityId},
                    {"name", name},
                    {"parameter", parameter},
                    {TokenName, server.Token}
                };

                response = await SendLegacyPostAsync<T>(server.Url, parameters).ConfigureAwait(false);
            }
            else
            {
                // The JSON form serializes this whole object, including the nested instance, with
                // the configured naming option.
                var parameterList = new
                {
                    ProcessInstance = pi,
                    IdentityId = identityId,
                    Name = name,
                    Parameter = parameter,
                    Token = server.Token
                };

                response = await SendJsonPostAsync<T>(server.Url, parameterList, _serverSettings.CallbackServerJsonSerialization).ConfigureAwait(false);
            }

            return response;
        }

        #endregion
        #endregion
        #endregion
    }
}

/*
 * Sends workflow events to an external callback server over HTTP and turns its replies into
 * CallbackServerResponse<T> values. The endpoint-based SendPostAsync packs the process instance,
 * name, parameter, endpoint token and identity into a CallbackParcel and passes it to the
 * URL-based SendPostAsync, while SendGetAsync issues a plain GET. The transport methods read
 * ServerSettings through the injected delegate to choose camel-case or default JSON property
 * naming. A blank URL returns an empty successful response, a non-200 status or unparsable body
 * becomes a failed response, and any thrown exception is rewrapped as CallbackException.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Callback
{
    public sealed class CallbackCommunication : ICallbackCommunication
    {
        /// <summary>
        /// Settings are fetched through this delegate on each request instead of being stored, so a
        /// changed serialization mode applies to the next call.
        /// </summary>
        private readonly Func<Task<ServerSettings>> _getSettingsAsync;

        public CallbackCommunication(Func<Task<ServerSettings>> getSettingsAsync)
        {
            _getSettingsAsync = getSettingsAsync;
        }

        public async Task<CallbackServerResponse<T>> SendPostAsync<T>(CallbackEndpoint callbackEndpoint, string name = null, ProcessInstance processInstance = null, string identityId = null, string parameter = null)
        {
            // A null endpoint or blank URL means no callback is configured, so the call is a no-op
            // that reports Success = true with default Data rather than a failure.
            if (string.IsNullOrWhiteSpace(callbackEndpoint?.Url))
                return new CallbackServerResponse<T> { Success = true, Data = default };
            
            // Converted only when present; a null instance travels as null inside the parcel.
            var wfProcessInstance = processInstance != null
                ? WorkflowProcessInstance.Create(processInstance)
                : null;

            var callbackParcel = new CallbackParcel(wfProcessInstance, name, parameter, callbackEndpoint.Token, identityId);

            // Serialization, transport and error mapping all happen in the URL overload below.
            return await SendPostAsync<T>(callbackEndpoint.Url, callbackParcel).ConfigureAwait(false);
        }
        
        public async Task<CallbackServerResponse<T>> SendGetAsync<T>(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return new CallbackServerResponse<T> { Success = true, Data = default };
            try
            {
                using (var httpClient = new HttpClient())
                {
                    using (var httpResponse = await httpClient.GetAsync(url).ConfigureAwait(false))
                    {
                        if (httpResponse == null)
                            throw new Exception("Response is null");
                        var responseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Settings are read only on a 200 reply, because only then is the body
                            // parsed.
                            var serverJsonSerialization = (await _getSettingsAsync().ConfigureAwait(false)).CallbackServerJsonSerialization;

                            // When the body does not parse as CallbackServerResponse<T>, the raw
                            // body is returned in Error so the caller still sees what the server
                            // sent.
                            if (!TryDeserializeObjectForCallbackServer<CallbackServerResponse<T>>(responseContent, serverJsonSerialization, out var serverResponse))
                            {
                                return new CallbackServerResponse<T>
                                {
                                    Success = false,
                                    Data = default,
                                    Error = responseContent
                                };
                            }

                            return serverResponse;
                        }
                        else
                        {
                            // For a non-200 status, the status code and URL go into Error and the
                            // response body into Message.
                            return new CallbackServerResponse<T>
                            {
                                Success = false,
                                Data = default,
                                Error = $"Code: {httpResponse.StatusCode}. Requested url {url}.",
                                Message = responseContent
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try is wrapped here with the URL, including network
                // errors, the null-response exception and a failing settings delegate.
                throw new CallbackException($"Communication with CallbackServer failed. Requested url {url}.", ex);
            }
        }
        
        public async Task<CallbackServerResponse<T>> SendPostAsync<T>(string url, object parameters)
        {
            if (string.IsNullOrWhiteSpace(url))
                return new CallbackServerResponse<T> { Success = true, Data = default };
            try
            {
                // Settings are read once before sending so the request body and the reply are
                // handled with the same naming mode.
                var settings = await _getSettingsAsync().ConfigureAwait(false);
                
                var serverJsonSerialization = settings.CallbackServerJsonSerialization;
                
                var content = SerializeObjectForCallbackServer(parameters, serverJsonSerialization);

                using (var httpClient = new HttpClient())
                {
                    // The serialized parcel is posted as UTF-8 JSON.
                    var payload = new StringContent(content, Encoding.UTF8, "application/json");
                    
                    using (var httpResponse = await httpClient.PostAsync(url, payload).ConfigureAwait(false))
                    {
                        if (httpResponse == null)
                            throw new Exception("Response is null");

                        var responseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            if (!TryDeserializeObjectForCallbackServer<CallbackServerResponse<T>>(responseContent, serverJsonSerialization, out var serverResponse))
                            {
                                return new CallbackServerResponse<T>
                                {
                                    Success = false,
                                    Data = default,
                                    Error = responseContent
                                };
                            }
                            
                            return serverResponse;
                        }

                        // Non-200 replies are mapped the same way as in SendGetAsync: status and
                        // URL in Error, body in Message.
                        return new CallbackServerResponse<T>
                        {
                            Success = false,
                            Data = default,
                            Error = $"Code: {httpResponse.StatusCode}. Requested url {url}.",
                            Message = responseContent
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CallbackException($"Communication with CallbackServer failed. Requested url {url}.", ex);
            }
        }

        
        /// <summary>
        /// CamelCase turns a property such as TenantId into "tenantId"; any other setting uses
        /// DefaultContractResolver and keeps the declared name "TenantId".
        /// </summary>
        private static string SerializeObjectForCallbackServer(object obj, CallbackServerJsonSerialization jsonSerialization)
        {
            var jsonSerializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = jsonSerialization == CallbackServerJsonSerialization.CamelCase 
                    ? new CamelCasePropertyNamesContractResolver() 
                    : new DefaultContractResolver()
            };

            return JsonConvert.SerializeObject(obj, jsonSerializerSettings);
        }

        /// <summary>
        /// Reports parse failure through the return value instead of throwing, so the callers can
        /// fall back to returning the raw body as an error.
        /// </summary>
        private static bool TryDeserializeObjectForCallbackServer<T>(string value, CallbackServerJsonSerialization jsonSerialization, out T result)
        {
            var jsonSerializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = jsonSerialization == CallbackServerJsonSerialization.CamelCase 
                    ? new CamelCasePropertyNamesContractResolver() 
                    : new DefaultContractResolver()
            };

            try 
            {
                result = JsonConvert.DeserializeObject<T>(value, jsonSerializerSettings);
                return true;
            }
            catch (Exception)
            {
                result = default;
                return false;
            }
        }
    }
}

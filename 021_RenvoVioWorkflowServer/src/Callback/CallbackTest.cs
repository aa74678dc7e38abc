/*
 * Runs a one-off test call against a callback server described in the request form. It reads the
 * method name, the endpoint as JSON and a JSON map of parameters. It then builds a sample payload
 * for that method around a placeholder process instance and sends it with the HTTP verb and
 * response type that method uses. It returns the server's response or a FailResponse, and any
 * exception thrown while sending becomes a FailResponse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.WorkflowServer.Callback;

public static class CallbackTest
{
    public static async Task<object> TestAsync(NameValueCollection form)
    {
        // The callback client reads the server settings from the runtime singleton whenever it
        // needs them.
        var callbackCommunication = new CallbackCommunication(() => Task.FromResult(WorkflowServerRuntime.Instance.ServerSettings));

        string method = form["method"];
        // Only a missing field fails here. A name that does not parse continues with
        // callbackMethod null and ends in the "Unknown method" failure.
        if (method == null)
        {
            return new FailResponse("Parameter 'method' is required!");
        }

        // Null stands for an unrecognized name, so both switches below fall through to their
        // default arm.
        CallbackMethod? callbackMethod = method.TryParseCallbackMethod(out var parsedMethod) ? parsedMethod : null;

        // A missing "server" field becomes an empty string, which Json.NET deserializes to null,
        // so that case also returns the "required" failure.
        var callbackEndpoint = JsonConvert.DeserializeObject<CallbackEndpoint>(form["server"] ?? "");
        if (callbackEndpoint == null)
        {
            return new FailResponse("Parameter 'server' is required!");
        }

        var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(form["parameters"]);
        // A key missing from the map leaves its variable null. Keys are matched with the
        // dictionary's default case-sensitive comparer.
        values.TryGetValue("name", out var name);
        values.TryGetValue("parameter", out var parameter);
        values.TryGetValue("identityId", out var identityId);
        values.TryGetValue("schemeCode", out var schemeCode);
        values.TryGetValue("schemeId", out var schemeId);
        values.TryGetValue("parameters", out var generateParameters);
        values.TryGetValue("value", out string value);

        // The payload is built once before sending. For methods sent as GET it is null and unused.
        var parameters = GetParameters();

        object GetParameters()
        {
            // A placeholder instance with an empty Guid and fixed names gives the server a
            // well-formed process without loading a real one.
            var processInstance = new Model.WorkflowProcessInstance
            {
                Id = Guid.Empty,
                ActivityName = "Activity",
                StateName = "State",
                InstanceStatus = ProcessStatus.Idled.Id,
                SchemeCode = "Scheme"
            };

            // The four evaluation methods share one CallbackParcel shape, and the event and
            // parameter methods get anonymous objects. GetActions, GetConditions, GetRules and
            // GetParameterNames fall to null.
            return callbackMethod switch
            {
                CallbackMethod.ExecuteAction => new CallbackParcel(processInstance, name, parameter, callbackEndpoint.Token,
                    identityId),
                CallbackMethod.ExecuteCondition => new CallbackParcel(processInstance, name, parameter,
                    callbackEndpoint.Token, identityId),
                CallbackMethod.CheckRule => new CallbackParcel(processInstance, name, parameter, callbackEndpoint.Token,
                    identityId),
                CallbackMethod.GetIdentities => new CallbackParcel(processInstance, name, parameter, callbackEndpoint.Token,
                    identityId),
                CallbackMethod.Generate => new
                {
                    schemeCode,
                    schemeId = Guid.TryParse(schemeId, out var id) ? id : Guid.NewGuid(),
                    parameters = generateParameters,
                    process = ProcessDefinitionBuilder.Create("Test").ProcessDefinition.Serialize(),
                    token = callbackEndpoint.Token
                },
                CallbackMethod.ProcessStatusChanged => new
                {
                    processId = Guid.NewGuid(),
                    schemeCode = "SchemeCode",
                    processInstance,
                    oldStatus = "Status 1",
                    newStatus = "Status 2",
                    token = callbackEndpoint.Token
                },
                CallbackMethod.ProcessActivityChanged => new
                {
                    processId = Guid.NewGuid(),
                    schemeCode = "SchemeCode",
                    oldActivityName = "PreviousActivityName",
                    newActivityName = "CurrentActivityName",
                    processInstance,
                    token = callbackEndpoint.Token
                },
                CallbackMethod.ProcessLog => new
                {
                    logs = new RenvoVio.Logging.Database.ProcessLog[]
                    {
                        new()
                        {
                            // The timestamp is local time, not UTC.
                            Timestamp = DateTime.Now,
                            ProcessId = Guid.NewGuid(),
                            SchemeCode = "SchemeCode",
                            Message = "TestMessage",
                            Properties = "{\"Test Property\":true}",
                            Exception = JsonConvert.SerializeObject(new Exception("Test Exception"))
                        }
                    },
                    token = callbackEndpoint.Token
                },
                CallbackMethod.GetParameter => new
                {
                    processId = Guid.NewGuid(),
                    schemeCode = schemeCode,
                    parameterName = name,
                    processInstance,
                    token = callbackEndpoint.Token
                },
                CallbackMethod.SetParameter => new
                {
                    processId = Guid.NewGuid(),
                    schemeCode = schemeCode,
                    parameterName = name,
                    parameterValue = DynamicParameter.ParseJson(value),
                    processInstance,
                    token = callbackEndpoint.Token
                },
                _ => null,
            };
        }

        async Task<object> PostAsync()
        {
            switch (callbackMethod)
            {
                case CallbackMethod.ExecuteAction:
                    // Each case decides the response type the server's reply is deserialized into.
                    // ExecuteAction expects a string-to-string map.
                    return await callbackCommunication.SendPostAsync<Dictionary<string, string>>(callbackEndpoint.Url, parameters)
                        .ConfigureAwait(false);
                case CallbackMethod.SetParameter:
                case CallbackMethod.GetParameter:
                    return await callbackCommunication.SendPostAsync<object>(callbackEndpoint.Url, parameters)
                        .ConfigureAwait(false);
                case CallbackMethod.ProcessStatusChanged:
                case CallbackMethod.ProcessActivityChanged:
                case CallbackMethod.ProcessLog:
                    return await callbackCommunication.SendPostAsync<string>(callbackEndpoint.Url, parameters)
                        .ConfigureAwait(false);
                case CallbackMethod.GetActions:
                case CallbackMethod.GetConditions:
                case CallbackMethod.GetRules:
                case CallbackMethod.GetParameterNames:
                    // The list methods are sent as GET to a URL that the endpoint builds for the
                    // scheme code, and they expect a list of names.
                    var url = callbackEndpoint.GetUrl(schemeCode);
                    return await callbackCommunication.SendGetAsync<List<string>>(url).ConfigureAwait(false);
                case CallbackMethod.GetIdentities:
                    return await callbackCommunication.SendPostAsync<List<string>>(callbackEndpoint.Url, parameters)
                        .ConfigureAwait(false);
                case CallbackMethod.ExecuteCondition:
                case CallbackMethod.CheckRule:
                    return await callbackCommunication.SendPostAsync<bool>(callbackEndpoint.Url, parameters)
                        .ConfigureAwait(false);
                case CallbackMethod.Generate:
                    var resultCallbackServerResponse = await callbackCommunication.SendPostAsync<string>(callbackEndpoint.Url,
                        parameters).ConfigureAwait(false);

                    try
                    {
                        // Only a non-null successful Generate response is checked as XML. The
                        // parsed element is thrown away; a parse error turns into the format
                        // failure.
                        if (resultCallbackServerResponse != null && resultCallbackServerResponse.Success)
                        {
                            System.Xml.Linq.XElement.Parse(resultCallbackServerResponse.Data);
                        }
                    }
                    catch
                    {
                        return new FailResponse("Error deserialize the response. Check data format! Target format: xml.");
                    }

                    // An unsuccessful Generate response is returned as it is.
                    return resultCallbackServerResponse;
                default:
                    return new FailResponse("Unknown method " + method + ".");
            }
        }

        try
        {
            // If PostAsync returns null, the caller gets "Response is null" instead.
            return await PostAsync().ConfigureAwait(false) ?? new FailResponse("Response is null");
        }
        catch (Exception ex)
        {
            return new FailResponse(ex);
        }
    }
}

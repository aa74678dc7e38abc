/*
 * Declares the client contract for talking to callback servers and the enums that name callback
 * methods, event types, method kinds and name kinds.
 */
using System;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Callback
{
    public interface ICallbackCommunication
    {
        /// <summary>
        /// This overload builds the request from a named operation's parts. The two below take a
        /// URL directly, and CallbackTest uses those.
        /// </summary>
        public Task<CallbackServerResponse<T>> SendPostAsync<T>(CallbackEndpoint callbackEndpoint,
            string name = null,
            Workflow.Core.Model.ProcessInstance processInstance = null,
            string identityId = null,
            string parameter = null);

        public Task<CallbackServerResponse<T>> SendGetAsync<T>(string url);

        public Task<CallbackServerResponse<T>> SendPostAsync<T>(string url, object parameters);
    }

    /// <summary>
    /// In CallbackTest, GetActions, GetConditions, GetRules and GetParameterNames are sent as GET,
    /// and the other members as POST.
    /// </summary>
    public enum CallbackMethod
    {
        GetActions,
        ExecuteAction,

        GetConditions,
        ExecuteCondition,

        GetRules,
        CheckRule,
        GetIdentities,

        Generate,

        ProcessStatusChanged,
        ProcessActivityChanged,

        ProcessLog,

        GetParameterNames,
        SetParameter,
        GetParameter,
    }

    public enum CallbackEventType
    {
        Generate,
        ProcessStatusChanged,
        ProcessActivityChanged,
        ProcessLog
    }

    public enum CallbackMethodType
    {
        Action,
        Condition,
        RuleCheck,
        RuleGet,
        ParameterGet,
        ParameterSet,
    }

    public enum CallbackNameType
    {
        Action,
        Condition,
        Rule,
        Parameter
    }
}

/*
 * Declares the enums that name the basic plugin's sync and async actions, its conditions and its
 * parameter keys; each enum starts with NotCorrect = 0, so an unset value means no valid choice.
 */
namespace RenvoVio.Workflow.Core.Plugins.BasicsPlugin
{
    public enum ActionsAsyncForBasicPlugin
    {
        NotCorrect = 0, HTTPRequest, CreateProcess, SendEmail,

        #region Working with approvers

        /// <summary>
        /// The regions only group members and do not reset numbering, so these keep counting on
        /// from SendEmail.
        /// </summary>
        FillApproversUsers, FillApproversRoles

        #endregion
    }

    public enum ConditionsForBasicPlugin
    {
        NotCorrect = 0, CheckParameter
    }

    public enum ConditionsAsyncForBasicPlugin
    {
        NotCorrect = 0,
        CheckAllSubprocessesCompleted, IsProcessFinish,

        #region Working with approvers

        IsApprovedByUsers, IsApprovedByRoles,

        #endregion

        #region HTTP

        CheckHTTPRequest,

        #endregion

        #region RenvoVio Plugins

        IsApproveComplete,

        #endregion
    }

    public enum ActionsForBasicPlugin
    {
        NotCorrect = 0, SetParameter, SetActivity, SetState
    }

    public enum ParametersForBasicPlugin
    {
        /// <summary>
        /// Values follow declaration order from zero, so inserting or reordering members changes
        /// the integer value of every member after that point.
        /// </summary>
        NotCorrect = 0, Mode, To, ActivityWithApprovers, ContentType, Parameters, Subject, IsHTML, Body, AddProcessInstanceParameters, Scheme, Parameter, Value, Url,
                    Post, Approvers, StageName, Roles, Users, ProcessId, StoreResponse, ActivityName, StateName, ResultFieldName, ResultFieldValue, Separator,
                    MailServer, MailServerPort, MailServerFrom, MailServerLogin, MailServerPass, MailServerSsl, SetAfter, GetUsersFrom
    }
}

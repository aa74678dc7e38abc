/*
 * Each member serves as a parameter key: GetParameter and GetParameterOrDefault turn it into its
 * name with HelperEnum.GetName and look that name up without regard to case.
 */
namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Keys of the action parameters and of the plugin settings of the BasicPlugin.
    /// </summary>
    public enum ParametersBasicPlugin
    {
        /// <summary>
        /// Renaming a member changes the key that is read, so a value stored under the old name is
        /// no longer found. NotCorrect stays at zero as the unset value.
        /// </summary>
        NotCorrect = 0, Mode, To, ActivityWithApprovers, ContentType, Parameters, Subject, IsHTML, Body, AddProcessInstanceParameters, Scheme, Value, Url,
                    Post, Approvers, StageName, Roles, Users, ProcessId, StoreResponse, ActivityName, StateName, ResultFieldName, ResultFieldValue, Separator,
                    MailServer, MailServerPort, MailServerFrom, MailServerLogin, MailServerPass, MailServerSsl, SetAfter, GetUsersFrom,
                    Username, Password, Headers, CcList, BccList, ReplyToList, ParameterName, ParameterPurpose, ForRootProcess, RequiredApprovalsNumber,
                    CompareType, ProcessCreationParameters, DontCompileExpressions, CommandName, BeginningWithRoot, TransitionClassifier
    }
}

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Asynchronous rules of the BasicPlugin; member names are the rule names of the actors.
    /// </summary>
    public enum RulesAsyncBasicPlugin
    {
        NotCorrect = 0,

        /// <summary>
        /// The identities of the Approvers parameter that have not approved yet.
        /// </summary>
        Approver,

        /// <summary>
        /// Answered by the host through CheckPredefinedActorAsync and GetPredefinedIdentitiesAsync.
        /// </summary>
        Predefined,

        /// <summary>
        /// The users of a role, offered only while UsersInRoleAsync is set.
        /// </summary>
        CheckRole,

        /// <summary>
        /// Not registered by the BasicPlugin: its name is the key of the role rule of the
        /// Workflow Server's identity rule provider.
        /// </summary>
        AWF_CHECK_ROLE,

        /// <summary>
        /// Not registered by the BasicPlugin: the Workflow Server's BasicPlugin answers it
        /// asynchronously (one user by e-mail or login).
        /// </summary>
        CheckUser
    }
}

/*
 * String constants that name config-API operations, sub-operations and sections, plus small enums
 * for report periods, object change states, implicit-parameter handling and callback JSON naming.
 * Operation values are lowercase text. Some section values come from nameof and keep their
 * PascalCase.
 */
namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Each value here is its constant's name in lowercase; for example, UploadLicense is
    /// "uploadlicense".
    /// </summary>
    public static class ConfigApiOperations
    {
        public const string Compile = "compile";
        public const string Load = "load";
        public const string Change = "change";
        public const string UploadLicense = "uploadlicense";
        public const string ResetAppCache = "resetappcache";
        public const string Workflow = "workflow";
        public const string Scheme = "scheme";
        public const string Report = "report";
        public const string DashboardReports = "dashboardreports";
        public const string TestCallback = "testcallback";
        public const string ClearStats = "clearstats";
        public const string Restart = "restart";
        public const string Logging = "logging";
        public const string UpdateCorsSettings = "updatecorssettings";
        public const string UpdatePluginsSettings = "updatepluginssettings";
        public const string UpdateSecuritySettings = "updatesecuritysettings";
        public const string UpdateConfigurationSettings = "updateconfigurationsettings";

        public const string ExportConfiguration = "exportconfiguration";
        public const string ImportConfiguration = "importconfiguration";
        public const string AddConfiguration = "addconfiguration";
        public const string UpdateConfiguration = "updateconfiguration";
        public const string DownloadConfiguration = "downloadconfiguration";
        public const string UpdateLdapSettings = "updateldapsettings";
        public const string TestLdapSettings = "testldapsettings";
        public const string UpdateOpenIddictServerSettings = "updateopeniddictserversettings";
        public const string UpdateCallbackSettings = "updatecallbacksettings";

        public const string Login = "login";

        public const string Runtimes = "runtimes";

        public const string Users = "users";
    }

    public static class ConfigApiUsersOperations
    {
        public const string GetUsers = "getusers";
        public const string UpdateUser = "updateuser";
        public const string DeleteUsers = "deleteusers";
        public const string ImportUsers = "importusers";
    }

    /// <summary>
    /// Settings and Workflow are lowercase literals. CodeAction, Plugin, Security, Configuration
    /// and Integration use nameof, so their values keep PascalCase, for example "CodeAction".
    /// </summary>
    public static class ConfigApiSections
    {
        public const string Settings = "settings";

        public const string CodeAction = nameof(CodeAction);

        public const string Workflow = "workflow";

        public const string Plugin = nameof(Plugin);

        public const string Security = nameof(Security);

        public const string Configuration = nameof(Configuration);

        public const string Integration = nameof(Integration);
    }


    /// <summary>
    /// Integer codes run from 0 for Months to 4 for Seconds, so larger units have lower numbers.
    /// </summary>
    public static class ReportPeriods
    {
        public const int Months = 0;
        public const int Days = 1;
        public const int Hours = 2;
        public const int Minutes = 3;
        public const int Seconds = 4;
    }

    /// <summary>
    /// GetStatesAndRoles carries the value "getstatesandactors", so the value, not the name, is the
    /// text that matches.
    /// </summary>
    public static class ConfigApiWorkflowOperations
    {
        public const string Load = "load";
        public const string LoadList = "loadlist";
        public const string Create = "create";
        public const string Delete = "delete";
        public const string SetState = "setstate";
        public const string SetInstanceStatus = "setinstancestatus";
        public const string SetActivityWithExecution = "setactivitywithexecution";
        public const string SetActivityWithoutExecution = "setactivitywithoutexecution";
        public const string SetObsolete = "setobsolete";

        public const string GetStatesAndRoles = "getstatesandactors";

        public const string ChangeSchemeSetting = "changeschemesetting";

        public const string UpdateScheme = "updatescheme";
        public const string UpdateSchemeProcesses = "updateschemeprocesses";
    }

    /// <summary>
    /// GetLastLogentries carries the value "getlastlogentries", in all lowercase.
    /// </summary>
    public static class ConfigApiLoggingOperations
    {
        public const string ChangeLoggerTarget = "changeloggertarget";

        public const string ChangeLogLevel = "changeloglevel";
        public const string ChangeFileTargetSettings = "changefiletargetsettings";
        public const string ChangeDatabaseTargetSettings = "changedatabasetargetsettings";
        public const string SearchFiles = "searchfiles";
        public const string GetLogFiles = "getlogfiles";
        public const string GetLastLogentries = "getlastlogentries";
        public const string GetDatabaseLog = "getdatabaselog";
        public const string DeleteLogEntries = "deletelogentries";
    }

    public static class RuntimesOperations
    {
        public const string ChangeMultiServerSettings = "changemultiserversettings";
        public const string ChangeSingleServerSettings = "changesingleserversettings";
        public const string GetRuntimesStatuses = "getruntimesstatuses";
    }

    /// <summary>
    /// The numbers are fixed explicitly: Unchanged is 0, Inserted 1, Updated 2, Deleted 3 and
    /// Unknown 255.
    /// </summary>
    public enum ConfigApiObjectState
    {
        Unchanged = 0,
        // The name ConfigApi's change handling skips; the same value as Unchanged.
        None = Unchanged,
        Inserted = 1,
        Updated = 2,
        Deleted = 3,
        Unknown = 255,
    }

    /// <summary>
    /// Dynamic is 0, so it is the enum's default value.
    /// </summary>
    public enum ImplicitParametersParsingType
    {
        Dynamic = 0,
        Legacy = 1,
    }

    /// <summary>
    /// There are no explicit values, so SetPersistent is 0 and is the default.
    /// </summary>
    public enum ImplicitParametersFromCallbackServerPersistenceBehavior
    {
        SetPersistent,
        SetTemporary,
        CheckPersistParameter,
    }

    /// <summary>
    /// Default is 0 and CamelCase is 1.
    /// </summary>
    public enum CallbackServerJsonSerialization : int
    {
        Default,
        CamelCase
    }
}

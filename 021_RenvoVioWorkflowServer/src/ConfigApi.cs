/*
 * Serves an admin configuration endpoint for a workflow server: each request carries an
 * "operation" form value that selects one branch, and most branches read or change server state
 * through the WorkflowServerRuntime passed in. ConfigAPI authorizes every operation except
 * "login", then either handles the operation itself or hands the form to a helper that switches on
 * a second "suboperation" value. Operations that change state first check BlockMetadataChanges and
 * throw while it is set; the exception leaves ConfigAPI rather than becoming a FailResponse.
 * Logger and CORS changes take the shared writer locks, and GetModelAsync reads the same settings
 * under the reader locks. Most changes are written to the persistence provider or a settings
 * source and then mirrored to files through the TryFileSave/TryFileDelete helpers.
 */
#pragma warning disable CS0169

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using RenvoVio.Logging;
using RenvoVio.Logging.Database;
using RenvoVio.Logging.Filesystem;
using RenvoVio.Workflow;
using RenvoVio.Workflow.Api;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.Workflow.Plugins;
using RenvoVio.WorkflowServer.Callback;
using RenvoVio.WorkflowServer.License;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.WorkflowServer.Persistence;
using RenvoVio.WorkflowServer.Processes;
using RenvoVio.WorkflowServer.Utils;
using Metadata = RenvoVio.WorkflowServer.Persistence.Metadata;
using User = RenvoVio.WorkflowServer.Persistence.User;
using WorkflowRuntimeModel = RenvoVio.Workflow.Core.Model.WorkflowRuntimeModel;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Holds no per-request state; the only shared state is the two locks and the license file name
    /// below, so concurrent requests coordinate only through those locks.
    /// </summary>
    public static class ConfigApi
    {
        /// <summary>
        /// Guards the logger factory: the logging suboperations hold the writer lock while
        /// rebuilding runtime.Logger and saving its config, and GetModelAsync reads the config
        /// under the reader lock, so a reader never sees a half-applied change.
        /// </summary>
        public static AsyncReaderWriterLock LoggerReaderWriterLock { get; } = new AsyncReaderWriterLock();
        /// <summary>
        /// Guards the CORS settings in the same way: UpdateCorsAsync writes under the writer lock
        /// and GetModelAsync reads under the reader lock.
        /// </summary>
        public static AsyncReaderWriterLock CorsReaderWriterLock { get; } = new AsyncReaderWriterLock();

        /// <summary>
        /// A relative name, so File.WriteAllText resolves it against the process's current working
        /// directory.
        /// </summary>
        public static string LicenseFileName = "license.key";
        
        /// <summary>
        /// Returns a response object for every handled case, but some failures surface as thrown
        /// exceptions: a missing operation, the blocked-changes check, and parse errors in the
        /// helpers all escape to the caller. filestream is only read by "uploadlicense" and
        /// "importconfiguration".
        /// </summary>
        public static async Task<object> ConfigAPI(WorkflowServerRuntime workflowServerRuntime, HttpRequest request, NameValueCollection form, Stream filestream = null)
        {
            object result;
            var wfruntime = workflowServerRuntime.WorkflowRuntime;
            var serverParameter = workflowServerRuntime.ServerSettings;

            // Only the operation is lower-cased, so "Load" and "load" match the same case;
            // suboperations in the helpers are compared exactly as sent.
            var operation = form["operation"]?.ToLower();
            if (string.IsNullOrWhiteSpace(operation))
            {
                throw new Exception("Parameter 'operation' is required!");
            }

            // Only "login" skips the authorization check. Every other value, including an unknown
            // one that ends in the default branch, must pass it first, so an unauthorized caller
            // gets the authorization error rather than "Unknown operation".
            if (operation != "login")
            {
                var errorResponse = await workflowServerRuntime.CheckAuthorizationAsync(request, "AdminPalenAccessRequired").ConfigureAwait(false);
                
                // A non-null result is the ready-made error response, and it is returned
                // unchanged.
                if (errorResponse != null)
                {
                    return errorResponse;
                }
            }

            string xml;
            switch (operation)
            {
                case "login":
                    // A missing "remember" becomes "false"; any value other than "true" or "false"
                    // (case-insensitive) makes Boolean.Parse throw.
                    result = await workflowServerRuntime.AuthenticateAsync(request.HttpContext, form["login"], form["password"],form["tenantid"], Boolean.Parse(form["remember"] ?? "false")).ConfigureAwait(false);
                    break;
                case "load":
                {
                    result = new ItemSuccessResponse<object>(await GetModelAsync(workflowServerRuntime, request.HttpContext).ConfigureAwait(false));
                    break;
                }
                case "change":
                {
                    ChangeThrowInBlockMode();
                    result =  await UpdateModelAsync(workflowServerRuntime, form["items"]).ConfigureAwait(false);
                    break;
                }
                case "workflow":
                    result = await WorkflowProcessingAsync(workflowServerRuntime, form).ConfigureAwait(false);
                    break;
                case "scheme":
                    // Scheme operations are handled by their own command object, which reads the
                    // form itself.
                    result = await Api.Config.Scheme.Create(workflowServerRuntime).ExecuteAsync(form).ConfigureAwait(false);
                    break;
                case "uploadlicense":
                {
                    // Unlike the other changing operations, this one reports the lock as a
                    // FailResponse instead of throwing.
                    if (serverParameter.BlockMetadataChanges)
                    {
                        return new FailResponse("ConfigAPI: Changes are locked!");
                    }

                    // Requires an uploaded stream; with a null filestream the StreamReader
                    // constructor throws ArgumentNullException.
                    xml = await new StreamReader(filestream).ReadToEndAsync().ConfigureAwait(false);
                    try
                    {
                        // Registration runs first, so the file is written only for text that
                        // RegisterLicense accepts; any exception from it becomes the generic
                        // "invalid" response.
                        Licensing.RegisterLicense(xml);
                    }
                    catch (Exception)
                    {
                        return new FailResponse("The license is invalid!");
                    }

                    // Overwrites any existing license file with the accepted text.
                    File.WriteAllText(LicenseFileName, xml);
                    result = new SuccessResponse();
                    break;
                }
                case "testcallback":
                    // Returns the callback test's result as is, without wrapping it.
                    return await CallbackTest.TestAsync(form).ConfigureAwait(false);
                case "compile":
                {
                    // Parsing sits outside the try block, so malformed "item" JSON throws out of
                    // ConfigAPI instead of becoming a FailResponse.
                    var ca = Newtonsoft.Json.Linq.JToken.Parse(form["item"]).ToObject<CodeAction>();
                    try
                    {
                        var cad = ProcessDefinitionBuilderUtils.MapCodeActionDefinition(ca);
                        // Compiles the single code action on its own under a unique assembly-style
                        // name, for example "TestCompile_" followed by 32 hex digits from the "N"
                        // Guid format, so repeated tests do not collide.
                        CodeActionsCompiller.CompileCodeActions(
                            string.Empty, 
                            new List<Workflow.Core.Model.CodeActionDefinition> {cad},$"TestCompile_{Guid.NewGuid():N}");
                        result = new SuccessResponse("Compilation successed");
                    }
                    catch (Exception e)
                    {
                        // Any mapping or compile error is returned to the client as the failure,
                        // so compile errors reach the UI.
                        result = new FailResponse(e);
                    }

                    break;
                }
                case "report":
                    // The three raw strings are parsed and validated inside FormReportsAsync.
                    result = await FormReportsAsync(wfruntime, form["from"], form["to"], form["period"]).ConfigureAwait(false);
                    break;
                case "dashboardreports":
                {
                    // The dashboard uses a fixed window: from three days before now to now, with 2
                    // passed as the period argument that FormReportsAsync takes from the form.
                    result = new ItemSuccessResponse<object>(
                        new
                        {
                            reportByStats = await DatabaseOperations.WorkflowReportByStatsAsync(wfruntime, DateTime.Now.AddDays(-3), DateTime.Now, 2).ConfigureAwait(false),
                        });

                    break;
                }
                case "clearstats":
                {
                    ChangeThrowInBlockMode();
                    await DatabaseOperations.ClearStatsAsync(wfruntime).ConfigureAwait(false);
                    result = new SuccessResponse();
                    break;
                }
                case "restart":
                {
                    // Returns at once after triggering the restart; nothing after the switch runs.
                    workflowServerRuntime.Restart();
                    return new SuccessResponse();
                }
                case "logging":
                {
                    // The three helpers below read their own "suboperation" and return their
                    // result directly.
                    return await LogProcessingAsync(workflowServerRuntime, form).ConfigureAwait(false);
                }
                case "users":
                {
                    return await UserProcessingAsync(workflowServerRuntime, form).ConfigureAwait(false);
                }
                case "runtimes":
                {
                    return await RuntimesProcessingAsync(workflowServerRuntime, form).ConfigureAwait(false);
                }
                case "updatecorssettings":
                {
                    ChangeThrowInBlockMode();
                    // Only the form is passed because the origins are spread over indexed keys
                    // rather than one JSON value.
                    await UpdateCorsAsync(workflowServerRuntime, form).ConfigureAwait(false);
                    result = new SuccessResponse();
                    break;
                }
                case "updatepluginssettings":
                {
                    ChangeThrowInBlockMode();
                    await UpdatePluginsSettingsAsync(workflowServerRuntime, form["data"]).ConfigureAwait(false);
                    result = new SuccessResponse();
                    break;
                }
                case "updatesecuritysettings":
                {
                    ChangeThrowInBlockMode();
                    await UpdateSecuritySettingsAsync(workflowServerRuntime, form["data"]).ConfigureAwait(false);
                    result = new SuccessResponse();
                    break;
                }
                case "updateldapsettings":
                {
                    ChangeThrowInBlockMode();
                    await UpdateLdapSettingsAsync(workflowServerRuntime, form["data"]).ConfigureAwait(false);
                    result = new SuccessResponse();
                    break;
                }
                case "testldapsettings":
                {
                    // Connection failures become a FailResponse, but a malformed "data" JSON still
                    // throws from the deserializer.
                    result = TestLdapSettings(form["data"])
                        ? new SuccessResponse("Successfully connected to LDAP!")
                        : new FailResponse("Fail to connect to LDAP!");
                    break;
                }
                case "updateopeniddictserversettings":
                {
                    ChangeThrowInBlockMode();
                    await UpdateOpenIddictServerSettingsAsync(workflowServerRuntime, form["data"]).ConfigureAwait(false);
                    result = new SuccessResponse();

                    break;
                }
                case "updateconfigurationsettings":
                {
                    ChangeThrowInBlockMode();
                    // Returns the helper's own success or fail response rather than a fixed
                    // SuccessResponse.
                    result = await UpdateConfigurationSettings(workflowServerRuntime, form["data"]).ConfigureAwait(false);
                    break;
                }
                case "exportconfiguration":
                {
                    // A missing "data" becomes an empty string, which JsonConvert turns into null
                    // settings for ExportAsync.
                    var settings = JsonConvert.DeserializeObject<ExportSettings>(form["data"]??"");
                    result = await Persistence.Configuration.ExportAsync(workflowServerRuntime, settings).ConfigureAwait(false);
                    break;
                }
                case "importconfiguration":
                {
                    ChangeThrowInBlockMode();
                    
                    // Both the uploaded stream and the raw "settings" string go to the import
                    // unparsed.
                    result = await Persistence.Configuration.ImportAsync(workflowServerRuntime, filestream, form["settings"]).ConfigureAwait(false);
                    break;
                }
                case "addconfiguration":
                {
                    ChangeThrowInBlockMode();
                    result = await Persistence.Configuration.AddAsync(workflowServerRuntime).ConfigureAwait(false);
                    break;
                }
                case "updateconfiguration":
                {
                    ChangeThrowInBlockMode();
                    result = await Persistence.Configuration.UpdateAsync(workflowServerRuntime).ConfigureAwait(false);
                    break;
                }
                case "downloadconfiguration":
                {
                    result = await Persistence.Configuration.DownloadAsync(workflowServerRuntime).ConfigureAwait(false);
                    break;
                }
                case "updatecallbacksettings":
                {
                    ChangeThrowInBlockMode();
                    result = await UpdateCallbackSettingsAsync(workflowServerRuntime, form["data"]).ConfigureAwait(false);
                    break;
                }
                default:
                    // Reached only after authorization has passed.
                    result = new FailResponse("Unknown operation: " + operation + "!");
                    break;
            }

            return result;
            
            // Reads BlockMetadataChanges when called, not when the request started, so a change
            // made meanwhile is seen. Throwing here means callers must invoke it before any write
            // in their case.
            void ChangeThrowInBlockMode()
            {
                if (workflowServerRuntime.ServerSettings.BlockMetadataChanges)
                {
                    throw new Exception("ConfigAPI: Changes are locked!");
                }
            }
        }

        /// <summary>
        /// Validates and applies the developer-mode switch: empty data and JSON that deserializes
        /// to null are returned as FailResponse, and any later exception is logged and returned as
        /// FailResponse.
        /// </summary>
        private static async Task<object> UpdateConfigurationSettings(WorkflowServerRuntime wsRuntime, string data)
        {
            if (string.IsNullOrWhiteSpace(data)) 
                return new FailResponse(new ArgumentException(nameof(data)));

            var settings = JsonConvert.DeserializeObject<Model.ConfigurationSettings>(data);
            if (settings == null) 
                return new FailResponse(new ArgumentNullException(nameof(settings)));

            try
            {
                // Turning developer mode on first runs the configuration download; this runs
                // before the setting change below, so it still happens if that change then fails.
                if (settings.DeveloperMode)
                {
                    await Persistence.Configuration.DownloadAsync(wsRuntime).ConfigureAwait(false);
                }
                
                // Both values become "true" or "false". For example, switching from off to on
                // passes oldValue "false" and newValue "true" to ChangeServerSetting.
                var oldValue = wsRuntime.ServerSettings.DeveloperMode.ToString().ToLower();
                var newValue = settings.DeveloperMode.ToString().ToLower();
                
                // The in-memory flag is updated only when ChangeServerSetting reports that the
                // stored setting changed, so memory and config stay in step.
                if (WorkflowServerRuntime.ChangeServerSetting("DeveloperMode", oldValue, newValue))
                {
                    wsRuntime.ServerSettings.DeveloperMode = settings.DeveloperMode;
                    return new SuccessResponse();
                }

                return new FailResponse("The state of develop mode in config settings didn't change!");
            }
            catch (Exception ex)
            {
                // Logged through the workflow runtime only when a logger exists; the client still
                // receives the exception.
                wsRuntime.WorkflowRuntime.LogErrorIfLoggerExists(ex.Message);
                return new FailResponse(ex);
            }
        }
        
        private static async Task<object> UpdateCallbackSettingsAsync(WorkflowServerRuntime wsRuntime, string data)
        {
            // data must be a JSON boolean such as true or false; other text makes the deserializer
            // throw.
            var option = JsonConvert.DeserializeObject<bool>(data);
            await wsRuntime.CallbackProvider.ChangeEnabledAsync(option).ConfigureAwait(false);
            return new SuccessResponse();
        }
        
        /// <summary>
        /// Handles server runtime settings. The two "change" suboperations are blocked while
        /// metadata changes are locked; reading runtime statuses is not.
        /// </summary>
        private static async Task<object> RuntimesProcessingAsync(WorkflowServerRuntime wsRuntime, NameValueCollection form)
        {
            var serverSettings = wsRuntime.ServerSettings;

            // Checked before the switch, so a blank suboperation gets this message rather than
            // "Unknown suboperation".
            if (string.IsNullOrWhiteSpace(form["suboperation"]))
            {
                return new FailResponse("The request hasn't the required parameter 'suboperation'!");
            }

            var suboperation = form["suboperation"];
            switch (suboperation)
            {
                case "changemultiserversettings":
                {
                    // Checked before the settings are parsed, so a locked server throws even for a
                    // malformed request.
                    ChangeThrowInBlockMode();
                    
                    if (string.IsNullOrEmpty(form["settings"]))
                        throw new Exception("Set 'settings' parameter!");
                
                    var multiServerSettings = JsonConvert.DeserializeObject<MultiServerSettings>(form["settings"]);
                    // The settings are saved through the runtime's settings source first and then
                    // mirrored to a file.
                    await wsRuntime.MultiServerSettingsSource.SaveSettingsAsync(JsonConvert.DeserializeObject<MultiServerSettings>(form["settings"]!)).ConfigureAwait(false);
                    Metadata.TryFileSave(wsRuntime, multiServerSettings);

                    return new SuccessResponse();
                }
                case "changesingleserversettings":
                {
                    ChangeThrowInBlockMode();

                    if (string.IsNullOrEmpty(form["settings"]))
                        throw new Exception("Set 'settings' parameter!");
                
                    var singleServerSettings = JsonConvert.DeserializeObject<SingleServerSettings>(form["settings"]);
                    // Same order as the multi-server case: the settings source first, then the
                    // file copy.
                    await wsRuntime.SingleServerSettingsSource.SaveSettingsAsync(JsonConvert.DeserializeObject<SingleServerSettings>(form["settings"]!)).ConfigureAwait(false);
                    Metadata.TryFileSave(wsRuntime, singleServerSettings);

                    return new SuccessResponse();
                }
                case "getruntimesstatuses":
                {
                    // Read-only, so no lock check is made.
                    return new ListSuccessResponse<WorkflowRuntimeModel>(await wsRuntime.WorkflowRuntime.PersistenceProvider.GetWorkflowRuntimesAsync().ConfigureAwait(false));
                }
                default:
                    return new FailResponse("Unknown suboperation - " + suboperation);
            }
            
            // Same rule as the check in ConfigAPI, bound to the settings captured at the start of
            // this call.
            void ChangeThrowInBlockMode()
            {
                if (serverSettings.BlockMetadataChanges)
                {
                    throw new Exception("ConfigAPI: Changes are locked!");
                }
            }
        }
        
        /// <summary>
        /// Handles user administration: listing, updating, deleting and directory import. Each
        /// writing branch updates the database before the matching file copy.
        /// </summary>
        private static async Task<object> UserProcessingAsync(WorkflowServerRuntime wsRuntime, NameValueCollection form)
        {
            var runtime = wsRuntime.WorkflowRuntime;
            var serverSettings = wsRuntime.ServerSettings;
            if (string.IsNullOrWhiteSpace(form["suboperation"]))
            {
                return new FailResponse("The request hasn't the required parameter 'suboperation'!");
            }

            var suboperation = form["suboperation"];
            switch (suboperation)
            {
                case "getusers":
                {
                    if (string.IsNullOrEmpty(form["request"]))
                        throw new Exception("Set 'request' parameter!");
                    
                    // "request" holds the paging and filter JSON for the admin user list.
                    var request = JsonConvert.DeserializeObject<UserRequest>(form["request"]);
                    return new ItemSuccessResponse<EntriesPage<UserEditModel>>(await DatabaseOperations.GetUsersForAdminAsync(runtime, request).ConfigureAwait(false));
                }
                case "updateuser":
                {
                    ChangeThrowInMode();
                    
                    if (string.IsNullOrEmpty(form["user"]))
                        throw new Exception("Set 'user' parameter!");
                    
                    var userEditForm = JsonConvert.DeserializeObject<UserEditModel>(form["user"]!);
                    // A user sent with neither Login nor Password is marked to have its login
                    // credentials removed. A user with only one of the two set keeps that flag
                    // unchanged.
                    if (userEditForm != null && userEditForm.Login == null && userEditForm.Password == null)
                    {
                        userEditForm.DeleteLoginCredentials = true;
                    }
                    // The stored user returned here is what goes to the file copy; the response
                    // echoes the edited form instead.
                    var user = await DatabaseOperations.UpdateUserAsync(runtime, userEditForm).ConfigureAwait(false);
                    await User.TryFileSaveAsync(wsRuntime, user).ConfigureAwait(false);
                    return new ItemSuccessResponse<UserEditModel>(userEditForm);
                }
                case "deleteusers":
                {
                    ChangeThrowInMode();
                    
                    if (string.IsNullOrEmpty(form["ids"]))
                        throw new Exception("Set 'ids' parameter!");
                    
                    // "ids" must be a JSON array of Guids. Database rows are deleted before the
                    // files, so a failing database call leaves the files in place.
                    var ids = JsonConvert.DeserializeObject<Guid[]>(form["ids"]!);
                    await DatabaseOperations.DeleteUsersAsync(runtime, ids!).ConfigureAwait(false);
                    await User.TryFileDeleteAsync(wsRuntime, ids!).ConfigureAwait(false);
                    return new SuccessResponse();
                }
                case "importusers":
                {
                    // Runs the directory import without a lock check, then saves user files with
                    // no specific user passed.
                    var result = await wsRuntime.DirectoryAccessSync.ImportAsync().ConfigureAwait(false);
                    await User.TryFileSaveAsync(wsRuntime).ConfigureAwait(false);
                    return new ItemSuccessResponse<ImportDirectoryAccessResult>(result);
                }
                default:
                    return new FailResponse($"Unknown suboperation - {suboperation}");
            }
            
            // Throws instead of returning a FailResponse, so the calling case stops before any
            // change.
            void ChangeThrowInMode()
            {
                if (serverSettings.BlockMetadataChanges)
                {
                    throw new Exception("ConfigAPI: Changes are locked!");
                }
            }
        }

        /// <summary>
        /// Handles logger configuration and log reading. The four "change" suboperations each
        /// rebuild the logger under the writer lock; the read suboperations take no lock and build
        /// a FileDownloader on the configured file target's file name.
        /// </summary>
        private static async Task<object> LogProcessingAsync(WorkflowServerRuntime wsRuntime, NameValueCollection form)
        {
            var runtime = wsRuntime.WorkflowRuntime;
            var serverSettings = wsRuntime.ServerSettings;
            if (string.IsNullOrWhiteSpace(form["suboperation"]))
            {
                return new FailResponse("The request hasn't the required parameter 'suboperation'!");
            }

            var suboperation = form["suboperation"];
            switch (suboperation)
            {
                case "changeloggertarget":
                {
                    ChangeThrowInMode();
                    
                    bool value;
                    // "value" must parse as a boolean ("true"/"false", case-insensitive); a
                    // missing value fails TryParse and throws.
                    if (!Boolean.TryParse(form["value"], out value))
                    {
                        throw new Exception("Set correct value in 'value' parameter!");
                    }
                    
                    if (string.IsNullOrWhiteSpace(form["target"]))
                    {
                        throw new Exception("The request hasn't the required parameter 'target'!");
                    }

                    // Inside the writer lock the factory is updated, a new logger is built with a
                    // fresh LogPersistenceProvider and swapped into runtime.Logger, and the
                    // factory config is saved to file, so GetModelAsync cannot read the config
                    // partway through.
                    using (await LoggerReaderWriterLock.WriterLockAsync())
                    {
                        // The setter returns the factory, so Create runs on the updated
                        // configuration.
                        runtime.Logger = wsRuntime.LoggerFactory.SetTargetEnabled(form["target"], value)
                            .Create(runtime, new LogPersistenceProvider(runtime));
                        Metadata.TryFileSave(wsRuntime, wsRuntime.LoggerFactory.Config);
                    }

                    return new SuccessResponse();
                }
                case "changeloglevel":
                {
                    ChangeThrowInMode();
                    
                    bool value;
                    if (!Boolean.TryParse(form["value"], out value))
                    {
                        throw new Exception("Set correct value in 'value' parameter!");
                    }
                    
                    if (string.IsNullOrWhiteSpace(form["target"]))
                    {
                        throw new Exception("The request hasn't the required parameter 'target'!");
                    }
                    
                    Serilog.Events.LogEventLevel logLevel;
                    // The level name is matched ignoring case, so "warning" and "Warning" both
                    // parse; "value" decides whether that level is turned on or off for the
                    // target.
                    if (!Enum.TryParse(form["level"], true, out logLevel))
                    {
                        throw new Exception("Set correct value in 'level' parameter!");
                    }
                    // Same rebuild-and-save sequence under the writer lock as changing a target.
                    using (await LoggerReaderWriterLock.WriterLockAsync())
                    {
                        runtime.Logger = wsRuntime.LoggerFactory.SetLogLevelEnabled(form["target"], logLevel, value)
                            .Create(runtime, new LogPersistenceProvider(runtime));
                        Metadata.TryFileSave(wsRuntime, wsRuntime.LoggerFactory.Config);
                    }

                    return new SuccessResponse();
                }
                case "changefiletargetsettings":
                {
                    ChangeThrowInMode();

                    if (string.IsNullOrWhiteSpace(form["fileName"]))
                    {
                        throw new Exception("The request hasn't the required parameter 'fileName'!");
                    }

                    // Optional: a blank value leaves the size as null; a non-number throws.
                    long? maxFileSize = null;
                    if (!string.IsNullOrWhiteSpace(form["maxFileSize"]))
                    {
                        long size;
                        if (!long.TryParse(form["maxFileSize"], out size))
                        {
                            throw new Exception("Set correct value in 'maxFileSize' parameter!");
                        }
                        maxFileSize = size;
                    }
                    
                    // Optional in the same way as the size limit.
                    int? fileCountLimit = null;
                    if (!string.IsNullOrWhiteSpace(form["retainedFileCountLimit"]))
                    {
                        int cnt;
                        if (!int.TryParse(form["retainedFileCountLimit"], out cnt))
                        {
                            throw new Exception("Set correct value in 'retainedFileCountLimit' parameter!");
                        }
                        fileCountLimit = cnt;
                    }
                    
                    var intervalInt = 0;
                    // Unlike the two limits above, the rolling interval is required; a blank value
                    // fails TryParse.
                    if (!int.TryParse(form["rollingInterval"], out intervalInt))
                    {
                        throw new Exception("Set correct value in 'rollingInterval' parameter!");
                    }

                    // IsDefined checks the number against the Serilog.RollingInterval members, so
                    // a value such as -1 parses as an int but is still rejected here.
                    if (!Enum.IsDefined(typeof(Serilog.RollingInterval), intervalInt))
                    {
                        throw new Exception("Set correct value in 'rollingInterval' parameter!");
                    }

                    using (await LoggerReaderWriterLock.WriterLockAsync())
                    {
                        // The numeric value is cast to the enum only after the IsDefined check.
                        runtime.Logger = wsRuntime.LoggerFactory.SetFileTargetSettings(form["fileName"], maxFileSize,
                            (Serilog.RollingInterval)intervalInt, fileCountLimit).Create(runtime,new LogPersistenceProvider(runtime));
                        Metadata.TryFileSave(wsRuntime, wsRuntime.LoggerFactory.Config);
                    }

                    return new SuccessResponse();
                }
                case "changedatabasetargetsettings":
                {
                    ChangeThrowInMode();

                    int batchSizeLimit;
                    // Both batch size and period are required integers; their units are left to
                    // SetDatabaseTargetSettings.
                    if (!int.TryParse(form["batchSizeLimit"], out batchSizeLimit))
                    {
                        throw new Exception("Set correct value in 'batchSizeLimit' parameter!");
                    }

                    int period;
                    if (!int.TryParse(form["period"], out period))
                    {
                        throw new Exception("Set correct value in 'period' parameter!");
                    }
                    
                    using (await LoggerReaderWriterLock.WriterLockAsync())
                    {
                        runtime.Logger = wsRuntime.LoggerFactory.SetDatabaseTargetSettings(batchSizeLimit, period).Create(runtime, new LogPersistenceProvider(runtime));
                        Metadata.TryFileSave(wsRuntime, wsRuntime.LoggerFactory.Config);
                    }

                    return new SuccessResponse();
                }
                case "searchfiles":
                {
                    DateTime gtDate;
                    // These two read suboperations report bad dates as a FailResponse rather than
                    // throwing.
                    if (!DateTime.TryParse(form["from"], out gtDate)) 
                        return new FailResponse("Parameter 'from' is required!");
                    DateTime ltDate;
                    if (!DateTime.TryParse(form["to"], out ltDate)) 
                        return new FailResponse("Parameter 'to' is required!");
                    var fd = new FileDownloader(wsRuntime.LoggerFactory.Config.FileTarget.Properties.FileName, runtime.Logger);
                    // The parsed dates are marked as local time, so the offsets use the server's
                    // local zone whatever form the client used.
                    var fromDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(gtDate, DateTimeKind.Local));
                    var toDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(ltDate, DateTimeKind.Local));
                    return new ListSuccessResponse<string>(fd.GetFilesList(fromDateTimeOffset, toDateTimeOffset));
                }
                case "getlogfiles":
                {
                    var files = form["files"];

                    if (string.IsNullOrWhiteSpace(files)) 
                        return new FailResponse("Parameter 'files' is required!");
                    
                    // "files" is a JSON array of file names that are resolved by the
                    // FileDownloader and returned as a single stream.
                    string[] fileNames = JsonConvert.DeserializeObject<string[]>(files);
                    var fd = new FileDownloader(wsRuntime.LoggerFactory.Config.FileTarget.Properties.FileName, runtime.Logger);
                    return new StreamResponse(await fd.GetFilesAsync(fileNames).ConfigureAwait(false));
                }
                case "getlastlogentries":
                {
                    int maxNumberOfEntries;
                    // A missing or non-integer count throws; the value is passed to GetEntries
                    // unchecked.
                    if (!int.TryParse(form["maxNumberOfEntries"], out maxNumberOfEntries)) 
                        throw new Exception("Set correct value in 'maxNumberOfEntries' parameter!");
                    var fd = new FileDownloader(wsRuntime.LoggerFactory.Config.FileTarget.Properties.FileName, runtime.Logger);
                    return new ListSuccessResponse<FileEntry>(fd.GetEntries(maxNumberOfEntries));
                }
                case "getdatabaselog":
                {
                    if (string.IsNullOrEmpty(form["request"]))
                        throw new Exception("Set 'request' parameter!");
                    
                    // DateTimeZoneHandling.Local converts any dates in the table request to local
                    // time, matching the local-time handling of the file searches.
                    var tableRequest = JsonConvert.DeserializeObject<TableRequest>(form["request"], new JsonSerializerSettings()
                    {
                        DateTimeZoneHandling = DateTimeZoneHandling.Local
                    });
                    return new ItemSuccessResponse<LogEntriesPage>(await DatabaseOperations.GetMessagesAsync(wsRuntime.WorkflowRuntime, tableRequest).ConfigureAwait(false));
                }
                case "deletelogentries":
                {
                    // The lock is checked before the date, so a locked server throws even for a
                    // bad date.
                    ChangeThrowInMode();
                    
                    DateTime date;
                    if (!DateTime.TryParse(form["date"], out date))
                        return new FailResponse("Parameter 'date' is required!");

                    // The date is passed as parsed; which messages it removes relative to that
                    // date is decided by DeleteLogMessagesAsync.
                    await DatabaseOperations.DeleteLogMessagesAsync(wsRuntime.WorkflowRuntime, date).ConfigureAwait(false);
                    return new SuccessResponse();
                }
                default:
                    return new FailResponse("Unknown suboperation - " + suboperation);
            }
            
            void ChangeThrowInMode()
            {
                if (serverSettings.BlockMetadataChanges)
                {
                    throw new Exception("ConfigAPI: Changes are locked!");
                }
            }
        }

        /// <summary>
        /// Handles process instances and schemes: reading, creating, deleting, moving state or
        /// activity, setting status, and scheme settings. Among these branches only
        /// "changeschemesetting" checks BlockMetadataChanges.
        /// </summary>
        private static async Task<object> WorkflowProcessingAsync(WorkflowServerRuntime workflowServerRuntime, NameValueCollection form)
        {
            var runtime = workflowServerRuntime.WorkflowRuntime;
            var serverParameter = workflowServerRuntime.ServerSettings;

            var wssSettings = workflowServerRuntime.SchemeSettings;

            if (string.IsNullOrWhiteSpace(form["suboperation"]))
            {
                return new FailResponse("The request hasn't the required parameter 'suboperation'!");
            }

            var suboperation = form["suboperation"];
            switch (suboperation)
            {
                case "load":
                    {
                        Guid instanceId;
                        if (!Guid.TryParse(form["instanceId"], out instanceId))
                        {
                            throw new Exception("Set correct value in 'instanceId' parameter!");
                        }

                        var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(instanceId).ConfigureAwait(false);

                        var processParams = new Dictionary<string, object>();
                        // System-purpose parameters are left out. Dictionary.Add throws if two of
                        // the remaining parameters share a name.
                        foreach (var param in instance.ProcessParameters.Where(p => p.Purpose != Workflow.Core.Model.ParameterPurpose.System))
                        {
                            processParams.Add(param.Name, param.GetDynamicValue());
                        }

                        // The status comes from a separate GetProcessStatusAsync call, and
                        // IsDeterminingParametersChanged is always reported as false.
                        return new ItemSuccessResponse<WorkflowProcessInstance>(new WorkflowProcessInstance
                        {
                            Id = instance.ProcessId,
                            InstanceStatus = (await runtime.GetProcessStatusAsync(instance.ProcessId).ConfigureAwait(false)).Id,
                            ActivityName = instance.CurrentActivityName,
                            SchemeCode = instance.SchemeCode,
                            SchemeId = instance.SchemeId,
                            ParentProcessId = instance.ParentProcessId,
                            RootProcessId = instance.RootProcessId,
                            StateName = instance.CurrentState,
                            IsDeterminingParametersChanged = false,
                            ProcessParameters = processParams
                        });
                    }
                case "loadlist":
                    {
                        int skip;
                        // Both paging values are required integers; the optional filters below are
                        // passed as given and may be null.
                        if (!Int32.TryParse(form["skip"], out skip))
                        {
                            throw new Exception("Set 'skip' parameter!");
                        }

                        int take;
                        if (!Int32.TryParse(form["take"], out take))
                        {
                            throw new Exception("Set 'take' parameter!");
                        }

                        return new ItemSuccessResponse<object>(await DatabaseOperations.GetInstancesAsync(runtime,
                            new DatabaseOperationsInstanceOptions
                            {
                                Skip = skip,
                                Take = take,
                                Status = form["status"],
                                Search = form["search"],
                                Sort = form["sort"],
                                TenantId = form["tenantId"]
                            }).ConfigureAwait(false));
                    }
                case "create":
                    {
                        if (string.IsNullOrEmpty(form["scheme"]))
                            throw new Exception("Set 'scheme' parameter!");

                        Guid processId;
                        if (!Guid.TryParse(form["processId"], out processId))
                        {
                            throw new Exception("Set guid-value to 'processId' parameter!");
                        }

                        // May be null when the form has no tenantId; it is passed through
                        // unchanged.
                        var tenantId = form["tenantId"];

                        await runtime.CreateInstanceAsync(new CreateInstanceParams(form["scheme"], processId) { TenantId = tenantId }, default).ConfigureAwait(false);
                        return new SuccessResponse($"The instance '{processId}' has created!");
                    }
                case "delete":
                    {
                        if (string.IsNullOrEmpty(form["processIds"]))
                            throw new Exception("Set 'processIds' parameter!");

                        // "processIds" must be a JSON array of Guids.
                        var processIds = JsonConvert.DeserializeObject<List<Guid>>(form["processIds"]);

                        // Deletes one at a time; if a deletion throws, the instances before it
                        // stay deleted and the ones after it are not attempted.
                        foreach (var processId in processIds)
                        {
                            await runtime.DeleteInstanceAsync(processId).ConfigureAwait(false);
                        }

                        return new SuccessResponse("Instances have deleted!");
                    }
                case "setstate":
                    {
                        Guid processId;
                        if (!Guid.TryParse(form["processId"], out processId))
                        {
                            throw new Exception("Set guid-value to 'processId' parameter!");
                        }

                        if (string.IsNullOrEmpty(form["state"]))
                            throw new Exception("Set 'state' parameter!");

                        await runtime.SetStateAsync(new SetStateParams(processId, form["state"])).ConfigureAwait(false);
                        return new SuccessResponse($"The process '{processId}' state = '{form["state"]}'!");
                    }
                case "setactivitywithexecution":
                    {
                        Guid processId;
                        if (!Guid.TryParse(form["processId"], out processId))
                        {
                            throw new Exception("Set guid-value to 'processId' parameter!");
                        }

                        if (string.IsNullOrEmpty(form["activity"]))
                            throw new Exception("Set 'activity' parameter!");

                        // The instance is loaded with its parameters filled so its scheme can
                        // resolve the activity by name.
                        var currentInstance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                        var currentActivity = currentInstance.ProcessScheme.FindActivity(form["activity"]);

                        // Runs as the instance's own identity and impersonated identity, with an
                        // empty parameter set and no cancellation.
                        await runtime.SetActivityWithExecutionAsync(
                            currentInstance.IdentityId,
                            currentInstance.ImpersonatedIdentityId,
                            new Dictionary<string, object>(),
                            currentActivity, currentInstance,
                            false, 
                            CancellationToken.None).ConfigureAwait(false);

                        return new SuccessResponse($"The process '{processId}' activity = '{form["activity"]}'!");
                    }
                case "setactivitywithoutexecution":
                    {
                        Guid processId;
                        if (!Guid.TryParse(form["processId"], out processId))
                        {
                            throw new Exception("Set guid-value to 'processId' parameter!");
                        }

                        if (string.IsNullOrEmpty(form["activity"]))
                            throw new Exception("Set 'activity' parameter!");

                        var currentInstance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                        var currentActivity = currentInstance.ProcessScheme.FindActivity(form["activity"]);

                        // Same lookup as the previous case, but the activity is set without being
                        // executed.
                        await runtime.SetActivityWithoutExecutionAsync(currentActivity, currentInstance, false).ConfigureAwait(false);
                        return new SuccessResponse($"The process '{processId}' activity = '{form["activity"]}'!");
                    }
                case "setinstancestatus":
                    {
                        Guid processId;
                        if (!Guid.TryParse(form["processId"], out processId))
                        {
                            throw new Exception("Set guid-value to 'processId' parameter!");
                        }

                        // Compared with each status Id turned into a string, so the form must send
                        // the numeric Id, not the status name.
                        var status = form["status"];

                        // The instance is loaded before the status is checked, so an unknown
                        // processId fails before an unsupported status does.
                        var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                        if (status == Workflow.Core.Persistence.ProcessStatus.Initialized.Id.ToString())
                        {
                            await runtime.PersistenceProvider.SetWorkflowInitializedAsync(instance).ConfigureAwait(false);
                        }
                        else
                        {
                            if (status == Workflow.Core.Persistence.ProcessStatus.Running.Id.ToString())
                            {
                                await runtime.PersistenceProvider.SetWorkflowRunningAsync(instance).ConfigureAwait(false);
                            }
                            else
                            {
                                if (status == Workflow.Core.Persistence.ProcessStatus.Idled.Id.ToString())
                                {
                                    await runtime.PersistenceProvider.SetWorkflowIdledAsync(instance).ConfigureAwait(false);
                                }
                                else
                                {
                                    if (status == Workflow.Core.Persistence.ProcessStatus.Finalized.Id.ToString())
                                    {
                                        await runtime.PersistenceProvider.SetWorkflowFinalizedAsync(instance).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        // Any value other than the four Ids above ends here,
                                        // including a missing status.
                                        throw new Exception("Status '" + status + "' is not supported for setting!");
                                    }
                                }
                            }
                        }

                        return new SuccessResponse($"The process '{processId}' status = '{status}'!");
                    }
                case "getstatesandactors":
                    {
                        var schemeCode = form["scheme"];
                        if (string.IsNullOrEmpty(schemeCode))
                            throw new Exception("Set 'scheme' parameter!");

                        // Loads the scheme by code and fails explicitly when none is found.
                        var scheme = await runtime.Builder.GetProcessSchemeAsync(schemeCode).ConfigureAwait(false);
                        if (scheme == null)
                          throw new Exception($"The scheme '{schemeCode}' is not found!");

                        // Collects the distinct non-blank states of the scheme's activities and
                        // the distinct non-blank actor names; for example, three activities in
                        // states "Draft", "Draft" and "" give the array ["Draft"].
                        var states = scheme.Activities.Select(c => c.State).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToArray();
                        var actors = scheme.Actors.Select(c => c.Name).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToArray();

                        return new ItemSuccessResponse<object>(new
                        {
                            states,
                            actors
                        });
                    }
                case "changeschemesetting":
                    {
                        // The only workflow suboperation that honours the lock, and it is checked
                        // before the parameters.
                        ChangeThrowInMode();

                        var schemeCode = form["scheme"];
                        if (string.IsNullOrEmpty(schemeCode))
                            throw new Exception("Set 'scheme' parameter!");

                        var settingName = form["name"];
                        if (string.IsNullOrEmpty(settingName))
                            throw new Exception("Set 'name' parameter!");

                        // "value" is optional and may be null.
                        var settingValue = form["value"];

                        await wssSettings.SetSchemeSettingAsync(
                            runtime,
                            schemeCode,
                            settingName,
                            settingValue).ConfigureAwait(false);

                        // The scheme setting goes to the settings store first and is then mirrored
                        // to the scheme's file.
                        SchemeExtension.TryFileSaveProperty(workflowServerRuntime, schemeCode, settingName, settingValue);
                        return new SuccessResponse();
                    }
                case "updatescheme":
                    {
                        Guid processId;
                        if (!Guid.TryParse(form["processId"], out processId))
                        {
                            throw new Exception("Set guid-value to 'processId' parameter!");
                        }

                        // Only one process is updated; the check for an obsolete scheme happens
                        // inside the runtime.
                        await runtime.UpdateSchemeIfObsoleteAsync(processId).ConfigureAwait(false);
                        return new SuccessResponse();
                    }
                case "updateschemeprocesses":
                    {
                        if (string.IsNullOrEmpty(form["processIds"]))
                            throw new Exception("Set 'processIds' parameter!");

                        var processIds = JsonConvert.DeserializeObject<List<Guid>>(form["processIds"]);

                        // Bulk update for the listed processes, with a default cancellation token.
                        workflowServerRuntime.UpdateSchemeProcesses(processIds, default);
                        return new SuccessResponse();
                    }
                default:
                    return new FailResponse("Unknown suboperation - " + suboperation);
            }
            
            void ChangeThrowInMode()
            {
                // Throws like the other checks, bound to the settings read at the start of this
                // call.
                if (serverParameter.BlockMetadataChanges)
                {
                    throw new Exception("ConfigAPI: Changes are locked!");
                }
            }
        }

        /// <summary>
        /// Replaces the allowed CORS origins with the values of the form keys named like an indexed
        /// array.
        /// </summary>
        private static async Task UpdateCorsAsync(WorkflowServerRuntime workflowServerRuntime, NameValueCollection form)
        {
            // Matches whole keys such as "allowedOrigins[0]" or "allowedOrigins[12]";
            // "allowedOrigins[]" and "allowedOrigins[a]" are ignored.
            var rx = new Regex("^allowedOrigins\\[\\d+\\]$", RegexOptions.Compiled);
            var keys = form.Keys.Cast<string>().Where(k => rx.IsMatch(k));
            // The query is deferred, so the form values are read only when origins is enumerated,
            // in form key order rather than index order.
            var origins = keys.Select(k => form[k]);

            // Holds the writer lock so GetModelAsync, which reads Settings under the reader lock,
            // never sees the origins update without the file save.
            using (await CorsReaderWriterLock.WriterLockAsync())
            {
                workflowServerRuntime.CorsManager.UpdateAllowedOrigins(origins);
                Metadata.TryFileSave(workflowServerRuntime, workflowServerRuntime.CorsManager.Settings);
            }
        }
        
        /// <summary>
        /// Applies a JSON array of typed changes to global parameters and files. Each item needs
        /// "__type" and "__state"; the callback reset and code-action recompile are each done once
        /// after the loop, and only when a change of the matching type was seen.
        /// </summary>
        private static async Task<object> UpdateModelAsync(WorkflowServerRuntime serverRuntime, string changesJson)
        {
            var runtime = serverRuntime.WorkflowRuntime;

            bool requiredCallbackReset = false;
            bool requiredUpdateCodeActions = false;
            
            // changesJson must be a JSON array; a null or non-array value makes JArray.Parse
            // throw.
            var changes = JArray.Parse(changesJson);

            foreach (var change in changes)
            {
                // Items missing either marker are skipped silently.
                if (change["__type"] != null && change["__state"] != null)
                {
                    var type = change["__type"].ToObject<string>();
                    ConfigApiObjectState state;
                    // If the state text does not parse, state keeps the enum's default value and
                    // is compared as such below.
                    Enum.TryParse<ConfigApiObjectState>(change["__state"].ToObject<string>(), true, out state);

                    if (state != ConfigApiObjectState.None)
                    {
                        if (state == ConfigApiObjectState.Deleted)
                        {
                            string key = string.Empty;

                            // Each deletable type clears its file copy here; the database entry is
                            // deleted after the switch with the key worked out here.
                            switch (type)
                            {
                                case "CodeAction":
                                    {
                                        key = change.ToObject<CodeAction>().Name;
                                        Metadata.TryFileDelete<CodeAction>(serverRuntime, key);
                                        requiredUpdateCodeActions = true;
                                        break;
                                    }
                                case "settings":
                                    {
                                        key = change.ToObject<Model.Settings>().Name; ;
                                        Metadata.TryFileDelete<Model.Settings>(serverRuntime, key);
                                        requiredCallbackReset = true;
                                        break;
                                    }
                                case "workflow":
                                {
                                    var scheme = change.ToObject<WorkflowScheme>();
                                    await DatabaseOperations.DeleteSchemeAsync(runtime, scheme.Code).ConfigureAwait(false);

                                    SchemeExtension.TryFileDelete(serverRuntime, scheme.Code);
                                    // Schemes are deleted through DatabaseOperations, so continue
                                    // skips the global-parameter delete below.
                                    continue;
                                }
                            }

                            await runtime.PersistenceProvider.DeleteGlobalParametersAsync(type, key).ConfigureAwait(false);
                        }
                        else
                        {
                            string oldKey;

                            switch (type)
                            {
                                case "CodeAction":
                                    {
                                        var codeAction = change.ToObject<CodeAction>();
                                        // Saved code actions are always marked global, whatever
                                        // the client sent.
                                        codeAction.IsGlobal = true;

                                        // _id holds the name under which the action was stored
                                        // before this edit. For example, _id "SendMail" with Name
                                        // "SendEmail" deletes the "SendMail" entry and file, then
                                        // saves under "SendEmail"; an empty _id means a new action
                                        // saved under its Name.
                                        oldKey = !string.IsNullOrWhiteSpace(codeAction._id) ? codeAction._id : codeAction.Name;
                                        if (oldKey != codeAction.Name)
                                        {
                                            await runtime.PersistenceProvider.DeleteGlobalParametersAsync(type, oldKey).ConfigureAwait(false);
                                            Metadata.TryFileDelete<CodeAction>(serverRuntime, oldKey);
                                        }
                                        await runtime.PersistenceProvider.SaveGlobalParameterAsync(type, codeAction.Name, codeAction).ConfigureAwait(false);
                                        Metadata.TryFileSave(serverRuntime, codeAction);
                                        requiredUpdateCodeActions = true;
                                        break;
                                    }
                                case "settings":
                                    {
                                        var setting = change.ToObject<Model.Settings>();
                                        await runtime.PersistenceProvider.SaveGlobalParameterAsync(type, setting.Name, setting)
                                            .ConfigureAwait(false);
                                        Metadata.TryFileSave(serverRuntime, setting);
                                        requiredCallbackReset = true;
                                        break;
                                    }
                                case "workflow":
                                    {
                                        // Returning here stops the loop: changes earlier in the
                                        // array stay saved, later ones are not processed, and the
                                        // callback reset and recompile below do not run.
                                        return new FailResponse("Use DesignerAPI for changing a scheme of workflow!");
                                    }
                            }
                        }
                    }
                }
            }

            if (requiredCallbackReset)
            {
                // A single reset after all settings changes, however many were in the array.
                await serverRuntime.CallbackProvider.ResetAsync().ConfigureAwait(false);
            }
            
            if (requiredUpdateCodeActions)
            {
                // A single recompile of global code actions after any code-action save or delete.
                await serverRuntime.WorkflowRuntime.CompileGlobalCodeActionsAsync(true).ConfigureAwait(false);
            }

            return new SuccessResponse("Objects have processed!");
        }
        
        /// <summary>
        /// Gathers everything the admin panel shows in one object: license data and limits,
        /// schemes, code actions, settings of each kind, runtime and directory state.
        /// </summary>
        private static async Task<object> GetModelAsync(WorkflowServerRuntime workflowServerRuntime, HttpContext httpContext)
        {
            var wfruntime = workflowServerRuntime.WorkflowRuntime;
            var license = Licensing.GetLicense();
            var restrictions = license.GetEngineRestrictions();


            // Limits are sent as strings. The instance limit comes from the license restrictions;
            // the others come from the engine restrictions derived from the license.
            var limits = new Dictionary<string, string>
            {
                {
                    "Instance", license.Restrictions.MaxNumberOfInstances.ToString()
                },
                {
                    "Thread", restrictions.MaxNumberOfThreads.ToString()
                },
                {
                    "Workflow", restrictions.MaxNumberOfSchemes.ToString()
                },
                {
                    "Activity", restrictions.MaxNumberOfActivities.ToString()
                },
                {
                    "Transition", restrictions.MaxNumberOfTransitions.ToString()
                },
                {
                    "Command", restrictions.MaxNumberOfCommands.ToString()
                }
            };
            
            // Both reads take the reader lock so they cannot overlap a logger or CORS change in
            // progress.
            var loggerSettings = GetSettings(workflowServerRuntime, x => x.LoggerFactory.Config, LoggerReaderWriterLock);
            var corsSettings = GetSettings(workflowServerRuntime, x => x.CorsManager.Settings, CorsReaderWriterLock);

            var securitySettings = new Model.Security
            {
                AuthEnabled = await workflowServerRuntime.GetAuthEnabledAsync().ConfigureAwait(false),
                AdminLogin = await wfruntime.PersistenceProvider.LoadGlobalParameterAsync<string>("Security", "AdminLogin").ConfigureAwait(false),
                AdminPassword = string.IsNullOrEmpty(await wfruntime.PersistenceProvider.LoadGlobalParameterAsync<string>("Security", "AdminPassword").ConfigureAwait(false)) ? string.Empty : "****",
                DisableOpenIddictServer = workflowServerRuntime.ServerSettings.DisableOpenIddictServer
            };

            var additionalParams = new Dictionary<string, object>()
            {
                {"PathBase", workflowServerRuntime.ServerSettings.PathBase},
                {"WorkflowApi",workflowServerRuntime.ServerSettings.WorkflowApi}
            };
            
            return new Model.Metadata
            {
                Workflow = await DatabaseOperations.GetSchemesAsync(wfruntime).ConfigureAwait(false),
                CodeActions = await wfruntime.PersistenceProvider.LoadGlobalParametersAsync<CodeAction>("CodeAction").ConfigureAwait(false),
                LicenseInfo = new Model.LicenseInfo
                {
                    Holder = license.Ref,
                    LicenseCheckType = license.LicenseType == LicenseType.Common ? "Common" : "Trial",
                    LicenseExpiry = license.LicenseExpiry?.ToString("yyyy-MM-dd"),
                    ReleaseExpiry = license.ReleaseExpiry?.ToString("yyyy-MM-dd"),
                    Limits = limits
                },
                ProcessCount = await DatabaseOperations.GetProcessCountAsync(wfruntime).ConfigureAwait(false),
                Settings = await Model.Settings.GetParametersAsync(wfruntime).ConfigureAwait(false),
                CodeActionErrors = workflowServerRuntime.CodeActionErrors.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                LoggerSettings = loggerSettings,
                UseEventLog = EventLogChecker.CanUseEventLog,
                CorsSettings = corsSettings,
                PluginsSettings = Plugin.GetParameters(wfruntime),
                SecuritySettings = securitySettings,
                AdditionalParams = additionalParams,
                LdapSettings = workflowServerRuntime.DirectoryAccessSync.Settings,
                OpenIddictServerSettings = workflowServerRuntime.ServerSettings.OpenIddictServerSettings,
                MultiServerSettings = workflowServerRuntime.ServerSettings.IsMultiServer ? await workflowServerRuntime.MultiServerSettingsSource.GetSettingsAsync().ConfigureAwait(false) : null,
                SingleServerSettings = !workflowServerRuntime.ServerSettings.IsMultiServer ? await workflowServerRuntime.SingleServerSettingsSource.GetSettingsAsync().ConfigureAwait(false) : null,
                ConfigurationSettings = new Model.ConfigurationSettings(workflowServerRuntime),
                ExternalLoginProviders = await workflowServerRuntime.ExternalLogonService.GetExternalProvidersAsync(httpContext).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Persists each plugin's settings, writes the whole list to file, then applies each one to
        /// the running server, so the running plugins change only after the stored data does.
        /// </summary>
        private static async Task UpdatePluginsSettingsAsync(WorkflowServerRuntime wsRuntime, string data)
        {
            var newPluginsSettings = JsonConvert.DeserializeObject<List<Plugin>>(data);
            // A JSON null, for example data "null", changes nothing.
            if (newPluginsSettings == null)
                return;

            foreach (var pluginSettingsItem in newPluginsSettings)
            {
                // Each plugin is stored as a "Plugin" global parameter keyed by its name.
                await wsRuntime.WorkflowRuntime.PersistenceProvider.SaveGlobalParameterAsync("Plugin", pluginSettingsItem.Name, pluginSettingsItem).ConfigureAwait(false);
            }

            Metadata.TryFileSave(wsRuntime, newPluginsSettings);

            foreach (var pluginSettingsItem in newPluginsSettings)
            {
                // Applied in list order after all saves and the file write have finished.
                wsRuntime.UpdatePluginSettings(pluginSettingsItem);
            }
        }

        /// <summary>
        /// A null result from the JSON changes nothing; otherwise the settings are applied through
        /// UpdateAsync before the file copy is written.
        /// </summary>
        private static async Task UpdateOpenIddictServerSettingsAsync(WorkflowServerRuntime wsRuntime, string data)
        {
            var settings = JsonConvert.DeserializeObject<OpenIddictServerSettings>(data);
            if (settings == null)
                return;

            await OpenIddictServerSettings.UpdateAsync(wsRuntime, settings).ConfigureAwait(false);
            Metadata.TryFileSave(wsRuntime, settings);
        }
        
        /// <summary>
        /// Applies new LDAP settings to the directory sync and then writes them to file; a null
        /// result from the JSON changes nothing.
        /// </summary>
        private static async Task UpdateLdapSettingsAsync(WorkflowServerRuntime workflowServerRuntime, string data)
        {
            var settings = JsonConvert.DeserializeObject<LDAPConf>(data);
            if (settings == null)
                return;


            await workflowServerRuntime.DirectoryAccessSync.UpdateSettingsAsync(settings).ConfigureAwait(false);
            Metadata.TryFileSave(workflowServerRuntime, settings);
        }

        /// <summary>
        /// Tries a connection with the posted settings without saving them; null settings count as
        /// a failed test.
        /// </summary>
        private static bool TestLdapSettings(string data)
        {
            var settings = JsonConvert.DeserializeObject<LDAPConf>(data);
            if (settings == null)
                return false;

            LdapDataProvider da = new LdapDataProvider(settings);

            return da.TestConnection();
        }

        /// <summary>
        /// Stores the admin login and auth flag every time, the password only when it changed, then
        /// reloads the runtime's security settings.
        /// </summary>
        private static async Task UpdateSecuritySettingsAsync(WorkflowServerRuntime workflowServerRuntime, string data)
        {
            var settings = JsonConvert.DeserializeObject<Model.Security>(data);
            if (settings == null)
                return;

            var provider = workflowServerRuntime.WorkflowRuntime.PersistenceProvider;
            await provider.SaveGlobalParameterAsync(
                                "Security", 
                                "AdminLogin", 
                                settings.AdminLogin).ConfigureAwait(false);
            await provider.SaveGlobalParameterAsync(
                                "Security",
                                "AuthEnabled", 
                                settings.AuthEnabled).ConfigureAwait(false);
            // "****" is the mask GetModelAsync sends, so posting the form back unchanged keeps the
            // stored hash.
            if (settings.AdminPassword != "****")
            {
                await provider.SaveGlobalParameterAsync(
                                    "Security",
                                    "AdminPassword",
                                    HashHelper.GenerateStringHash(settings.AdminPassword ?? string.Empty)).ConfigureAwait(false);
            }

            // Called after all saves so the runtime reloads the new values together.
            workflowServerRuntime.ResetSecuritySettings();
        }

        /// <summary>
        /// Builds the three reports for the statistics page. All three parameters are required, and
        /// a parse failure is returned as a FailResponse.
        /// </summary>
        private static async Task<object> FormReportsAsync(WorkflowRuntime wfruntime, string from, string to, string p)
        {
            DateTime dateFrom;
            if (!DateTime.TryParse(from, out dateFrom)) 
                return new FailResponse("Parameter 'from' is required!");
            DateTime dateTo;
            if (!DateTime.TryParse(to, out dateTo)) 
                return new FailResponse("Parameter 'to' is required!");
            int period;
            if (!int.TryParse(p, out period)) 
                return new FailResponse("Parameter 'period' is required!");
            
            // The per-scheme report takes no date range or period; only the transition and stats
            // reports are limited to from/to.
            var scheme = await DatabaseOperations.WorkflowReportBySchemesAsync(wfruntime).ConfigureAwait(false);
            var transitions = await DatabaseOperations.WorkflowReportByTransitionsAsync(wfruntime, dateFrom, dateTo, period).ConfigureAwait(false);
            var stats = await DatabaseOperations.WorkflowReportByStatsAsync(wfruntime, dateFrom, dateTo, period).ConfigureAwait(false);
            return new ItemSuccessResponse<object>(
                new
                {
                    byscheme = scheme,
                    bytransition = transitions,
                    bystats = stats,
                });
        }
        
        /// <summary>
        /// Runs the getter under the lock's synchronous reader lock, which blocks the calling
        /// thread until no writer holds it, and returns the value read.
        /// </summary>
        private static T GetSettings<T>(WorkflowServerRuntime workflowServerRuntime, Func<WorkflowServerRuntime, T> getter, AsyncReaderWriterLock slimLock)
        {
            T result;
            using (slimLock.ReaderLock())
            {
                // The getter returns the settings object itself, so the result points to the same
                // object the writers change; the lock covers only this read.
                result = getter(workflowServerRuntime);
            }

            return result;
        }
    }
}

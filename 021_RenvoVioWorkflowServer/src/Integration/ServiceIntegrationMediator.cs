/*
 * Routes integration requests from a submitted form to the integration service chosen by name.
 * ProcessOperationAsync reads the suboperation and hands the form's data, name, value and
 * schemeCodes fields, plus an optional file stream, to a private handler. Each handler parses
 * strings into settings, lists or booleans and calls the worker service. For downloads, dates sent
 * with the request are merged into the settings stored in the database. The static
 * UploadOrUpdateDataAsync looks up the stored integrations for a process's scheme.
 */
using RenvoVio.WorkflowServer.Integration.Base.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.WorkflowServer.Integration.Base.Classes;

namespace RenvoVio.WorkflowServer.Integration
{
    public class ServiceIntegrationMediator
    {
        private readonly WorkflowServerRuntime _wsRuntime;
        /// <summary>
        /// Every handler goes through this service; optional operations are reached by casting it
        /// to IOnlineServiceIntegration or IServiceExport.
        /// </summary>
        private readonly IServiceIntegration _workerService;

        /// <summary>
        /// The runtime stored here is used by the create and load-additional-data handlers; the
        /// other handlers use the runtime passed with each call.
        /// </summary>
        public ServiceIntegrationMediator(WorkflowServerRuntime workflowServerRuntime, string serviceName)
        {
            _wsRuntime = workflowServerRuntime;

            if (string.IsNullOrEmpty(serviceName))
            {
                throw new Exception("Service name cannot be null of empty");
            }


            switch (serviceName)
            {
                case OnlineServices.GoogleSheets:
                    throw new NotImplementedException();
                case OnlineServices.MsOffice:
                    throw new NotImplementedException();
                case OnlineServices.Excel:
                    throw new NotImplementedException();
                case OnlineServices.Elastic:
                    throw new NotImplementedException();
                default:
                    throw new Exception($"Unknown service {serviceName}");
            }
        }

        /// <summary>
        /// The suboperation is lowered before matching, so Create and CREATE both reach the create
        /// handler; a missing, blank or unknown value throws. Only create uses the file stream.
        /// </summary>
        public async Task<object> ProcessOperationAsync(WorkflowServerRuntime wsRuntime, NameValueCollection form,
            Stream? fileStream = null)
        {
            var suboperation = form["suboperation"]?.ToLower();

            if (string.IsNullOrWhiteSpace(suboperation))
            {
                throw new Exception("The \"suboperation\" parameter is required");
            }

            // Load-additional-data and get-more-info results are wrapped in ItemSuccessResponse;
            // the other handlers' results are returned as the worker produced them.
            var result = suboperation switch
            {
                OnlineServiceIntegrationOperations.Create => await CreateIntegrationAsync(fileStream, form["data"])
                    .ConfigureAwait(false),
                OnlineServiceIntegrationOperations.LoadAdditionalData => new ItemSuccessResponse<object>(
                    await LoadAdditionalDataAsync(form["schemeCodes"]).ConfigureAwait(false)),
                OnlineServiceIntegrationOperations.Delete =>
                    await DeleteAsync(wsRuntime, form["name"]).ConfigureAwait(false),
                OnlineServiceIntegrationOperations.GetMoreInfo => await GetMoreInfoAsync(wsRuntime, form["name"])
                    .ConfigureAwait(false),
                OnlineServiceIntegrationOperations.ChangeActive => await ChangeActivationStateAsync(wsRuntime,
                    form["value"], form["name"]).ConfigureAwait(false),
                OnlineServiceIntegrationOperations.DownloadData => await DownloadDataAsync(wsRuntime, form["data"],
                    form["name"]).ConfigureAwait(false),
                _ => throw new Exception($"Unknown operation {suboperation}")
            };

            return result;
        }

        public static async Task UploadOrUpdateDataAsync(WorkflowServerRuntime wsRuntime, Guid processId)
        {
            // The process is loaded first to learn its scheme code, then the global Integration
            // parameters are kept only if their SchemeCodes include that code.
            ProcessInstance processInstance =
                await wsRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId)
                    .ConfigureAwait(false);

            foreach (var integration in (await wsRuntime.WorkflowRuntime.PersistenceProvider
                         .LoadGlobalParametersAsync<ServiceIntegrationSettings>("Integration")
                         .ConfigureAwait(false))
                     .Where(integration => integration.SchemeCodes.Contains(processInstance.SchemeCode)).ToList())
            {
                if (integration.IsActive == false || integration.IsOnlineService == false)
                {
                    continue;
                }

                throw integration.ServiceName switch
                {
                    OnlineServices.GoogleSheets => new NotImplementedException(),
                    OnlineServices.MsOffice => new NotImplementedException(),
                    OnlineServices.Elastic => new NotImplementedException(),
                    _ => new Exception("Cannot upload new data to integrated online service")
                };
            }
        }

        /// <summary>
        /// Parses the form's data JSON with the worker's own parser, so the settings type is
        /// whatever that service returns.
        /// </summary>
        private async Task<object> CreateIntegrationAsync(Stream fileStream, string parameters)
        {
            ServiceIntegrationSettings settings = _workerService.ParseSettingsFromJson(parameters);

            // Dates are truncated to midnight, keeping their Kind; for example, a StartDate of
            // 14:30 becomes 00:00 of the same day, and EndDate is truncated the same way.
            if (settings.StartDate.HasValue)
            {
                settings.StartDate = settings.StartDate.Value.Date;
            }

            if (settings.EndDate.HasValue)
            {
                settings.EndDate = settings.EndDate.Value.Date;
            }

            return await _workerService.CreateAsync(_wsRuntime, fileStream, settings).ConfigureAwait(false);
        }

        private async Task<object> LoadAdditionalDataAsync(string schemeCodes)
        {
            // The schemeCodes field must be a JSON array of strings; malformed or missing JSON
            // throws the generic invalid-content error.
            var schemeCodesList = ServiceIntegrationSettings.ParseFromJson<List<string>>(schemeCodes);
            return await _workerService.LoadAdditionalDataAsync(_wsRuntime, schemeCodesList).ConfigureAwait(false);
        }

        private async Task<object> DeleteAsync(WorkflowServerRuntime wsRuntime, string integrationName)
        {
            return await _workerService.DeleteAsync(wsRuntime, integrationName).ConfigureAwait(false);
        }

        private async Task<object> GetMoreInfoAsync(WorkflowServerRuntime wsRuntime, string integrationName)
        {
            return new ItemSuccessResponse<object>(
                await _workerService.GetMoreInfoAsync(wsRuntime, integrationName).ConfigureAwait(false));
        }

        /// <summary>
        /// ProcessOperationAsync passes the form's value first and its name second, matching this
        /// parameter order.
        /// </summary>
        private async Task<object> ChangeActivationStateAsync(WorkflowServerRuntime wsRuntime, string activeState,
            string integrationName)
        {
            // Services without the online interface are refused before the state string is parsed.
            IOnlineServiceIntegration? onlineService =
                _workerService as IOnlineServiceIntegration ??
                throw new Exception("This operation is not available for this service");

            bool isActive;

            try
            {
                // bool.Parse accepts only True or False, ignoring case and surrounding whitespace;
                // anything else, including null, gets an error naming the rejected value.
                isActive = bool.Parse(activeState);
            }
            catch (Exception)
            {
                throw new Exception($"Cannot recognize the state \"{activeState}\" as \"True\" or \"False\"");
            }

            return await onlineService!.ChangeActivationStateAsync(wsRuntime, integrationName, isActive)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The stored settings are loaded before the export check, which lets the error message
        /// name the service.
        /// </summary>
        private async Task<object> DownloadDataAsync(WorkflowServerRuntime wsRuntime, string parameters,
            string integrationName)
        {
            // From the request's settings, only the dates are used below.
            ServiceIntegrationSettings sentSettings = _workerService.ParseSettingsFromJson(parameters);

            var databaseSettings =
                await _workerService.LoadSettingsFromDatabase(wsRuntime, integrationName).ConfigureAwait(false);

            IServiceExport? exportService = _workerService as IServiceExport;

            if (exportService is null)
            {
                throw new Exception($"This operation is not available for the {databaseSettings.ServiceName} service");
            }

            // Dates sent with the request replace stored ones and, unlike in create, are not
            // truncated; an absent date keeps the stored value. For example, a request with only
            // EndDate keeps the stored StartDate.
            if (sentSettings.StartDate.HasValue)
            {
                databaseSettings.StartDate = sentSettings.StartDate;
            }

            if (sentSettings.EndDate.HasValue)
            {
                databaseSettings.EndDate = sentSettings.EndDate;
            }

            var integrationResult =
                await exportService.DownloadFileAsync(wsRuntime, databaseSettings).ConfigureAwait(false);

            return integrationResult;
        }
    }
}

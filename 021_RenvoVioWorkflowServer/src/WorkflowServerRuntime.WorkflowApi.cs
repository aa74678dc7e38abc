/*
 * Serves the engine's operations to client applications over HTTP. It reads the request
 * parameters, normalizes the tenant id and parses the process id, then dispatches on the operation
 * name. Most operations that touch one process check that it belongs to the caller's tenant first.
 * Whatever the branch, the result object is serialized to JSON. A tenant mismatch becomes a
 * FailResponse, while other exceptions leave the method.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Faults;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// /workflowapi/{operation}/{id}: the engine's operations for client applications, with the
        /// process id as {id}; other values (identityid, tenantid, scheme, command, state) come
        /// from the query or the form. Answers are SuccessResponse/FailResponse objects in JSON.
        /// </summary>
        public async Task<ServerResponse> WorkflowApiProcessingAsync(HttpRequest request, string operation, string id)
        {
            // Query and form values come back in one collection, and every lookup below uses
            // lowercase keys.
            var parameters = await ReadParametersAsync(request, true).ConfigureAwait(false);
            var identityId = parameters["identityid"];
            // A blank tenant id becomes null, the same rule AssertTenantIdAsync applies to the
            // process's tenant. A value of " " is treated like no tenant.
            var tenantId = string.IsNullOrWhiteSpace(parameters["tenantid"]) ? null : parameters["tenantid"];
            // The parse result is ignored, so a missing or malformed id leaves processId as
            // Guid.Empty, and that is passed on as is.
            Guid.TryParse(id, out var processId);

            object result;
            try
            {
                // The name is matched case-insensitively. A null operation matches no case and
                // falls to the default.
                switch (operation?.ToLower())
                {
                    case "createinstance":
                        // No tenant check here: the new process is given the request's tenant
                        // instead.
                        await WorkflowRuntime.CreateInstanceAsync(new CreateInstanceParams(parameters["scheme"], processId)
                        {
                            IdentityId = identityId,
                            TenantId = tenantId
                        }).ConfigureAwait(false);
                        result = new SuccessResponse();
                        break;
                    case "commands":
                        await AssertTenantIdAsync(processId, tenantId).ConfigureAwait(false);
                        // Only the command name and its localized name are sent back.
                        result = new ItemSuccessResponse<object>((await WorkflowRuntime.GetAvailableCommandsAsync(processId, identityId).ConfigureAwait(false))
                            .Select(c => new { c.CommandName, c.LocalizedName }).ToList());
                        break;
                    case "executecommand":
                    {
                        await AssertTenantIdAsync(processId, tenantId).ConfigureAwait(false);
                        // The command is looked up among those available to the identity, with a
                        // case-sensitive name match. A command the identity may not run yields a
                        // FailResponse rather than an engine call.
                        var command = (await WorkflowRuntime.GetAvailableCommandsAsync(processId, identityId).ConfigureAwait(false))
                            .FirstOrDefault(c => c.CommandName == parameters["command"]);
                        if (command == null)
                        {
                            result = new FailResponse("The command is not available: " + parameters["command"] + "!");
                            break;
                        }

                        // The impersonated identity is passed through from the request; it may be
                        // absent.
                        var executed = await WorkflowRuntime.ExecuteCommandAsync(command, identityId, parameters["impersonatedidentityid"]).ConfigureAwait(false);
                        result = new ItemSuccessResponse<CommandExecutionResult>(CommandExecutionResult.Create(executed.WasExecuted, executed.ProcessInstance));
                        break;
                    }
                    case "setstate":
                        await AssertTenantIdAsync(processId, tenantId).ConfigureAwait(false);
                        await WorkflowRuntime.SetStateAsync(new SetStateParams(processId, parameters["state"])).ConfigureAwait(false);
                        result = new SuccessResponse();
                        break;
                    case "deleteinstance":
                        await AssertTenantIdAsync(processId, tenantId).ConfigureAwait(false);
                        await WorkflowRuntime.DeleteInstanceAsync(processId).ConfigureAwait(false);
                        result = new SuccessResponse();
                        break;
                    case "instance":
                        await AssertTenantIdAsync(processId, tenantId).ConfigureAwait(false);
                        result = new ItemSuccessResponse<object>(await DatabaseOperations.GetInstanceInfoAsync(WorkflowRuntime, processId).ConfigureAwait(false));
                        break;
                    case "history":
                        await AssertTenantIdAsync(processId, tenantId).ConfigureAwait(false);
                        result = new ItemSuccessResponse<object>(await DatabaseOperations.GetServerProcessHistoryAsync(WorkflowRuntime, processId).ConfigureAwait(false));
                        break;
                    case "inbox":
                        // No tenant check. An empty id passes null, meaning the identity's whole
                        // inbox. A non-empty id that fails to parse filters by Guid.Empty instead.
                        result = new ItemSuccessResponse<object>(await DatabaseOperations.GetInboxAsync(WorkflowRuntime, identityId, string.IsNullOrEmpty(id) ? null : processId).ConfigureAwait(false));
                        break;
                    case "outbox":
                        // Same filtering rule as inbox.
                        result = new ItemSuccessResponse<object>(await DatabaseOperations.GetOutboxAsync(WorkflowRuntime, identityId, string.IsNullOrEmpty(id) ? null : processId).ConfigureAwait(false));
                        break;
                    default:
                        // Reports the operation as the caller sent it, not lowercased.
                        result = new FailResponse("Unknown operation: " + operation + "!");
                        break;
                }
            }
            catch (TenantIdAssertException ex)
            {
                // Only tenant mismatches are turned into a response here.
                result = new FailResponse(ex.Message);
            }

            // Every branch that returns ends with a JSON body, failures included.
            return new JsonServerResponse(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// A request for a tenant (or any request, with AssertNullTenantId) may reach only the
        /// processes of that tenant; a blank tenant id counts as null.
        /// </summary>
        private async Task AssertTenantIdAsync(Guid processId, string tenantId)
        {
            // The check is skipped only when the request has no tenant and AssertNullTenantId is
            // off. With the setting on, a tenant-less request may reach only processes without a
            // tenant.
            if (tenantId == null && !ServerSettings.AssertNullTenantId)
            {
                return;
            }

            // A process that is not found counts as having no tenant. A null-tenant request for a
            // missing process therefore passes, while one carrying tenant "A" fails.
            var processInstance = await WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
            var processTenantId = string.IsNullOrWhiteSpace(processInstance?.TenantId) ? null : processInstance.TenantId;
            // An ordinal, case-sensitive comparison: a request tenant of "a" does not match a
            // process tenant of "A".
            if (processTenantId != tenantId)
            {
                throw new TenantIdAssertException();
            }
        }
    }
}

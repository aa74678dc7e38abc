/*
 * Produces JSON lists for the client and paged instance listings for forms. For type workflow,
 * ProcessingAsync lists every scheme by code with the initial commands the user may run. For type
 * flow, it lists stored business flows by name with their scheme's auto-start flag and commands.
 * GetInstancesAsync turns string request parameters into database query options and separates
 * stored columns from calculated ones. It then queries the instances and has WorkflowController
 * fill the calculated columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Identity;

namespace RenvoVio.WorkflowServer.Forms
{
    public class DataController
    {
        public static async Task<ServerResponse> ProcessingAsync(WorkflowServerRuntime runtime, ClaimsPrincipal user,
            string type, string id)
        {

            object model = null;

            if (type == "workflow")
            {

                var schemes = (await DatabaseOperations.GetSchemesAsync(runtime.WorkflowRuntime).ConfigureAwait(false))
                    .OrderBy(c => c.Code);

                var res = new List<object>();

                foreach (var scheme in schemes)
                {
                    IEnumerable<WorkflowCommand> commands = null;

                    // If getting the commands for one scheme fails, the error is logged and that
                    // entry gets null Commands, so the other schemes are still listed.
                    try
                    {
                       commands = await runtime.WorkflowRuntime.GetInitialCommandsAsync(scheme.Code, user.GetIdentity()).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        runtime.LogException(ex);
                    }

                    res.Add(new {Scheme = scheme.Code, Tags = scheme.Tags, AutoStart = scheme.AutoStart, Commands = commands});
                    commands = null;

                }

                model = res;
            }

            if (type == "flow")
            {
                var flows = await runtime.WorkflowRuntime.PersistenceProvider.LoadGlobalParametersAsync<BusinessFlow>("businessflow").ConfigureAwait(false);

                var res = new List<object>();

                foreach (var flow in flows.OrderBy(c => c.Name))
                {
                    var scheme = await DatabaseOperations.GetSchemeAsync(runtime.WorkflowRuntime,flow.Scheme).ConfigureAwait(false);

                    // A flow whose scheme no longer exists is still listed, with an empty command
                    // list and a null AutoStart.
                    var commands = scheme == null
                        ? new List<WorkflowCommand>()
                        : await runtime.WorkflowRuntime.GetInitialCommandsAsync(flow.Scheme, user.GetIdentity()).ConfigureAwait(false);

                    res.Add(new { Name = flow.Name, Scheme = flow.Scheme,AutoStart = scheme?.AutoStart, Commands = commands });
                }

                model = res;
            }

            // Both type checks are plain ifs, so an unknown type leaves model null and the
            // response body is the JSON text null.
            return new StringServerResponse(JsonConvert.SerializeObject(model),
                "application/json");
        }


        public static async Task<GetInstancesResults> GetInstancesAsync(WorkflowServerRuntime runtime,
            Form form,
            Dictionary<string, string> parameters,
            string userId)
        {
            var page = parameters.ContainsKey("page") ? parameters["page"] : null;
            var pagesize = parameters.ContainsKey("pagesize") ? parameters["pagesize"] : null;
            var columns = parameters.ContainsKey("columns") ? parameters["columns"] : null;
            var filter = parameters.ContainsKey("filter") ? parameters["filter"] : null;

            // Requested columns are trimmed and de-duplicated case-sensitively. For example, "Id,
            // StateName,Id" becomes Id and StateName. With no columns parameter, Id and StateName
            // are used.
            var columnsArray = columns?
                .Split(',')
                .Select(c => c.Trim())
                .Distinct()
                .ToArray();
           
            if (columnsArray == null)
            {
               columnsArray = new[] {"Id", "StateName"};
            }

            // These names are computed after the query. They are matched through ToLower, removed
            // from the database column list, and kept in columnsArray so FillCalculatedColumns
            // knows to fill them.
            var calculated = new[] {"commands", "localizedstate", "actions"};

            var options = new DatabaseOperationsInstanceOptions()
            {
                Skip = 0,
                Take = 50,
                Schemes = form.Schemes,
                FormData = form.Type,
                DataDraft = form.DataDraft,
                DataInProgress = form.DataInProgress,
                DataFinal = form.DataFinal,
                Columns = columnsArray.Where(c => !calculated.Contains(c.ToLower())).ToArray(),
                IdentityId = userId
            };

            // A missing or non-numeric pagesize keeps the default Take of 50.
            if (int.TryParse(pagesize, out var take))
            {
                options.Take = take;
            }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The filter must be a JSON array of objects. Malformed JSON makes the
                // deserializer throw.
                options.Filter = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(filter);
            }


            // Page is zero-based and must be applied after Take is set. Page 2 with pagesize 20
            // skips 40 rows, and page 2 without pagesize skips 100.
            if (int.TryParse(page, out int pageInt))
            {
                options.Skip = pageInt * options.Take;
            }

            
            options.Sort = parameters.ContainsKey("sort") ? parameters["sort"] : null;
            // The localized state is not a stored column, so sorting by it becomes sorting by
            // StateName. Replace works on the substring, so the rest of the sort value is kept.
            options.Sort = options.Sort?.Replace("localizedstate", "StateName");
            options.Search = parameters.ContainsKey("search") ? parameters["search"] : null;
           
            var result = await DatabaseOperations.GetInstancesAsync(runtime.WorkflowRuntime, options).ConfigureAwait(false);

            await WorkflowController.FillCalculatedColumns(runtime.WorkflowRuntime, columnsArray, calculated, result, userId)
                .ConfigureAwait(false);

            return result;
        }
    }
}

/*
 * Loads named business flows from global parameters and picks which form to show for a process,
 * given its current state and the caller's identity. The Guid overload loads the process instance
 * only when the flow has map entries and the process exists, then defers to the instance overload.
 * That overload tries three steps in order: maps listing the current state, then catch-all maps,
 * then DefaultForm. The chosen name is loaded through FormOperations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Forms;

namespace RenvoVio.WorkflowServer.Model
{
    public class BusinessFlow
    {
        public Guid Id;
        public string Name;
        public string Scheme;
        public string DefaultForm;
        public List<BusinessFlowMap> Map;

        internal string _id;


        public const string FlowNameParameter = "flowName";
        public static async Task<BusinessFlow> GetFlowAsync(WorkflowRuntime wfruntime, string name)
        {
            // Every flow stored under "businessflow" is loaded, and the first one with an exactly
            // equal name is returned, or null if there is none.
            var flows = await wfruntime.PersistenceProvider.LoadGlobalParametersAsync<BusinessFlow>("businessflow").ConfigureAwait(false);
            return flows.FirstOrDefault(c => c.Name == name); 
        }

        public static async Task<Form> GetFormAsync(
            WorkflowServerRuntime runtime, 
            BusinessFlow flow, 
            Guid processId, 
            string identityId)
        {
            ProcessInstance pi = null;
            // Without map entries the instance is never needed, so pi stays null and the result
            // falls through to DefaultForm.
            if (flow.Map != null && flow.Map.Count > 0)
            {
                var exists = await runtime.WorkflowRuntime.IsProcessExistsAsync(processId).ConfigureAwait(false);
                if (exists)
                {
                    pi = await runtime
                        .WorkflowRuntime
                        .GetProcessInstanceAndFillProcessParametersAsync(processId).
                        ConfigureAwait(false);
                }
            }


            return await GetFormAsync(runtime, flow, pi, identityId).ConfigureAwait(false);
        }

        public static async Task<Form> GetFormAsync(
            WorkflowServerRuntime runtime, 
            BusinessFlow flow, 
            ProcessInstance? pi, 
            string identityId)
        {

            string? formName = null;
            
            var stateName = pi?.CurrentState;

            if (!string.IsNullOrEmpty(stateName) && pi != null && flow.Map != null)
            {
                // First pass: maps whose States contain the current state, in list order. A "*"
                // role matches anyone; otherwise each role is checked with CheckIdentityByActor.
                // The first map that yields a non-empty Form ends the search.
                foreach (var map in flow.Map.Where(c => c.States?.Contains(stateName) ?? false))
                {
                    if(map.Roles == null)
                        continue;
                    if (map.Roles.Any(c => c == "*"))
                    {
                        formName = map.Form;
                    }
                    else
                        foreach (var role in map.Roles)
                        {
                            var isInRole = runtime.WorkflowRuntime.CheckIdentityByActor(pi, identityId, role);
                            if (isInRole)
                            {
                                formName = map.Form;
                                break;
                            }
                        }
                        
                    if (!string.IsNullOrEmpty(formName))
                        break;
                }
            }

            if (string.IsNullOrEmpty(formName) && pi != null && flow.Map != null)
            {
                // Second pass: maps with null, empty or "*" States whose roles include "*" or one
                // the identity holds. For example, in state "Review", if map1 {States ["Review"],
                // Roles ["Manager"]} fails for a non-manager and map2 {States [], Roles ["*"],
                // Form "Generic"} exists, the result is "Generic".
                formName = flow.Map.Where(m =>
                    (m.States == null || m.States.Count == 0 || m.States.Contains("*")) && (m.Roles?.Any(c =>
                        c == "*" || runtime.WorkflowRuntime.CheckIdentityByActor(pi, identityId, c)) ?? false)).Select(c => c.Form).FirstOrDefault();
            }

            if (string.IsNullOrEmpty(formName))
            {
                formName = flow.DefaultForm;
            }

            // Null is returned when no name was found, including when DefaultForm is empty.
            return string.IsNullOrEmpty(formName) ? null : await FormOperations.GetFormAsync(runtime, formName).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One mapping rule: the listed states and roles that select Form.
    /// </summary>
    public class BusinessFlowMap
    {
        public List<string> States;
        public List<string> Roles;
        public string Form;
    }
}

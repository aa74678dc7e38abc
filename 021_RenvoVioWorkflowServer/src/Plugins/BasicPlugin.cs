/*
 * Adds two permission rules, CheckUser and CheckRole, on top of the base BasicPlugin and answers
 * both kinds of rule query for them. The runtime asks either whether one identity passes a rule
 * (CheckAsync) or which identities pass it (GetIdentitiesAsync). Each switch sends the two added
 * names to the matching helper and every other rule name to the base class. The CheckUser
 * parameter is an email or login resolved to one user in the process tenant, and the CheckRole
 * parameter is a role name. All lookups go through DatabaseOperations with the runtime passed in,
 * and the class keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model.Users;

namespace RenvoVio.WorkflowServer.Plugins
{
    public class BasicPlugin : Workflow.Plugins.BasicPlugin
    {
        /// <summary>
        /// Takes the list built by the base class and appends both added rule names, so the runtime
        /// offers them alongside the base rules for any scheme.
        /// </summary>
        public override List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
        {
            var rules = base.GetRules(schemeCode, namesSearchType);
            rules.Add("CheckRole");
            rules.Add("CheckUser");
            return rules;
        }

        public override async Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            switch (ruleName)
            {
                case "CheckUser":
                    {
                        return await UserCheck(processInstance, runtime, identityId, parameter).ConfigureAwait(false);
                    }
                case "CheckRole":
                    {
                        return await RoleCheck(processInstance, runtime, identityId, parameter).ConfigureAwait(false);
                    }
                default:
                    {
                        return await base.CheckAsync(processInstance, runtime, identityId, ruleName, parameter, token).ConfigureAwait(false);
                    }
            }
        }

        public override async Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            switch (ruleName)
            {
                case "CheckUser":
                    {
                        return await UserGet(processInstance, runtime, parameter).ConfigureAwait(false);
                    }
                case "CheckRole":
                    {
                        return await RoleGet(processInstance, runtime, parameter).ConfigureAwait(false);
                    }
                default:
                    {
                        return await base.GetIdentitiesAsync(processInstance, runtime, ruleName, parameter, token).ConfigureAwait(false);
                    }
            }
        }

        /// <summary>
        /// Tries the parameter as an email first and falls back to a login only when no email
        /// matches, both within the process tenant; a parameter matching neither throws rather than
        /// returning an empty list.
        /// </summary>
        public async Task<IEnumerable<String>> UserGet(ProcessInstance processInstance, WorkflowRuntime runtime, string parameter)
        {
            var user = await DatabaseOperations.GetUserByEmailAsync(runtime, parameter, processInstance.TenantId).ConfigureAwait(false);
            if (user != null)
            {
                return new List<string> { user.Id.ToString() };
            }

            user = await DatabaseOperations.GetUserByLoginAsync(runtime, parameter, processInstance.TenantId).ConfigureAwait(false);

            if (user == null)
            {
                throw new Exception($"UserGet: Unknown login/email ${parameter}");
            }

            return new List<string> { user.Id.ToString() };
        }

        public async Task<bool> UserCheck(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string parameter)
        {
            // An identity that is not a GUID fails the rule without touching the database.
            if (Guid.TryParse(identityId, out Guid identityGuid))
            {
                // Same email-then-login order as UserGet, so a value that is one user's email and
                // another user's login resolves to the email owner.
                var user = await DatabaseOperations.GetUserByEmailAsync(runtime, parameter, processInstance.TenantId).ConfigureAwait(false);
                if (user != null)
                {
                    return identityGuid == user.Id;
                }

                user = await DatabaseOperations.GetUserByLoginAsync(runtime, parameter, processInstance.TenantId).ConfigureAwait(false);
                if (user == null)
                {
                    throw new Exception($"UserGet: Unknown login/email ${parameter}");
                }

                return identityGuid == user.Id;
            }
            return false;
        }

        public async Task<IEnumerable<string>> RoleGet(ProcessInstance processInstance, WorkflowRuntime runtime, string parameter)
        {
            var users = await DatabaseOperations.GetUsersAsync(runtime, new UserFilter { Role = parameter, TenantId = processInstance.TenantId }).ConfigureAwait(false);
            // The query already filters by role, yet each user's Roles is checked again for an
            // exact match; the sequence is deferred, so this filter runs only when the caller
            // enumerates it.
            var ids = users
                .Where(u => u.Roles.Contains(parameter))
                .Select(u => u.Id.ToString());
            return ids;
        }

        public async Task<bool> RoleCheck(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string parameter)
        {
            if (string.IsNullOrEmpty(identityId) || !Guid.TryParse(identityId, out Guid identityGuid))
            {
                return false;
            }

            // Unlike the user lookups, this lookup passes no tenant id; a null user denies, and a
            // process with a tenant accepts only users of that same tenant.
            var user = await DatabaseOperations.GetUserAsync(runtime, identityGuid, false).ConfigureAwait(false);
            if (user == null)
            {
                return false;
            }

            // Example: with an empty process tenant, any user holding the role passes; with tenant
            // "A", a user in tenant "B" fails even when holding the role.
            return user.Roles.Contains(parameter)
                   && (string.IsNullOrWhiteSpace(processInstance.TenantId) || user.TenantId == processInstance.TenantId);
        }
    }
}

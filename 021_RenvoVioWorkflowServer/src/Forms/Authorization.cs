/*
 * Decides whether a user may view, delete, edit or create a form by passing the form's matching
 * access list to one shared check. Admin accounts always pass. A non-empty list then decides on
 * its own: WFS.Anonymous admits anyone. For an authenticated user, WFS.Owner admits the process
 * creator, WFS.Authorized admits anyone signed in, and any other entry is tried as a role. When
 * the list is null or empty, the form manager's access type decides: Authorized requires an
 * authenticated user, and any other type allows everyone.
 */
using System;
using System.Linq;
using System.Security.Claims;
using IdentityServer4.Extensions;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Identity;

namespace RenvoVio.WorkflowServer.Forms
{
    public static class Authorization
    {
        public static bool AuthorizeView(ClaimsPrincipal user, Model.Form form, FormManager formManager,
            Workflow.Core.Model.ProcessInstance pi = null)
        {
            return Authorize(user, form.AccessView, formManager, pi);
        }

        public static bool AuthorizeDelete(ClaimsPrincipal user, Model.Form form, FormManager formManager,
            Workflow.Core.Model.ProcessInstance pi)
        {
            return Authorize(user, form.AccessDelete, formManager, pi);
        }

        public static bool AuthorizeEdit(ClaimsPrincipal user, Model.Form form, FormManager formManager,
            Workflow.Core.Model.ProcessInstance pi)
        {
            return Authorize(user, form.AccessEdit, formManager, pi);
        }

        public static bool AuthorizeCreate(ClaimsPrincipal user, Model.Form form, FormManager formManager)
        {
            return Authorize(user, form.AccessCreate, formManager);
        }

        private static bool Authorize(ClaimsPrincipal user, System.Collections.Generic.List<string> acl,
            FormManager formManager, Workflow.Core.Model.ProcessInstance pi = null)
        {
            var isAuthorizedType = formManager.AccessType == AccessType.Authorized;

            if (user.IsAdminAccount())
            {
                return true;
            }

            if (acl != null && acl.Count > 0)
            {
                if (acl.Contains("WFS.Anonymous"))
                    return true;

                if (user.IsAuthenticated())
                {
                    if (pi != null && acl.Contains("WFS.Owner")) //Author
                    {
                        // The creator comes from the creatorIdentity process parameter. A missing
                        // parameter or value gives null, which TryParse rejects, so the owner rule
                        // just does not apply.
                        var val = pi.GetParameter("creatorIdentity")?.GetDynamicValue()?.ToString();
                        if (Guid.TryParse(val, out var creatorGuid)
                            && creatorGuid == Guid.Parse(user.Identity.GetSubjectId()))
                        {
                            return true;
                        }
                    }

                    if (acl.Contains("WFS.Authorized"))
                        return true;

                    if (acl.Any(s => user.IsInRole(s)))
                        return true;
                }

                // Once the list has entries, a user matching none of them is refused, and the
                // manager's access type is not consulted.
                return false;
            }

            if (isAuthorizedType)
                return user.IsAuthenticated();

            return true;
        }
    }
}

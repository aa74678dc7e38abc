using System.Collections.Specialized;
using System.IO;

namespace RenvoVio.Workflow.Core.Designer
{
    /// <summary>
    /// A request from the designer, as passed to a registered IDesignerAction.
    /// </summary>
    public class DesignerRequest
    {
        /// <summary>
        /// The request's form and query values by name; a missing name reads as null.
        /// </summary>
        public NameValueCollection Form { get; set; } = new NameValueCollection();

        /// <summary>
        /// Tenant the request is made for; null or empty without tenants.
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The uploaded file, or null when the request carries none.
        /// </summary>
        public Stream FileStream { get; set; }
    }
}

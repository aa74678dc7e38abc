using System.Linq;
using System.Xml.Linq;

namespace RenvoVio.Workflow.Core.Helpers
{
    /// <summary>
    /// Lookups of child elements used by the scheme parser.
    /// </summary>
    public static class XElementExtensions
    {
        /// <summary>
        /// The only child element with the given name, or null if there is none.
        /// </summary>
        public static XElement SingleOrDefault(this XElement element, string name)
        {
            return element.Elements(name).SingleOrDefault();
        }
    }
}

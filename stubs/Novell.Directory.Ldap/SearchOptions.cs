// A stand-in for Novell.Directory.Ldap's SearchOptions (package not served for net10.0): what a
// paged search looks for.
namespace Novell.Directory.Ldap
{
    public class SearchOptions
    {
        public SearchOptions(string searchBase, int scope, string searchFilter, string[] targetAttributes)
        {
            SearchBase = searchBase;
            Scope = scope;
            SearchFilter = searchFilter;
            TargetAttributes = targetAttributes;
        }

        public string SearchBase { get; }

        public int Scope { get; }

        public string SearchFilter { get; }

        /// <summary>
        /// Null or empty returns every user attribute of each entry found.
        /// </summary>
        public string[] TargetAttributes { get; }
    }
}

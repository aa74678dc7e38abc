/*
 * Sort request naming a field and a direction; both setters are private, so values are set only
 * through Create.
 */
namespace RenvoVio.Workflow.Core.Persistence
{
    public class Sorting
    {
        public static Sorting Create(string fieldName, SortDirection sortDirection = SortDirection.Asc)
        {
            return new()
            {
                FieldName = fieldName,
                SortDirection = sortDirection
            };
        }

        public string FieldName { get; private set; }

        private SortDirection _sortDirection;

        public SortDirection SortDirection
        {
            get
            {
                // A stored value equal to the enum's default is reported as Asc, so the getter
                // never returns the default value itself.
                return _sortDirection != default(SortDirection) ? _sortDirection : SortDirection.Asc;
            }
            private set
            {
                _sortDirection = value;
            }
        }
    }
}
